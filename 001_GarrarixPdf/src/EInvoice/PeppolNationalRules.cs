using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Garrarix.Pdf.EInvoice;

// The national rules of the Peppol BIS Billing 3.0 for the Norwegian, Danish,
// Italian, Swedish, Greek, Icelandic, Dutch, Slovak and German flavours, each
// applied by the country of the seller and, for some rules, of the buyer.
internal static class PeppolNationalRules
{
    // The Greek MARK number and invoice URL descriptions of a supporting document.
    internal const string GreekMark = "##M.AR.K##";
    internal const string GreekInvoiceUrl = "##INVOICE|URL##";

    // The Icelandic final due date description of a supporting document (EINDAGI).
    internal const string IcelandicFinalDueDate = "EINDAGI";

    // A Peppol invoice between the seller and the buyer country, asserted on the
    // side the flavour codifies.
    public static void Check(
        Invoice invoice,
        Action<string, string> fail,
        Action<string, string> warn)
    {
        // There are two notions of the seller country. seller comes from
        // PeppolRules.SupplierCountry, while sellerCountry and buyerCountry are read only from the
        // postal addresses, trimmed and upper-cased, or null when blank. Each rule below keys on
        // one of them, so swapping them changes which invoices a rule sees.
        var seller = PeppolRules.SupplierCountry(invoice);
        var sellerCountry = AddressCountry(invoice.Seller.Address);
        var buyerCountry = AddressCountry(invoice.Buyer.Address);

        // The Norwegian rules apply to a Peppol invoice of a Norwegian seller
        // (NO-R-001, NO-R-002).
        if (seller == "NO")
        {
            Norway(invoice, fail, warn);
        }

        // The Danish rules apply to a Peppol invoice of a Danish seller
        // (DK-R-002, DK-R-014); those between Danish parties add the credit
        // note amount (DK-R-016), the item classifications and non-VAT taxes
        // (DK-R-003, DK-R-004), the identifier schemes (DK-R-013, DK-R-017)
        // and the payment rules (DK-R-005 .. DK-R-011).
        if (sellerCountry == "DK")
        {
            Denmark(invoice, buyerCountry == "DK", fail);
        }

        // The Italian rules apply to a Peppol invoice of an Italian seller
        // (IT-R-001 .. IT-R-004).
        if (seller == "IT")
        {
            Italy(invoice, fail);
        }

        // The Swedish rules apply to a Peppol invoice of a Swedish seller
        // (SE-R-001 .. SE-R-013); a credit transfer between Swedish parties
        // adds SE-R-012.
        if (sellerCountry == "SE")
        {
            Sweden(invoice, buyerCountry == "SE", fail, warn);
        }

        // The Greek rules apply to a Peppol invoice of a Greek seller: the
        // invoice number (GR-R-001), the names of the parties (GR-R-002,
        // GR-R-005), the Greek VAT identifiers (GR-S-011, GR-R-003, GR-R-006),
        // the MARK numbers and invoice URLs (GR-R-004, GR-S-008, GR-R-008) and
        // the electronic address of a Greek buyer (GR-R-010).
        if (seller == "GR" || seller == "EL")
        {
            Greece(invoice, fail, warn);
        }

        // A Greek seller shall use its TIN as electronic address (BT-34) with
        // scheme 9933 (GR-R-009), whatever the invoiced country.
        var sellerPrefix = PeppolRules.Prefix(invoice.Seller.VatId) ?? sellerCountry;
        if (sellerPrefix == "GR" || sellerPrefix == "EL")
        {
            var endpoint = invoice.Seller.ElectronicAddress;
            if (endpoint is not null
                && (endpoint.Scheme != "9933" || !IsGreekTin(endpoint.Value)))
            {
                fail(
                    "GR-R-009",
                    $"A Greek seller shall use its TIN as electronic address (BT-34) with scheme 9933; '{endpoint.Value}' with scheme {endpoint.Scheme} is not a valid one.");
            }
        }

        // The Icelandic rules apply to a Peppol invoice of an Icelandic seller
        // (IS-R-001, IS-R-002, IS-R-003, IS-R-006 .. IS-R-010); they add the
        // buyer rules of an Icelandic invoice between Icelandic parties
        // (IS-R-004, IS-R-005).
        if (sellerCountry == "IS")
        {
            Iceland(invoice, buyerCountry == "IS", fail, warn);
        }

        // The Dutch rules apply to a Peppol invoice of a Dutch seller: a
        // credit note refers to the corrected invoice (NL-R-001), the seller,
        // the buyer and a tax representative in the Netherlands are addressed
        // with a full Dutch address (NL-R-002, NL-R-004, NL-R-006) and with a
        // KVK or OIN identifier (NL-R-003, NL-R-005), payment instructions are
        // stated when the buyer pays (NL-R-007), a payment between Dutch
        // parties uses an allowed payment means (NL-R-008), and order lines
        // name the purchase order of the buyer (NL-R-009).
        if (sellerCountry == "NL")
        {
            Netherlands(invoice, buyerCountry == "NL", fail);
        }

        // A corrected invoice between a Slovak seller and buyer should refer
        // to the preceding invoice (SK-R-001).
        if (seller == "SK"
            && PeppolRules.CustomerCountry(invoice) == "SK"
            && invoice.TypeCode == InvoiceTypeCode.Corrected
            && invoice.PrecedingInvoices.Count == 0)
        {
            warn("SK-R-001", "A corrected invoice (BT-3 code 384) between Slovak seller and buyer should state the preceding invoice reference (BG-3).");
        }

        // An invoice between Slovak parties should state the addresses of
        // the seller and the buyer (SK-R-002 .. SK-R-007).
        if (sellerCountry == "SK" && buyerCountry == "SK")
        {
            Slovakia(invoice, warn);
        }

        // A supporting document with an external document location shall be
        // retrievable from an absolute URI (DE-R-T02).
        if (PeppolRules.IsGermanDomestic(invoice))
        {
            foreach (var supporting in invoice.SupportingDocuments)
            {
                var uri = supporting.ExternalLocation;
                if (uri is not null && !IsAbsoluteUrl(uri))
                {
                    warn(
                        "DE-R-T02",
                        $"The external document location (BT-124) of a Peppol invoice between German parties shall be an absolute URL with a scheme; '{uri}' of {supporting.Reference} is not.");
                }
            }
        }
    }

