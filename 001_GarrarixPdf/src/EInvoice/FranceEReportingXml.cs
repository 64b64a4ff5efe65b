/*
 * Serializes an Invoice into an e-reporting XML fragment through a caller-supplied XmlWriter.
 * Invoice is the entry point: it writes one Invoice element in a fixed order, hands parties to
 * TradeParty, periods to Period and each counted line to Line, and closes every element it opens.
 * CompanyId picks at most one identifier and scheme per party, and VatTotal picks which tax total
 * and currency to declare. The Date, Amount, Rate, Quantity and Price helpers turn every date and
 * number into culture-invariant text with fixed rounding.
 */
using System.Globalization;
using System.Xml;

namespace Garrarix.Pdf.EInvoice;

internal static class FranceEReportingXml
{
    private const string NewCaledonia = "NC";
    private const string FrenchPolynesia = "PF";

    /// <summary>
    /// Schemes accepted as-is in CompanyId's first pass; RidetScheme and TahitiScheme below are in
    /// this set, so a party already tagged with either is taken there before any format check.
    /// </summary>
    private static readonly HashSet<string> PartySchemes = new(StringComparer.Ordinal)
    {
        "0002", "0223", "0227", "0228", "0229"
    };

    internal const string RidetScheme = "0228";
    internal const string TahitiScheme = "0229";

    /// <summary>
    /// Chooses between 0223 and 0227 for a VAT-based CompanyId; the party's code is upper-cased
    /// first and must then match an entry exactly.
    /// </summary>
    private static readonly HashSet<string> EuCountries = new(StringComparer.Ordinal)
    {"AT", "BE", "BG", "CY", "CZ", "DE", "DK", "EE", "ES", "FI", "GR", "HR", "HU",
        "IE", "IT", "LT", "LU", "LV", "MT", "NL", "PL", "PT", "RO", "SE", "SI", "SK"};

    // France-based territories whose SIREN/SIRET identification applies instead of VAT.
    private static readonly HashSet<string> OverseasDepartments = new(StringComparer.Ordinal)
        {"GP", "MQ", "RE", "GF", "YT"};

