namespace Garrarix.Pdf.Document;

/// <summary>
/// How the page a document opens on fits the window.
/// </summary>
public enum PdfOpenFit
{
    /// <summary>
    /// The whole page (/Fit).
    /// </summary>
    Page,

    /// <summary>
    /// The page's width (/FitH).
    /// </summary>
    Width,

    /// <summary>
    /// The page's height (/FitV).
    /// </summary>
    Height,

    /// <summary>
    /// A fixed zoom factor (/XYZ).
    /// </summary>
    Zoom,
}