    // The Slovak warnings of PEPPOL-COMMON-R040: the seller and the buyer
    // address of an invoice between Slovak parties in Slovakia.
    private static void Slovakia(Invoice invoice, Action<string, string> warn)
    {
        var seller = invoice.Seller.Address;
        var buyer = invoice.Buyer.Address;

        if (string.IsNullOrWhiteSpace(seller.Line1))
        {
            warn("SK-R-002", "A domestic Slovak invoice should state the street name of the seller (BT-35).");
        }

        if (string.IsNullOrWhiteSpace(seller.City))
        {
            warn("SK-R-003", "A domestic Slovak invoice should state the city of the seller (BT-37).");
        }

        if (string.IsNullOrWhiteSpace(seller.PostCode))
        {
            warn("SK-R-004", "A domestic Slovak invoice should state the post code of the seller (BT-38).");
        }

        if (string.IsNullOrWhiteSpace(buyer.Line1))
        {
            warn("SK-R-005", "A domestic Slovak invoice should state the street name of the buyer (BT-50).");
        }

        if (string.IsNullOrWhiteSpace(buyer.City))
        {
            warn("SK-R-006", "A domestic Slovak invoice should state the city of the buyer (BT-52).");
        }

        if (string.IsNullOrWhiteSpace(buyer.PostCode))
        {
            warn("SK-R-007", "A domestic Slovak invoice should state the post code of the buyer (BT-53).");
        }
    }

    // The Norwegian Co-Extension Rules of PEPPOL-COMMON-R040 for a Peppol
    // invoice of a Norwegian seller.
    private static void Norway(
        Invoice invoice,
        Action<string, string> fail,
        Action<string, string> warn)
    {
        // The VAT identifier of a Norwegian seller is NO, its nine-digit
        // organisation number with a valid modulo 11 check digit and MVA
        // (NO-R-001).
        var seller = invoice.Seller;
        var vatId = seller.VatId;
        // Only an identifier starting with NO is checked; others pass. 14 characters are NO, nine
        // digits and MVA. The length test comes first and keeps AsSpan(2, 9) in range, and the
        // digit test comes before IsMod11 so that IsMod11 only sees digits.
        if (vatId is { Length: > 0 } && vatId.StartsWith("NO", StringComparison.Ordinal)
            && (vatId.Length != 14
                || !AllDigits(vatId.AsSpan(2, 9))
                || !vatId.EndsWith("MVA", StringComparison.Ordinal)
                || !PeppolRules.IsMod11(vatId.Substring(2, 9))))
        {
            fail(
                "NO-R-001",
                $"The VAT identifier (BT-31) of a Norwegian seller shall be NO, a valid nine-digit organisation number and MVA, such as NO974760673MVA; '{vatId}' is not.");
        }

        // The tax registration identifier shall name the Norwegian register of
        // business enterprises (NO-R-002).
        var registration = Normalize(seller.TaxNumber);
        if (!string.Equals(registration, "Foretaksregisteret", StringComparison.Ordinal))
        {
            warn(
                "NO-R-002",
                "Most Norwegian sellers shall state 'Foretaksregisteret' as tax registration identifier (BT-32), as the Norwegian register of business enterprises act requires.");
        }
    }

    // The Danish Co-Extension Rules of PEPPOL-COMMON-R040: the CVR number of a
    // Danish seller; between Danish parties, the amount of its credit notes,
    // the identifier schemes, the payment rules, the UNSPSC version of its
    // item classifications and the reason of its non-VAT taxes.
    private static void Denmark(
        Invoice invoice,
        bool domestic,
        Action<string, string> fail)
    {
        var seller = invoice.Seller;
        if (string.IsNullOrWhiteSpace(seller.LegalRegistrationId?.Value))
        {
            fail("DK-R-002", "A Danish seller shall state its legal registration identifier (BT-30), the CVR number.");
        }

        // Normalize(null) is null, so an identifier without a scheme fails DK-R-014 too. DK-R-002
        // and DK-R-014 can both fire for one identifier.
        if (seller.LegalRegistrationId is { } sellerLegal
            && Normalize(sellerLegal.Scheme) != "0184")
        {
            fail("DK-R-014", "The legal registration identifier (BT-30) of a Danish seller shall use scheme 0184 (CVR number), not '" + sellerLegal.Scheme + "'.");
        }

        var isCredit = EInvoiceCodeLists.IsCreditNote((int)invoice.TypeCode);
        // DK-R-016 is tested before the early return, but only for Danish buyers, through the
        // domestic flag.
        if (isCredit && domestic && invoice.Totals.Payable < 0m)
        {
            fail("DK-R-016", "A credit note of a Danish seller to a Danish buyer shall not have a negative amount due for payment (BT-115).");
        }

        // Every rule after this return applies only between Danish parties.
        if (!domestic)
        {
            return;
        }

        // A Danish invoice between Danish parties: every written identifier
        // shall state its ISO 6523 scheme (DK-R-013), the buyer's legal
        // registration identifier shall name the CVR number (DK-R-017)...
        foreach (var (party, side) in new[] { (seller, "seller"), (invoice.Buyer, "buyer") })
        {
            // The flag passed to WrittenIdentifiers is true only for the seller.
            foreach (var identifier in party.WrittenIdentifiers(side == "seller"))
            {
                if (string.IsNullOrWhiteSpace(identifier.Scheme))
                {
                    fail("DK-R-013", $"The {side} identifier of a Danish invoice between Danish parties shall state its scheme; '{identifier.Value}' has none.");
                }
            }
        }

        if (invoice.Buyer.LegalRegistrationId is { } buyerLegal
            && Normalize(buyerLegal.Scheme) != "0184")
        {
            fail("DK-R-017", "The legal registration identifier (BT-47) of a Danish buyer shall use scheme 0184 (CVR number), not '" + buyerLegal.Scheme + "'.");
        }

        // ... and the means of payment, account and direct debit rules
        // (DK-R-005 .. DK-R-011).
        var payment = invoice.Payment;
        // Credit notes skip all the payment rules.
        if (payment is not null && !isCredit)
        {
            DanishPayment(payment, fail);
        }

        // A line classified with UNSPSC (TST) names one of the accepted
        // versions (DK-R-003).
        for (int index = 0; index < invoice.Lines.Count; index++)
        {
            var classifications = invoice.Lines[index].Classifications;
            // A line fails when it has a TST classification and none of its classifications, of
            // any list, carries an accepted version. The version set comes from the rule data. The
            // line is named by its Id, or by its 1-based position when it has none.
            if (classifications.Any(c => c.ListId == "TST")
                && !classifications.Any(c => c.ListVersion is { } version
                    && EInvoiceRuleData.Current.Set("peppol-dk-unspsc-versions").Contains(version)))
            {
                fail("DK-R-003", "An item classification of a Danish seller shall use UNSPSC version 19.05.01 or 26.08.01 (line " + (invoice.Lines[index].Id ?? (index + 1).ToString(CultureInfo.InvariantCulture)) + ").");
            }
        }

        // A non-VAT tax (reason code ZZZ) states the tax category or a text
        // with a # inside as reason (DK-R-004).
        var reasons = invoice.AllowancesAndCharges
            .Select(a => (a.ReasonCode, a.Reason))
            .Concat(invoice.Lines.SelectMany(l => l.AllowancesAndCharges.Select(a => (a.ReasonCode, a.Reason))));
        foreach (var (reasonCode, reason) in reasons)
        {
            if (reasonCode == "ZZZ" && !IsDanishTaxReason(reason))
            {
                fail("DK-R-004", "A non-VAT tax (reason code ZZZ) of a Danish seller shall state as reason the four-digit tax category or a text with a # inside; '" + reason + "' is neither.");
            }
        }
    }

