/*
 * Draws a QR code as vector modules on a new page, saves and reopens the document, and expects the
 * reader to find exactly one code with the same text.
 */
using Garrarix.Pdf;
using Garrarix.Pdf.Barcodes;
using Garrarix.Pdf.Document;

namespace GarrarixPdf.Tests.Barcodes;

/// <summary>Reading QR codes back from a PDF.</summary>
public sealed class QrReadingTests
{
    [Fact]
    public void Find_ReadsAQrCodeDrawnAsVectorModules()
    {
        using PdfDocument document = PdfDocument.Create();
        document.Pages.Add().Overlay(canvas => canvas.DrawBarcode(Barcode.QrCode("https://example.org/invoice/42"), 100, 500, 3));

        using PdfFile file = PdfFile.Open(document.ToArray());
        FoundQrCode found = Assert.Single(QrCodeReader.Find(file));

        Assert.Equal("https://example.org/invoice/42", found.Text);
        // Only one page was added, so a page number of 1 means numbering starts at one.
        Assert.Equal(1, found.PageNumber);
    }
}
