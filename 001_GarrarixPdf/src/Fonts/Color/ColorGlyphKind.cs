namespace Garrarix.Pdf.Fonts.Color;

/// <summary>How a glyph of a color font is drawn.</summary>
public enum ColorGlyphKind
{
    None,
    Outline,
    Layers,
    PaintGraph,
    Bitmap,
    Svg,
}
