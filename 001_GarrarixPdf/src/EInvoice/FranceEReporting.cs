using System.Globalization;
using System.Xml;

using Garrarix.Pdf.Document;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.EInvoice;

/// <summary>The e-reporting message (flux 10) of France (G6.26–G6.27).</summary>
/// <remarks>
/// <para><see cref="WriteTransactions"/> builds the transactions report: the header fields of the declaration, the
/// reporting period and each reported invoice.</para>
/// <para><see cref="WritePayments"/> builds the payments report: one element per invoice whose payments are reported,
/// each with the date of the payment and its amounts per VAT rate, <see cref="FranceEReportingPayment"/>.
/// <see cref="Payment"/> spreads a payment of an invoice proportionally over the VAT breakdown of the invoice; a
/// payment spread over VAT rates that an invoice does not use takes its <see cref="FranceEReportingPaymentAmount"/>s
/// built by hand.</para>
/// </remarks>
[LicensedFeature(LicensedFeature.EInvoicing)]
public static class FranceEReporting
{
    /// <summary>The e-reporting profile identifier carried by a report (technical guide v2.0).</summary>
    public const string ProfileId = "urn.cpro.gouv.fr:1p0:ereporting";

    /// <summary>The coding scheme 0238 of a declaring Platform of Electronic Invoicing (technical guide v2.0).</summary>
    public const string PlatformScheme = "0238";

    /// <summary>The role code WK of the declaring Platform of Electronic Invoicing (technical guide v2.0).</summary>
    public const string PlatformRoleCode = "WK";

    /// <summary>The coding scheme 0223 of an identification of a business in the European Union.</summary>
    public const string EuScheme = "0223";

    /// <summary>The coding scheme 0227 of an identification of a business outside the European Union.</summary>
    public const string NonEuScheme = "0227";

    /// <summary>The validation rule of the well-formedness checks of <see cref="Validate(ReadOnlyMemory{byte}, EInvoiceReadOptions?)"/>.</summary>
    public const string SyntaxRule = "GARRARIX-FR-F10-SYNTAX";

    /// <summary>
    /// The periodic rates of the payments guide of France (v2.3), the rates reported on a payment.
    /// </summary>
    public static IReadOnlyList<decimal> Rates { get; } = FranceEReportingRules.Rates;

    /// <summary>
    /// Builds the e-reporting message, the flux 10.1 XML (G6.26).
    /// </summary>
    /// <param name="header">The message identification: the identifications of the sender and the reporting
    /// business.</param>
    /// <param name="periodStart">The first day of the period of the report.</param>
    /// <param name="periodEnd">The last day of the period of the report.</param>
    /// <param name="invoices">The invoices of the report.</param>
    /// <param name="validate">True to validate the result against the rules of France and throw
    /// <see cref="EInvoiceValidationException"/> on a broken report.</param>
    public static byte[] WriteTransactions(
        FranceEReportingHeader header,
        DateOnly periodStart,
        DateOnly periodEnd,
        IEnumerable<Invoice> invoices,
        bool validate = true)
    {
        // The licence is checked before any argument, so an unlicensed call fails the same way
        // whatever its input.
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(invoices);

        // The invoices are enumerated only once, and a null entry is rejected before any XML is
        // written.
        var issued = invoices.ToList();
        if (issued.Any(i => i is null)) {
            throw new ArgumentNullException(nameof(invoices), "The invoices hold null.");
        }

        var xml = Write(header, x => {
            x.WriteStartElement("TransactionsReport");
            Period(x, periodStart, periodEnd);
            foreach (var invoice in issued) {
                FranceEReportingXml.Invoice(x, invoice);
            }
            x.WriteEndElement();
        });
        return validate ? Checked(xml) : xml;
    }

    /// <summary>Builds the flux 10.4 message reporting the basic data of payments of invoices (technical guide
    /// v2.3 of 24 September 2025).</summary>
    /// <param name="header">The message identification.</param>
    /// <param name="periodStart">The first day of the period of reception of the payments of the report.</param>
    /// <param name="periodEnd">The last day of the period of reception of the payments of the report.</param>
    /// <param name="payments">The payments of the report, one element per invoice with the date of each payment
    /// received and the amounts of the payments per rate applied to the invoice.</param>
    /// <param name="validate">True to validate the result against the rules of France and throw
    /// <see cref="EInvoiceValidationException"/> on a broken report.</param>
    public static byte[] WritePayments(
        FranceEReportingHeader header,
        DateOnly periodStart,
        DateOnly periodEnd,
        IEnumerable<FranceEReportingPayment> payments,
        bool validate = true)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(payments);

