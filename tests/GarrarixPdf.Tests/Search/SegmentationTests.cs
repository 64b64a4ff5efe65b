/*
 * Checks the word segmentation and text folding used by search, then runs one proximity query
 * against a one-page PDF. Each test is independent: the first two call WordSegmenter and
 * TextFolding on plain strings, and the last builds the same two-word page as the redaction tests
 * and searches it through PdfSearchIndex.
 */
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Search;
using GarrarixPdf.Tests.Core;

namespace GarrarixPdf.Tests.Search;

/// <summary>The word breaks search finds words by (UAX #29 over the segmentation table).</summary>
public sealed class SegmentationTests
{
    [Fact]
    public void Words_AreSplitAtTheBreaksOfUax29()
    {
        // One sentence mixing an apostrophe, a decimal number, a currency sign, an abbreviation,
        // accented letters, a dash and CJK characters.
        const string text = "Don't pay 3.14 €, e.g. naïve café — 東京";

        var words = WordSegmenter.Words(text).Select(span => text[span.Start..span.End]).ToList();

        // The spans exclude punctuation and symbols: "Don't" and "3.14" stay whole, "e.g." loses
        // its final period, the euro sign, comma and dash give no word, and the two CJK characters
        // come back as one span.
        Assert.Equal(["Don't", "pay", "3.14", "e.g", "naïve", "café", "東京"], words);
    }

    [Fact]
    public void Folding_KeepsALoneSurrogate()
    {
        // Case folding lowers the letters around an unpaired high surrogate and leaves the
        // surrogate itself in place.
        Assert.Equal("a\uD800b", TextFolding.Fold("A\uD800B", FoldFlags.Case).Text);
    }

    [Fact]
    public void Near_CountsARangeAroundTheHitAsDistanceZero()
    {
        const string content = "BT /F1 12 Tf 10 100 Td (Secret) Tj 0 -50 Td (Public) Tj ET";
        using var document = PdfDocument.Open(SamplePdf.Build(
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
        var hits = new PdfSearchIndex(document).Search("Public");

        // The range is the page holding the only hit; the hit lies inside it, so it counts at
        // distance 0 and is kept.
        Assert.Single(hits.Near([Assert.Single(hits).Page()], 0));
    }
}