    /// <summary>
    /// Invariant culture keeps the eight digits in year, month, day order whatever the thread
    /// culture.
    /// </summary>
    public static string Date(DateOnly date) => date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Rounds half away from zero before formatting, so 2.345 gives "2.35", -2.345 gives "-2.35"
    /// and 7 gives "7.00".
    /// </summary>
    public static string Amount(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// No rounding; up to ten decimals with trailing zeros dropped, so 20.00 gives "20" and 5.50
    /// gives "5.5".
    /// </summary>
    public static string Rate(decimal value) => value.ToString("0.##########", CultureInfo.InvariantCulture);
    /// <summary>
    /// Rounded to four places with trailing zeros dropped: 1.23456 gives "1.2346" and 3.0 gives
    /// "3".
    /// </summary>
    private static string Quantity(decimal value) => Math.Round(value, 4, MidpointRounding.AwayFromZero).ToString("0.####", CultureInfo.InvariantCulture);
    /// <summary>
    /// Six places, half away from zero: 0.1234565 gives "0.123457".
    /// </summary>
    private static string Price(decimal value) => Math.Round(value, 6, MidpointRounding.AwayFromZero).ToString("0.######", CultureInfo.InvariantCulture);

    public static void Optional(XmlWriter x, string element, string? value)
    {
        // Null, empty and whitespace-only values write nothing, not an empty element; anything
        // else is written trimmed.
        if (!string.IsNullOrWhiteSpace(value)) x.WriteElementString(element, value.Trim());
    }

    // BT-29 — choose the ReportingIdentification scheme. One party, one identifier; never both.
    public static (string Value, string Scheme)? CompanyId(Party party)
    {
        // Array order sets priority within each pass: LegalRegistrationId, then Identifier, then
        // the additional ones; the null-conditional accesses below allow the first two to be null.
        var identifiers = new[] { party.LegalRegistrationId, party.Identifier }
            .Concat(party.AdditionalIdentifiers).ToArray();

        // Highest priority: a genuine French or territorial identifier.
        foreach (var i in identifiers)
        {
            var scheme = i?.Scheme?.Trim();
            // A listed scheme with a blank value is skipped rather than returned, so a later
            // identifier can still win.
            if (scheme is not null && PartySchemes.Contains(scheme) && !string.IsNullOrWhiteSpace(i!.Value))
                return (i!.Value.Trim(), scheme);
        }

        // A French SIRET carried as SchemeId 0009 converts to a SIREN.
        foreach (var i in identifiers)
        {
            if (i?.Scheme?.Trim() != "0009") continue;
            var siret = i.Value?.Trim();
            // Only the length is checked: any 14-character value yields its first nine characters
            // under 0002, and other lengths fall through.
            if (siret is { Length: 14 })
                return (siret[..9], "0002");
        }

        // Upper-casing lets "fr" or "nc" match; a blank code trims to an empty string, not null,
        // so it passes the next test and can end as a 0227 VAT identifier.
        var country = party.Address?.CountryCode?.Trim().ToUpperInvariant();

        // Metropolitan France — and a party with no declared country — carry a SIREN or SIRET.
        if (country is null or "FR" || OverseasDepartments.Contains(country)) return null;

        // Only when an identifier carried no scheme: resolve it from its format.
        if (TerritoryScheme(country) is { } territory)
            foreach (var i in identifiers)
            {
                // A value qualifies when it has no scheme or the territory's own scheme and passes
                // the format check; New Caledonia accepts nine or ten digits, French Polynesia
                // only nine.
                var value = i?.Value?.Trim();
                var carried = i?.Scheme?.Trim();
                if (value is not null && (string.IsNullOrEmpty(carried) || carried == territory.Scheme)
                    && territory.Format(value))
                    return (value, territory.Scheme);
            }

        // VatId is preferred; an empty but non-null VatId stops the fallback, trims to empty and
        // yields null instead of trying the registration identifiers.
        var vat = party.VatId ?? party.LegalRegistrationId?.Value ?? party.Identifier?.Value;
        // The trim happens inside the test, so the returned value is trimmed; the scheme is 0223
        // for a country in EuCountries, otherwise 0227, including for a blank code.
        return string.IsNullOrEmpty(vat = vat?.Trim()) ? null
            : (vat, EuCountries.Contains(country) ? "0223" : "0227");
    }

    /// <summary>
    /// Only the two territories with a format rule get a scheme and validator; any other country
    /// gets null and goes straight to the VAT fallback.
    /// </summary>
    private static (string Scheme, Func<string, bool> Format)? TerritoryScheme(string country) =>
        country switch
        {
            // Ridet: nine or ten digits.
            NewCaledonia => (RidetScheme, v => (v.Length == 9 || v.Length == 10) && AllDigits(v)),
            FrenchPolynesia => (TahitiScheme, v => v.Length == 9 && AllDigits(v)),
            _ => null,
        };

    /// <summary>
    /// Accepts ASCII '0' to '9' only, so other Unicode digits fail; an empty string returns true,
    /// but both callers reject it by length first.
    /// </summary>
    private static bool AllDigits(string value)
    {
        foreach (var c in value)
            if (c < '0' || c > '9') return false;
        return true;
    }

    /// <summary>
    /// Elements are written strictly in call order, so moving a block moves it in the output; the
    /// caller owns the writer and must have it positioned where an element may start.
    /// </summary>
    public static void Invoice(XmlWriter x, Invoice invoice)
    {
        var breakdown = invoice.VatBreakdown;
        var totals = invoice.Totals;
        x.WriteStartElement("Invoice");
        x.WriteElementString("ID", invoice.Number);
        x.WriteElementString("IssueDate", Date(invoice.IssueDate));
        // TypeCode and TaxPointDateCode are written as their underlying integer values, not as
        // enum names.
        x.WriteElementString("TypeCode", ((int)invoice.TypeCode).ToString(CultureInfo.InvariantCulture));
        x.WriteElementString("CurrencyCode", invoice.Currency);
        if (invoice.DueDate is { } dueDate) x.WriteElementString("DueDate", Date(dueDate));
        if (invoice.TaxPointDateCode is { } code)
            x.WriteElementString("TaxDueDateTypeCode", ((int)code).ToString(CultureInfo.InvariantCulture));

        // A note with both parts blank still produces an empty IncludedNote.
        foreach (var note in invoice.Notes)
        {
            x.WriteStartElement("IncludedNote");
            Optional(x, "Subject", note.SubjectCode);
            Optional(x, "Content", note.Text);
            x.WriteEndElement();
        }

        x.WriteStartElement("BusinessProcess");
        // ID is always present, empty when BusinessProcess is null.
        x.WriteElementString("ID", invoice.BusinessProcess?.Trim() ?? string.Empty);
        x.WriteElementString("TypeID", "urn.cpro.gouv.fr:1p0:ereporting");
        x.WriteEndElement();

        foreach (var preceding in invoice.PrecedingInvoices)
        {
            x.WriteStartElement("ReferencedDocument");
            x.WriteElementString("ID", preceding.Number);
            if (preceding.IssueDate is { } issued) x.WriteElementString("IssueDate", Date(issued));
            x.WriteEndElement();
        }

        // The seller is always written; the buyer may be left out entirely, as decided in
        // TradeParty.
        TradeParty(x, "Seller", invoice.Seller, required: true);
        TradeParty(x, "Buyer", invoice.Buyer, required: false);

        if (invoice.SellerTaxRepresentative is { } representative)
        {
            x.WriteStartElement("SellerTaxRepresentative");
            x.WriteStartElement("TaxRegistrationId");
            x.WriteAttributeString("schemeId", "VAT");
            x.WriteString(representative.VatId.Trim());
            x.WriteEndElement();
            x.WriteEndElement();
        }

        // Delivery appears only with a date or an address; a DeliverTo holding just a name writes
        // nothing at invoice level.
        if (invoice.DeliveryDate is not null || invoice.DeliverTo?.Address is not null)
        {
            x.WriteStartElement("Delivery");
            if (invoice.DeliveryDate is { } deliveryDate) x.WriteElementString("Date", Date(deliveryDate));
            if (invoice.DeliverTo?.Address is { } address)
            {
                x.WriteStartElement("Location");
                Optional(x, "LineOne", address.Line1);
                Optional(x, "LineTwo", address.Line2);
                Optional(x, "LineThree", address.Line3);
                Optional(x, "CityName", address.City);
                Optional(x, "PostalZone", address.PostCode);
                Optional(x, "CountrySubentity", address.CountrySubdivision);
                Optional(x, "CountryId", address.CountryCode);
                x.WriteEndElement();
            }
            x.WriteEndElement();
        }

        Period(x, invoice.Period);

        foreach (var charge in invoice.AllowancesAndCharges)
        {
            x.WriteStartElement("AllowanceCharge");
            x.WriteAttributeString("ChargeIndicator", charge.IsCharge ? "true" : "false");
            x.WriteElementString("Amount", Amount(charge.Amount));
            // Invoice-level charges carry their tax category and optional rate, unlike those in
            // Line, which carry only the amount.
            x.WriteElementString("TaxCategoryCode", charge.Vat.Letter);
            if (charge.Vat.Rate is { } rate) x.WriteElementString("TaxPercent", Rate(rate));
            x.WriteEndElement();
        }

        // TaxExclusiveAmount stays in the document currency while TaxAmount may switch to EUR, as
        // VatTotal decides.
        var (vatTotal, vatCurrency) = VatTotal(invoice, totals);
        x.WriteStartElement("MonetaryTotal");
        x.WriteElementString("TaxExclusiveAmount", Amount(totals.TaxExclusive));
        // CurrencyCode carries the currency the declared tax is given in.
        x.WriteStartElement("TaxAmount");
        x.WriteAttributeString("CurrencyCode", vatCurrency);
        x.WriteString(Amount(vatTotal));
        x.WriteEndElement();
        x.WriteEndElement();

        foreach (var subtotal in breakdown)
        {
            x.WriteStartElement("TaxSubTotal");
            x.WriteElementString("TaxableAmount", Amount(subtotal.TaxableAmount));
            x.WriteElementString("TaxAmount", Amount(subtotal.TaxAmount));
            x.WriteStartElement("TaxCategory");
            x.WriteElementString("Code", VatCategories.ToLetter(subtotal.Category));
            // A subtotal with no rate is written as "0".
            x.WriteElementString("Percent", Rate(subtotal.Rate ?? 0));
            Optional(x, "TaxExemptionReason", subtotal.ExemptionReason);
            Optional(x, "TaxExemptionReasonCode", subtotal.ExemptionReasonCode);
            x.WriteEndElement();
            x.WriteEndElement();
        }

        // Lines whose IsCounted is false are skipped.
        foreach (var line in invoice.Lines.Where(l => l.IsCounted)) Line(x, line);

        x.WriteEndElement();
    }

    /// <summary>
    /// Comparisons ignore case and surrounding space, and the code returned is the literal "EUR".
    /// Example: a USD document with TaxCurrency "eur" and VatTotalInTaxCurrency set returns that
    /// amount with "EUR"; if VatTotalInTaxCurrency is null it returns the USD total with the stored
    /// Currency.
    /// </summary>
    private static (decimal Amount, string Currency) VatTotal(Invoice invoice, InvoiceTotals totals)
    {
        if (string.Equals(invoice.Currency?.Trim(), "EUR", StringComparison.OrdinalIgnoreCase))
            return (totals.VatTotal, "EUR");

        // TaxCurrencyCode travels as BT-6; some issuers carry EUR there when the document
        // currency is not EUR. That total is the one to declare.
        if (string.Equals(invoice.TaxCurrency?.Trim(), "EUR", StringComparison.OrdinalIgnoreCase)
            && invoice.VatTotalInTaxCurrency is { } inTax)
            return (inTax, "EUR");

        // Neither is EUR: declare the document's own total and name its currency.
        return (totals.VatTotal, invoice.Currency ?? string.Empty);
    }

    private static void TradeParty(XmlWriter x, string element, Party party, bool required)
    {
        var company = CompanyId(party);
        var vat = party.VatId?.Trim();
        var country = party.Address?.CountryCode?.Trim();
        // The buyer is dropped when it has no resolved company identifier, VAT number or country;
        // the seller is written even then.
        if (!required && company is null && string.IsNullOrEmpty(vat) && string.IsNullOrEmpty(country)) return;

        x.WriteStartElement(element);
        if (company is { } identifier)
        {
            x.WriteStartElement("CompanyId");
            x.WriteAttributeString("schemeId", identifier.Scheme);
            x.WriteString(identifier.Value);
            x.WriteEndElement();
        }
        else if (required)
        {
            // A required party without an identifier still gets an empty CompanyId with an empty
            // schemeId attribute.
            x.WriteStartElement("CompanyId");
            x.WriteAttributeString("schemeId", string.Empty);
            x.WriteEndElement();
        }
        // VatId is written independently of CompanyId, so a foreign party whose CompanyId came
        // from the same VAT number shows it twice.
        if (!string.IsNullOrEmpty(vat))
        {
            x.WriteStartElement("TaxRegistrationId");
            x.WriteAttributeString("qualifyingId", "VAT");
            x.WriteString(vat);
            x.WriteEndElement();
        }
        // Only the country is carried, trimmed but not upper-cased, unlike the copy CompanyId
        // compares.
        if (!string.IsNullOrEmpty(country))
        {
            x.WriteStartElement("PostalAddress");
            x.WriteElementString("CountryId", country);
            x.WriteEndElement();
        }
        x.WriteEndElement();
    }

    private static void Period(XmlWriter x, InvoicePeriod? period)
    {
        // Returns without writing when the period is null or both dates are null; past this test
        // the period is non-null.
        if (period is not { Start: not null } and not { End: not null }) return;
        x.WriteStartElement("InvoicePeriod");
        if (period.Start is { } start) x.WriteElementString("StartDate", Date(start));
        if (period.End is { } end) x.WriteElementString("EndDate", Date(end));
        x.WriteEndElement();
    }

    private static void Line(XmlWriter x, InvoiceLine line)
    {
        x.WriteStartElement("Line");
        if (!string.IsNullOrWhiteSpace(line.Note))
        {
            x.WriteStartElement("Note");
            x.WriteElementString("Comment", line.Note.Trim());
            x.WriteEndElement();
        }
        x.WriteStartElement("BilledQuantity");
        if (!string.IsNullOrWhiteSpace(line.UnitCode)) x.WriteAttributeString("UnitCode", line.UnitCode.Trim());
        x.WriteString(Quantity(line.Quantity));
        x.WriteEndElement();

        if (line.PrecedingInvoice is { } preceding)
        {
            x.WriteStartElement("ReferencedDocument");
            x.WriteElementString("ID", preceding.Number);
            if (preceding.IssueDate is { } issued) x.WriteElementString("IssueDate", Date(issued));
            x.WriteEndElement();
        }

        // A non-null but whitespace-only name with no address still opens an empty Delivery
        // element, since Optional then writes nothing.
        if (line.DeliverTo is { } delivery && (delivery.Name is not null || delivery.Address is not null))
        {
            x.WriteStartElement("Delivery");
            Optional(x, "Name", delivery.Name);
            if (delivery.Address is { } address)
            {
                x.WriteStartElement("Location");
                Optional(x, "LineOne", address.Line1);
                Optional(x, "CityName", address.City);
                Optional(x, "PostalZone", address.PostCode);
                Optional(x, "CountrySubentity", address.CountrySubdivision);
                // Unlike the other address parts, CountryId is always written, empty when absent;
                // only LineOne of the street lines is carried here.
                x.WriteElementString("CountryId", address.CountryCode?.Trim() ?? string.Empty);
                x.WriteEndElement();
            }
            x.WriteEndElement();
        }

        Period(x, line.Period);

        foreach (var charge in line.AllowancesAndCharges)
        {
            x.WriteStartElement("AllowanceCharge");
            x.WriteAttributeString("ChargeIndicator", charge.IsCharge ? "true" : "false");
            x.WriteElementString("Amount", Amount(charge.Amount));
            x.WriteEndElement();
        }

        // Price is always written; discount and gross price are optional and use the same
        // six-place format as the net price.
        x.WriteStartElement("Price");
        x.WriteElementString("PriceAmount", Price(line.NetPrice));
        if (line.PriceDiscount is { } discount) x.WriteElementString("AllowanceChargeAmount", Price(discount));
        if (line.GrossPrice is { } gross) x.WriteElementString("AllowanceChargeBaseAmount", Price(gross));
        x.WriteEndElement();

        x.WriteStartElement("Product");
        // Name is written as stored, without trimming and even when empty.
        x.WriteElementString("Name", line.Name);
        x.WriteEndElement();

        x.WriteEndElement();
    }
}
