/*
 * Checks an invoice against the Romanian RO_CIUS rules in two separate ways. Check walks the
 * invoice model through four groups in a fixed order: header codes, party addresses, text lengths
 * and model decimals. It reports each broken rule through the caller's fail callback as a rule id
 * and a message, and returns nothing. CheckXml instead reads a UBL XML tree directly, for the
 * rules that depend on how a value is written, such as the date form and the digits after the
 * point. It collects Fatal violations in a list of its own; ChecksXml says when it applies and
 * XmlRules names the ids it can report. Both paths share the helpers Normalize, Blank, IsRon,
 * IsPlainDate, WrittenDecimals and Scale, and keep no state between calls.
 */
using System.Xml.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Checks an invoice against the RO_CIUS rule set and reports a violation for
/// each rule it breaks. The checks cover the header codes, the parties, the
/// lengths and the decimals. The prefix tells the rules apart: BR-RO is the
/// business rules and BR-DEC-RO the decimal rules.
/// </summary>
internal static partial class RomaniaRules
{
    /// <summary>The rule family Garrarix.Pdf.EInvoice ships the rule set under.</summary>
    internal const string Family = "ro-cius";

    /// <summary>
    /// Codes compares this with the address country after Normalize, which trims and collapses
    /// blanks but keeps the case, so only an exact uppercase RO triggers the subdivision and sector
    /// checks, and a lowercase "ro" is skipped.
    /// </summary>
    internal const string CountryCode = "RO";

    /// <summary>the fixed BT-24 value RO_CIUS requires</summary>
    internal const string SpecificationId =
        "urn:cen.eu:en16931:2017#compliant#urn:efactura.mfinante.ro:CIUS-RO:1.0.1";

    /// <summary>the code list of the ISO 3166-2:RO subdivision codes a Romanian address is checked against</summary>
    internal const string SubdivisionsList = "ro-country-subdivisions";

    /// <summary>the six sector codes RO_CIUS asks for when the city is in Bucharest</summary>
    internal const string SectorsList = "ro-bucharest-sectors";

    /// <summary>
    /// Codes checks the city against the sector list only when the normalized subdivision equals
    /// this exact value.
    /// </summary>
    internal const string Bucharest = "RO-B";

    /// <summary>for BR-RO-065 and BR-RO-120: every category but O, outside the scope of VAT</summary>
    private static bool IsTaxed(VatCategoryCode code) => code != VatCategoryCode.OutsideScope;

    /// <summary>
    /// Every group runs even when an earlier one has failed, so one invoice can produce many fail
    /// calls, and the same rule id can repeat, once for each note, line or party it applies to. The
    /// reading flag affects only the BR-RO-001 check in Header.
    /// </summary>
    public static void Check(Invoice invoice, bool reading, Action<string, string> fail)
    {
        Header(invoice, reading, fail);
        Parties(invoice, fail);
        Lengths(invoice, fail);
        Decimals(invoice, fail);
    }

