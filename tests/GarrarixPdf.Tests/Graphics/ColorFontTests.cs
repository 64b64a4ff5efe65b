/*
 * Checks that an outline font has no colour glyph. Colour emoji shown through PdfColorFont become
 * a Type 3 font, with one glyph procedure for each distinct glyph, each painting an image. A
 * ToUnicode map gives the text back. The page sits in a minimal in-memory file, and the saved
 * bytes are reopened, so the assertions read what was written.
 */
using System.Text;
using Garrarix.Pdf;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using GarrarixPdf.Tests.Core;

namespace GarrarixPdf.Tests.Graphics;

/// <summary>Job 3: a colour font (CBDT bitmaps of Noto Color Emoji) shown on a page as a Type 3 font.</summary>
/// <remarks>Needs Debian's fonts-noto-color-emoji package.</remarks>
public class ColorFontTests
{
    private const string NotoColorEmoji = "/usr/share/fonts/truetype/noto/NotoColorEmoji.ttf";
    private const string DejaVuSans = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    [Fact]
    public void APlainOutlineGlyphIsNoColourGlyph()
    {
        var font = new PdfColorFont(OpenTypeFont.Load(DejaVuSans));
        // A glyph drawn only by its outline reports no colour glyph.
        Assert.False(font.HasColorGlyph(font.Font.GetGlyphId('A')));
    }

    [Fact]
    public void ColourGlyphsBecomeType3ProceduresThatPaintTheirBitmaps()
    {
        var file = PdfFile.Open(SamplePdf.Build(
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>"));
        var page = (PdfDictionary)file.Objects[3];
        var font = new PdfColorFont(OpenTypeFont.Load(NotoColorEmoji));
        // Both emoji lie beyond the Basic Multilingual Plane, so each takes two UTF-16 chars.
        const string text = "\U0001F600\U0001F34E";
        Assert.True(font.HasColorGlyph(font.Font.GetGlyphId(0x1F600)));

        var canvas = new PdfCanvas();
        canvas.BeginText().SetFont(font, 24).MoveText(72, 700).ShowText(text).EndText();
        canvas.WriteTo(page, new PdfResourceWriter(file.Objects));

        var saved = PdfFile.Open(file.ToArray());
        var savedPage = (PdfDictionary)saved.Objects[3];
        var content = Encoding.Latin1.GetString(((PdfStream)savedPage.Get(PdfName.Contents)!).ReadDecoded());
        // The Type 3 font has its own codes, written as two-byte hex. The match needs code 0001
        // directly before Tj or TJ.
        Assert.Matches(@"<0001>\s*T[jJ]", content);

        var fonts = savedPage.GetDictionary(PdfName.Resources)!.GetDictionary(PdfName.Of("Font"))!;
        var type3 = (PdfDictionary)Resolve(fonts.Values.Single());
        Assert.Equal("Type3", type3.GetName(PdfName.Subtype)!.ToString().TrimStart('/'));
        var procedures = type3.GetDictionary(PdfName.Of("CharProcs"))!;
        // There is one procedure for each of the two emoji.
        Assert.Equal(2, procedures.Count);
        foreach (var procedure in procedures.Values)
        {
            // Each glyph program sets its advance, then draws the glyph's bitmap as an image.
            var program = Encoding.Latin1.GetString(((PdfStream)Resolve(procedure)).ReadDecoded());
            // d0 sets the glyph's width with a vertical advance of 0.
            Assert.Contains(" 0 d0", program);
            Assert.Matches(@"/Im\d+ Do", program);
        }

        // The ToUnicode map gives the emoji back.
        var toUnicode = Encoding.Latin1.GetString(((PdfStream)Resolve(type3.Get(PdfName.Of("ToUnicode"))!)).ReadDecoded());
        // U+1F600 is written as its UTF-16 surrogate pair D83D DE00. Upper-casing makes the match
        // independent of the case of the hex letters.
        Assert.Contains("D83DDE00", toUnicode.ToUpperInvariant());
    }

    private static PdfObject Resolve(PdfObject value) => value is PdfReference reference ? reference.Resolve() : value;
}
