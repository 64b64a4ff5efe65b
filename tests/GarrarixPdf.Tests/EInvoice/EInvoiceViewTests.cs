/*
 * Renders the sample invoice and a validation report to PDF, extracts their text and checks it for
 * the values shown. Runs of whitespace are collapsed first, so line breaks from the layout cannot
 * split a match.
 */
using System.Text.RegularExpressions;
using Garrarix.Pdf;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.EInvoice;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Fonts;

namespace GarrarixPdf.Tests.EInvoice;

/// <summary>The readable views: the invoice composed as a PDF and the check's report as a PDF/A.</summary>
public sealed class EInvoiceViewTests
{
    private static string TextOf(byte[] pdf) => Regex.Replace(PdfExtractor.ExtractText(PdfFile.Open(pdf)), @"\s+", " ");

    [Fact]
    public void Compose_ShowsTheInvoiceAsText()
    {
        string text = TextOf(InvoiceView.Compose(InvoiceSample.Create(), InvoiceSample.View).ToArray());

        Assert.Contains("RE-2025-001", text);
        Assert.Contains("Muster GmbH", text);
        // Ten hours at 100 give 1,000, and 19 percent VAT adds 190, for a total of 1,190.00. It is
        // written with a comma for thousands and a point for decimals.
        Assert.Contains("1,190.00", text);
    }

    [Fact]
    public void ReportPdf_ListsTheBrokenRuleInTheLanguageOfTheReport()
    {
        var result = new EInvoiceValidationResult(EInvoiceProfile.EN16931,
            [new EInvoiceRuleViolation("BR-02", EInvoiceSeverity.Fatal, "An invoice shall have an invoice number (BT-1).")]);
        var report = EInvoiceReport.Create(result, EInvoiceReportLanguage.German);

        string text = TextOf(report.ToPdf(new EInvoiceReportPdfOptions { Font = OpenTypeFont.Load(InvoiceSample.DejaVuSans) }));

        // The violation's message is in English, but the German report shows a German heading with
        // the error count and a German text for BR-02.
        Assert.Contains("Fehler (1)", text);
        Assert.Contains("BR-02 Eine Rechnung muss eine Rechnungsnummer (BT-1)", text);
    }
}
