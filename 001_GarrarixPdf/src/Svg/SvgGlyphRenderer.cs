using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Svg;

/// <summary>
/// Draws the SVG documents of an OpenType <c>SVG </c> table with the library's own SVG renderer:
/// only the element of the glyph asked for, in glyph design units.
/// </summary>
public sealed class SvgGlyphRenderer : ISvgGlyphRenderer
{
    private SvgGlyphRenderer()
    {
    }

    /// <summary>The renderer, reading documents with the default SVG limits.</summary>
    public static SvgGlyphRenderer Default { get; } = new();

    /// <inheritdoc />
    public void Draw(PdfCanvas canvas, SvgColorGlyph glyph)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        // currentColor inside the glyph takes the text colour the painter hands on.
        SvgDocument.ParseGlyphs(glyph.Document, null)
            .DrawGlyph(canvas, glyph.GlyphId, glyph.UnitsPerEm, glyph.Bounds, textColor: glyph.TextColor);
    }
}
