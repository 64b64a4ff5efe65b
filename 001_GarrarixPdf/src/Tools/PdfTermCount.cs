namespace Garrarix.Pdf.Tools;

/// <summary>Represents how often a term occurs in a text.</summary>
/// <param name="Term">The term, in invariant lower case.</param>
/// <param name="Count">The number of occurrences.</param>
public sealed record PdfTermCount(string Term, int Count);
