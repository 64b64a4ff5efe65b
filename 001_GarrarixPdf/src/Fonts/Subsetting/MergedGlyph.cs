using System;

namespace Garrarix.Pdf.Fonts.Subsetting
{
    /// <param name="CharString">The inlined Type 1 charstring bytes (metadata ops stripped).</param>
    /// <param name="Advance">The glyph's horizontal advance width in 1000-unit design space.</param>
    /// <param name="FontDict">Output FontDict index assigned at merge time ([0, <see cref="ResolvedType2Font.FontDictCount"/>)).</param>
    /// <param name="Bounds">The glyph's outline bounding box; <see cref="FontBoundingBox.Zero"/> for glyphs with no outline.</param>
    internal readonly record struct MergedGlyph(byte[] CharString, int Advance, int FontDict, FontBoundingBox Bounds);
}