        var reported = payments.ToList();
        // All null checks run before writing, so a bad entry never yields part of a message.
        if (reported.Any(p => p is null || p.Amounts is null || p.Amounts.Any(a => a is null))) {
            throw new ArgumentNullException(nameof(payments), "The payments hold null.");
        }

        // Each payment needs at least one amount per rate. An empty list is rejected here rather
        // than left to validation.
        if (reported.Any(p => p.Amounts.Count == 0)) {
            throw new ArgumentException("A payment has no amount (TG-36).", nameof(payments));
        }

        var xml = Write(header, x => {
            x.WriteStartElement("PaymentsReport");
            Period(x, periodStart, periodEnd);
            foreach (var payment in reported) {
                x.WriteStartElement("Invoice");
                x.WriteElementString("InvoiceID", payment.InvoiceNumber);
                x.WriteElementString("IssueDate", FranceEReportingXml.Date(payment.InvoiceIssueDate));
                // Each reported entry holds exactly one Payment with one SubTotals per amount, in
                // the order given.
                x.WriteStartElement("Payment");
                x.WriteElementString("Date", FranceEReportingXml.Date(payment.PaymentDate));
                foreach (var amount in payment.Amounts) {
                    x.WriteStartElement("SubTotals");
                    x.WriteElementString("TaxPercent", FranceEReportingXml.Rate(amount.Rate));
                    // The currency is always EUR, which matches the euro-only check in Payment.
                    x.WriteElementString("CurrencyCode", "EUR");
                    x.WriteElementString("Amount", FranceEReportingXml.Amount(amount.Amount));
                    x.WriteEndElement();
                }
                x.WriteEndElement();
                x.WriteEndElement();
            }
            x.WriteEndElement();
        });
        return validate ? Checked(xml) : xml;
    }

    /// <summary>Reports a payment of an invoice, spreading its amounts by VAT rate proportionally to the VAT breakdown
    /// of the invoice (the last rate takes the rounding remainder).</summary>
    /// <param name="invoice">The invoice whose payment is reported.</param>
    /// <param name="paidOn">The date of the payment.</param>
    /// <param name="amount">The amount of the payment, with VAT.</param>
    /// <remarks>A payment spread over VAT rates that the invoice does not use takes its amounts built by hand.</remarks>
    public static FranceEReportingPayment Payment(Invoice invoice, DateOnly paidOn, decimal amount)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(invoice);
        // A zero or negative payment is rejected. With totals of one sign, every share before the
        // last is then zero or positive.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(amount);

        // The currency is trimmed and compared without case, so " eur" passes. A null currency
        // fails.
        if (!string.Equals(invoice.Currency?.Trim(), "EUR", StringComparison.OrdinalIgnoreCase)) {
            throw new ArgumentException(
                $"The invoice is in {invoice.Currency}; the payments of Flux 10 are in euros (G6.27).",
                nameof(invoice));
        }

        // Lines without a rate are grouped at rate 0. Each group's taxable amount plus tax is its
        // amount with VAT. Groups that total zero are dropped so that they get no share. The
        // ascending order means the highest rate takes the rounding remainder.
        var rates = invoice.VatBreakdown
            .GroupBy(b => b.Rate ?? 0m)
            .Select(g => (Rate: g.Key, VatAmount: g.Sum(b => b.TaxableAmount + b.TaxAmount)))
            .Where(r => r.VatAmount != 0m)
            .OrderBy(r => r.Rate)
            .ToList();
        // Totals of differing signs across rates would give a negative share of the payment.
        if (rates.Any(r => r.VatAmount > 0m) && rates.Any(r => r.VatAmount < 0m)) {
            throw new ArgumentException(
                "The amounts with VAT of the invoice are positive at one rate and negative at another, so a "
                + "proportional split of the payment over its rates would give a negative share; build the payment "
                + "amounts per rate yourself.",
                nameof(invoice));
        }

        var total = rates.Sum(r => r.VatAmount);
        // Once zero totals are dropped and mixed signs are rejected, the remaining totals share
        // one sign. So this is reached only when the breakdown has no non-zero amount.
        if (total == 0m) {
            throw new ArgumentException(
                "The amounts with VAT of the invoice add up to zero, so the payment cannot be split over its rates.",
                nameof(invoice));
        }

        var amounts = new List<FranceEReportingPaymentAmount>(rates.Count);
        var remaining = amount;
        for (var i = 0; i < rates.Count; i++) {
            // The last rate takes what is left after rounding the others, so the shares always add
            // up to the payment exactly. For example, a payment of 100.00 on totals of 105.50 at
            // 5.5% and 120.00 at 20% (total 225.50) gives 46.78 at 5.5% and 53.22 at 20%.
            var share = i == rates.Count - 1
                ? remaining
                : Math.Round(amount * rates[i].VatAmount / total, 2, MidpointRounding.AwayFromZero);
            remaining -= share;
            amounts.Add(new FranceEReportingPaymentAmount(rates[i].Rate, share));
        }

        return new FranceEReportingPayment(invoice.Number, invoice.IssueDate, paidOn, amounts);
    }

    /// <summary>Validates the XML of an e-reporting message against the e-reporting rules of France.</summary>
    public static IReadOnlyList<EInvoiceRuleViolation> Validate(ReadOnlyMemory<byte> xml, EInvoiceReadOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);
        using var stream = EInvoiceXmlReader.OpenRead(xml);
        return FranceEReportingRules.Check(EInvoiceXmlReader.LoadDocument(stream, options));
    }

    private static byte[] Checked(byte[] xml)
    {
        var violations = Validate(xml);
        // A message with any violation is never returned; the exception carries every violation
        // found.
        return violations.Count == 0
            ? xml
            : throw new EInvoiceValidationException(new EInvoiceValidationResult(EInvoiceProfile.EN16931, violations));
    }

    private static void Period(XmlWriter x, DateOnly start, DateOnly end)
    {
        x.WriteStartElement("ReportPeriod");
        x.WriteElementString("StartDate", FranceEReportingXml.Date(start));
        x.WriteElementString("EndDate", FranceEReportingXml.Date(end));
        x.WriteEndElement();
    }

    private static byte[] Write(FranceEReportingHeader header, Action<XmlWriter> report)
    {
        using var stream = new MemoryStream();
        try {
            using var x = XmlWriter.Create(stream, XmlText.Settings);
            x.WriteStartDocument();
            x.WriteStartElement("Report");
            x.WriteStartElement("ReportDocument");
            x.WriteElementString("Id", header.Id);
            FranceEReportingXml.Optional(x, "Name", header.Name);
            x.WriteStartElement("IssueDateTime");
            x.WriteElementString("DateTimeString",
                header.IssuedAt.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
            x.WriteEndElement();
            // Every type other than Replacement is written as IN.
            x.WriteElementString("TypeCode", header.Type == FranceEReportingType.Replacement ? "RE" : "IN");
            Party(x, "Sender", header.PlatformId, PlatformScheme, header.PlatformName, PlatformRoleCode,
                header.PlatformAddress);
            // The issuer is always identified by SIREN under scheme 0002. Any role other than
            // Buyer is written as SE.
            Party(x, "Issuer", header.DeclarantSiren, "0002", header.DeclarantName,
                header.DeclarantRole == FranceDeclarantRole.Buyer ? "BY" : "SE", header.DeclarantAddress);
            x.WriteEndElement();
            report(x);
            x.WriteEndElement();
            x.WriteEndDocument();
        }
        catch (ArgumentException ex) when (ex is not ArgumentNullException) {
            throw new ArgumentException(
                "A text of the e-reporting data cannot be written as XML: " + ex.Message, ex);
        }

        // This is read after the try block, where the writer has been disposed and flushed into
        // the stream. Reading it inside the block could return incomplete XML.
        return stream.ToArray();
    }

    private static void Party(
        XmlWriter x, string element, string id, string scheme, string name, string role, string? address)
    {
        x.WriteStartElement(element);
        x.WriteStartElement("Id");
        x.WriteAttributeString("schemeId", scheme);
        // A null identifier is written as an empty element rather than omitting it.
        x.WriteString(id?.Trim() ?? string.Empty);
        x.WriteEndElement();
        x.WriteElementString("Name", name ?? string.Empty);
        x.WriteElementString("RoleCode", role);
        // The communication address is written only when it holds non-blank text, and it is
        // trimmed.
        if (!string.IsNullOrWhiteSpace(address)) {
            x.WriteStartElement("URIUniversalCommunication");
            x.WriteElementString("URIID", address.Trim());
            x.WriteEndElement();
        }

        x.WriteEndElement();
    }
}
