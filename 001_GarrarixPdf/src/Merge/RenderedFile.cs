namespace Garrarix.Pdf.Merge;

/// <summary>
/// One record's document as saved bytes, for output that takes the file without opening it again.
/// </summary>
/// <param name="Pdf">The bytes of the PDF file.</param>
/// <param name="Pages">The number of pages.</param>
internal sealed record RenderedFile(byte[] Pdf, int Pages);
