/*
 * Tests national e-invoice messages at their XML writers and readers, after confirming that each
 * public entry throws LicenseRequiredException. A Peppol invoice response, a French CDAR status
 * and a Spanish status are each written, parsed and read back, so the round trip must keep the
 * status, invoice number, amounts and reasons. The French e-reporting writer is checked on the XML
 * it emits for one invoice. Load turns a writer callback into the root element of the written XML.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Garrarix.Pdf.EInvoice;
using Garrarix.Pdf.Licensing;
using Garrarix.Pdf.Signatures;

namespace GarrarixPdf.Tests.EInvoice;

/// <summary>
/// The national formats and messages around an invoice: the Peppol envelope, the status messages, the
/// French CDAR and e-reporting, the Spanish SPFE and the FatturaPA signature. The public entries are
/// behind the licence, so the work is tested at the writers and readers they hand on to.
/// </summary>
public sealed class EInvoiceMessageTests
{
    /// <summary>
    /// A fixed issue time in UTC shared by the status messages, so every run writes the same
    /// timestamps.
    /// </summary>
    private static readonly DateTimeOffset Morning = new(2025, 3, 20, 9, 15, 0, TimeSpan.Zero);

    [Fact]
    public void NationalMessages_AreRefusedWithoutALicence()
    {
        Assert.Throws<LicenseRequiredException>(() => PeppolSbdh.Wrap("<Invoice/>"u8.ToArray(), "DE"));
        // Null messages still raise LicenseRequiredException rather than a null error, so the
        // licence check comes before any use of the arguments.
        Assert.Throws<LicenseRequiredException>(() => InvoiceStatusXml.Write(null!, InvoiceStatusSyntax.PeppolInvoiceResponse));
        Assert.Throws<LicenseRequiredException>(() => FranceCdar.Write(null!));
        Assert.Throws<LicenseRequiredException>(() => FranceEReporting.WriteTransactions(null!, default, default, []));
        Assert.Throws<LicenseRequiredException>(() => SpainSpfe.WriteHeader(null!));
        // SignAsync returns a task, so the returned assertion task is waited on here to make its
        // failure count in this non-async test.
        Assert.ThrowsAsync<LicenseRequiredException>(() => FatturaPAInvoice.SignAsync("<p:FatturaElettronica/>"u8.ToArray(), (CadesSignatureRequest)null!)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// XDocument.Load reads the stream in full, so the returned element stays usable after the
    /// buffer is disposed.
    /// </summary>
    private static XElement Load(Action<Stream> write)
    {
        using var buffer = new MemoryStream();
        write(buffer);
        buffer.Position = 0;
        return XDocument.Load(buffer).Root!;
    }

    [Fact]
    public void PeppolInvoiceResponse_CarriesTheRefusalAndItsReason()
    {
        var message = new InvoiceStatusMessage
        {
            Status = InvoiceStatus.Refused, MessageId = "IR-1", IssuedAt = Morning,
            InvoiceNumber = "RE-2025-001", InvoiceTypeCode = "380",
            Sender = new InvoiceStatusParty("Kunde AG") { EndpointId = new ElectronicAddress("4000001000005", "0088") },
            Receiver = new InvoiceStatusParty("Muster GmbH") { EndpointId = new ElectronicAddress("4000001000012", "0088") },
            Reasons = [new InvoiceStatusReason("REF", "The order is unknown.")],
        };

        var root = Load(stream => PeppolResponseXml.Write(message, stream));
        InvoiceStatusMessage read = PeppolResponseXml.Read(root).Message;

        XNamespace cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        // Refused is written as the response code RE in the UBL basic components namespace.
        Assert.Equal("RE", root.Descendants(cbc + "ResponseCode").Single().Value);
        Assert.Equal(InvoiceStatus.Refused, read.Status);
        Assert.Equal("RE-2025-001", read.InvoiceNumber);
        // Each reason keeps its code and text together through the round trip.
        Assert.Equal(("REF", "The order is unknown."), (read.Reasons[0].Code, read.Reasons[0].Text));
    }

    [Fact]
    public void FranceCdar_CollectedStatusReadsBackWithItsPaidAmounts()
    {
        var message = new FranceStatusMessage
        {
            InvoiceNumber = "RE-2025-001", InvoiceIssueDate = new DateOnly(2025, 3, 1),
            StatusCode = FranceStatus.Collected, StatusDate = Morning, MessageId = "CDV-1",
            Issuer = FranceStatusParty.Siren("732829320", FranceStatusParty.SellerRole),
            PaymentDate = new DateOnly(2025, 3, 20),
            PaidAmounts = [new FranceStatusAmount(20m, 1200m)],
        };
        using var buffer = new MemoryStream();
        FranceCdarXml.Write(message, buffer);

        // Read returns the message together with any violations; an empty list means the written
        // CDAR passes the reader's own checks.
        var (read, violations) = FranceCdarXml.Read(buffer.ToArray(), EInvoiceReadOptions.Default);

        Assert.Empty(violations);
        Assert.Equal(FranceStatus.Collected, read!.StatusCode);
        Assert.Equal(new DateOnly(2025, 3, 20), read.PaymentDate);
        // The assertion needs FranceStatusAmount to compare equal by its two values.
        Assert.Equal(new FranceStatusAmount(20m, 1200m), Assert.Single(read.PaidAmounts));
    }

    [Fact]
    public void FranceEReporting_ReportsTheInvoiceWithItsVatSubtotal()
    {
        var text = new StringBuilder();
        // Disposing the writer flushes it before the text is read; Invoice writes one element,
        // which is parsed as the root.
        using (var writer = XmlWriter.Create(text))
        {
            FranceEReportingXml.Invoice(writer, InvoiceSample.Create());
        }
        var invoice = XElement.Parse(text.ToString());

        Assert.Equal("RE-2025-001", invoice.Element("ID")!.Value);
        // Dates are written as yyyyMMdd and amounts with two decimals: 1000.00 net, 190.00 VAT in
        // category S at rate 19.
        Assert.Equal("20250301", invoice.Element("IssueDate")!.Value);
        Assert.Equal("1000.00", invoice.Element("MonetaryTotal")!.Element("TaxExclusiveAmount")!.Value);
        var subtotal = invoice.Element("TaxSubTotal")!;
        Assert.Equal(("190.00", "S", "19"), (subtotal.Element("TaxAmount")!.Value,
            subtotal.Element("TaxCategory")!.Element("Code")!.Value, subtotal.Element("TaxCategory")!.Element("Percent")!.Value));
    }

    [Fact]
    public void SpainStatus_RejectionWithoutReasonTakesTheDefaultCode()
    {
        // No Reasons are set, so the reason code 01 read back below has to be supplied by the
        // writer for a refusal.
        var message = new InvoiceStatusMessage
        {
            Status = InvoiceStatus.Refused, MessageId = "ES-1", IssuedAt = Morning,
            InvoiceNumber = "F-2025-7", InvoiceIssueDate = new DateOnly(2025, 3, 1), EffectiveDate = new DateOnly(2025, 3, 20),
            InvoiceIssuer = new InvoiceStatusParty("Ejemplo SL") { Identifier = new PartyIdentifier("B12345678") },
        };

        var root = Load(stream => SpainStatusXml.Write(message, stream));
        // ReadAll can return several messages; this document must hold exactly one.
        InvoiceStatusMessage read = Assert.Single(SpainStatusXml.ReadAll(root)).Message;

        Assert.Equal(InvoiceStatus.Refused, read.Status);
        Assert.Equal("01", Assert.Single(read.Reasons).Code);
        Assert.Equal("B12345678", read.InvoiceIssuer!.Identifier!.Value);
    }
}