    // The Danish payment rules: the model of the means of payment, the account
    // and the registration number of a credit transfer, the debited account
    // of a direct debit and the prefixes and instruction identifiers of a
    // giro or FIK payment.
    private static void DanishPayment(PaymentInstructions payment, Action<string, string> fail)
    {
        int code = (int)payment.MeansCode;
        var numbers = EInvoiceRuleData.Current.NumberSet("peppol-dk-payment-means");
        if (!numbers.Contains(code))
        {
            fail("DK-R-005", $"The payment means type code (BT-81) of a Danish invoice shall be {EInvoiceRuleData.Either(EInvoiceRuleData.Current.Numbers("peppol-dk-payment-means"))}, not {code.ToString(CultureInfo.InvariantCulture)}.");
        }

        // A missing remittance text becomes empty so StartsWithAny can run. An empty text matches
        // no prefix, so it fails DK-R-008 and DK-R-010.
        var remittance = payment.RemittanceInformation ?? string.Empty;
        // Accounts yields one null entry when no credit transfer is stated, so the per-account
        // checks below still run once and count a missing account as failing. For DK-R-006
        // a?.AccountId is null. For DK-R-008 its length is null, which is "not (7 or 8)", and for
        // DK-R-010 that null length is "!= 8".
        var accounts = Accounts(payment);
        if (code is 31 or 42)
        {
            if (accounts.Any(a => string.IsNullOrWhiteSpace(a?.AccountId) || string.IsNullOrWhiteSpace(a.ServiceProviderId)))
            {
                fail("DK-R-006", "A Danish payment by payment means 31 or 42 shall state the account (BT-84) and the registration number (BT-86).");
            }
        }

        if (code is 49)
        {
            if (string.IsNullOrWhiteSpace(payment.DirectDebit?.MandateReference)
                || string.IsNullOrWhiteSpace(payment.DirectDebit.DebitedAccountId))
            {
                fail("DK-R-007", "A Danish direct debit (payment means 49) shall state the mandate reference (BT-89) and the debited account (BT-91).");
            }
        }

        if (code is 50) // a giro payment
        {
            // A wrong prefix or any account that is not seven or eight digits raises the one
            // DK-R-008 failure. The null-conditional length test short-circuits before AllDigits
            // reads the account of an absent transfer.
            if (!StartsWithAny(remittance, "01#", "04#", "15#")
                || accounts.Any(a => a?.AccountId.Length is not (7 or 8)
                    || !AllDigits(a.AccountId)))
            {
                fail("DK-R-008", "A Danish giro payment (payment means 50) shall have remittance information (BT-83) starting with 01#, 04# or 15#, and a giro account (BT-84) of seven or eight digits.");
            }

            // 19 characters are the three-character prefix plus the 16-digit identifier, as in
            // 04#1234567890123456. Only the length is compared here.
            if (StartsWithAny(remittance, "04#", "15#") && remittance.Length != 19)
            {
                fail("DK-R-009", "Danish giro remittance information (BT-83) with 04# or 15# shall add the 16-digit instruction identifier, such as 04#1234567890123456; '" + remittance + "' does not.");
            }
        }

        if (code is 93) // a FIK payment
        {
            if (!StartsWithAny(remittance, "71#", "73#", "75#")
                || accounts.Any(a => a?.AccountId.Length != 8))
            {
                fail("DK-R-010", "A Danish FIK payment (payment means 93) shall have remittance information (BT-83) starting with 71#, 73# or 75#, and an account (BT-84) of exactly eight characters.");
            }

            // 18 or 19 characters are the three-character prefix plus a 15- or 16-digit
            // identifier.
            if (StartsWithAny(remittance, "71#", "75#") && remittance.Length is not (18 or 19))
            {
                fail("DK-R-011", "Danish FIK remittance information (BT-83) with 71# or 75# shall add the 15- or 16-digit instruction identifier, such as 71#1234567890123456; '" + remittance + "' does not.");
            }
        }
    }

    // The Italian Co-Extension Rules of PEPPOL-COMMON-R040 for a Peppol invoice
    // of an Italian seller.
    private static void Italy(Invoice invoice, Action<string, string> fail)
    {
        var seller = invoice.Seller;
        var registration = seller.TaxNumber;
        if (registration is not null && !IsItalianTaxRegistration(Normalize(registration)))
        {
            fail("IT-R-001", "The tax registration identifier (BT-32) of an Italian seller shall be 11 to 16 capital letters or digits; '" + registration + "' is not.");
        }

        if (string.IsNullOrWhiteSpace(seller.Address?.Line1))
        {
            fail("IT-R-002", "An Italian seller shall state the first line of its address (BT-35).");
        }

        if (string.IsNullOrWhiteSpace(seller.Address?.City))
        {
            fail("IT-R-003", "An Italian seller shall state the city of its address (BT-37).");
        }

        if (string.IsNullOrWhiteSpace(seller.Address?.PostCode))
        {
            fail("IT-R-004", "An Italian seller shall state the post code of its address (BT-38).");
        }
    }

