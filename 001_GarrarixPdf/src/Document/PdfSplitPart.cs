namespace Garrarix.Pdf.Document;

/// <summary>One part of a document being split — <see cref="PdfDocument.Split(int, PdfImportOptions?)"/>,
/// <see cref="PdfDocument.Split(IEnumerable{Range}, PdfImportOptions?)"/> and
/// <see cref="PdfDocument.SplitBefore"/> make each one.</summary>
/// <remarks>Dispose each part's <see cref="Document"/>, as with <see cref="PdfDocument.Pages"/>'s imports.</remarks>
/// <param name="Index">The part's position, 0-based.</param>
/// <param name="FirstPage">Where its pages start in the source document.</param>
/// <param name="PageCount">How many pages it has.</param>
/// <param name="Document">The part, built as <see cref="PdfDocument.ExtractPages(IEnumerable{int}, PdfImportOptions?)"/> builds one.</param>
public sealed record PdfSplitPart(int Index, int FirstPage, int PageCount, PdfDocument Document)
{
	/// <summary>The title of the outline item the part starts at (see <see cref="PdfDocument.SplitByOutline"/>).</summary>
	public string? Name { get; init; }
}
