using System.Buffers;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// Turns dropped or pasted files into <see cref="OpenedFile"/>s, size-capped
/// as they read — a dropped folder of videos must not become a dropped 40 GB
/// byte array.
/// </summary>
public static class TransferredFiles
{
    /// <summary>
    /// Every pasted picture gets this one name, whether its PNG bytes came straight from the
    /// transfer or through ToPng, so the extension always matches the content.
    /// </summary>
    public const string PastedImageName = "Pasted image.png";

    /// <summary>
    /// Nothing else is read from these streams, so 64 MB is comfortably past
    /// any real image.
    /// </summary>
    public const long MaxBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Exact, case-sensitive match on the same format under different platform names; any other
    /// spelling is not treated as PNG.
    /// </summary>
    public static bool IsPngFormat(string identifier) =>
        identifier is "PNG" or "image/png" or "public.png";

    /// <summary>Reads every file of <paramref name="items"/>; one that cannot
    /// be read is kept by name with no content.</summary>
    public static async Task<IReadOnlyList<OpenedFile>> ReadAllAsync(
        IEnumerable<IStorageItem> items, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(items);
        var files = new List<OpenedFile>();

        foreach (IStorageItem item in items)
        {
            // Folders and other non-file items are dropped outright, not kept by name like
            // unreadable files.
            if (item is not IStorageFile file)
            {
                continue;
            }

            try
            {
                // ConfigureAwait(true) resumes on the caller's context, so the list is filled on
                // the thread that started the read.
                Stream stream = await file.OpenReadAsync().ConfigureAwait(true);
                await using (stream.ConfigureAwait(true))
                {
                    // Cancellation and any exception outside the filter below propagate, and the
                    // files already read are lost with them.
                    byte[] content = await LimitedStreamReader.ReadAllAsync(
                        stream, file.Name, MaxBytes, cancellationToken).ConfigureAwait(true);
                    files.Add(new OpenedFile(file.Name, content) { Folder = FolderOf(file) });
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException)
            {
                // A file that cannot be read (locked, or gone) is kept by name
                // with no content, so a drop still says which one it was.
                files.Add(new OpenedFile(file.Name, []));
            }
        }
        // Empty input gives an empty list; order follows the items.
        return files;
    }

    /// <summary>
    /// The names of a drag's files.
    /// </summary>
    public static IReadOnlyList<string> NamesOf(IDataTransfer transfer)
    {
        ArgumentNullException.ThrowIfNull(transfer);
        try
        {
            // TryGetFiles is asked only once the transfer claims files; folders contribute no
            // names.
            return transfer.Contains(DataFormat.File)
                && transfer.TryGetFiles() is { } files
                 ? [.. files.OfType<IStorageFile>().Select(f => f.Name)]
                 : [];
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or NotImplementedException or System.Runtime.InteropServices.ExternalException)
        {
            // A transfer the platform cannot read is treated as a drag of
            // nothing rather than an error.
            return [];
        }
    }

    /// <summary>
    /// Whether a transfer holds an image, as a bitmap or in a PNG format.
    /// </summary>
    public static bool HasPicture(IDataTransfer transfer)
    {
        ArgumentNullException.ThrowIfNull(transfer);
        // This does not look at files, so a transfer holding both files and a picture reports true
        // here, while ReadAsync returns its files.
        return transfer.Contains(DataFormat.Bitmap)
            || transfer.Formats.Any(f => IsPngFormat(f.Identifier));
    }

    /// <summary>Whatever a paste (or a drop from another program) carries — its
    /// files, or else a pasted image as PNG.</summary>
    public static async Task<IReadOnlyList<OpenedFile>> ReadAsync(
        IDataTransfer transfer, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transfer);

        // An empty file list falls through to the image formats rather than returning nothing.
        if (transfer.Contains(DataFormat.File)
            && transfer.TryGetFiles() is { Length: > 0 } files)
        {
            return await ReadAllAsync(files, cancellationToken).ConfigureAwait(true);
        }

        // PNG bytes are taken as they are; only otherwise is a bitmap
        // converted to PNG.
        foreach (DataFormat format in transfer.Formats
            .Where(f => IsPngFormat(f.Identifier)))
        {
            // The first PNG format with non-empty bytes wins; empty arrays are skipped.
            if (transfer.TryGetValue(DataFormat.CreateBytesPlatformFormat(format.Identifier))
                is { Length: > 0 } png)
            {
                return [new OpenedFile(PastedImageName, png)];
            }
        }
        if (transfer.Contains(DataFormat.Bitmap)
            && transfer.TryGetBitmap() is { } bitmap)
        {
            return [new OpenedFile(PastedImageName, ToPng(bitmap))];
        }

        return [];
    }

    /// <summary>Saves an image as PNG — its pixels, which is what a paste means: a
    /// picture is a picture, not the file it was once copied from.</summary>
    public static byte[] ToPng(Bitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        using var stream = new MemoryStream();
        // Save encodes PNG, which is what PastedImageName promises.
        bitmap.Save(stream);
        return stream.ToArray();
    }

    /// <summary>The same image as PNG — <see langword="null"/> when the bytes are not an
    /// image at all, so the caller can say so rather than save a file that will not open.</summary>
    public static byte[]? ConvertToPng(byte[] content)
    {
        ArgumentNullException.ThrowIfNull(content);
        try
        {
            // Read-only over the caller's array, so decoding cannot alter it.
            using var stream = new MemoryStream(content, writable: false);
            using var bitmap = new Bitmap(stream);
            return ToPng(bitmap);
        }
        // Decoding reports a bad image in more than one way; any failure but
        // running out of memory means the bytes are not an image.
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>A local file's folder — <see langword="null"/> for the ones
    /// that have no path.</summary>
    private static string? FolderOf(IStorageFile file) =>
        file.TryGetLocalPath() is { } path ? Path.GetDirectoryName(path) : null;
}
