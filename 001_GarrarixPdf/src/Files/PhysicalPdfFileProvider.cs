namespace Garrarix.Pdf.Files;

/// <summary>
/// Reads files from the local file system: relative paths below a root folder, absolute paths
/// and <c>file:</c> URIs as they are.
/// </summary>
public sealed class PhysicalPdfFileProvider : IPdfFileProvider
{
    /// <summary>Reads files below <paramref name="root"/>.</summary>
    public PhysicalPdfFileProvider(string root)
    {
        ArgumentNullException.ThrowIfNull(root);
        Root = Path.GetFullPath(root);
    }

    /// <summary>The folder relative paths are read from.</summary>
    public string Root { get; }

    /// <inheritdoc />
    public async ValueTask<PdfFileData?> ReadAsync(string reference, CancellationToken cancellationToken = default)
    {
        if (PathOf(reference) is not { } path)
            return null;
        try
        {
            var data = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            return new PdfFileData(reference, data, PdfMediaTypes.FromExtension(path));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw Unreadable(reference, error);
        }
    }

    /// <inheritdoc />
    public PdfFileData? Read(string reference)
    {
        if (PathOf(reference) is not { } path)
            return null;
        try
        {
            return new PdfFileData(reference, File.ReadAllBytes(path), PdfMediaTypes.FromExtension(path));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw Unreadable(reference, error);
        }
    }

    /// <summary>The file a reference names, or null when it names none that exists.</summary>
    private string? PathOf(string reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        string path;
        switch (PdfFileReference.KindOf(reference))
        {
            case PdfFileReferenceKind.Path:
                path = Path.GetFullPath(reference, Root);
                break;
            case PdfFileReferenceKind.FileUri when Uri.TryCreate(reference, UriKind.Absolute, out var uri):
                path = uri.LocalPath;
                break;
            default:
                return null;
        }
        return File.Exists(path) ? path : null;
    }

    private static PdfFileAccessException Unreadable(string reference, Exception error) =>
        new(reference, $"'{reference}' cannot be read: {error.Message}", error);
}