    private static void Header(Invoice invoice, bool reading, Action<string, string> fail)
    {
        // BR-RO-001, checked only when reading.
        if (reading && invoice.SpecificationId is { } specification
            && !string.Equals(specification.Trim(), SpecificationId, StringComparison.Ordinal))
        {
            // The value is trimmed before the comparison, so surrounding whitespace passes. A null
            // specification identifier skips the rule altogether.
            fail("BR-RO-001", $"The specification identifier (BT-24) is '{specification.Trim()}'; RO_CIUS requires '{SpecificationId}'.");
        }

        // BR-RO-010: the invoice number has to carry at least one digit.
        if (!invoice.Number.Any(char.IsAsciiDigit))
        {
            // Only ASCII 0 to 9 count as digits here, so "A1" passes while a number made only of
            // letters, dashes or non-ASCII digits fails.
            fail("BR-RO-010", $"The invoice number (BT-1) '{invoice.Number}' has no digit; RO_CIUS requires at least one digit (0 to 9).");
        }

        // BR-RO-020: a credit note uses 381, an invoice 380, 384, 389 or 751.
        bool credit = EInvoiceCodeLists.IsCreditNote((int)invoice.TypeCode);
        // Which branch runs depends on EInvoiceCodeLists.IsCreditNote. Any credit note type other
        // than 381 reports BR-RO-020_2, and any other type outside 380, 384, 389 and 751 reports
        // BR-RO-020_1. The two messages are identical, so only the rule id tells the cases apart.
        if (credit)
        {
            if ((int)invoice.TypeCode != 381)
            {
                fail("BR-RO-020_2", $"The type code (BT-3) {(int)invoice.TypeCode} is not allowed by RO_CIUS: an invoice uses 380, 384, 389 or 751, a credit note 381.");
            }
        }
        else if ((int)invoice.TypeCode is not (380 or 384 or 389 or 751))
        {
            fail("BR-RO-020_1", $"The type code (BT-3) {(int)invoice.TypeCode} is not allowed by RO_CIUS: an invoice uses 380, 384, 389 or 751, a credit note 381.");
        }

        // BR-RO-030: either the invoice currency or the VAT accounting currency is RON.
        if (!IsRon(invoice.Currency) && !IsRon(invoice.TaxCurrency))
        {
            // IsRon normalizes its input but compares with case, so "ron" does not count. A null
            // or blank TaxCurrency normalizes to empty and is not RON. For example, EUR with a RON
            // tax currency passes, while EUR with no tax currency fails.
            fail("BR-RO-030", $"The invoice currency (BT-5) is {invoice.Currency.Trim()}; RO_CIUS then requires RON as VAT accounting currency (BT-6).");
        }

        // BR-RO-040: the VAT point date code is 3, 35 or 432.
        if (invoice.TaxPointDateCode is { } taxPoint
            && (int)taxPoint is not (3 or 35 or 432))
        {
            // A missing VAT point date code is not checked, so only a code that is present and is
            // not 3, 35 or 432 fails.
            fail("BR-RO-040", $"The VAT point date code (BT-8) {(int)taxPoint} is not allowed by RO_CIUS: use 3, 35 or 432.");
        }

        // BR-RO-A020: a count of notes rather than a text length.
        if (invoice.Notes.Count > 20)
        {
            // Twenty notes pass and twenty-one fail. Lengths checks the length of each note's text
            // separately.
            fail("BR-RO-A020", $"The invoice has {invoice.Notes.Count} notes (BG-1); RO_CIUS allows at most 20.");
        }

        // BR-RO-065 and BR-RO-120: a document with a category other than O has to
        // identify its seller and its buyer.
        if ((invoice.AllowancesAndCharges.Any(a => IsTaxed(a.Vat.Code))
            || invoice.Lines.Any(l => IsTaxed(l.Vat.Code)))
            && Blank(invoice.Seller.VatId) && Blank(invoice.Seller.TaxNumber)
            && Blank(invoice.SellerTaxRepresentative?.VatId))
        {
            // The trigger is any line or document-level allowance or charge whose category is not
            // O. An invoice with no lines and no allowances or charges never triggers it. Blank
            // treats null and whitespace-only values as missing, so any one of the three
            // identifiers is enough.
            fail("BR-RO-065", "The invoice has a VAT category other than O; RO_CIUS requires the seller VAT identifier (BT-31), the seller tax registration identifier (BT-32) or the tax representative VAT identifier (BT-63).");
        }
        // The same taxed condition is evaluated again for the buyer, so a single invoice can
        // report both BR-RO-065 and BR-RO-120.
        if ((invoice.AllowancesAndCharges.Any(a => IsTaxed(a.Vat.Code))
            || invoice.Lines.Any(l => IsTaxed(l.Vat.Code)))
            && Blank(invoice.Buyer.LegalRegistrationId?.Value) && Blank(invoice.Buyer.VatId))
        {
            fail("BR-RO-120", "The invoice has a VAT category other than O; RO_CIUS requires the buyer legal registration identifier (BT-47) or the buyer VAT identifier (BT-48).");
        }
    }

    private static void Parties(Invoice invoice, Action<string, string> fail)
    {
        // The seller and the buyer address line 1 and city are required, also when
        // the party has no address at all.
        var sellerAddress = invoice.Seller.Address;
        // A null seller address makes Line1 and City null through ?., and Blank treats null as
        // missing. An invoice whose seller has no address at all therefore reports both BR-RO-081
        // and BR-RO-091.
        if (Blank(sellerAddress?.Line1))
        {
            fail("BR-RO-081", "RO_CIUS requires the seller address line 1 (BT-35).");
        }
        if (Blank(sellerAddress?.City))
        {
            fail("BR-RO-091", "RO_CIUS requires the seller city (BT-37).");
        }
        // Codes returns at once for a null address or a country other than RO, so only Romanian
        // addresses get the subdivision and sector checks.
        Codes(sellerAddress, "BR-RO-110", "BR-RO-100", "seller country subdivision (BT-39)", "seller city (BT-37)", fail);

        var buyerAddress = invoice.Buyer.Address;
        if (Blank(buyerAddress?.Line1))
        {
            fail("BR-RO-082", "RO_CIUS requires the buyer address line 1 (BT-50).");
        }
        if (Blank(buyerAddress?.City))
        {
            fail("BR-RO-092", "RO_CIUS requires the buyer city (BT-52).");
        }
        Codes(buyerAddress, "BR-RO-111", "BR-RO-101", "buyer country subdivision (BT-54)", "buyer city (BT-52)", fail);

        // BT-64/66/68: checked when the tax representative has an address.
        if (invoice.SellerTaxRepresentative?.Address is { } representativeAddress)
        {
            // Unlike the seller and the buyer, a tax representative without an address reports
            // nothing here. The three checks run only once an address exists.
            if (Blank(representativeAddress.Line1))
            {
                fail("BR-RO-140", "RO_CIUS requires the tax representative address line 1 (BT-64).");
            }
            if (Blank(representativeAddress.City))
            {
                fail("BR-RO-150", "RO_CIUS requires the tax representative city (BT-66).");
            }
            Codes(representativeAddress, "BR-RO-170", "BR-RO-160", "tax representative country subdivision (BT-68)", "tax representative city (BT-66)", fail);
        }

        // BT-75/77/79: checked when the deliver to party has an address.
        if (invoice.DeliverTo is { } delivery
            && delivery.Address is { } deliveryAddress)
        {
            if (Blank(deliveryAddress.Line1))
            {
                fail("BR-RO-180", "RO_CIUS requires the deliver to address line 1 (BT-75).");
            }
            if (Blank(deliveryAddress.City))
            {
                fail("BR-RO-201", "RO_CIUS requires the deliver to city (BT-77).");
            }
            // The subdivision is required for the deliver to address whatever its country. For the
            // seller and the buyer it is checked only through Codes, and only when the country is
            // RO.
            if (Blank(deliveryAddress.CountrySubdivision))
            {
                fail("BR-RO-211", "RO_CIUS requires the deliver to country subdivision (BT-79).");
            }
            Codes(deliveryAddress, "BR-RO-212", "BR-RO-202", "deliver to country subdivision (BT-79)", "deliver to city (BT-77)", fail);
        }
    }

