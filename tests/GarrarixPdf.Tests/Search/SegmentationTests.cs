using Garrarix.Pdf.Search;

namespace GarrarixPdf.Tests.Search;

/// <summary>The word breaks search finds words by (UAX #29 over the segmentation table).</summary>
public sealed class SegmentationTests
{
    [Fact]
    public void Words_AreSplitAtTheBreaksOfUax29()
    {
        const string text = "Don't pay 3.14 €, e.g. naïve café — 東京";

        var words = WordSegmenter.Words(text).Select(span => text[span.Start..span.End]).ToList();

        Assert.Equal(["Don't", "pay", "3.14", "e.g", "naïve", "café", "東京"], words);
    }
}
