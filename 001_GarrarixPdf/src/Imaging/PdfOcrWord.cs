namespace Garrarix.Pdf.Imaging;

/// <summary>
///     Represents a recognised word and its position in the image.
/// </summary>
/// <remarks>
///     The position is in pixels of the image as displayed -- left and top from the image's
///     top-left corner -- rather than the PDF's bottom-left origin.
/// </remarks>
/// <param name="Text">
///     The recognised text.
/// </param>
/// <param name="Left">
///     The left edge, in image pixels.
/// </param>
/// <param name="Top">
///     The top edge, in image pixels.
/// </param>
/// <param name="Width">
///     The width, in image pixels.
/// </param>
/// <param name="Height">
///     The height, in image pixels.
/// </param>
/// <param name="Confidence">
///     The confidence, in percent.
/// </param>
public sealed record PdfOcrWord(
    string Text,
    double Left,
    double Top,
    double Width,
    double Height,
    double Confidence = 100);
