namespace Garrarix.Pdf.Graphics;

/// <summary>Creates a brush that draws PDFObjects inside the filled or stroked area.</summary>
public sealed class PdfPatternBrush : PdfBrush
{
    /// <summary>Creates a brush from a supported PDF pattern.</summary>
    public PdfPatternBrush(PdfPattern pattern) => Color = PdfColor.FromPattern(pattern);

    /// <summary>Creates an uncoloured pattern brush with the fill or stroke colour.</summary>
    public PdfPatternBrush(PdfTilingPattern pattern, PdfColor color) => Color = PdfColor.FromPattern(pattern, color);

    /// <summary>Pattern used by the filled or stroked area.</summary>
    public PdfColor Color { get; }
}
