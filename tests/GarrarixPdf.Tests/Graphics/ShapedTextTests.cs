using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Svg;

namespace GarrarixPdf.Tests.Graphics;

/// <summary>
/// Shaped text shown on a <see cref="PdfCanvas"/> with an embedded font, and SVG colour glyphs
/// drawn by the library's own SVG renderer.
/// </summary>
/// <remarks>Needs Debian's fonts-dejavu-core package.</remarks>
public class ShapedTextTests
{
    private const string DejaVuSans = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    [Fact]
    public void ShapedTextIsShownAsTheFontsGlyphsWithTheirSourceText()
    {
        var font = new PdfEmbeddedFont(OpenTypeFont.Load(DejaVuSans));
        var canvas = new PdfCanvas();
        canvas.BeginText().SetFont(font, 12).MoveText(72, 700).ShowShapedText("AVfi").EndText();

        var content = Encoding.ASCII.GetString(canvas.Content.Span);
        // One TJ: A, V pulled together by kerning (a positive number), then the fi ligature.
        var shown = Regex.Match(content, @"\[(.*)\]\s*TJ").Groups[1].Value;
        Assert.Matches(@"^<[0-9A-Fa-f]{4}>\s*\d+(\.\d+)?\s*<[0-9A-Fa-f]{8}>$", shown.Trim());
        var codes = Convert.FromHexString(string.Concat(Regex.Matches(shown, "<([0-9A-Fa-f]+)>").Select(m => m.Groups[1].Value)));
        Assert.Equal(6, codes.Length);
        Assert.Equal("AVfi", font.DecodeCodes(codes));
        var ligature = font.GlyphIdOf(codes.AsSpan(4, 2));
        Assert.Equal(font.Font.GetGlyphId(0xFB01), ligature);
    }

    [Fact]
    public void AMixedDirectionRunCarriesItsTextAndAFontIsNeeded()
    {
        var font = new PdfEmbeddedFont(OpenTypeFont.Load(DejaVuSans));
        var canvas = new PdfCanvas();
        // Hebrew and digits in one run: the source text rides along as ActualText.
        canvas.BeginText().SetFont(font, 12).ShowShapedText("\u05E9\u05DC\u05D5\u05DD 42").EndText();
        var content = Encoding.Latin1.GetString(canvas.Content.Span);
        Assert.Contains("/Span <</ActualText", content);
        Assert.Contains("EMC", content);

        // The standard 14 fonts have no glyph ids to shape into.
        var plain = new PdfCanvas().BeginText().SetFont(PdfStandardFont.Helvetica, 12);
        Assert.Throws<InvalidOperationException>(() => plain.ShowShapedText("x"));
    }

    [Fact]
    public void AnSvgGlyphIsDrawnFromItsOwnElementOnly()
    {
        const string document = """
            <svg xmlns="http://www.w3.org/2000/svg">
              <path id="glyph7" d="M0 0 L500 0 L500 -700 Z" fill="#FF0000"/>
              <path id="glyph8" d="M0 0 L400 0 L0 -400 Z" fill="#0000FF"/>
            </svg>
            """;
        var canvas = new PdfCanvas();
        SvgGlyphRenderer.Default.Draw(canvas, new SvgColorGlyph(7, document, 1000, new PdfRectangle(0, -700, 500, 0)));

        var content = Encoding.ASCII.GetString(canvas.Content.Span);
        Assert.Contains("1 0 0 rg", content);
        Assert.DoesNotContain("0 0 1 rg", content);
        Assert.Contains("500 -700", content.Replace(".0", "", StringComparison.Ordinal));
        Assert.Equal(0, canvas.SavedStateDepth);
    }
}