    /// <summary>
    /// The subdivision and sector codes of a Romanian address: the subdivision has
    /// to be an ISO 3166-2:RO code, and in Bucharest the city has to be a sector,
    /// SECTOR1 to SECTOR6. Addresses in other countries are not checked.
    /// </summary>
    private static void Codes(PostalAddress address, string subdivisionRule, string sectorRule, string subdivisionTerm, string cityTerm, Action<string, string> fail)
    {
        // The country is normalized and compared with case, so an address whose country is
        // missing, blank or not exactly RO is left unchecked here.
        if (address is null || !string.Equals(Normalize(address.CountryCode), CountryCode, StringComparison.Ordinal))
        {
            return;
        }

        // The code sets are read from EInvoiceRuleData.Current on each call rather than being held
        // by this class.
        var sets = EInvoiceRuleData.Current;
        var subdivision = Normalize(address.CountrySubdivision);
        // The subdivision is normalized first, so a blank or null value becomes an empty string
        // and is looked up in the set like any other value. Whether case matters depends on the
        // comparer of the set returned for SubdivisionsList.
        if (!sets.Set(SubdivisionsList).Contains(subdivision))
        {
            fail(subdivisionRule, $"The {subdivisionTerm} is '{subdivision}'; RO_CIUS requires an ISO 3166-2:RO code, such as RO-B or RO-AB, when the country is RO.");
        }

        var city = Normalize(address.City);
        // The sector check does not depend on the outcome of the subdivision check. It runs only
        // when the normalized subdivision is exactly RO-B, and the city is normalized the same way
        // before the lookup.
        if (subdivision == Bucharest && !sets.Set(SectorsList).Contains(city))
        {
            fail(sectorRule, $"The {cityTerm} is '{city}'; in Bucharest (RO-B) RO_CIUS requires a sector, SECTOR1 to SECTOR6.");
        }
    }

