/*
 * Tests e-invoice conversion below the licence gate. The public conversion entry is only shown
 * refusing, while the UBL, FatturaPA and KSeF writers and readers and the term comparison are
 * called directly. Each test starts from a fresh Sample invoice with one line of 10 hours at 100
 * under a standard VAT rate. It is then either written and read back, or altered and compared.
 */
using Garrarix.Pdf.Document;
using Garrarix.Pdf.EInvoice;
using Garrarix.Pdf.Licensing;

namespace GarrarixPdf.Tests.EInvoice;

/// <summary>
/// Converting an invoice into another syntax and reporting the terms the target lost, and the national
/// readers; the public entries are behind the licence, so the work is tested at the writers, readers and
/// comparison they hand on to.
/// </summary>
public sealed class EInvoiceConversionTests
{
    /// <summary>
    /// The country goes into both addresses and vatId into the seller only. Every call returns a
    /// new invoice, so comparing two calls compares equal content held in separate objects.
    /// </summary>
    private static Invoice Sample(string country = "DE", string vatId = "DE123456789") => new()
    {
        Number = "RE-2025-001",
        IssueDate = new DateOnly(2025, 3, 1),
        DueDate = new DateOnly(2025, 3, 31),
        Seller = new Party("Muster GmbH")
        {
            VatId = vatId,
            Address = new PostalAddress(country) { Line1 = "Hauptstr. 1", City = "Berlin", PostCode = "10115" },
        },
        Buyer = new Party("Kunde AG") { Address = new PostalAddress(country) { Line1 = "Via Roma 2", City = "Hamburg", PostCode = "20095" } },
        Lines = [new InvoiceLine("Beratung", 10m, "HUR", 100m, VatCategory.Standard(19m)) { Id = "1" }],
    };

    [Fact]
    public void Conversion_IsRefusedWithoutALicence()
        => Assert.Throws<LicenseRequiredException>(() => EInvoiceConversion.Write(Sample(), EInvoiceProfile.EN16931, EInvoiceSyntax.Ubl));

    [Fact]
    public void UblConversion_ReadsBackWithNoTermLost()
    {
        using var buffer = new MemoryStream();
        UblWriter.Write(Sample(), EInvoiceProfile.EN16931, buffer);
        // Rewinds the stream the writer just filled, so the reader starts at its first byte.
        buffer.Position = 0;

        Invoice read = EInvoiceXmlReader.Read(buffer).Invoice;

        Assert.Empty(EInvoiceConversion.CompareWritten(Sample(), read));
    }

    [Fact]
    public void LostTerm_IsReportedUnderTheBusinessTermOfItsParty()
    {
        // A copy that changes only the buyer's name and reuses the address, so exactly one term
        // should differ.
        Invoice written = Sample() with { Buyer = new Party("Anderer Kunde") { Address = Sample().Buyer.Address } };

        EInvoiceTermLoss loss = Assert.Single(EInvoiceConversion.CompareWritten(Sample(), written));

        Assert.Equal("buyer.name", loss.Path);
        Assert.Equal("BT-44", loss.Term);
    }

    [Fact]
    public void FatturaPA_IsWrittenAndReadBackByTheNationalReader()
    {
        // One line of 10 × 100 = 1000 net at 22% adds 220 VAT, which gives the 1220 asserted
        // below.
        Invoice invoice = Sample("IT", "IT01234567890") with { Lines = [new InvoiceLine("Consulenza", 10m, "HUR", 100m, VatCategory.Standard(22m)) { Id = "1" }] };
        var document = FatturaPAWriter.Write(invoice, new FatturaPAWriteOptions { RecipientCode = "0000000" });

        FatturaPAInvoiceDocument read = FatturaPAReader.Read(document.Root!, signed: false);

        Assert.Equal("RE-2025-001", read.Invoice.Number);
        Assert.Equal(1220m, read.Invoice.Totals.TaxInclusive);
    }

    [Fact]
    public void FatturaPA_KeepsVatIdsWithoutACountryPrefix()
    {
        // Neither the seller's nor the buyer's VAT id has the IT prefix, and the read-back must
        // return both unchanged.
        Invoice invoice = Sample("IT", "01234567890") with { Buyer = Sample().Buyer with { VatId = "09876543210" } };

        Invoice read = FatturaPAReader.Read(FatturaPAWriter.Write(invoice, new FatturaPAWriteOptions { RecipientCode = "0000000" }).Root!, signed: false).Invoice;

        Assert.Equal("01234567890", read.Seller.VatId);
        Assert.Equal("09876543210", read.Buyer.VatId);
    }

    [Fact]
    public void Ksef_IsWrittenAndReadBackByTheNationalReader()
    {
        Invoice invoice = Sample("PL", "PL5260250274") with
        {
            Currency = "PLN",
            Lines = [new InvoiceLine("Doradztwo", 10m, "HUR", 100m, VatCategory.Standard(23m)) { Id = "1" }],
        };
        // The creation instant is set explicitly. With 23% on 1000 net, the expected total is
        // 1230.
        var document = KsefFa3Writer.Write(invoice, new KsefWriteOptions { CreatedAt = new DateTimeOffset(2025, 3, 1, 0, 0, 0, TimeSpan.Zero) });

        KsefInvoiceDocument read = KsefFa3Reader.Read(document);

        Assert.Equal("RE-2025-001", read.Invoice.Number);
        Assert.Equal(1230m, read.Invoice.Totals.TaxInclusive);
    }
}
