namespace Garrarix.Pdf.Fonts.Layout;

/// <summary>The GDEF glyph class values.</summary>
internal static class OtlGlyphClass
{
    public const int Unclassified = 0;
    public const int Base = 1;
    public const int Ligature = 2;
    /// <summary>
    /// The shaper zeroes the horizontal advance of glyphs of this class before GPOS.
    /// </summary>
    public const int Mark = 3;
    public const int Component = 4;
}
