namespace Garrarix.Pdf.Document;

/// <summary>
/// How a replacement image fits the bounds of the image it replaces.
/// </summary>
public enum PdfImageFit
{
    /// <summary>
    /// The replacement fills the bounds, whatever its proportions.
    /// </summary>
    Stretch,

    /// <summary>
    /// The replacement keeps its proportions and is centred inside the bounds.
    /// </summary>
    Fit,
}
