namespace Garrarix.Pdf.Tools;

/// <summary>
/// Which edge a booklet's sheets bind at.
/// </summary>
public enum PdfBookletBinding
{
    /// <summary>
    /// The left edge, for text read left to right.
    /// </summary>
    LeftEdge,

    /// <summary>
    /// The right edge, for text read right to left.
    /// </summary>
    RightEdge,
}
