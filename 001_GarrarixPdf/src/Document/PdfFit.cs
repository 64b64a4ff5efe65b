namespace Garrarix.Pdf.Document;

/// <summary>
/// How a destination fits its page in the window (ISO 32000, 12.3.2.2).
/// </summary>
public enum PdfFit
{
    /// <summary>
    /// The whole page (/Fit).
    /// </summary>
    Page,

    /// <summary>
    /// The page's width, at a top position (/FitH).
    /// </summary>
    Width,

    /// <summary>
    /// The page's height, at a left position (/FitV).
    /// </summary>
    Height,

    /// <summary>
    /// A left and top position at a zoom factor (/XYZ).
    /// </summary>
    Position,

    /// <summary>
    /// A rectangle of the page (/FitR).
    /// </summary>
    Rectangle,

    /// <summary>
    /// The bounding box of the page's content (/FitB).
    /// </summary>
    BoundingBox,

    /// <summary>
    /// The width of the content's bounding box, at a top position (/FitBH).
    /// </summary>
    BoundingBoxWidth,

    /// <summary>
    /// The height of the content's bounding box, at a left position (/FitBV).
    /// </summary>
    BoundingBoxHeight,
}