    // The Swedish Co-Extension Rules of PEPPOL-COMMON-R040: the VAT identifier,
    // the standard rates and the organisation number of a Swedish seller and
    // its tax registration, and the payment account rules.
    private static void Sweden(
        Invoice invoice,
        bool domestic,
        Action<string, string> fail,
        Action<string, string> warn)
    {
        var seller = invoice.Seller;
        if (seller.VatId is { } vatId && vatId.StartsWith("SE", StringComparison.Ordinal))
        {
            var number = seller.VatId;
            // After whitespace collapse the identifier must be 14 characters: SE and twelve more.
            if (Normalize(number).Length != 14)
            {
                fail("SE-R-001", "The VAT identifier (BT-31) of a Swedish seller shall have 14 characters; '" + number + "' does not.");
            }

            // Up to twelve characters after SE are tested, so SE123456789001 checks 123456789001.
            // An identifier of two characters yields an empty text, which IsXPathNumber rejects.
            // IsXPathNumber also accepts a sign, a decimal point and an exponent.
            if (!IsXPathNumber(number.Length > 2
                ? number.Substring(2, Math.Min(12, number.Length - 2))
                : string.Empty))
            {
                fail("SE-R-002", "The last 12 characters of the VAT identifier (BT-31) of a Swedish seller shall be digits; '" + number + "' does not end in them.");
            }

            // Only the standard rates 25, 12 and 6 may be used (SE-R-006),
            // checked on every standard rated VAT category invoiced, between
            // Swedish parties or when the rule data leaves the rule unchanged.
            if (domestic || !EInvoiceRuleData.Current.Changes("SE-R-006"))
            {
                foreach (var rate in StandardRates(invoice))
                {
                    if (rate is not (6m or 12m or 25m))
                    {
                        fail("SE-R-006", "A Swedish seller shall use only the standard VAT rates 25, 12 or 6 percent; " + (rate?.ToString(CultureInfo.InvariantCulture) ?? "no rate") + " is not one.");
                    }
                }
            }
        }

        // The organisation number (ICD 0007) is ten digits (SE-R-003,
        // SE-R-004) whose last digit is a Luhn check digit computed over the
        // first nine (SE-R-013), the tax registration identifier reads
        // 'Godkänd för F-skatt' (SE-R-005).
        if (seller.LegalRegistrationId is { } legal)
        {
            // IsXPathNumber admits signs, a point and an exponent, so a value can pass SE-R-003
            // and still fail SE-R-013, which requires plain digits.
            if (!IsXPathNumber(legal.Value))
            {
                fail("SE-R-003", "The organisation number (BT-30) of a Swedish seller shall be numeric; '" + legal.Value + "' is not.");
            }

            if (Normalize(legal.Value).Length != 10)
            {
                fail("SE-R-004", "The organisation number (BT-30) of a Swedish seller shall have ten digits; '" + legal.Value + "' does not.");
            }

            var legalDigits = Normalize(legal.Value);
            // The length test keeps fewer than ten digits away from IsLuhn. A short number fails
            // both SE-R-004 and SE-R-013.
            if (legalDigits.Length < 10
                || !AllDigits(legalDigits.AsSpan())
                || !PeppolRules.IsLuhn(legalDigits))
            {
                fail("SE-R-013", $"The last digit of the organisation number (BT-30) of a Swedish seller shall be its Luhn check digit; '{legal.Value}' does not have one.");
            }

            var registration = seller.TaxNumber;
            // Whitespace runs are collapsed and the text is upper-cased with the invariant culture
            // before the ordinal comparison, so "godkänd  för f-skatt" matches. An absent tax
            // number passes, and the rule is only reached when an organisation number is stated.
            if (registration is not null
                && !string.Equals(
                    Normalize(registration)?.ToUpperInvariant(),
                    "GODKÄND FÖR F-SKATT",
                    StringComparison.Ordinal))
            {
                fail("SE-R-005", "The tax registration identifier (BT-32) of a Swedish seller shall read 'Godkänd för F-skatt'; '" + registration + "' does not.");
            }
        }

        // Bankgiro and Plusgiro accounts are stated with payment means 30 and
        // the PSPID SE:BANKGIRO or SE:PLUSGIRO; a credit transfer between
        // Swedish parties uses payment means 30 (SE-R-007 .. SE-R-012).
        var payment = invoice.Payment;
        if (payment is null)
        {
            return;
        }

        int means = (int)payment.MeansCode;
        if (means == 30)
        {
            foreach (var transfer in payment.CreditTransfers)
            {
                // Whitespace is collapsed in both the account and the provider identifier. A
                // transfer with any other provider is not checked, and lengths count characters
                // after the collapse.
                var account = Normalize(transfer.AccountId);
                switch (Normalize(transfer.ServiceProviderId))
                {
                    case "SE:PLUSGIRO":
                        if (!IsXPathNumber(account))
                        {
                            warn("SE-R-007", "The Plusgiro account (BT-84) of a Swedish seller should be numeric; '" + transfer.AccountId + "' is not.");
                        }

                        if (account.Length is < 2 or > 8)
                        {
                            warn("SE-R-010", "The Plusgiro account (BT-84) of a Swedish seller should have two to eight characters; '" + transfer.AccountId + "' does not.");
                        }

                        break;
                    case "SE:BANKGIRO":
                        if (!IsXPathNumber(account))
                        {
                            warn("SE-R-008", "The Bankgiro account (BT-84) of a Swedish seller should be numeric; '" + transfer.AccountId + "' is not.");
                        }

                        if (account.Length is not (7 or 8))
                        {
                            warn("SE-R-009", "The Bankgiro account (BT-84) of a Swedish seller should have seven or eight characters; '" + transfer.AccountId + "' does not.");
                        }

                        break;
                }
            }
        }

        // SE-R-011 is raised for payment means 50 or 56 whether or not the buyer is Swedish.
        if (means is 50 or 56)
        {
            warn(
                "SE-R-011",
                "A Swedish seller should state Bankgiro or Plusgiro as payment means 30 with the payment service provider (BT-86) SE:BANKGIRO or SE:PLUSGIRO.");
        }

        if (means == 31 && domestic)
        {
            warn("SE-R-012", "A credit transfer between Swedish parties should use payment means 30, not 31.");
        }
    }

