namespace Garrarix.Pdf.Files;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A provider that reads files from a folder of the local file system. A relative path is read under the
/// folder and may not leave it; a <c>file:</c> URI or an absolute path is read as it is named.
/// </summary>
public sealed class PhysicalPdfFileProvider : IPdfFileProvider
{
    /// <summary>
    /// Reads files under <paramref name="root"/>.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="root"/> is <see langword="null"/> or empty.</exception>
    public PhysicalPdfFileProvider(string root)
    {
        ArgumentException.ThrowIfNullOrEmpty(root);
        Root = Path.GetFullPath(root);
    }

    /// <summary>
    /// The folder relative paths are read under.
    /// </summary>
    public string Root { get; }

    /// <summary>
    /// The largest file read, in bytes. 256 megabytes by default.
    /// </summary>
    public long MaxBytes { get; init; } = 256L * 1024 * 1024;

    /// <inheritdoc />
    public async ValueTask<PdfFileData?> ReadAsync(string reference, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        cancellationToken.ThrowIfCancellationRequested();
        if (PathOf(reference) is not { } path || !File.Exists(path))
            return null;
        Check(reference, path);
        var data = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        return new PdfFileData(reference, data, PdfMediaTypes.FromExtension(path));
    }

    /// <inheritdoc />
    public PdfFileData? Read(string reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        if (PathOf(reference) is not { } path || !File.Exists(path))
            return null;
        Check(reference, path);
        return new PdfFileData(reference, File.ReadAllBytes(path), PdfMediaTypes.FromExtension(path));
    }

    /// <summary>
    /// The full path a reference names, or <see langword="null"/> for a reference this provider does not
    /// read (a URL, a data URI, another scheme).
    /// </summary>
    /// <exception cref="PdfFileAccessException">A relative path leads outside <see cref="Root"/>.</exception>
    private string? PathOf(string reference)
    {
        switch (PdfFileReference.KindOf(reference))
        {
            case PdfFileReferenceKind.FileUri:
                return Uri.TryCreate(reference, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : null;
            case PdfFileReferenceKind.Path:
                if (reference.Length == 0)
                    return null;
                if (Path.IsPathRooted(reference))
                    return Path.GetFullPath(reference);
                var prefix = Path.EndsInDirectorySeparator(Root) ? Root : Root + Path.DirectorySeparatorChar;
                var full = Path.GetFullPath(Path.Combine(Root, reference.Replace('\\', '/')));
                if (!full.StartsWith(prefix, StringComparison.Ordinal))
                    throw new PdfFileAccessException(reference, "'" + reference + "' leads outside the folder '" + Root + "'.");
                return full;
            default:
                return null;
        }
    }

    private void Check(string reference, string path)
    {
        if (new FileInfo(path).Length > MaxBytes)
            throw new PdfFileAccessException(reference, "'" + reference + "' is larger than " + MaxBytes + " bytes.");
    }
}
