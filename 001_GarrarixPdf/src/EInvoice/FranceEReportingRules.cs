/*
 * Validates an XML e-reporting transmission and returns a list of rule violations, where an empty
 * list means no rule failed. Check first requires a Report root and a ReportDocument header, and
 * stops at once if either is missing. Otherwise it runs the header checks and then walks the
 * TransactionsReport or the PaymentsReport, handing each invoice, daily transactions block and
 * payment to its own method. Those methods share small helpers for identifiers, dates, countries,
 * currencies, rates, amounts and breakdown sums. Every helper appends to the one list passed down,
 * so a single document can collect many violations. No state is kept between calls beyond the
 * static code tables and the generated regexes.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The controls of a French e-reporting transmission (Flux 10), to the letter of the specifications and of the
/// Schematron rules: the transmission (TB-0), its period and its identifiers; each invoice (TG-2) with its
/// frame, its parties, its lines and its totals; the transactions (TG-32) and the payments (TG-34), with the
/// codes of the public billing surface.
/// </summary>
internal static partial class FranceEReportingRules
{
    /// <summary>The allowed VAT rates (BT-119, BT-152), in percent.</summary>
    public static readonly IReadOnlyList<decimal> Rates = [0m, 0.9m, 1.05m, 1.75m, 2.1m, 5.5m, 7m, 8.5m, 9.2m, 9.6m, 10m, 13m, 19.6m, 20m, 20.6m];

    /// <summary>
    /// Invoice type codes accepted by Invoice under G1.01; a missing TypeCode gives null, which no
    /// entry matches, so it fails as well.
    /// </summary>
    private static readonly string[] TypeCodes = ["261", "380", "381", "384", "386", "389", "393", "396", "471", "472", "473", "500", "501", "502", "503"];
    /// <summary>
    /// Billing frames accepted under G1.02; as with the type codes, an invoice with no
    /// BusinessProcess/ID fails.
    /// </summary>
    private static readonly string[] Frames = ["B1", "S1", "M1", "B2", "S2", "M2", "B4", "S4", "M4", "S5", "S6", "B7", "S7"];
    private static readonly string[] CategoryCodes = ["S", "E", "AE", "K", "G", "O", "Z"];
    /// <summary>
    /// VAT due date codes, shared by the invoice check and the daily transactions check; that
    /// element is optional in both.
    /// </summary>
    private static readonly string[] TaxDueCodes = ["5", "29", "72", "3", "35", "432"];
    /// <summary>
    /// Schemes allowed on a party CompanyId; Party then checks the value's shape against the scheme
    /// it names.
    /// </summary>
    private static readonly string[] PartySchemes = ["0002", "0223", "0227", "0228", "0229"];
    /// <summary>
    /// Type codes that Invoice treats as credit notes, which need a preceding invoice with a date,
    /// either in the header or on every line.
    /// </summary>
    private static readonly string[] CreditNoteCodes = ["261", "381", "396", "502", "503"];
    /// <summary>
    /// Type codes that Invoice treats as corrected invoices, which need exactly one header
    /// ReferencedDocument that has an IssueDate.
    /// </summary>
    private static readonly string[] CorrectedCodes = ["384", "471", "472", "473"];

    /// <summary>
    /// Returns early only when the root or the header is missing; every later failure is recorded
    /// and checking goes on.
    /// </summary>
    public static IReadOnlyList<EInvoiceRuleViolation> Check(XDocument document)
    {
        var violations = new List<EInvoiceRuleViolation>();
        var root = document.Root;
        // XName.Get with one argument has no namespace, so a Report element in any XML namespace
        // does not match and is reported here.
        if (root == null || root.Name != XName.Get("Report"))
        {
            violations.Add(Fail("GARRARIX-FR-F10-SYNTAX", $"The root element is {root?.Name.ToString() ?? "missing"}, not Report (TB-0) of Flux 10."));
            return violations;
        }

        var head = root.Element("ReportDocument");
        if (head == null)
        {
            violations.Add(Fail("GARRARIX-FR-F10-SYNTAX", "The transmission has no ReportDocument (TB-1)."));
            return violations;
        }
        Header(head, violations);

        var transactions = root.Element("TransactionsReport");
        var payments = root.Element("PaymentsReport");
        // Both reports or neither is reported under G6.29, but checking continues, and if both are
        // present each is checked below.
        if ((transactions != null ? 1 : 0) + (payments != null ? 1 : 0) != 1)
        {
            violations.Add(Fail("G6.29", "The transmission must hold exactly one report: transactions (TB-2) or payments (TB-3), not both."));
        }

        if (transactions != null)
        {
            Period(transactions, "transmission period", violations);
            // Elements are looked up by their names with no namespace, so only unqualified Invoice
            // and Transactions children are checked.
            foreach (var invoice in transactions.Elements("Invoice"))
            {
                Invoice(invoice, violations);
            }
            foreach (var day in transactions.Elements("Transactions"))
            {
                Transactions(day, violations);
            }
        }
        if (payments != null)
        {
            Period(payments, "payment period", violations);
            // Paid invoices get only the number, date and payment checks, not the full invoice
            // rules that Invoice applies.
            foreach (var paid in payments.Elements("Invoice"))
            {
                Identifier(paid.Element("InvoiceID"), "invoice number of a payment", violations);
                DateValue(paid.Element("IssueDate"), "issue date of a paid invoice", violations);
                foreach (var payment in paid.Elements("Payment"))
                {
                    PaymentBlock(payment, violations);
                }
            }
            foreach (var group in payments.Elements("Transactions"))
            {
                foreach (var payment in group.Elements("Payment"))
                {
                    PaymentBlock(payment, violations);
                }
            }
        }
        return violations;
    }

    /// <summary>
    /// Checks the transmission identifier, its timestamp, its type and the sender and declarant
    /// blocks; each missing mandatory element is reported as a syntax failure.
    /// </summary>
    private static void Header(XElement head, List<EInvoiceRuleViolation> v)
    {
        var id = head.Element("Id");
        if (id == null) v.Add(Fail("GARRARIX-FR-F10-SYNTAX", "The transmission has no identifier (TT-1)."));
        else IdentifierRule(id.Value, "G1.104", "transmission identifier", 50, v);

        // Year reads the first four characters as digits, so it is reached only after the 14-digit
        // match has succeeded.
        var issued = head.Element("IssueDateTime")?.Element("DateTimeString");
        if (issued == null) v.Add(Fail("GARRARIX-FR-F10-SYNTAX", "The transmission has no date and time (TT-3)."));
        else if (!Digits14().IsMatch(issued.Value)) v.Add(Fail("G7.53", $"The date and time of the transmission '{issued.Value}' is not in the form YYYYMMDDHHMMSS."));
        else Year(issued.Value, "date and time of the transmission", v);

        var type = head.Element("TypeCode")?.Value;
        // A missing TypeCode gives null, which is neither IN nor RE, so it is reported with an
        // empty value in the message.
        if (type is not ("IN" or "RE")) v.Add(Fail("G8.01", $"The transmission type '{type}' is not IN (initial) or RE (replacement)."));

        var sender = head.Element("Sender");
        var platform = sender?.Element("Id");
        if (platform == null) v.Add(Fail("GARRARIX-FR-F10-SYNTAX", "The transmission has no sender identifier (TT-8)."));
        else
        {
            // Casting a missing attribute to string? gives null, so an absent schemeId fails this
            // check just like a wrong one.
            if ((string?)platform.Attribute("schemeId") != "0238")
                v.Add(Fail("G6.22", "The identifier scheme of the sender must be 0238, an approved platform."));
            // Only the length is checked here, so any four characters pass.
            if (platform.Value.Length != 4)
                v.Add(Fail("G6.22", $"The platform number of the sender '{platform.Value}' must have exactly 4 characters."));
        }
        var senderRole = sender?.Element("RoleCode")?.Value;
        // The role code is optional; it is checked only when present.
        if (senderRole != null && senderRole != "WK")
            v.Add(Fail("G7.51", $"The role code of the sender '{senderRole}' must be WK, an approved platform."));

        var issuer = head.Element("Issuer");
        var declarant = issuer?.Element("Id");
        if (declarant == null) v.Add(Fail("GARRARIX-FR-F10-SYNTAX", "The transmission has no declarant identifier (TT-13)."));
        else
        {
            if ((string?)declarant.Attribute("schemeId") != "0002")
                v.Add(Fail("G6.26", "The identifier scheme of the declarant must be 0002, a SIREN number."));
            // The value must be exactly nine ASCII digits, with nothing before or after them.
            if (!Digits9().IsMatch(declarant.Value))
                v.Add(Fail("G6.26", $"The SIREN number of the declarant '{declarant.Value}' must have exactly 9 digits."));
        }
        var issuerRole = issuer?.Element("RoleCode")?.Value;
        if (issuerRole != null && issuerRole is not ("BY" or "SE"))
            v.Add(Fail("G7.52", $"The role code of the declarant '{issuerRole}' must be BY (buyer) or SE (seller)."));
    }

    /// <summary>
    /// Used for both the transmission period and the payment period; the what text names which one
    /// in each message.
    /// </summary>
    private static void Period(XElement report, string what, List<EInvoiceRuleViolation> v)
    {
        var period = report.Element("ReportPeriod");
        if (period == null)
        {
            v.Add(Fail("GARRARIX-FR-F10-SYNTAX", $"The report has no {what} (TG-7, TG-33)."));
            return;
        }
        DatePair(period, what, v);
    }

    private static void DatePair(XElement period, string what, List<EInvoiceRuleViolation> v)
    {
        var start = period.Element("StartDate");
        var end = period.Element("EndDate");
        DateValue(start, "start of the " + what, v);
        DateValue(end, "end of the " + what, v);
        // Ordinal comparison orders YYYYMMDD strings by date, for example 20240131 is after
        // 20240101, and equal dates fail; it runs even when either value failed its format check.
        if (start != null && end != null && string.CompareOrdinal(end.Value, start.Value) <= 0)
            v.Add(Fail("G6.25", $"The end of the {what} ({end.Value}) must be after its start ({start.Value})."));
    }

    /// <summary>
    /// Checks one invoice of the transactions report: its header codes, preceding invoices,
    /// parties, deliveries, allowances, totals, VAT breakdown and then each line.
    /// </summary>
    private static void Invoice(XElement invoice, List<EInvoiceRuleViolation> v)
    {
        var number = invoice.Element("ID")?.Value;
        // Prefix for every message below, so that a violation can be traced to its invoice number.
        var subject = number == null ? "An invoice" : $"Invoice {number}";

        Identifier(invoice.Element("ID"), "invoice number", v);
        DateValue(invoice.Element("IssueDate"), "issue date of the invoice", v);
        DateValue(invoice.Element("DueDate"), "due date of the invoice", v);
        var typeCode = invoice.Element("TypeCode")?.Value;
        if (!TypeCodes.Contains(typeCode)) v.Add(Fail("G1.01", $"{subject}: the invoice type '{typeCode}' is not allowed."));
        Currency(invoice.Element("CurrencyCode"), v);

        var frame = invoice.Element("BusinessProcess")?.Element("ID")?.Value;
        if (!Frames.Contains(frame)) v.Add(Fail("G1.02", $"{subject}: the billing frame '{frame}' is not allowed; give the invoice its French billing frame (BT-23), such as B1."));
        // Pattern or binds before &&, so this reads: the frame is B4, S4 or M4, and the type is
        // 386, 500 or 503.
        if (frame is "B4" or "S4" or "M4" && (typeCode is "386" or "500" or "503"))
            v.Add(Fail("G1.60", $"{subject}: a prepayment invoice ({typeCode}) is not allowed with the billing frame {frame}."));

        var profile = invoice.Element("BusinessProcess")?.Element("TypeID")?.Value;
        // The profile identifier is optional; only a present, different value is reported.
        if (profile != null && profile != "urn.cpro.gouv.fr:1p0:ereporting")
            v.Add(Fail("S1.12", $"{subject}: the profile identifier '{profile}' must be urn.cpro.gouv.fr:1p0:ereporting."));

        var dueDateType = invoice.Element("TaxDueDateTypeCode")?.Value;
        if (dueDateType != null && !TaxDueCodes.Contains(dueDateType))
            v.Add(Fail("P1.11", $"{subject}: the VAT due date code '{dueDateType}' is not one of UNTDID 2475 (5, 29, 72) or UNTDID 2005 (3, 35, 432)."));

        var summaries = invoice.Elements("TaxSubTotal").ToList();
        // This list of credit note codes is narrower than CreditNoteCodes: 502 and 503 may not use
        // this exemption code.
        if (summaries.Any(s => s.Element("TaxCategory")?.Element("TaxExemptionReasonCode")?.Value == "VATEX-FR-CNWVAT")
            && typeCode is not ("261" or "381" or "396"))
            v.Add(Fail("G6.21", $"{subject}: the code VATEX-FR-CNWVAT is only for credit notes (261, 381, 396)."));

        var preceding = invoice.Elements("ReferencedDocument").ToList();
        // Count != 1 short-circuits the or, so preceding[0] is read only when exactly one
        // reference exists.
        if (CorrectedCodes.Contains(typeCode) && (preceding.Count != 1 || preceding[0].Element("IssueDate") == null))
            v.Add(Fail("G1.32", $"{subject}: a corrected invoice needs exactly one preceding invoice with its date."));

        var lines = invoice.Elements("Line").ToList();
        if (CreditNoteCodes.Contains(typeCode))
        {
            // True when any header reference carries an IssueDate; the reference's ID is not
            // required here.
            var inHeader = preceding.Count >= 1 && preceding.Any(r => r.Element("IssueDate") != null);
            // Requires at least one line and, on every line, a reference with both ID and
            // IssueDate; for example, three lines with one reference missing make this false.
            var onLines = lines.Count > 0 && lines.All(l =>
            {
                var reference = l.Element("ReferencedDocument");
                return reference != null && reference.Element("ID") != null && reference.Element("IssueDate") != null;
            });
            if (!inHeader && !onLines)
                v.Add(Fail("G1.32", $"{subject}: a credit note needs at least one preceding invoice with its date, in the header or on every line."));
        }
        foreach (var document in preceding)
        {
            Identifier(document.Element("ID"), "number of the preceding invoice", v);
            DateValue(document.Element("IssueDate"), "date of the preceding invoice", v);
        }

        var seller = invoice.Element("Seller");
        var buyer = invoice.Element("Buyer");
        // Applies to every invoice in the transactions report, whatever its parties' countries.
        if (buyer?.Element("CompanyId") == null)
            v.Add(Fail("G6.28", $"{subject}: the buyer identifier is mandatory for an international business-to-business transmission."));
        // Party returns without checks when the element is absent, so a missing seller adds no
        // violation here.
        Party(seller, "seller", subject, v);
        Party(buyer, "buyer", subject, v);
        // Any single breakdown in category E is enough to require a VAT identifier for the seller
        // or its tax representative.
        if (summaries.Any(s => s.Element("TaxCategory")?.Element("Code")?.Value == "E"))
        {
            if (seller?.Element("TaxRegistrationId") == null && invoice.Element("SellerTaxRepresentative")?.Element("TaxRegistrationId") == null)
                v.Add(Fail("G1.102", $"{subject}: the VAT identifier of the seller or of its tax representative is mandatory with the VAT category E."));
        }

        foreach (var delivery in invoice.Elements("Delivery"))
        {
            DateValue(delivery.Element("Date"), "delivery date", v);
            Country(delivery.Element("Location")?.Element("CountryId"), "country of delivery", v);
        }
        var period = invoice.Element("InvoicePeriod");
        if (period != null) DatePair(period, "invoicing period", v);
        // Document-level allowances and charges: the category and rate are checked only when
        // present, and the amount may be negative with up to two decimals.
        foreach (var allowance in invoice.Elements("AllowanceCharge"))
        {
            var category = allowance.Element("TaxCategoryCode")?.Value;
            if (category != null && !CategoryCodes.Contains(category))
                v.Add(Fail("G2.31", $"{subject}: the VAT category '{category}' of an allowance or charge is not one of S, E, AE, K, G, O, Z."));
            RateValue(allowance.Element("TaxPercent"), "VAT rate of an allowance or charge", v);
            AmountValue(allowance.Element("Amount"), "G1.14", "amount of an allowance or charge", signed: true, 2, v);
        }

        var totals = invoice.Element("MonetaryTotal");
        AmountValue(totals?.Element("TaxExclusiveAmount"), "G1.14", "total without VAT", signed: true, 2, v);
        var vatTotal = totals?.Element("TaxAmount");
        // A missing CurrencyCode attribute also fails, since the cast gives null.
        if (vatTotal != null && (string?)vatTotal.Attribute("CurrencyCode") != "EUR")
            v.Add(Fail("G6.23", $"{subject}: the total VAT must be in euros (CurrencyCode EUR)."));
        AmountValue(vatTotal, "G1.14", "total VAT", signed: true, 2, v);

        foreach (var summary in summaries)
        {
            var taxCategory = summary.Element("TaxCategory");
            var category = taxCategory?.Element("Code")?.Value;
            if (category != null && !CategoryCodes.Contains(category))
                v.Add(Fail("G2.31", $"{subject}: the VAT category '{category}' is not one of S, E, AE, K, G, O, Z."));
            RateValue(taxCategory?.Element("Percent"), "VAT rate", v);
            // The category Code equals E here, so taxCategory cannot be null on the right side of
            // the &&.
            if (taxCategory?.Element("Code")?.Value == "E"
                && (taxCategory.Element("TaxExemptionReasonCode") == null || taxCategory.Element("TaxExemptionReason") == null))
                v.Add(Fail("G1.40", $"{subject}: the exemption reason code and text are mandatory with the VAT category E."));
            AmountValue(summary.Element("TaxableAmount"), "G1.14", "taxable amount", signed: true, 2, v);
            AmountValue(summary.Element("TaxAmount"), "G1.14", "VAT amount", signed: true, 2, v);
        }

        // The totals are compared with the breakdown sums only for euro invoices; other currencies
        // skip G1.53.
        if (invoice.Element("CurrencyCode")?.Value == "EUR")
        {
            Sum(totals?.Element("TaxExclusiveAmount"), summaries.Select(s => s.Element("TaxableAmount")), subject + ": the total without VAT", v);
            Sum(vatTotal, summaries.Select(s => s.Element("TaxAmount")), subject + ": the total VAT", v);
        }

        // Lines are checked last, so their violations follow those of the invoice header in the
        // list.
        foreach (var line in lines) Line(line, v);
    }

    /// <summary>
    /// Checks one invoice line: its period, delivery country, allowances, quantity, price breakdown
    /// and optional preceding invoice.
    /// </summary>
    private static void Line(XElement line, List<EInvoiceRuleViolation> v)
    {
        var period = line.Element("InvoicePeriod");
        if (period != null) DatePair(period, "line period", v);
        Country(line.Element("Delivery")?.Element("Location")?.Element("CountryId"), "country of delivery of a line", v);
        foreach (var allowance in line.Elements("AllowanceCharge"))
            AmountValue(allowance.Element("Amount"), "G1.14", "amount of a line allowance or charge", signed: true, 2, v);
        // The quantity may be negative and may carry up to four decimals, unlike the two allowed
        // for amounts.
        AmountValue(line.Element("BilledQuantity"), "G1.15", "billed quantity", signed: true, 4, v);
        var price = line.Element("Price");
        var net = price?.Element("PriceAmount");
        var discount = price?.Element("AllowanceChargeAmount");
        var gross = price?.Element("AllowanceChargeBaseAmount");
        // The single & makes all three AmountValue calls run and report before && decides; null
        // checks are still needed because AmountValue returns true for a missing element. Example:
        // gross 10.00, discount 2.50, net 7.52 differ by 0.02, which exceeds 0.01 and fails.
        if (AmountValue(net, "G1.16", "net price", signed: false, 6, v)
            & AmountValue(discount, "G1.16", "price discount", signed: false, 6, v)
            & AmountValue(gross, "G1.16", "gross price", signed: false, 6, v)
            && net != null && discount != null && gross != null
            && Math.Abs(Number(net) - (Number(gross) - Number(discount))) > 0.01m)
            v.Add(Fail("G1.55", $"The net price {net.Value} must be the gross price {gross.Value} less the discount {discount.Value} (tolerance 0.01)."));
        // Only the first ReferencedDocument of a line is checked.
        var reference = line.Element("ReferencedDocument");
        if (reference != null)
        {
            Identifier(reference.Element("ID"), "number of the preceding invoice of a line", v);
            DateValue(reference.Element("IssueDate"), "date of the preceding invoice of a line", v);
        }
    }

    /// <summary>
    /// Checks one Transactions block of the transactions report: date, currency, category, due date
    /// code, totals and VAT breakdown.
    /// </summary>
    private static void Transactions(XElement day, List<EInvoiceRuleViolation> v)
    {
        DateValue(day.Element("Date"), "date of the transactions", v);
        Currency(day.Element("TransactionsCurrency"), v);
        var category = day.Element("CategoryCode")?.Value;
        // The category code is optional; only a present value outside the four codes is reported.
        if (category != null && category is not ("TLB1" or "TPS1" or "TNT1" or "TMA1"))
            v.Add(Fail("G1.68", $"The transaction category '{category}' is not TLB1, TPS1, TNT1 or TMA1."));
        var dueDateType = day.Element("TaxDueDateTypeCode")?.Value;
        if (dueDateType != null && !TaxDueCodes.Contains(dueDateType))
            v.Add(Fail("P1.11", $"The VAT due date code '{dueDateType}' of the transactions is not one of UNTDID 2475 or UNTDID 2005."));
        AmountValue(day.Element("TaxExclusiveAmount"), "G1.14", "total of the transactions without VAT", signed: true, 2, v);
        AmountValue(day.Element("TaxTotal"), "G1.14", "VAT of the transactions", signed: true, 2, v);
        // The breakdown here is read from TaxSubtotal children, and each one's VAT is read from
        // its TaxTotal element.
        var summaries = day.Elements("TaxSubtotal").ToList();
        foreach (var summary in summaries)
        {
            RateValue(summary.Element("TaxPercent"), "VAT rate of the transactions", v);
            AmountValue(summary.Element("TaxableAmount"), "G1.14", "taxable amount of the transactions", signed: true, 2, v);
            AmountValue(summary.Element("TaxTotal"), "G1.14", "VAT amount of the transactions", signed: true, 2, v);
        }
        // As for invoices, totals are compared with the breakdown only when the currency is EUR.
        if (day.Element("TransactionsCurrency")?.Value == "EUR")
        {
            Sum(day.Element("TaxExclusiveAmount"), summaries.Select(s => s.Element("TaxableAmount")), "The total of the transactions without VAT", v);
            Sum(day.Element("TaxTotal"), summaries.Select(s => s.Element("TaxTotal")), "The VAT of the transactions", v);
        }
    }

    /// <summary>
    /// Checks one payment: its date and, for each subtotal, the rate, the currency and the amount
    /// received.
    /// </summary>
    private static void PaymentBlock(XElement payment, List<EInvoiceRuleViolation> v)
    {
        DateValue(payment.Element("Date"), "payment date", v);
        foreach (var sub in payment.Elements("SubTotals"))
        {
            RateValue(sub.Element("TaxPercent"), "VAT rate of a payment", v);
            var currency = sub.Element("CurrencyCode");
            if (currency != null)
            {
                Currency(currency, v);
                // A malformed code is already reported by Currency under G1.10, so G6.27 is added
                // only for a well-formed code other than EUR.
                if (CurrencyPattern().IsMatch(currency.Value) && currency.Value != "EUR")
                    v.Add(Fail("G6.27", $"The amount received must be in euros, not {currency.Value}."));
            }
            // The amount received must be non-negative, with up to six decimals.
            AmountValue(sub.Element("Amount"), "G1.16", "amount received", signed: false, 6, v);
        }
    }

    /// <summary>
    /// Checks a seller or buyer block: the CompanyId scheme and its value format, the VAT
    /// identifier's qualifier and the postal country.
    /// </summary>
    private static void Party(XElement? party, string role, string where, List<EInvoiceRuleViolation> v)
    {
        // Absent parties are skipped; the caller checks separately that the buyer identifier
        // exists.
        if (party == null) return;
        var companyId = party.Element("CompanyId");
        if (companyId != null)
        {
            var scheme = (string?)companyId.Attribute("schemeId");
            var value = companyId.Value;
            // A missing schemeId gives null, which is not in PartySchemes, so it fails here and
            // the format check is skipped.
            if (!PartySchemes.Contains(scheme))
                v.Add(Fail("G2.19", $"{where}: the identifier scheme of the {role} '{scheme}' is not 0002, 0223, 0227, 0228 or 0229."));
            else if (!(scheme switch
            {
                "0002" or "0229" => Digits9().IsMatch(value),
                "0223" or "0227" => value.Length <= 18,
                "0228" => Digits9Or10().IsMatch(value),
                _ => true
            })) v.Add(Fail("G2.19", $"{where}: the identifier of the {role} '{value}' does not fit its scheme {scheme}."));
            // Runs whether or not the value fit its scheme, so a SIREN-type party without a VAT
            // identifier is reported either way.
            if (scheme is "0002" or "0223" && party.Element("TaxRegistrationId") == null)
                v.Add(Fail("G2.33", $"{where}: the VAT identifier of the {role} is mandatory with the identifier scheme {scheme}."));
        }
        var tax = party.Element("TaxRegistrationId");
        // The qualifier is checked whenever a VAT identifier is present, independently of the
        // CompanyId checks above.
        if (tax != null && (string?)tax.Attribute("qualifyingId") != "VAT")
            v.Add(Fail("G2.33", $"{where}: the qualifier of the VAT identifier of the {role} must be VAT."));
        Country(party.Element("PostalAddress")?.Element("CountryId"), "country of the " + role, v);
    }

    /// <summary>
    /// Applies the 35-character G1.05 rule to invoice and reference numbers; the transmission
    /// identifier uses IdentifierRule directly with 50 and G1.104.
    /// </summary>
    private static void Identifier(XElement? element, string what, List<EInvoiceRuleViolation> v)
    {
        if (element != null) IdentifierRule(element.Value, "G1.05", what, 35, v);
    }

    /// <summary>
    /// Each test is independent, so one value can add several violations; for example, " A  B"
    /// fails both the edge-space and the double-space tests.
    /// </summary>
    private static void IdentifierRule(string value, string rule, string what, int length, List<EInvoiceRuleViolation> v)
    {
        if (value.Length > length) v.Add(Fail(rule, $"The {what} '{value}' is longer than {length} characters."));
        if (value.StartsWith(' ') || value.EndsWith(' ')) v.Add(Fail(rule, $"The {what} '{value}' starts or ends with a space."));
        if (value.Contains("  ", StringComparison.Ordinal)) v.Add(Fail(rule, $"The {what} '{value}' has two spaces in a row."));
        // The pattern needs at least one character, so an empty value fails here.
        if (!IdentifierPattern().IsMatch(value)) v.Add(Fail(rule, $"The {what} '{value}' has a character other than letters, digits, spaces, -, +, _ and /."));
    }

    /// <summary>
    /// A missing element is not reported; only a present value is checked for form and year.
    /// </summary>
    private static void DateValue(XElement? element, string what, List<EInvoiceRuleViolation> v)
    {
        if (element == null) return;
        if (!Digits8().IsMatch(element.Value)) v.Add(Fail("G1.09", $"The {what} '{element.Value}' is not in the form YYYYMMDD."));
        else Year(element.Value, what, v);
    }

    /// <summary>
    /// Called only after a digit-only regex has matched, so the four-digit parse cannot fail.
    /// </summary>
    private static void Year(string value, string what, List<EInvoiceRuleViolation> v)
    {
        // The specifications limit the dates to 2000-2099.
        var year = int.Parse(value.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture);
        // For example, 19991231 gives 1999 and fails, while 20991231 passes.
        if (year is < 2000 or > 2099)
            v.Add(Fail("G1.36", $"The year of the {what} '{value}' is not between 2000 and 2099."));
    }

    /// <summary>
    /// Only two uppercase ASCII letters pass; lowercase codes such as fr fail.
    /// </summary>
    private static void Country(XElement? element, string what, List<EInvoiceRuleViolation> v)
    {
        if (element != null && !CountryPattern().IsMatch(element.Value))
            v.Add(Fail("G2.01", $"The {what} '{element.Value}' is not a two-letter country code."));
    }

    private static void Currency(XElement? element, List<EInvoiceRuleViolation> v)
    {
        if (element != null && !CurrencyPattern().IsMatch(element.Value))
            v.Add(Fail("G1.10", $"The currency '{element.Value}' is not a three-letter currency code."));
    }

    private static void RateValue(XElement? element, string what, List<EInvoiceRuleViolation> v)
    {
        if (element == null) return;
        // Decimal equality ignores trailing zeros, so "20.00" parses to a value equal to 20 and
        // passes, while "19.5" is not in Rates and fails.
        if (!decimal.TryParse(element.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var rate) || !Rates.Contains(rate))
            v.Add(Fail("G1.24", $"The {what} '{element.Value}' is not one of the allowed rates."));
    }

    /// <summary>An amount, negative only when signed, with the given decimals at most and nineteen digits in all.</summary>
    private static bool AmountValue(XElement? element, string rule, string what, bool signed, int decimals, List<EInvoiceRuleViolation> v)
    {
        // A missing element counts as valid, which lets optional amounts pass silently.
        if (element == null) return true;
        var value = element.Value;
        // The minus sign is stripped only for signed amounts, so an unsigned "-1" keeps the '-' in
        // the whole part and fails the digit test.
        var body = signed && value.StartsWith('-') ? value[1..] : value;
        var dot = body.IndexOf('.', StringComparison.Ordinal);
        var whole = dot < 0 ? body : body[..dot];
        // A trailing dot gives an empty fraction, which the length test below rejects.
        var fraction = dot < 0 ? null : body[(dot + 1)..];
        // The 19-character limit is measured with dots removed but the minus sign kept, so
        // "-123.45" counts as 6.
        var ok = whole.Length > 0 && whole.All(char.IsAsciiDigit)
            && (fraction == null || (fraction.Length >= 1 && fraction.Length <= decimals && fraction.All(char.IsAsciiDigit)))
            && value.Replace(".", string.Empty, StringComparison.Ordinal).Length <= 19;
        // The same message wording serves all fields; the rule code passed in tells them apart.
        if (!ok) v.Add(Fail(rule, $"The {what} '{value}' is not {(signed ? "an" : "a positive")} amount with at most {decimals} decimals and 19 digits."));
        return ok;
    }

    /// <summary>The elements of a breakdown sum to the stated total.</summary>
    private static void Sum(XElement? total, IEnumerable<XElement?> parts, string what, List<EInvoiceRuleViolation> v)
    {
        // Missing breakdown elements are dropped and neither add to the sum nor widen the
        // tolerance.
        var elements = parts.Where(p => p != null).Select(p => p!).ToList();
        // Sum returns silently when the total is missing or any value is not a plain amount with
        // at most two decimals, since AmountValue reports those values separately.
        if (total == null || !AmountPattern().IsMatch(total.Value) || total.Value.Replace(".", string.Empty, StringComparison.Ordinal).Length > 19
            || !elements.All(e => AmountPattern().IsMatch(e.Value) && e.Value.Replace(".", string.Empty, StringComparison.Ordinal).Length <= 19))
            return;
        // Example: three parts of 33.33 sum to 99.99 against a total of 100.00, which is within
        // 0.03 and passes; with no parts the tolerance is zero, so the total must be exactly 0.
        var sum = elements.Sum(Number);
        // One cent of rounding is tolerated per element.
        if (Math.Abs(Number(total) - sum) > 0.01m * elements.Count)
            v.Add(Fail("G1.53", $"{what} ({total.Value}) is not the sum of the VAT breakdown ({sum.ToString(CultureInfo.InvariantCulture)})."));
    }

    /// <summary>
    /// Called only on values that a pattern or AmountValue has already accepted.
    /// </summary>
    private static decimal Number(XElement element) => decimal.Parse(element.Value, NumberStyles.Number, CultureInfo.InvariantCulture);

    /// <summary>
    /// Every violation this class produces is Fatal; only the rule code and message vary.
    /// </summary>
    private static EInvoiceRuleViolation Fail(string rule, string message) =>
        new(rule, EInvoiceSeverity.Fatal, message);

    /// <summary>
    /// \z rather than $ anchors at the true end, so a value with a trailing newline fails each of
    /// these patterns.
    /// </summary>
    [GeneratedRegex(@"^[a-zA-Z0-9 +_/-]+\z")] private static partial Regex IdentifierPattern();
    [GeneratedRegex(@"^[0-9]{14}\z")] private static partial Regex Digits14();
    [GeneratedRegex(@"^[0-9]{8}\z")] private static partial Regex Digits8();
    [GeneratedRegex(@"^[0-9]{9}\z")] private static partial Regex Digits9();
    [GeneratedRegex(@"^[0-9]{9,10}\z")] private static partial Regex Digits9Or10();
    [GeneratedRegex(@"^[A-Z]{2}\z")] private static partial Regex CountryPattern();
    [GeneratedRegex(@"^[A-Z]{3}\z")] private static partial Regex CurrencyPattern();
    /// <summary>
    /// Allows at most two decimals; Sum uses it, so values with more decimals are never summed.
    /// </summary>
    [GeneratedRegex(@"^-?[0-9]+(\.[0-9]{1,2})?\z")] private static partial Regex AmountPattern();
}
