/*
 * Creates a Swiss QR bill, draws its payment part on a page and saves the document. It then reads
 * the only QR code back out of the saved bytes, parses it as a bill and checks that its payload
 * matches. It also checks that the page carries the "Payment part" heading as text.
 */
using Garrarix.Pdf;
using Garrarix.Pdf.Barcodes;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract;

namespace GarrarixPdf.Tests.Barcodes;

/// <summary>A Swiss QR bill: created, drawn as a payment part, found in the PDF and parsed back.</summary>
public sealed class SwissQrBillTests
{
    [Fact]
    public void PaymentPart_CarriesABillThatReadsBackFromThePdf()
    {
        var creditor = new QrBillAddress("Robert Schneider AG", "Rue du Lac", "1268", "2501", "Biel", "CH");
        // The IBAN is given with spaces, and the 27-digit reference is passed as given.
        QrBill bill = QrBill.Create("CH44 3199 9123 0008 8901 2", creditor, 1949.75m,
            reference: "210000000003139471430009017", message: "Order of 15 June");

        using PdfDocument document = PdfDocument.Create();
        document.Pages.Add().Overlay(canvas => new SwissQrBill(bill).Draw(canvas, 0, 0));
        using PdfFile file = PdfFile.Open(document.ToArray());

        FoundQrCode found = Assert.Single(QrCodeReader.Find(file));
        QrBill read = QrBill.Parse(found.Text);
        // The bills are compared through their payloads, so any field that the QR code loses or
        // changes shows up as a different string.
        Assert.Equal(bill.ToPayload(), read.ToPayload());
        Assert.Contains("Payment part", PdfExtractor.ExtractText(file));
    }
}