    /// <summary>
    /// BR-RO-L: the per-field maximum lengths. A value's length is counted after
    /// Normalize, so runs of blanks count as a single space.
    /// </summary>
    private static void Lengths(Invoice invoice, Action<string, string> fail)
    {
        // Normalize turns null into an empty string, so a missing value has length 0 and never
        // fails. Runs of blanks collapse and the ends are trimmed before counting, so "  Str.
        // Mare  1 " counts as 11 characters. The count is of UTF-16 code units, as string.Length
        // gives.
        static void Limit(string rule, string? value, int max, string term, Action<string, string> fail)
        {
            var length = Normalize(value).Length;
            if (length > max)
            {
                fail(rule, $"The {term} has {length} characters; RO_CIUS allows at most {max}.");
            }
        }

        // A value exactly at the maximum passes; only a longer one fails.
        Limit("BR-RO-L155", invoice.Number, 200, "invoice number (BT-1)", fail);
        Limit("BR-RO-L0302", invoice.ContractReference, 200, "contract reference (BT-12)", fail);
        Limit("BR-RO-L0303", invoice.PurchaseOrderReference, 200, "purchase order reference (BT-13)", fail);
        Limit("BR-RO-L0304", invoice.SalesOrderReference, 200, "sales order reference (BT-14)", fail);
        Limit("BR-RO-L0305", invoice.ReceivingAdviceReference, 200, "receiving advice reference (BT-15)", fail);
        Limit("BR-RO-L0306", invoice.DespatchAdviceReference, 200, "despatch advice reference (BT-16)", fail);
        Limit("BR-RO-L0307", invoice.TenderOrLotReference, 200, "tender or lot reference (BT-17)", fail);
        Limit("BR-RO-L1001", invoice.BuyerAccountingReference, 100, "buyer accounting reference (BT-19)", fail);
        Limit("BR-RO-L301", invoice.PaymentTerms, 300, "payment terms (BT-20)", fail);
        // Each note is measured on its own under the same rule id, so several long notes report
        // BR-RO-L302 several times.
        foreach (var note in invoice.Notes)
        {
            Limit("BR-RO-L302", note.Text, 300, "invoice note (BT-22)", fail);
        }

        // The invoiced object and each supporting document reference share the rule id
        // BR-RO-L0308. A violation reported under that id can therefore come from either source,
        // and the term in the message tells them apart.
        Limit("BR-RO-L0308", invoice.InvoicedObject?.Value, 200, "invoiced object identifier (BT-18)", fail);
        foreach (var document in invoice.SupportingDocuments)
        {
            Limit("BR-RO-L0308", document.Reference, 200, "supporting document reference (BT-122)", fail);
            Limit("BR-RO-L1020", document.Description, 100, "supporting document description (BT-123)", fail);
            Limit("BR-RO-L210", document.ExternalLocation, 200, "external document location (BT-124)", fail);
            Limit("BR-RO-L211", document.Attachment?.FileName, 200, "attached document file name (BT-125-2)", fail);
        }

        // Each preceding invoice reference is checked, so a long number reports once for every
        // reference that carries it.
        foreach (var preceding in invoice.PrecedingInvoices)
        {
            Limit("BR-RO-L156", preceding.Number, 200, "preceding invoice number (BT-25)", fail);
        }

        // For a seller without an address or a contact, the ?. chains give null, which Limit
        // counts as length 0, so those fields are simply skipped.
        var seller = invoice.Seller;
        Limit("BR-RO-L201", seller.Name, 200, "seller name (BT-27)", fail);
        Limit("BR-RO-L202", seller.TradingName, 200, "seller trading name (BT-28)", fail);
        Limit("BR-RO-L1000", seller.AdditionalLegalInfo, 1000, "seller additional legal information (BT-33)", fail);
        Limit("BR-RO-L151", seller.Address?.Line1, 150, "seller address line 1 (BT-35)", fail);
        Limit("BR-RO-L1002", seller.Address?.Line2, 100, "seller address line 2 (BT-36)", fail);
        Limit("BR-RO-L1003", seller.Address?.Line3, 100, "seller address line 3 (BT-162)", fail);
        Limit("BR-RO-L0501", seller.Address?.City, 50, "seller city (BT-37)", fail);
        Limit("BR-RO-L0201", seller.Address?.PostCode, 20, "seller post code (BT-38)", fail);
        Limit("BR-RO-L1004", seller.Contact?.Name, 100, "seller contact point (BT-41)", fail);
        Limit("BR-RO-L1005", seller.Contact?.Phone, 100, "seller contact telephone number (BT-42)", fail);
        Limit("BR-RO-L1006", seller.Contact?.Email, 100, "seller contact email address (BT-43)", fail);

        var buyer = invoice.Buyer;
        Limit("BR-RO-L203", buyer.Name, 200, "buyer name (BT-44)", fail);
        Limit("BR-RO-L204", buyer.TradingName, 200, "buyer trading name (BT-45)", fail);
        Limit("BR-RO-L152", buyer.Address?.Line1, 150, "buyer address line 1 (BT-50)", fail);
        Limit("BR-RO-L1007", buyer.Address?.Line2, 100, "buyer address line 2 (BT-51)", fail);
        Limit("BR-RO-L1008", buyer.Address?.Line3, 100, "buyer address line 3 (BT-163)", fail);
        Limit("BR-RO-L0502", buyer.Address?.City, 50, "buyer city (BT-52)", fail);
        Limit("BR-RO-L0202", buyer.Address?.PostCode, 20, "buyer post code (BT-53)", fail);
        Limit("BR-RO-L1009", buyer.Contact?.Name, 100, "buyer contact point (BT-56)", fail);
        Limit("BR-RO-L1010", buyer.Contact?.Phone, 100, "buyer contact telephone number (BT-57)", fail);
        Limit("BR-RO-L1011", buyer.Contact?.Email, 100, "buyer contact email address (BT-58)", fail);
        Limit("BR-RO-L205", invoice.Payee?.Name, 200, "payee name (BT-59)", fail);

        // The tax representative and the deliver to party are measured only when they are present.
        // The payee, just above, is handled through ?. instead, which has the same effect.
        if (invoice.SellerTaxRepresentative is { } representative)
        {
            Limit("BR-RO-L206", representative.Name, 200, "tax representative name (BT-62)", fail);
            Limit("BR-RO-L153", representative.Address?.Line1, 150, "tax representative address line 1 (BT-64)", fail);
            Limit("BR-RO-L1012", representative.Address?.Line2, 100, "tax representative address line 2 (BT-65)", fail);
            Limit("BR-RO-L1013", representative.Address?.Line3, 100, "tax representative address line 3 (BT-164)", fail);
            Limit("BR-RO-L0503", representative.Address?.City, 50, "tax representative city (BT-66)", fail);
            Limit("BR-RO-L0203", representative.Address?.PostCode, 20, "tax representative post code (BT-67)", fail);
        }

        if (invoice.DeliverTo is { } delivery)
        {
            Limit("BR-RO-L207", delivery.Name, 200, "deliver to party name (BT-70)", fail);
            Limit("BR-RO-L154", delivery.Address?.Line1, 150, "deliver to address line 1 (BT-75)", fail);
            Limit("BR-RO-L1014", delivery.Address?.Line2, 100, "deliver to address line 2 (BT-76)", fail);
            Limit("BR-RO-L1015", delivery.Address?.Line3, 100, "deliver to address line 3 (BT-165)", fail);
            Limit("BR-RO-L0504", delivery.Address?.City, 50, "deliver to city (BT-77)", fail);
            Limit("BR-RO-L0204", delivery.Address?.PostCode, 20, "deliver to post code (BT-78)", fail);
        }

        if (invoice.Payment is { } payment)
        {
            Limit("BR-RO-L1016", payment.MeansText, 100, "payment means text (BT-82)", fail);
            Limit("BR-RO-L140", payment.RemittanceInformation, 140, "remittance information (BT-83)", fail);
            foreach (var transfer in payment.CreditTransfers)
            {
                Limit("BR-RO-L208", transfer.AccountName, 200, "payment account name (BT-85)", fail);
            }

            Limit("BR-RO-L209", payment.Card?.HolderName, 200, "payment card holder name (BT-88)", fail);
        }

        // At document level the limit applies to ReasonCode. At line level, further down, it
        // applies to Reason instead.
        foreach (var allowanceCharge in invoice.AllowancesAndCharges)
        {
            if (allowanceCharge.IsCharge)
            {
                Limit("BR-RO-L1018", allowanceCharge.ReasonCode, 100, "document level charge reason code (BT-105)", fail);
            }
            else
            {
                Limit("BR-RO-L1017", allowanceCharge.ReasonCode, 100, "document level allowance reason code (BT-98)", fail);
            }
        }

        // The stated breakdown when there is one, otherwise the one built from the lines.
        foreach (var group in invoice.StatedVatBreakdown ?? InvoiceCalculator.Breakdown(invoice))
        {
            // This reads the stated breakdown when one exists and otherwise one that
            // InvoiceCalculator builds from the lines. Decimals, by contrast, reads only a stated
            // breakdown.
            Limit("BR-RO-L1019", group.ExemptionReason, 100, "VAT exemption reason text (BT-120)", fail);
        }

        // Every line is measured, together with each of its attributes and each of its allowances
        // and charges, so one long field repeated across lines reports once per line.
        foreach (var line in invoice.Lines)
        {
            Limit("BR-RO-L303", line.Note, 300, "invoice line note (BT-127)", fail);
            Limit("BR-RO-L1021", line.BuyerAccountingReference, 100, "invoice line buyer accounting reference (BT-133)", fail);
            Limit("BR-RO-L1024", line.Name, 100, "item name (BT-153)", fail);
            Limit("BR-RO-L212", line.Description, 200, "item description (BT-154)", fail);
            foreach (var attribute in line.Attributes)
            {
                Limit("BR-RO-L0505", attribute.Name, 50, "item attribute name (BT-160)", fail);
                Limit("BR-RO-L1025", attribute.Value, 100, "item attribute value (BT-161)", fail);
            }

            foreach (var allowanceCharge in line.AllowancesAndCharges)
            {
                if (allowanceCharge.IsCharge)
                {
                    Limit("BR-RO-L1023", allowanceCharge.Reason, 100, "invoice line charge reason (BT-144)", fail);
                }
                else
                {
                    Limit("BR-RO-L1022", allowanceCharge.Reason, 100, "invoice line allowance reason (BT-139)", fail);
                }
            }
        }
    }