    // The Greek Co-Extension Rules of PEPPOL-COMMON-R040: the invoice number,
    // the names and VAT identifiers of the parties, the MARK numbers and
    // invoice URLs of a seller in Greece and the electronic address of a Greek
    // buyer.
    private static void Greece(
        Invoice invoice,
        Action<string, string> fail,
        Action<string, string> warn)
    {
        var seller = invoice.Seller;
        GreekInvoiceNumber(invoice, fail);

        if (string.IsNullOrEmpty(seller.TradingName))
        {
            fail("GR-R-002", "A Greek seller shall state the name it is registered under in the Greek business or tax registry as trading name (BT-28, UBL PartyName).");
        }

        var vatId = seller.VatId;
        // GR-S-011 also warns when the identifier is absent, while GR-R-003 fails only a present
        // one, so an invalid present identifier raises both. The StartsWith test keeps
        // Substring(2) in range.
        if (vatId is null || !vatId.StartsWith("EL", StringComparison.Ordinal) || !IsGreekTin(vatId.Substring(2)))
        {
            warn("GR-S-011", "A Greek seller should state its VAT identifier (BT-31) as EL and a valid TIN.");
        }

        if (vatId is not null
            && (!vatId.StartsWith("EL", StringComparison.Ordinal) || !IsGreekTin(vatId.Substring(2))))
        {
            fail("GR-R-003", "The VAT identifier (BT-31) of a Greek seller shall be EL and a valid TIN; '" + vatId + "' is not.");
        }

        // A seller in Greece states one MARK number, a positive integer, and
        // at most one invoice URL.
        if (AddressCountry(seller.Address) == "GR")
        {
            var marks = invoice.SupportingDocuments
                .Where(d => d.Description == GreekMark)
                .ToList();
            if (marks.Count != 1)
            {
                fail("GR-R-004-1", $"An invoice of a Greek seller shall have one MARK number: a supporting document (BG-24) with the description {GreekMark}; it has {marks.Count.ToString(CultureInfo.InvariantCulture)}.");
            }

            foreach (var mark in marks)
            {
                // A reference passes when it starts with a digit from 1 to 9. An empty reference,
                // a leading zero or a sign fails.
                if (mark.Reference.Length == 0 || mark.Reference[0] is < '1' or > '9')
                {
                    fail("GR-R-004-2", "The MARK number (BT-122) of a Greek seller shall be a positive integer; '" + mark.Reference + "' is not.");
                }
            }

            var urls = invoice.SupportingDocuments.Count(d => d.Description == GreekInvoiceUrl);
            // No URL only warns. More than one both warns here and fails GR-R-008-2.
            if (urls != 1)
            {
                warn("GR-S-008-1", "An invoice of a Greek seller should have one invoice URL: a supporting document (BG-24) with the description ##INVOICE|URL##.");
            }

            if (urls > 1)
            {
                fail("GR-R-008-2", $"An invoice of a Greek seller shall have at most one invoice URL ({GreekInvoiceUrl}); it has {urls.ToString(CultureInfo.InvariantCulture)}.");
            }
        }

        foreach (var url in invoice.SupportingDocuments.Where(d => d.Description == GreekInvoiceUrl))
        {
            if (string.IsNullOrWhiteSpace(url.ExternalLocation))
            {
                fail("GR-R-008-3", "The invoice URL (##INVOICE|URL##) of a Greek seller shall state the external document location (BT-124).");
            }
        }

        var buyer = invoice.Buyer;
        if (string.IsNullOrEmpty(buyer.TradingName))
        {
            fail("GR-R-005", "A Greek seller shall state the full name of the buyer as trading name (BT-45, UBL PartyName).");
        }

        // The buyer's VAT identifier and electronic address are checked only when the customer
        // country is GR or EL.
        var customer = PeppolRules.CustomerCountry(invoice);
        if (customer is not ("GR" or "EL"))
        {
            return;
        }

        var buyerVatId = buyer.VatId;
        if (buyerVatId is null || !buyerVatId.StartsWith("EL", StringComparison.Ordinal) || !IsGreekTin(buyerVatId.Substring(2)))
        {
            fail("GR-R-006", "A Greek seller shall state the VAT identifier (BT-48) of a Greek buyer as EL and a valid TIN.");
        }

        var endpoint = buyer.ElectronicAddress;
        if (endpoint is not null
            && (endpoint.Scheme != "9933" || !IsGreekTin(endpoint.Value)))
        {
            fail(
                "GR-R-010",
                $"A Greek seller shall address a Greek buyer by its TIN as electronic address (BT-49) with scheme 9933; '{endpoint.Value}' with scheme {endpoint.Scheme} is not a valid one.");
        }
    }

