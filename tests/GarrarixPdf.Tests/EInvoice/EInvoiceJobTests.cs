/*
 * Builds one sample invoice and tests e-invoicing at the internal writer, schema check and reader,
 * after showing that the licensed EInvoiceXml entry refuses without a licence. The CII output must
 * pass the schemas and read back with its number and gross total. An added unknown element must
 * make the schema check report errors. The HTML view must format the gross total in the number
 * style of its language.
 */
using System.Xml.Linq;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.EInvoice;
using Garrarix.Pdf.Licensing;

namespace GarrarixPdf.Tests.EInvoice;

/// <summary>
/// Writing an e-invoice, checking it against the schemas and reading it back; the public entries
/// are behind the licence, so the work is tested at the writer, schema check and reader they hand on to.
/// </summary>
public sealed class EInvoiceJobTests
{
    /// <summary>
    /// One line of 10 HUR at 100 with 19 percent standard VAT: 1000 net, 190 tax and 1190 gross,
    /// the total the read-back and view tests expect.
    /// </summary>
    private static Invoice Sample() => new()
    {
        Number = "RE-2025-001",
        IssueDate = new DateOnly(2025, 3, 1),
        DueDate = new DateOnly(2025, 3, 31),
        Seller = new Party("Muster GmbH")
        {
            VatId = "DE123456789",
            Address = new PostalAddress("DE") { Line1 = "Hauptstr. 1", City = "Berlin", PostCode = "10115" },
        },
        Buyer = new Party("Kunde AG") { Address = new PostalAddress("DE") { City = "Hamburg", PostCode = "20095" } },
        Lines = [new InvoiceLine("Beratung", 10m, "HUR", 100m, VatCategory.Standard(19m)) { Id = "1" }],
    };

    [Fact]
    public void Write_IsRefusedWithoutALicence()
        => Assert.Throws<LicenseRequiredException>(() => EInvoiceXml.Write(Sample(), EInvoiceProfile.EN16931));

    [Fact]
    public void CiiInvoice_PassesItsSchemaAndReadsBack()
    {
        using var buffer = new MemoryStream();
        CiiWriter.Write(Sample(), EInvoiceProfile.EN16931, buffer);

        // Rewind before each read, since writing leaves the stream positioned at its end.
        buffer.Position = 0;
        XDocument document = EInvoiceXmlReader.LoadDocument(buffer);
        Assert.Empty(EInvoiceSchemas.Validate(document));

        buffer.Position = 0;
        EInvoiceXmlDocument read = EInvoiceXmlReader.Read(buffer);
        Assert.Equal("RE-2025-001", read.Invoice.Number);
        Assert.Equal(1190m, read.Invoice.Totals.TaxInclusive);
    }

    [Fact]
    public void SchemaCheck_ReportsAnElementTheSyntaxDoesNotHave()
    {
        using var buffer = new MemoryStream();
        CiiWriter.Write(Sample(), EInvoiceProfile.EN16931, buffer);
        buffer.Position = 0;
        XDocument document = EInvoiceXmlReader.LoadDocument(buffer);
        // The element is added in the CII namespace, so it is checked against the CII schema,
        // which does not declare it.
        document.Root!.Add(new XElement(XName.Get("Unknown", EInvoiceSchemas.CiiNamespace)));

        Assert.NotEmpty(EInvoiceSchemas.Validate(document));
    }

    [Fact]
    public void View_ShowsTheInvoiceInTheNumbersOfItsLanguage()
    {
        string german = InvoiceView.ToHtml(Sample(), new InvoiceViewOptions { Language = InvoiceViewLanguage.German });
        string english = InvoiceView.ToHtml(Sample(), new InvoiceViewOptions { Language = InvoiceViewLanguage.English });

        // German groups thousands with dots and uses a decimal comma, English does the reverse;
        // both show the same gross total.
        Assert.Contains("1.190,00", german);
        Assert.Contains("1,190.00", english);
    }
}