    /// <summary>
    /// BR-DEC-RO: at most two decimals for each amount, read against the values
    /// as the model holds them.
    /// </summary>
    private static void Decimals(Invoice invoice, Action<string, string> fail)
    {
        // A null amount is skipped. Otherwise Scale reads the scale byte from decimal.GetBits
        // after a division that drops trailing zeros, so 12.50m counts as one decimal and passes,
        // while 12.345m counts as three and fails. CheckXml, by contrast, counts the digits as
        // written.
        static void Two(string rule, decimal? value, string term, Action<string, string> fail)
        {
            if (value is { } amount && Scale(amount) > 2)
            {
                fail(rule, $"The {term} has more than two decimals; RO_CIUS allows at most two.");
            }
        }

        // The IsCharge flag picks the rule ids: allowances report BR-DEC-RO-01 and 02, and charges
        // report 05 and 06.
        foreach (var allowanceCharge in invoice.AllowancesAndCharges)
        {
            if (allowanceCharge.IsCharge)
            {
                Two("BR-DEC-RO-05", allowanceCharge.Amount, "document level charge amount (BT-99)", fail);
                Two("BR-DEC-RO-06", allowanceCharge.BaseAmount, "document level charge base amount (BT-100)", fail);
            }
            else
            {
                Two("BR-DEC-RO-01", allowanceCharge.Amount, "document level allowance amount (BT-92)", fail);
                Two("BR-DEC-RO-02", allowanceCharge.BaseAmount, "document level allowance base amount (BT-93)", fail);
            }
        }

        // Only totals stated on the invoice are checked. An invoice without stated totals reports
        // none of these rules, because computed totals are not examined here.
        if (invoice.StatedTotals is { } totals)
        {
            Two("BR-DEC-RO-09", totals.LineNetTotal, "sum of invoice line net amounts (BT-106)", fail);
            Two("BR-DEC-RO-10", totals.AllowanceTotal, "sum of allowances on document level (BT-107)", fail);
            Two("BR-DEC-RO-11", totals.ChargeTotal, "sum of charges on document level (BT-108)", fail);
            Two("BR-DEC-RO-12", totals.TaxExclusive, "invoice total amount without VAT (BT-109)", fail);
            Two("BR-DEC-RO-13", totals.VatTotal, "invoice total VAT amount (BT-110)", fail);
            Two("BR-DEC-RO-14", totals.TaxInclusive, "invoice total amount with VAT (BT-112)", fail);
            Two("BR-DEC-RO-18", totals.Payable, "amount due for payment (BT-115)", fail);
        }

        // These three are checked whenever they hold a value. In CheckXml, by contrast,
        // BR-DEC-RO-15 runs only when a distinct tax currency is written.
        Two("BR-DEC-RO-15", invoice.VatTotalInTaxCurrency, "invoice total VAT amount in accounting currency (BT-111)", fail);
        Two("BR-DEC-RO-16", invoice.PrepaidAmount, "paid amount (BT-113)", fail);
        Two("BR-DEC-RO-17", invoice.RoundingAmount, "rounding amount (BT-114)", fail);
        // The empty fallback means that an invoice without a stated breakdown reports nothing for
        // BR-DEC-RO-1009 and 1010.
        foreach (var group in invoice.StatedVatBreakdown ?? [])
        {
            Two("BR-DEC-RO-1009", group.TaxableAmount, "VAT category taxable amount (BT-116)", fail);
            Two("BR-DEC-RO-1010", group.TaxAmount, "VAT category tax amount (BT-117)", fail);
        }

        // Only the stated line net amount is checked, so a line without one is skipped for
        // BR-DEC-RO-23, though its allowances and charges are still checked.
        foreach (var line in invoice.Lines)
        {
            Two("BR-DEC-RO-23", line.StatedNetAmount, "invoice line net amount (BT-131)", fail);
            foreach (var allowanceCharge in line.AllowancesAndCharges)
            {
                if (allowanceCharge.IsCharge)
                {
                    Two("BR-DEC-RO-27", allowanceCharge.Amount, "invoice line charge amount (BT-141)", fail);
                    Two("BR-DEC-RO-28", allowanceCharge.BaseAmount, "invoice line charge base amount (BT-142)", fail);
                }
                else
                {
                    Two("BR-DEC-RO-24", allowanceCharge.Amount, "invoice line allowance amount (BT-136)", fail);
                    Two("BR-DEC-RO-25", allowanceCharge.BaseAmount, "invoice line allowance base amount (BT-137)", fail);
                }
            }
        }
    }

