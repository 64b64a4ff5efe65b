using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// Measures the ink a document's pages lay, separation by separation, as a press would print them.
/// </summary>
public static class PdfInk
{
    /// <summary>The ink the pages of <paramref name="document"/> lay; see
    /// <see cref="PdfAnalyzer.InkCoverage(PdfDocument, PdfInkOptions?, CancellationToken)"/>.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="document"/> is <see langword="null"/>.</exception>
    public static PdfInkReport Measure(PdfDocument document, PdfInkOptions? options = null, CancellationToken cancellationToken = default) =>
        document.InkCoverage(options, cancellationToken);
}
