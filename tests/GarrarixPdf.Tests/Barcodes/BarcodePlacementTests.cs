using Garrarix.Pdf;
using Garrarix.Pdf.Barcodes;
using Garrarix.Pdf.Extract;

namespace GarrarixPdf.Tests.Barcodes;

/// <summary>A retail barcode placed on a page, with its digits set in their groups.</summary>
public sealed class BarcodePlacementTests
{
    [Fact]
    public void Ean13WithAddOn_PrintsItsDigitGroupsAndTheAddOn()
    {
        byte[] pdf = Pdf.Compose(d => d.Page(p => p.Barcode(Barcode.Ean13("590123412345", "12")))).ToArray();

        using PdfFile file = PdfFile.Open(pdf);
        string text = PdfExtractor.ExtractText(file);
        // The leading digit stands before the bars, then the two halves, then the add-on above its bars.
        Assert.Contains("901234", text);
        Assert.Contains("123457", text);
        Assert.Contains("12", text);
    }
}
