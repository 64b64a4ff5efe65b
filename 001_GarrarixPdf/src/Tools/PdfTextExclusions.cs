namespace Garrarix.Pdf.Tools;

/// <summary>
/// The text a count of words and terms leaves out.
/// </summary>
[Flags]
public enum PdfTextExclusions
{
    /// <summary>
    /// Nothing: all the text is counted.
    /// </summary>
    None = 0,

    /// <summary>
    /// Running headers and footers.
    /// </summary>
    HeadersAndFooters = 1,

    /// <summary>
    /// Artifacts, running headers and footers among them.
    /// </summary>
    Artifacts = 2,

    /// <summary>
    /// Footnotes.
    /// </summary>
    Footnotes = 4,

    /// <summary>
    /// Text in tables.
    /// </summary>
    Tables = 8,
}
