using Garrarix.Pdf.Fonts.Color;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Fonts;

/// <summary>Draws the SVG documents of an OpenType <c>SVG </c> table; <see cref="Svg.SvgGlyphRenderer"/> is the library's own.</summary>
public interface ISvgGlyphRenderer
{
    /// <summary>Draws <paramref name="glyph"/> on <paramref name="canvas"/> in glyph design units.</summary>
    void Draw(PdfCanvas canvas, SvgColorGlyph glyph);
}
