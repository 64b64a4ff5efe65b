using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// Represents the analysis of a composed document: the encoded file opened again, where layout placed
/// each element, and the report of the file. Get the figures of one element with <see cref="Element"/>.
/// Dispose it to release the opened copy.
/// </summary>
public sealed class PdfComposedAnalysis : IDisposable
{
    internal PdfComposedAnalysis(PdfDocument document, byte[] pdf, LayoutResult layout, PdfReport report, InspectedText? text)
    {
        Document = document;
        Pdf = pdf;
        Layout = layout;
        Report = report;
        Text = text!;
    }

    /// <summary>Gets the encoded document, opened again.</summary>
    public PdfDocument Document { get; }

    /// <summary>Gets the bytes of the encoded document.</summary>
    public ReadOnlyMemory<byte> Pdf { get; }

    /// <summary>Gets where layout placed the elements.</summary>
    public LayoutResult Layout { get; }

    /// <summary>Gets the report of the encoded document.</summary>
    public PdfReport Report { get; }

    /// <summary>The text the report was counted from, with the options it was counted under.</summary>
    internal InspectedText Text { get; }

    /// <summary>Gets the diagnostic face of <paramref name="element"/>: its fragments, to analyze.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="element"/> is <see langword="null"/>.</exception>
    public PdfElementTarget Element(ElementRef element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return new PdfElementTarget(this, element, Layout[element]);
    }

    /// <summary>A box in layout coordinates (top-left origin) in the user space of the fragment's page
    /// (bottom-left origin).</summary>
    internal PdfRectangle ToUserSpace(LayoutFragment fragment, LayoutBox box)
    {
        var height = fragment.PageSize.Height;
        return new PdfRectangle(box.X, height - box.Bottom, box.Right, height - box.Y);
    }

    /// <inheritdoc/>
    public void Dispose() => Document.Dispose();
}
