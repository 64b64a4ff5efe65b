namespace Garrarix.Pdf.Imaging;

/// <summary>
/// Reads the words of a scanned image, for a copy of it that can be searched: an OCR engine the caller
/// hands in, such as one over Tesseract.
/// </summary>
public interface IPdfOcrEngine
{
    /// <summary>The words recognised in <paramref name="frame"/>, each with its box in the frame's pixels.</summary>
    /// <param name="frame">The decoded image, as it is stored.</param>
    /// <param name="options">The languages and thresholds of the recognition.</param>
    /// <param name="cancellationToken">Cancels the recognition.</param>
    PdfOcrResult Recognize(ImageFrame frame, PdfOcrOptions options, CancellationToken cancellationToken);
}
