namespace Garrarix.Pdf.Tools;

/// <summary>Represents one readability score of a text, such as Flesch reading ease.</summary>
/// <param name="Name">The name of the score.</param>
/// <param name="Value">The score, rounded to one decimal.</param>
public sealed record PdfReadabilityScore(string Name, double Value);
