namespace Garrarix.Pdf.Tools;

/// <summary>
/// How a page is fit into an area of another size.
/// </summary>
public enum PdfScaleMode
{
    /// <summary>
    /// The whole page fits: scaled by the smaller factor and centred.
    /// </summary>
    Contain,

    /// <summary>
    /// The area is filled: scaled by the larger factor and centred; the page's edges may be cut.
    /// </summary>
    Cover,

    /// <summary>
    /// Each axis is scaled on its own, so the page fills the area exactly.
    /// </summary>
    Stretch,
}
