/*
 * Checks two conformance paths on small hand-built files: embedding a missing font program and
 * then catching a width that disagrees with it, and converting to PDF/A-1 by flattening a
 * soft-masked image. Each test builds a document with SamplePdf, runs the validator through the
 * Rules helper and compares rule identifiers, so renaming a rule in the validator breaks these
 * assertions. The first test reopens the embedded result from its saved bytes before validating,
 * then edits that reopened file in memory and validates it again.
 */
using Garrarix.Pdf;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Objects;
using GarrarixPdf.Tests.Core;

namespace GarrarixPdf.Tests.Conformance;

public sealed class FontAndImageRulesTests
{
    private const string DejaVuSans = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    /// <summary>One page showing "Hello" in a Helvetica that is not embedded.</summary>
    private static byte[] HelveticaPage() => SamplePdf.Build(
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
        "<< /Length 35 >>\nstream\nBT /F1 12 Tf 10 10 Td (Hello) Tj ET\nendstream",
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");

    /// <summary>
    /// Runs the validator with a profile holding one standard and collects the rule of each failure
    /// into a set, so repeated failures of one rule collapse and tests ask only whether a rule
    /// failed.
    /// </summary>
    private static HashSet<string> Rules(PdfFile file, ConformanceStandard standard) =>
        [.. PdfValidator.Run(file, new ValidationProfile { Standards = [standard] }).Failures.Select(f => f.Rule)];

    [Fact]
    public void EmbedMissing_WritesAFontThatMeetsTheFontProgramRules_AndAWrongWidthIsFound()
    {
        using var file = PdfFile.Open(HelveticaPage());
        Assert.Contains("font-embedded", Rules(file, PdfA.A2b));

        // The loader ignores which font is asked for and returns the same font file for every
        // missing font, so the test needs that file at this path.
        var fixedFonts = PdfFonts.EmbedMissing(file, _ => OpenTypeFont.Load(DejaVuSans));
        Assert.NotEmpty(fixedFonts.Changes);
        // Reopening from the saved bytes checks what was written rather than the objects still
        // held in memory.
        using var embedded = PdfFile.Open(file.ToArray());
        var rules = Rules(embedded, PdfA.A2b);
        Assert.DoesNotContain("font-embedded", rules);
        Assert.DoesNotContain("glyph-width", rules);
        Assert.DoesNotContain("glyph-missing", rules);
        Assert.True(Assert.Single(PdfFonts.Analyze(embedded)).IsEmbedded);

        // A /Widths entry that disagrees with the program breaks the width rule.
        var font = embedded.Catalog.GetDictionary(PdfName.Of("Pages"))!.GetArray(PdfName.Of("Kids"))![0].Resolve() is PdfDictionary page
            ? page.GetDictionary(PdfName.Resources)!.GetDictionary(PdfName.Of("Font"))!.GetDictionary(PdfName.Of("F1"))!
            : throw new InvalidOperationException();
        var widths = font.GetArray(PdfName.Of("Widths"))!;
        int first = font.GetInt(PdfName.Of("FirstChar"), 0);
        // A character's slot in /Widths is its code minus FirstChar: with FirstChar 32, 'H' (72)
        // sits at index 40. Writing 5 there makes it disagree with the embedded program, and the
        // validator sees this in-memory edit without a save.
        widths[(int)'H' - first] = PdfInteger.Of(5);
        Assert.Contains("glyph-width", Rules(embedded, PdfA.A2b));
    }

    [Fact]
    public void PdfA1_ConvertComposesASoftMaskedImageOntoWhite()
    {
        // A 2×1 RGB image, red then blue, under a mask that is opaque then clear.
        const string content = "q 100 0 0 50 0 0 cm /Im1 Do Q";
        byte[] pdf = SamplePdf.Build(
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Contents 4 0 R /Resources << /XObject << /Im1 5 0 R >> >> >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            "<< /Type /XObject /Subtype /Image /Width 2 /Height 1 /ColorSpace /DeviceRGB /BitsPerComponent 8 /SMask 6 0 R /Filter /ASCIIHexDecode /Length 13 >>\nstream\nFF00000000FF>\nendstream",
            "<< /Type /XObject /Subtype /Image /Width 2 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /ASCIIHexDecode /Length 5 >>\nstream\nFF00>\nendstream");

        var result = PdfA.Convert(pdf, PdfA.A1b, new PdfAConversionOptions { RemoveTransparency = true });

        Assert.True(result.IsConformant, result.Report.ToString());
        using var converted = PdfFile.Open(result.Data);
        var image = (PdfStream)converted.Resolve(new PdfObjectId(5, 0));
        Assert.False(image.Dictionary.ContainsKey(PdfName.Of("SMask")));
        // The first pixel is red under an opaque mask and stays 255,0,0. The second is blue under
        // a clear mask, so only the white background shows, giving 255,255,255.
        Assert.Equal(new byte[] { 255, 0, 0, 255, 255, 255 }, image.ReadDecoded());
    }
}
