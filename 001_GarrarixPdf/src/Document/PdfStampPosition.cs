namespace Garrarix.Pdf.Document;

/// <summary>
/// Where a stamp is placed on the page: nine positions, row by row from the top.
/// </summary>
public enum PdfStampPosition
{
    /// <summary>
    /// The top left corner.
    /// </summary>
    TopLeft,

    /// <summary>
    /// The middle of the top edge.
    /// </summary>
    TopCenter,

    /// <summary>
    /// The top right corner.
    /// </summary>
    TopRight,

    /// <summary>
    /// The middle of the left edge.
    /// </summary>
    MiddleLeft,

    /// <summary>
    /// The centre of the page.
    /// </summary>
    Center,

    /// <summary>
    /// The middle of the right edge.
    /// </summary>
    MiddleRight,

    /// <summary>
    /// The bottom left corner.
    /// </summary>
    BottomLeft,

    /// <summary>
    /// The middle of the bottom edge.
    /// </summary>
    BottomCenter,

    /// <summary>
    /// The bottom right corner.
    /// </summary>
    BottomRight,
}
