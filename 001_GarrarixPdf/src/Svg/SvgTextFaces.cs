using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Svg;

/// <summary>
/// The widths and strokes of one family, behind the same two questions
/// whatever font the glyphs come from.
/// </summary>
internal abstract class SvgTextFace
{
    /// <summary>The advance of the whole string.</summary>
    public abstract double Width(string text, SvgStyle style);

    /// <summary>One run of text, drawn at the given text matrix.</summary>
    public abstract void Draw(PdfCanvas canvas, string text, SvgStyle style, PdfColor? color, PdfMatrix textMatrix);
}

/// <summary>The fourteen built-in fonts; characters they cannot encode are replaced.</summary>
internal sealed class StandardSvgFace : SvgTextFace
{
    public static StandardSvgFace Instance { get; } = new();

    public override double Width(string text, SvgStyle style)
    {
        PdfStandardFont font = SvgRenderer.Font(style);
        // Measures the same replaced text that Draw shows, so widths match what is drawn.
        return font.MeasureText(font.ReplaceUnencodable(text, '?'), style.FontSize, false);
    }

    public override void Draw(PdfCanvas canvas, string text, SvgStyle style, PdfColor? color, PdfMatrix textMatrix)
    {
        PdfStandardFont font = SvgRenderer.Font(style);
        // With no colour, the fill colour already set on the canvas is used.
        if (color is { } paint)
            canvas.SetFillColor(paint);
        canvas.BeginText().SetFont(font, SvgRenderer.C(style.FontSize)).SetTextMatrix(textMatrix).ShowText(font.ReplaceUnencodable(text, '?')).EndText();
    }
}