    // The Greek invoice number rules of PEPPOL-COMMON-R040: six segments
    // separated by | (GR-R-001-1): the TIN of the seller or of its tax
    // representative, the issue date as day/month/year, a non-negative
    // counter, a Greek document type and two non-empty segments
    // (GR-R-001-2 .. GR-R-001-7).
    private static void GreekInvoiceNumber(Invoice invoice, Action<string, string> fail)
    {
        var segments = invoice.Number.Split('|');
        // Missing segments read as empty, so a number with the wrong count still runs every later
        // check instead of indexing past the array. An empty number splits into one empty segment.
        string Segment(int index) => index < segments.Length ? segments[index] : string.Empty;
        if (segments.Length != 6)
        {
            fail("GR-R-001-1", $"The invoice number (BT-1) of a Greek seller shall have six segments separated by |; '{invoice.Number}' has {segments.Length.ToString(CultureInfo.InvariantCulture)}.");
        }

        var supplier = Segment(0);
        var company = VatIdNumber(invoice.Seller.VatId);
        var representative = VatIdNumber(invoice.SellerTaxRepresentative?.VatId);
        // The first segment must equal the nine characters after the prefix of the seller's or the
        // representative's VAT identifier, as VatIdNumber cuts them; EL123456783 gives 123456783.
        // A missing identifier gives null and matches nothing.
        if (Normalize(supplier).Length != 9
            || !IsGreekTin(supplier)
            || (supplier != company && supplier != representative))
        {
            fail("GR-R-001-2", "The first segment of the invoice number (BT-1) of a Greek seller shall be a valid TIN, that of the seller or of its tax representative.");
        }

        var issueDate = invoice.IssueDate;
        // The issue date is printed zero-padded and invariant as dd/MM/yyyy. Day 5 of month 3
        // prints as 05/03, so a segment beginning 5/3 fails. Parts beyond the third are ignored,
        // and the year must begin with 19 or 20.
        var printed = string.Create(CultureInfo.InvariantCulture, $"{issueDate.Day:00}/{issueDate.Month:00}/{issueDate.Year:0000}");
        var issuerParts = Segment(1).Split('/');
        bool valid = issuerParts.Length >= 3
            && issuerParts[0] == printed.Substring(0, 2)
            && issuerParts[1] == printed.Substring(3, 2)
            && issuerParts[2] == printed.Substring(6)
            && printed.Substring(6, 2) is "19" or "20";
        if (!valid)
        {
            fail("GR-R-001-3", $"The second segment of the invoice number (BT-1) of a Greek seller shall be the issue date as {printed}; it is '{Segment(1)}'.");
        }

        var counter = Segment(2).Trim();
        // After trimming, one leading plus is allowed and the rest must be digits. A minus or a
        // bare plus fails.
        if (counter.Length == 0 || !(counter[0] == '+' ? AllDigits(counter.AsSpan(1)) : AllDigits(counter.AsSpan())))
        {
            fail("GR-R-001-4", "The third segment of the invoice number (BT-1) of a Greek seller shall be a non-negative integer; it is '" + Segment(2) + "'.");
        }

        // The segment is matched as written, without trimming, against the set from the rule data.
        if (!EInvoiceRuleData.Current.Set("peppol-gr-document-types").Contains(Segment(3)))
        {
            fail("GR-R-001-5", $"The fourth segment of the invoice number (BT-1) of a Greek seller shall be a Greek document type: {EInvoiceRuleData.Either(EInvoiceRuleData.Current.List("peppol-gr-document-types"))}; it is '{Segment(3)}'.");
        }

        if (Segment(4).Length == 0)
        {
            fail("GR-R-001-6", "The fifth segment of the invoice number (BT-1) of a Greek seller shall not be empty.");
        }

        if (Segment(5).Length == 0)
        {
            fail("GR-R-001-7", "The sixth segment of the invoice number (BT-1) of a Greek seller shall not be empty.");
        }
    }

    // The Icelandic Co-Extension Rules of PEPPOL-COMMON-R040: the invoice type
    // codes, the kennitala and address of the seller, the payment account and
    // the date of a final due date (EINDAGI); for an invoice between Icelandic
    // parties, the buyer's kennitala and address.
    private static void Iceland(
        Invoice invoice,
        bool domestic,
        Action<string, string> fail,
        Action<string, string> warn)
    {
        var seller = invoice.Seller;
        if ((int)invoice.TypeCode is not (380 or 381))
        {
            warn("IS-R-001", "The invoice type code (BT-3) of an Icelandic seller should be 380 or 381, not " + ((int)invoice.TypeCode).ToString(CultureInfo.InvariantCulture) + ".");
        }

        if (Normalize(seller.LegalRegistrationId?.Scheme) != "0196")
        {
            fail("IS-R-002", "An Icelandic seller shall state its kennitala as legal registration identifier (BT-30) with scheme 0196.");
        }

        // Only null is tested, so an empty street or post code passes, while an absent address
        // fails.
        if (seller.Address?.Line1 is null || seller.Address.PostCode is null)
        {
            fail("IS-R-003", "An Icelandic seller shall state the street (BT-35) and the post code (BT-38) of its address.");
        }

        var payment = invoice.Payment;
        if (payment is not null && (int)payment.MeansCode is 9 or 42)
        {
            int means = (int)payment.MeansCode;
            // At least one transfer is needed, and each account must be 12 characters after
            // whitespace collapse. The rule code follows the means: 9 gives IS-R-006 and 42 gives
            // IS-R-007.
            if (payment.CreditTransfers.Count == 0
                || payment.CreditTransfers.Any(a => Normalize(a.AccountId).Length is not 12))
            {
                fail(
                    means == 9 ? "IS-R-006" : "IS-R-007",
                    "An Icelandic payment by payment means " + means.ToString(CultureInfo.InvariantCulture) + " shall state a 12-digit account (BT-84).");
            }
        }

        // The final due dates (EINDAGI) of an invoice of an Icelandic seller:
        // the reference of the supporting document with the description
        // EINDAGI is the date of a final due date (YYYY-MM-DD), such a
        // document requires the payment due date (BT-9), and the final due
        // date is on or after it.
        var due = !EInvoiceCodeLists.IsCreditNote((int)invoice.TypeCode)
            && invoice.DueDate is { } dueDate ? XmlText.IsoDate(dueDate) : null;
        var finalDueDates = invoice.SupportingDocuments
            .Where(d => d.Description == IcelandicFinalDueDate)
            .ToList();
        if (finalDueDates.Count > 0)
        {
            if (finalDueDates.Any(d => d.Reference.Length != 10
                || !DateOnly.TryParseExact(d.Reference, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)))
            {
                fail("IS-R-008", "The final due date (EINDAGI) of an Icelandic seller shall be stated as YYYY-MM-DD in the supporting document reference (BT-122).");
            }

            if (due is null)
            {
                fail("IS-R-009", "An invoice of an Icelandic seller with a final due date (EINDAGI) shall state the payment due date (BT-9).");
            }

            // Dates are compared as ordinal text, which orders them correctly only in the
            // zero-padded YYYY-MM-DD form that IS-R-008 requires of the references. One final due
            // date on or after the due date is enough. With no due date, both IS-R-009 and
            // IS-R-010 fire.
            if (due is null || !finalDueDates.Any(d => string.CompareOrdinal(due, d.Reference) <= 0))
            {
                fail("IS-R-010", "The final due date (EINDAGI) of an Icelandic seller shall be on or after the payment due date (BT-9).");
            }
        }

        if (!domestic)
        {
            return;
        }

        // An invoice between Icelandic parties: the buyer's kennitala and the
        // street and the post code of its address.
        var buyer = invoice.Buyer;
        if (Normalize(buyer.LegalRegistrationId?.Scheme) != "0196")
        {
            fail("IS-R-004", "An invoice between Icelandic parties shall state the kennitala of the buyer as legal registration identifier (BT-47) with scheme 0196.");
        }

        if (buyer.Address?.Line1 is null || buyer.Address.PostCode is null)
        {
            fail("IS-R-005", "An invoice between Icelandic parties shall state the street (BT-50) and the post code (BT-53) of the buyer address.");
        }
    }

