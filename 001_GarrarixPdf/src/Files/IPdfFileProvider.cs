namespace Garrarix.Pdf.Files;

/// <summary>
/// Reads the files content refers to: images, fonts, style sheets and the like, by the reference
/// the content gives (a path, a <c>file:</c> or <c>data:</c> URI, or a URL).
/// </summary>
public interface IPdfFileProvider
{
    /// <summary>Reads <paramref name="reference"/>; null when this provider has no such file.</summary>
    /// <exception cref="PdfFileAccessException">The file exists but cannot be read.</exception>
    ValueTask<PdfFileData?> ReadAsync(string reference, CancellationToken cancellationToken = default);

    /// <summary>Reads <paramref name="reference"/>; null when this provider has no such file.</summary>
    /// <exception cref="PdfFileAccessException">The file exists but cannot be read.</exception>
    PdfFileData? Read(string reference);
}
