namespace Garrarix.Pdf.Document;

/// <summary>
/// How a portfolio presents its files (/View of the collection).
/// </summary>
public enum PdfPortfolioView
{
    /// <summary>
    /// A list of the files with their fields (/D).
    /// </summary>
    Details,

    /// <summary>
    /// Tiles, one per file (/T).
    /// </summary>
    Tile,

    /// <summary>
    /// The files are not shown at first; the initial document is (/H).
    /// </summary>
    Hidden,
}