    // The Dutch Co-Extension Rules of PEPPOL-COMMON-R040: a credit note refers
    // to the corrected invoice, the seller, the buyer and a tax representative
    // in the Netherlands are addressed with a full Dutch address and a KVK or
    // OIN identifier, payment instructions are stated when the buyer pays, a
    // payment between Dutch parties uses an allowed payment means, and an
    // invoice of a Dutch seller with order lines names a purchase order.
    private static void Netherlands(
        Invoice invoice,
        bool domestic,
        Action<string, string> fail)
    {
        var isCredit = EInvoiceCodeLists.IsCreditNote((int)invoice.TypeCode);
        if (isCredit && invoice.PrecedingInvoices.Count == 0)
        {
            fail("NL-R-001", "A credit note of a Dutch seller shall refer to the invoice it corrects (BG-3).");
        }

        var seller = invoice.Seller.Address;
        // An absent address raises nothing. Only null fields fail, so empty strings pass; the
        // buyer and representative checks below follow the same rule.
        if (seller is not null && (seller.Line1 is null || seller.City is null || seller.PostCode is null))
        {
            fail("NL-R-002", "A Dutch seller shall state the street (BT-35), city (BT-37) and post code (BT-38) of its address.");
        }

        if (invoice.Seller.LegalRegistrationId is { } sellerLegal && !IsDutchLegalId(sellerLegal))
        {
            fail(
                "NL-R-003",
                $"The legal registration identifier (BT-30) of a Dutch seller shall be a KVK or OIN number (scheme 0106 or 0190), not '{sellerLegal.Value}' with scheme {sellerLegal.Scheme ?? "none"}.");
        }

        if (domestic)
        {
            var buyer = invoice.Buyer.Address;
            if (buyer is not null && (buyer.Line1 is null || buyer.City is null || buyer.PostCode is null))
            {
                fail("NL-R-004", "An invoice between Dutch parties shall state the street (BT-50), city (BT-52) and post code (BT-53) of the buyer address.");
            }

            if (invoice.Buyer.LegalRegistrationId is { } buyerLegal && !IsDutchLegalId(buyerLegal))
            {
                fail(
                    "NL-R-005",
                    $"The legal registration identifier (BT-47) of a Dutch buyer shall be a KVK or OIN number (scheme 0106 or 0190), not '{buyerLegal.Value}' with scheme {buyerLegal.Scheme ?? "none"}.");
            }
        }

        var representative = invoice.SellerTaxRepresentative?.Address;
        if (representative is not null
            && AddressCountry(representative) == "NL"
            && (representative.Line1 is null || representative.City is null || representative.PostCode is null))
        {
            fail("NL-R-006", "A Dutch tax representative of a Dutch seller shall state the street (BT-64), city (BT-66) and post code (BT-67) of its address.");
        }

        var payable = invoice.Totals.Payable;
        // The buyer pays when an invoice has a positive amount due or a credit note a negative
        // one. An invoice of 100 or a credit note of -50 requires payment instructions; zero never
        // does.
        if (invoice.Payment is null && (isCredit ? payable < 0m : payable > 0m))
        {
            fail("NL-R-007", "A Dutch seller shall state the payment instructions (BG-16) when the buyer pays the seller.");
        }

        if (domestic && invoice.Payment is { } payment
            && !EInvoiceRuleData.Current.NumberSet("peppol-nl-payment-means").Contains((int)payment.MeansCode))
        {
            fail("NL-R-008", $"The payment means type code (BT-81) of an invoice between Dutch parties shall be {EInvoiceRuleData.Either(EInvoiceRuleData.Current.Numbers("peppol-nl-payment-means"))}, not {((int)payment.MeansCode).ToString(CultureInfo.InvariantCulture)}.");
        }

        // A sales order reference satisfies NL-R-009 as well as a purchase order reference.
        if (invoice.Lines.Any(l => l.OrderLineReference is not null)
            && invoice.PurchaseOrderReference is null
            && invoice.SalesOrderReference is null)
        {
            fail("NL-R-009", "An invoice of a Dutch seller with an order line reference (BT-132) shall state the purchase order reference (BT-13).");
        }
    }

    // A Greek TIN: nine digits the first eight of which weight 2ⁿ rightwards
    // modulo 11 modulo 10 into the ninth.
    internal static bool IsGreekTin(string value)
    {
        // Only the first nine characters are examined, and they must all be digits.
        if (value.Length < 9 || !AllDigits(value.AsSpan(0, 9)))
        {
            return false;
        }

        int sum = 0;
        for (int index = 0; index < 8; index++)
        {
            // Digit i is weighted 2^(8-i), from 256 down to 2. For 000000012 the sum is 2, and 2
            // mod 11 mod 10 is 2, matching the ninth digit. A remainder of 10 needs check digit 0.
            sum += (value[index] - '0') << (8 - index);
        }

        return (sum % 11) % 10 == value[8] - '0';
    }

    // An Italian Codice fiscale: eleven digits, or sixteen characters in the
    // letter and digit pattern of a natural person.
    internal static bool IsCodiceFiscale(string value) =>
        value.Length == 11
            ? IsXsInteger(value)
            : value.Length == 16
                && AllLetters(value.AsSpan(0, 6))
                && IsXsInteger(value.Substring(6, 2))
                && AllLetters(value.AsSpan(8, 1))
                && IsXsInteger(value.Substring(9, 2))
                && IsXsInteger(value.Substring(14, 1))
                && AllLetters(value.AsSpan(15, 1));

    // An Italian IPA code (codice destinatario): six characters, letters and
    // digits.
    internal static bool IsIpaCode(string value) =>
        value.Length == 6 && value.All(char.IsAsciiLetterOrDigit);