    /// <summary>
    /// Whether CheckXml applies to a document: a UBL invoice or credit note.
    /// </summary>
    internal static bool ChecksXml(System.Xml.Linq.XElement root, EInvoiceSyntax syntax) =>
        syntax == EInvoiceSyntax.Ubl && root.Name.LocalName is "Invoice" or "CreditNote";

    /// <summary>
    /// BR-RO-DT001..006 and the BR-DEC-RO rules, read off a UBL instance: the date
    /// form as written and at most two digits after the decimal point as written.
    /// </summary>
    internal static IReadOnlyList<EInvoiceRuleViolation> CheckXml(System.Xml.Linq.XElement root)
    {
        // Unlike Check, this path takes no callback. Every violation is gathered in this list with
        // Fatal severity and returned at the end.
        var violations = new List<EInvoiceRuleViolation>();
        void Fail(string rule, string message) => violations.Add(new EInvoiceRuleViolation(rule, EInvoiceSeverity.Fatal, message));

        // Elements are matched by these namespace URIs and their local names, so the prefixes used
        // in the document do not matter. Elements outside the two UBL namespaces are never
        // visited.
        var cac = (System.Xml.Linq.XNamespace)"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        var cbc = (System.Xml.Linq.XNamespace)"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        // The root name picks the line element: CreditNoteLine for a credit note and InvoiceLine
        // otherwise. The line periods and line amounts below are read through this choice.
        var credit = root.Name.LocalName == "CreditNote";
        var line = credit ? cac + "CreditNoteLine" : cac + "InvoiceLine";

        // Every occurrence of a repeated element is checked.
        void Date(string rule, IEnumerable<System.Xml.Linq.XElement> elements, string term)
        {
            // Each element's Value is tested untrimmed. IsPlainDate needs exactly ten characters,
            // so surrounding whitespace, a time part or a time zone suffix fails, and so does a
            // well-shaped value that is not a real date, such as month 13.
            foreach (var element in elements)
            {
                if (!IsPlainDate(element.Value))
                {
                    Fail(rule, $"The {term} shall be written as YYYY-MM-DD, as RO_CIUS asks; '{element.Value}' is not.");
                }
            }
        }

        void Decimals(string rule, IEnumerable<System.Xml.Linq.XElement> elements, string term)
        {
            foreach (var element in elements)
            {
                // WrittenDecimals trims the text and counts every character after the first dot.
                // "-7.125" has its dot at index 2 of 6 characters, giving 6 - 2 - 1 = 3, which
                // fails. "12.500" also fails even though it equals 12.5, and "100" counts as 0.
                if (WrittenDecimals(element.Value) > 2)
                {
                    Fail(rule, $"The {term} has more than two decimals; RO_CIUS allows at most two.");
                }
            }
        }

        // BR-RO-DT001..006: the dates of the document, the delivery and the
        // periods. A credit note carries its due date in the payment means.
        Date("BR-RO-DT001", root.Elements(cbc + "IssueDate"), "issue date (BT-2)");
        // Elements looks only at direct children of the root, so a date written deeper, for
        // example inside a line, is not checked under these header ids.
        Date("BR-RO-DT002", root.Elements(cbc + "TaxPointDate"), "VAT point date (BT-7)");
        if (credit)
        {
            // A credit note's due date is read from every PaymentMeans child of the root, while an
            // invoice reads DueDate straight under the root. Each form reports under its own rule
            // id.
            Date("BR-RO-DT003_CN", root.Elements(cac + "PaymentMeans").Elements(cbc + "PaymentDueDate"), "due date (BT-9)");
        }
        else
        {
            Date("BR-RO-DT003", root.Elements(cbc + "DueDate"), "due date (BT-9)");
        }

        // Only document-level Delivery elements are read. A delivery date inside a line is not
        // checked here.
        Date("BR-RO-DT004", root.Elements(cac + "Delivery").Elements(cbc + "ActualDeliveryDate"), "delivery date (BT-72)");
        Date("BR-RO-DT005", root.Elements(cac + "InvoicePeriod").Elements(cbc + "StartDate"), "invoicing period start (BT-73)");
        // The header period and the line periods share BR-RO-DT005, and likewise BR-RO-DT006
        // below, so the term in the message tells which element failed.
        Date("BR-RO-DT005", root.Elements(line).Elements(cac + "InvoicePeriod").Elements(cbc + "StartDate"), "line period start (BT-134)");
        Date("BR-RO-DT006", root.Elements(cac + "InvoicePeriod").Elements(cbc + "EndDate"), "invoicing period end (BT-74)");
        Date("BR-RO-DT006", root.Elements(line).Elements(cac + "InvoicePeriod").Elements(cbc + "EndDate"), "line period end (BT-135)");

        // BR-DEC-RO-01..18: the document level allowances and charges by
        // ChargeIndicator, the monetary totals and the VAT totals by the
        // invoice's two currencies, every amount as written.
        var allowanceCharges = root.Elements(cac + "AllowanceCharge").ToList();
        // IsChargeIndicator trims and compares "true" without regard to case, so "TRUE" counts as
        // a charge. A missing ChargeIndicator, or any other value such as "1", puts the element
        // under the allowance rules.
        Decimals("BR-DEC-RO-01", allowanceCharges.Where(i => !RomaniaRules.IsChargeIndicator(i)).Elements(cbc + "Amount"), "document level allowance amount (BT-92)");
        Decimals("BR-DEC-RO-02", allowanceCharges.Where(i => !RomaniaRules.IsChargeIndicator(i)).Elements(cbc + "BaseAmount"), "document level allowance base amount (BT-93)");
        Decimals("BR-DEC-RO-05", allowanceCharges.Where(RomaniaRules.IsChargeIndicator).Elements(cbc + "Amount"), "document level charge amount (BT-99)");
        Decimals("BR-DEC-RO-06", allowanceCharges.Where(RomaniaRules.IsChargeIndicator).Elements(cbc + "BaseAmount"), "document level charge base amount (BT-100)");
        // The totals are read from every LegalMonetaryTotal child of the root. Each amount element
        // found under them is checked separately.
        var totals = root.Elements(cac + "LegalMonetaryTotal").ToList();
        Decimals("BR-DEC-RO-09", totals.Elements(cbc + "LineExtensionAmount"), "sum of invoice line net amounts (BT-106)");
        Decimals("BR-DEC-RO-10", totals.Elements(cbc + "AllowanceTotalAmount"), "sum of allowances on document level (BT-107)");
        Decimals("BR-DEC-RO-11", totals.Elements(cbc + "ChargeTotalAmount"), "sum of charges on document level (BT-108)");
        Decimals("BR-DEC-RO-12", totals.Elements(cbc + "TaxExclusiveAmount"), "invoice total amount without VAT (BT-109)");
        Decimals("BR-DEC-RO-14", totals.Elements(cbc + "TaxInclusiveAmount"), "invoice total amount with VAT (BT-112)");
        Decimals("BR-DEC-RO-16", totals.Elements(cbc + "PrepaidAmount"), "paid amount (BT-113)");
        Decimals("BR-DEC-RO-17", totals.Elements(cbc + "PayableRoundingAmount"), "rounding amount (BT-114)");
        Decimals("BR-DEC-RO-18", totals.Elements(cbc + "PayableAmount"), "amount due for payment (BT-115)");
        // Both codes are normalized, so a missing element gives an empty string, and the TaxAmount
        // elements are then split by their currencyID attribute, normalized the same way.
        var currency = Normalize(root.Element(cbc + "DocumentCurrencyCode")?.Value);
        var taxCurrency = Normalize(root.Element(cbc + "TaxCurrencyCode")?.Value);
        var taxTotals = root.Elements(cac + "TaxTotal").Elements(cbc + "TaxAmount").ToList();
        // Only TaxAmount elements whose currencyID equals the document currency fall under
        // BR-DEC-RO-13. One without the attribute normalizes to empty and matches only when the
        // document currency is also missing.
        Decimals("BR-DEC-RO-13", taxTotals.Where(e => Normalize(e.Attribute("currencyID")?.Value) == currency), "invoice total VAT amount (BT-110)");
        // BR-DEC-RO-15 runs only when a tax currency is written and differs from the document
        // currency. For example, in an EUR invoice with RON as tax currency, the EUR TaxAmount is
        // checked under BR-DEC-RO-13 and the RON one under BR-DEC-RO-15.
        if (taxCurrency.Length > 0 && taxCurrency != currency)
        {
            Decimals("BR-DEC-RO-15", taxTotals.Where(e => Normalize(e.Attribute("currencyID")?.Value) == taxCurrency), "invoice total VAT amount in accounting currency (BT-111)");
        }

        // Subtotals are gathered from every TaxTotal whatever its currency. So an amount under a
        // second TaxTotal, in the tax currency, is also checked against BR-DEC-RO-1009 and 1010.
        var subtotals = root.Elements(cac + "TaxTotal").Elements(cac + "TaxSubtotal").ToList();
        Decimals("BR-DEC-RO-1009", subtotals.Elements(cbc + "TaxableAmount"), "VAT category taxable amount (BT-116)");
        Decimals("BR-DEC-RO-1010", subtotals.Elements(cbc + "TaxAmount"), "VAT category tax amount (BT-117)");

        // BR-DEC-RO-23..28: the invoice line nets and the line level allowances
        // and charges, three levels down from the root.
        var lines = root.Elements(line).ToList();
        // Only lines that are direct children of the root are read, and only the
        // LineExtensionAmount directly under each line counts for BR-DEC-RO-23.
        Decimals("BR-DEC-RO-23", lines.Elements(cbc + "LineExtensionAmount"), "invoice line net amount (BT-131)");
        // The allowances and charges directly under each line are split by the same
        // ChargeIndicator test as at document level, into BR-DEC-RO-24 and 25 for allowances and
        // 27 and 28 for charges.
        var lineAllowanceCharges = lines.Elements(cac + "AllowanceCharge").ToList();
        Decimals("BR-DEC-RO-24", lineAllowanceCharges.Where(i => !RomaniaRules.IsChargeIndicator(i)).Elements(cbc + "Amount"), "invoice line allowance amount (BT-136)");
        Decimals("BR-DEC-RO-25", lineAllowanceCharges.Where(i => !RomaniaRules.IsChargeIndicator(i)).Elements(cbc + "BaseAmount"), "invoice line allowance base amount (BT-137)");
        Decimals("BR-DEC-RO-27", lineAllowanceCharges.Where(RomaniaRules.IsChargeIndicator).Elements(cbc + "Amount"), "invoice line charge amount (BT-141)");
        Decimals("BR-DEC-RO-28", lineAllowanceCharges.Where(RomaniaRules.IsChargeIndicator).Elements(cbc + "BaseAmount"), "invoice line charge base amount (BT-142)");

        // When nothing fails the list is empty. The ids it can hold are the ones listed in
        // XmlRules.
        return violations;
    }

