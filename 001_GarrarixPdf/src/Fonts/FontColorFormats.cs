namespace Garrarix.Pdf.Fonts;

/// <summary>The colour glyph formats a font carries.</summary>
[Flags]
public enum FontColorFormats
{
    /// <summary>No colour glyphs.</summary>
    None = 0,

    /// <summary>Layered glyphs of <c>COLR</c> version 0.</summary>
    ColrLayers = 1,

    /// <summary>Paint graphs of <c>COLR</c> version 1.</summary>
    ColrPaintGraphs = 2,

    /// <summary>Bitmaps in an <c>sbix</c> table.</summary>
    Sbix = 4,

    /// <summary>Colour bitmaps in <c>CBDT</c>/<c>CBLC</c>.</summary>
    Cbdt = 8,

    /// <summary>Bitmaps in <c>EBDT</c>/<c>EBLC</c>.</summary>
    Ebdt = 16,

    /// <summary>SVG documents in an <c>SVG </c> table.</summary>
    Svg = 32,
}
