/*
 * Checks that the OpenType shaper applies a font's ligatures and kerning by default and drops each
 * when its option is turned off, using a TrueType font loaded from a fixed system path.
 */
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Fonts.Shaping;

namespace GarrarixPdf.Tests.Graphics;

public class ShapingTests
{
    const string DejaVuSans = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    [Fact]
    public void LatinTextTakesTheFontsLigatureAndKerning()
    {
        var font = OpenTypeFont.Load(DejaVuSans);

        var shaped = OpenTypeShaper.Instance.Shape(font, "fi", TextShapingOptions.Default);
        // With ligatures on, the two letters become one glyph, the one the font maps to U+FB01.
        // That glyph's cluster still maps back to both source characters.
        Assert.Equal(font.GetGlyphId(0xFB01), Assert.Single(shaped.Glyphs.ToArray()).GlyphId);
        Assert.Equal("fi", shaped.GetClusterText(0));

        var plain = OpenTypeShaper.Instance.Shape(font, "fi", TextShapingOptions.Default with { Ligatures = false });
        Assert.Equal(2, plain.Count);

        var kerned = OpenTypeShaper.Instance.Shape(font, "AV", TextShapingOptions.Default);
        var unkerned = OpenTypeShaper.Instance.Shape(font, "AV", TextShapingOptions.Default with { Kerning = false });
        Assert.True(kerned.AdvanceWidth < unkerned.AdvanceWidth);
    }
}