    // An Italian Partita Iva: a value of another country passes; an IT value is
    // IT followed by eleven digits whose check digit closes.
    internal static bool IsPartitaIva(string value)
    {
        // The prefix is compared case-insensitively; any other prefix passes.
        if (!value.StartsWith("IT", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var digits = value.AsSpan(2);
        if (digits.Length != 11 || !AllDigits(digits))
        {
            return false;
        }

        int sum = 0;
        for (int index = 0; index < 11; index++)
        {
            int digit = digits[index] - '0';
            // Even positions add the digit. Odd positions double it and add the digits of the
            // product, so 7 gives 14 and adds 5. The sum must be a multiple of 10; eleven zeros
            // pass.
            sum += index % 2 == 0 ? digit : (digit * 2 % 10) + (digit * 2 / 10);
        }

        return sum % 10 == 0;
    }

    // The distinct rates of the standard rated lines, allowances, charges and
    // VAT breakdowns of the invoice.
    private static IEnumerable<decimal?> StandardRates(Invoice invoice) => invoice.Lines
        .Select(l => l.Vat)
        .Concat(invoice.AllowancesAndCharges.Select(a => a.Vat))
        .Where(v => v.Code == VatCategoryCode.StandardRate)
        .Select(v => v.Rate)
        .Concat(invoice.VatBreakdown
            .Where(b => b.Category == VatCategoryCode.StandardRate)
            .Select(b => b.Rate))
        .Distinct();

    // The credit transfer accounts of a payment, or a single absent one.
    private static CreditTransfer?[] Accounts(PaymentInstructions payment) =>
        payment.CreditTransfers.Count > 0
            ? payment.CreditTransfers.ToArray()
            : new CreditTransfer?[] { null };

    // The reason of a Danish non-VAT tax: a four-digit tax category, or a text
    // with a # that neither starts nor ends it.
    private static bool IsDanishTaxReason(string? reason)
    {
        var text = Normalize(reason) ?? string.Empty;
        // A four-character text that parses to 0..9999 is a tax category. Otherwise the text as
        // given must contain a # that is neither its first nor its last character, so "#" and "a#"
        // fail while "a#b" passes.
        if (text.Length == 4 && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var code) && code is >= 0 and <= 9999)
        {
            return true;
        }

        return reason is not null && reason.Contains('#') && !reason.StartsWith('#') && !reason.EndsWith('#');
    }

    // An Italian tax registration identifier: eleven to sixteen capital letters
    // or digits.
    private static bool IsItalianTaxRegistration(string? value) =>
        value is { Length: >= 11 and <= 16 } && value.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c));

    // A Dutch KVK or OIN legal identifier: scheme 0106 or 0190 and a value.
    private static bool IsDutchLegalId(PartyIdentifier legal) =>
        legal.Scheme is "0106" or "0190" && !string.IsNullOrWhiteSpace(legal.Value);

    // An address with a street, a city and a post code.
    private static bool HasStreetCityAndPostCode(PostalAddress address) =>
        address.Line1 is not null && address.City is not null && address.PostCode is not null;

    // A URI with a scheme: a letter, then letters, digits and '+', '-', '.',
    // at least two characters before a colon.
    private static bool IsAbsoluteUrl(string uri)
    {
        int colon = uri.IndexOf(':', StringComparison.Ordinal);
        // Testing colon < 2 first also covers a missing colon (-1) and an empty text before uri[0]
        // is read. It also rejects a one-letter scheme, such as the drive in C:\x.
        if (colon < 2 || !char.IsAsciiLetter(uri[0]))
        {
            return false;
        }

        for (int index = 1; index < colon; index++)
        {
            if (!(char.IsAsciiLetterOrDigit(uri[index]) || uri[index] is '+' or '-' or '.'))
            {
                return false;
            }
        }

        return true;
    }

    // A value that reads as a number once trimmed: digits, signs, a decimal
    // point and an exponent only.
    private static bool IsXPathNumber(string text)
    {
        var trimmed = text.AsSpan().Trim();
        // The character guard comes before double.TryParse so that texts the parser also accepts,
        // like NaN or Infinity, are rejected. 1e5 passes; 12a fails.
        return !trimmed.IsEmpty
            && !trimmed.ContainsAnyExcept(NumberCharacters)
            && double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
    }

    private static readonly SearchValues<char> NumberCharacters = SearchValues.Create("0123456789+-.eE");

    // A value the XSD integer pattern (xs:integer, [+-]?[0-9]+) accepts.
    private static bool IsXsInteger(string text)
    {
        var span = text.AsSpan().Trim();
        // One leading sign is allowed after trimming. A sign alone leaves an empty span, which
        // AllDigits rejects.
        if (span.Length > 0 && (span[0] == '+' || span[0] == '-'))
        {
            span = span.Slice(1);
        }

        return AllDigits(span);
    }

    private static bool StartsWithAny(string text, params string[] prefixes) =>
        prefixes.Any(p => text.StartsWith(p, StringComparison.Ordinal));

    private static bool AllDigits(ReadOnlySpan<char> text) =>
        text.Length > 0 && text.IndexOfAnyExceptInRange('0', '9') < 0;

    /// <summary>
    /// An empty span counts as all letters; the callers always pass six characters or one.
    /// </summary>
    private static bool AllLetters(ReadOnlySpan<char> text)
    {
        foreach (var character in text)
        {
            if (!char.IsAsciiLetter(character))
            {
                return false;
            }
        }

        return true;
    }

    // A text with its whitespace runs collapsed to single spaces and trimmed.
    private static string? Normalize(string? text) =>
        text is null
            ? null
            : string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// " dk" becomes DK; a blank or absent code gives null.
    /// </summary>
    private static string? AddressCountry(PostalAddress? address) =>
        string.IsNullOrWhiteSpace(address?.CountryCode) ? null : address!.CountryCode.Trim().ToUpperInvariant();

    // The number of a VAT identifier: up to nine characters after its
    // two-letter country prefix, or null for a shorter identifier.
    internal static string? VatIdNumber(string? vatId) =>
        vatId is null || vatId.Length < 3
            ? null
            : vatId.Substring(2, Math.Min(9, vatId.Length - 2));
}
