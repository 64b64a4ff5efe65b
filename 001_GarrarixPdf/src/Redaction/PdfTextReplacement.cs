namespace Garrarix.Pdf.Redaction;

/// <summary>One source-pinned text substitution executed by the replacement operation.</summary>
public sealed record PdfTextReplacement(
    int PageIndex,
    string Original,
    string Replacement,
    PdfReplaceOutcome Outcome,
    PdfReplaceSkipReason Reason,
    double Scale)
{
    /// <summary>Page number as shown by viewers.</summary>
    public int PageNumber => PageIndex + 1;

    /// <summary>
    /// Not a positional parameter, so it is left out of deconstruction but still counts in record
    /// equality.
    /// </summary>
    internal bool Overflowed { get; init; }
}
