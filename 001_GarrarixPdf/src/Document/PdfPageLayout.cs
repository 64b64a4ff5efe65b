namespace Garrarix.Pdf.Document;

/// <summary>
/// How a reader lays out the pages when the document opens (the catalog's /PageLayout).
/// </summary>
public enum PdfPageLayout
{
    /// <summary>
    /// One page at a time.
    /// </summary>
    SinglePage,

    /// <summary>
    /// The pages in one column.
    /// </summary>
    OneColumn,

    /// <summary>
    /// The pages in two columns, odd pages on the left.
    /// </summary>
    TwoColumnLeft,

    /// <summary>
    /// The pages in two columns, odd pages on the right.
    /// </summary>
    TwoColumnRight,

    /// <summary>
    /// Two pages at a time, odd pages on the left.
    /// </summary>
    TwoPageLeft,

    /// <summary>
    /// Two pages at a time, odd pages on the right.
    /// </summary>
    TwoPageRight,
}