    /// <summary>
    /// The rule ids CheckXml reports.
    /// </summary>
    internal static readonly IReadOnlySet<string> XmlRules = new HashSet<string>(StringComparer.Ordinal)
    {
        "BR-RO-DT001", "BR-RO-DT002", "BR-RO-DT003", "BR-RO-DT003_CN", "BR-RO-DT004", "BR-RO-DT005", "BR-RO-DT006",
        "BR-DEC-RO-01", "BR-DEC-RO-02", "BR-DEC-RO-05", "BR-DEC-RO-06",
        "BR-DEC-RO-09", "BR-DEC-RO-10", "BR-DEC-RO-11", "BR-DEC-RO-12", "BR-DEC-RO-13", "BR-DEC-RO-14",
        "BR-DEC-RO-15", "BR-DEC-RO-16", "BR-DEC-RO-17", "BR-DEC-RO-18",
        "BR-DEC-RO-1009", "BR-DEC-RO-1010",
        "BR-DEC-RO-23", "BR-DEC-RO-24", "BR-DEC-RO-25", "BR-DEC-RO-27", "BR-DEC-RO-28",
    };

    /// <summary>whether a UBL allowance or charge element has its ChargeIndicator set to true</summary>
    internal static bool IsChargeIndicator(System.Xml.Linq.XElement item) =>
        string.Equals(item.Element((System.Xml.Linq.XNamespace)"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2" + "ChargeIndicator")?.Value.Trim(), "true", StringComparison.OrdinalIgnoreCase);
}
