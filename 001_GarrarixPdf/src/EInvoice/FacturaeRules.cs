/*
 * Checks an invoice and its Facturae options against the Facturae format rules, collecting every
 * problem into one list instead of stopping at the first. Check walks through these areas in turn:
 * header references, language, document allowances, both parties, buyer centres, withheld taxes,
 * corrective data, amounts Facturae cannot carry, currencies, VAT rates, payment instructions and
 * counted lines. The helpers Length, TwoDecimals, EightDecimals and Party each append to the
 * shared list. Several lengths are measured on text built by FacturaeWriter methods rather than on
 * raw invoice fields.
 */
using System.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>The Facturae format rules checked before an invoice is written: the field lengths, the language code, the decimals of the rates and what Facturae has no element for.</summary>
internal static class FacturaeRules
{
    /// <summary>The errors the Facturae format rules find in an invoice and the options it is written with.</summary>
    public static IReadOnlyList<EInvoiceRuleViolation> Check(Invoice invoice, FacturaeOptions options)
    {
        // Every helper adds to this list in place, and Check returns it unchanged, so an invoice
        // with no problems gives an empty list.
        var v = new List<EInvoiceRuleViolation>();

        // The Facturae field lengths.
        Length(v, invoice.Number, 20, "The invoice number (BT-1)");
        // Length ignores null, so an unset series code or reference raises nothing; only a value
        // longer than 20 characters is reported.
        Length(v, options.SeriesCode, 20, "The invoice series (FacturaeOptions.SeriesCode)");
        Length(v, invoice.BuyerReference, 20, "The buyer reference (BT-10), written as the file reference,");
        Length(v, invoice.PurchaseOrderReference, 20, "The purchase order reference (BT-13)");
        Length(v, invoice.ContractReference, 20, "The contract reference (BT-12)");

        // The notes and the payment terms share one element, capped at 2500 characters.
        Length(v, FacturaeWriter.AdditionalInformation(invoice), 2500, "The notes and payment terms together");
        if (!FacturaeCodes.IsLanguage(options.Language))
        {
            v.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-FORMAT", EInvoiceSeverity.Fatal,
                $"The language '{options.Language}' is not one of the lower-case ISO 639-1 codes of the Facturae language list, such as 'es'."));
        }

        // Only the percentage of each document-level allowance or charge is checked, and a null
        // percentage passes; IsCharge changes only the wording of the message.
        foreach (var change in invoice.AllowancesAndCharges)
        {
            EightDecimals(v, change.Percentage, change.IsCharge
                ? $"The percentage {change.Percentage} of a document-level charge"
                : $"The percentage {change.Percentage} of a document-level allowance");
        }

        // Both parties go through the same checks; the role text only names the party in the
        // messages.
        Party(v, invoice.Seller, "seller");
        Party(v, invoice.Buyer, "buyer");

        // A code of twelve spaces gets both a length error and the missing-code error, since
        // IsNullOrWhiteSpace counts blanks as no code; a null code gets only the second.
        foreach (var centre in options.BuyerCentres)
        {
            Length(v, centre.Code, 10, "The code of an administrative centre");
            Length(v, centre.Name, 40, "The name of an administrative centre");
            if (string.IsNullOrWhiteSpace(centre.Code))
            {
                v.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-REQUIRED", EInvoiceSeverity.Fatal, "An administrative centre of the buyer has no code."));
            }
        }

        // A null or one-digit type code fails the pattern, so '04' passes while '4' or '4A' is
        // fatal; the rates of these same taxes are checked further down.
        foreach (var tax in options.WithheldTaxes)
        {
            // A Facturae tax type is two digits, such as 04 for IRPF.
            if (tax.TaxTypeCode is not { Length: 2 } code || !code.All(char.IsAsciiDigit))
            {
                v.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-FORMAT", EInvoiceSeverity.Fatal,
                    $"The tax type '{tax.TaxTypeCode}' of a tax withheld is not a two-digit Facturae tax type, such as '04' for IRPF."));
            }
        }

        // Only the first preceding invoice is looked at: for a corrective invoice its number is
        // capped at 20, while otherwise it is written as a related invoice and may have 40.
        if (FacturaeWriter.IsCorrective(invoice))
        {
            if (invoice.PrecedingInvoices.Count == 0)
            {
                v.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-REQUIRED", EInvoiceSeverity.Fatal,
                    "A credit note or corrected invoice needs the preceding invoice (BG-3): Facturae writes it as a corrective invoice that names the corrected one."));
            }
            else
            {
                Length(v, invoice.PrecedingInvoices[0].Number, 20, "The number of the preceding invoice (BT-25)");
            }

            // The reason code is only tested for corrective invoices, and a null result from
            // ReasonText marks it as unknown.
            if (FacturaeCodes.ReasonText(options.CorrectionReasonCode) is null)
            {
                v.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-FORMAT", EInvoiceSeverity.Fatal,
                    $"The correction reason code '{options.CorrectionReasonCode}' is not one of 01 to 16 or 80 to 85."));
            }
        }
        else if (invoice.PrecedingInvoices.Count > 0)
        {
            Length(v, invoice.PrecedingInvoices[0].Number, 40, "The number of the preceding invoice (BT-25), written as the related invoice,");
        }

        // Any nonzero rounding amount, positive or negative, is fatal because no element could
        // carry it.
        if (invoice.RoundingAmount != 0)
        {
            v.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-NOT-CARRIED", EInvoiceSeverity.Fatal,
                "Facturae has no element for the rounding amount (BT-114), which changes the amount due."));
        }
        if (invoice.FinancialAdjustments.Count > 0)
        {
            v.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-NOT-CARRIED", EInvoiceSeverity.Fatal,
                "Facturae has no element for financial adjustments, which change the amount due."));
        }

        // Facturae needs the taxes in euros: an invoice in another currency needs its VAT total and exchange rate in euros.
        if (FacturaeWriter.IsForeign(invoice)
            && (!string.Equals(invoice.TaxCurrency?.Trim(), "EUR", StringComparison.OrdinalIgnoreCase)
                || invoice.VatTotalInTaxCurrency is null || invoice.TaxCurrencyExchangeRate is null))
        {
            // This branch fires for a foreign invoice whose tax currency, trimmed and compared
            // without case, is not EUR, or that lacks the VAT total or the rate; currency USD with
            // tax currency ' eur ' and both values given goes on to the rate check.
            v.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-NOT-CARRIED", EInvoiceSeverity.Fatal,
                "The invoice is in " + invoice.Currency + ": Facturae needs the taxes in euros, so give the VAT accounting currency (BT-6) EUR, the VAT total in euros (BT-111) and the exchange rate (BT-167)."));
        }
        else if (FacturaeWriter.IsForeign(invoice) && invoice.TaxCurrencyExchangeRate <= 0)
        {
            // Reaching here means the first test passed, so the rate is present; a rate of 0 or
            // below is fatal.
            v.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-NOT-CARRIED", EInvoiceSeverity.Fatal,
                $"The exchange rate (BT-167) {invoice.TaxCurrencyExchangeRate} must be greater than 0."));
        }
        // For a non-foreign invoice a null or EUR tax currency raises nothing; any other tax
        // currency is only a warning, since those fields are dropped.
        if (!FacturaeWriter.IsForeign(invoice) && invoice.TaxCurrency is not null
            && !string.Equals(invoice.TaxCurrency.Trim(), "EUR", StringComparison.OrdinalIgnoreCase))
        {
            v.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-NOT-CARRIED", EInvoiceSeverity.Warning,
                "The VAT accounting currency (BT-6) and the VAT total in it (BT-111) are not written: Facturae writes the taxes in the invoice currency."));
        }

        // Each rate against the two decimals Facturae allows.
        foreach (var rate in invoice.VatBreakdown)
        {
            // A rate of 21.5 passes, and 10.125 is reported.
            TwoDecimals(v, rate.Rate, $"The VAT rate {rate.Rate} of the VAT breakdown");
            Length(v, rate.ExemptionReason, 250, "An exemption reason (BT-120), written as a legal literal,");
        }

        foreach (var tax in options.WithheldTaxes)
        {
            TwoDecimals(v, tax.Rate, $"The rate {tax.Rate} of a tax withheld");
        }

        // The payee, the tax representative and the delivery place have no element in Facturae.
        if (invoice.Payee is not null || invoice.SellerTaxRepresentative is not null || invoice.DeliverTo is not null)
        {
            // A single warning covers all three parts, however many of them are set.
            v.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-NOT-CARRIED", EInvoiceSeverity.Warning,
                "The payee (BG-10), the seller tax representative (BG-11) and the delivery place (BG-13) are not written: Facturae has no element for them."));
        }

        var payment = invoice.Payment;
        if (payment is not null)
        {
            Length(v, payment.RemittanceInformation, 60, "The remittance information (BT-83)");

            // A payment service provider identifier is a BIC of 8 or 11 letters and digits.
            foreach (var providerId in payment.CreditTransfers.Select(t => t.ServiceProviderId)
                         .Append(payment.DirectDebit?.DebtorServiceProviderId)
                         .OfType<string>().Select(PaymentInstructions.Compact))
            {
                // Provider identifiers come from every credit transfer plus the direct debit, and
                // OfType drops nulls, including a missing direct debit. The check runs on the
                // compacted form: 11 letters and digits pass, 10 fail.
                if (providerId.Length is not (8 or 11) || !providerId.All(char.IsAsciiLetterOrDigit))
                {
                    v.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-FORMAT", EInvoiceSeverity.Fatal,
                        $"The payment service provider identifier '{providerId}' is not a BIC of 8 or 11 letters and digits."));
                }
            }

            foreach (var account in payment.CreditTransfers.Select(t => t.AccountId)
                         .Append(payment.DirectDebit?.DebitedAccountId)
                         .OfType<string>().Select(PaymentInstructions.Compact))
            {
                // Only the compacted length is checked, and there is no checksum test, so a
                // 34-character account passes and a 4-character one fails.
                if (account.Length is < 5 or > 34)
                {
                    v.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-FORMAT", EInvoiceSeverity.Fatal,
                        $"The account '{account}' is not 5 to 34 characters long, as Facturae requires of an IBAN."));
                }
            }
        }

        // The lengths of each counted line.
        var number = 0;
        foreach (var line in invoice.Lines.Where(line => line.IsCounted))
        {
            number++;
            Length(v, line.SellerItemId, 20, $"The seller item identifier (BT-155) of line {number}");
            Length(v, line.Note, 2500, $"The note (BT-127) of line {number}");
            Length(v, FacturaeWriter.ItemDescription(line), 2500, $"The item name (BT-153) and description (BT-154) of line {number} together");
            Length(v, line.Vat.ExemptionReason, 250, $"The exemption reason of line {number}, written as a legal literal,");
            TwoDecimals(v, line.Vat.Rate, $"The VAT rate {line.Vat.Rate} of line {number}");
            foreach (var change in line.AllowancesAndCharges)
            {
                EightDecimals(v, change.Percentage, change.IsCharge
                    ? $"The percentage {change.Percentage} of a charge of line {number}"
                    : $"The percentage {change.Percentage} of an allowance of line {number}");
            }

            // The unit price is the net price divided by the base quantity; Facturae allows it eight decimals.
            var unitPrice = line.NetPrice / (line.BaseQuantity is { } b && b != 0 ? b : 1m);
            // A null or zero base quantity divides by 1. Net price 10 over base quantity 4 gives
            // 2.5 and passes, while over 3 it gives 3.3333333333333333333333333333, which rounding
            // to eight places changes, so it is reported.
            if (decimal.Round(unitPrice, 8) != unitPrice)
            {
                v.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-FORMAT", EInvoiceSeverity.Fatal,
                    $"The unit price of line {number} (net price divided by the base quantity) has more than the eight decimals Facturae allows."));
            }
        }

        return v;
    }

    /// <summary>
    /// A missing or too short tax number is fatal and skips its 30-character check. The name and
    /// contact lengths always run, but a missing address returns early, so the country, address
    /// line and postcode checks need an address.
    /// </summary>
    private static void Party(List<EInvoiceRuleViolation> violations, Party party, string role)
    {
        var tax = FacturaeWriter.TaxIdentification(party);
        if (tax.Number is null or { Length: < 3 })
        {
            violations.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-REQUIRED", EInvoiceSeverity.Fatal,
                $"A party ({role}) needs a VAT identifier or a tax registration identifier of at least three characters: Facturae requires the tax identification of each party."));
        }
        else
        {
            Length(violations, tax.Number, 30, $"The tax identification of a party ({role})");
        }

        Length(violations, party.Name, 80, $"The name of a party ({role})");
        Length(violations, party.TradingName, 40, $"The trading name of a party ({role})");
        Length(violations, party.Contact?.Phone, 15, $"The telephone number of a party ({role})");
        Length(violations, party.Contact?.Email, 60, $"The e-mail address of a party ({role})");
        Length(violations, party.Contact?.Name, 40, $"The contact name of a party ({role})");

        if (party.Address is not { } a)
        {
            violations.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-REQUIRED", EInvoiceSeverity.Fatal,
                $"A party ({role}) needs a postal address: Facturae requires the address of each party."));
            return;
        }

        // Trimming and upper-casing mean ' es ' counts as ES both for the country list and for the
        // Spanish branch below.
        var country = a.CountryCode?.Trim().ToUpperInvariant();
        if (FacturaeCodes.Alpha3(country) is null)
        {
            violations.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-FORMAT", EInvoiceSeverity.Fatal,
                $"The country '{a.CountryCode}' of a party ({role}) is not in the Facturae country list."));
        }

        var address = FacturaeWriter.AddressLine(a);
        // An empty address line gets the required error; the length check after it cannot fire on
        // an empty string.
        if (address.Length == 0)
        {
            violations.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-REQUIRED", EInvoiceSeverity.Fatal,
                $"The address of a party ({role}) has no address line (BT-35 or BT-50)."));
        }
        Length(violations, address, 80, $"The address lines of a party ({role})");

        Length(violations, FacturaeWriter.Province(a), 20, $"The province (country subdivision) of a party ({role})");
        // In the Spanish branch '08001' passes while '8001' or '0800A' fails; other countries
        // measure OverseasTown instead of the city.
        if (country == "ES")
        {
            // A Spanish postcode is five digits.
            var postcode = a.PostCode?.Trim();
            if (postcode is null || postcode.Length != 5 || !postcode.All(char.IsAsciiDigit))
            {
                violations.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-FORMAT", EInvoiceSeverity.Fatal,
                    $"The postcode '{a.PostCode}' of a party ({role}) is not the five digits of a Spanish postcode."));
            }
            Length(violations, a.City, 50, $"The city of a party ({role})");

            // Without a country subdivision the city is written as the province.
            if (string.IsNullOrWhiteSpace(a.CountrySubdivision))
            {
                // A missing province is only a warning because the city stands in for it.
                violations.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-REQUIRED", EInvoiceSeverity.Warning,
                    $"The address of a party ({role}) names no province (country subdivision, BT-39 or BT-54); the city is written as the province."));
            }
        }
        else
        {
            // An overseas address writes its postcode and city together as the town.
            Length(violations, FacturaeWriter.OverseasTown(a), 50, $"The postcode and city of a party ({role})");
        }
    }

    // Tax rates carry at most two decimals in Facturae.
    private static void TwoDecimals(List<EInvoiceRuleViolation> violations, decimal? rate, string what)
    {
        // A null rate passes; 7.5 passes, and 7.555 differs from its two-decimal rounding and is
        // reported.
        if (rate is { } value && decimal.Round(value, 2) != value)
        {
            violations.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-FORMAT", EInvoiceSeverity.Fatal,
                $"{what} has more than the two decimals Facturae allows for a tax rate."));
        }
    }

    // Discount and charge rates carry at most eight decimals in Facturae.
    private static void EightDecimals(List<EInvoiceRuleViolation> violations, decimal? rate, string what)
    {
        // 0.12345678 passes, and 0.123456789 is reported.
        if (rate is { } value && decimal.Round(value, 8) != value)
        {
            violations.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-FORMAT", EInvoiceSeverity.Fatal,
                $"{what} has more than the eight decimals Facturae allows for a discount or charge rate."));
        }
    }

    private static void Length(List<EInvoiceRuleViolation> violations, string? value, int max, string what)
    {
        // A value of exactly max characters passes; a 21-character invoice number against 20 gives
        // 'has 21 characters; Facturae allows 20.'
        if (value is not null && value.Length > max)
        {
            violations.Add(new EInvoiceRuleViolation("GARRARIX-FACTURAE-LENGTH", EInvoiceSeverity.Fatal,
                $"{what} has {value.Length} characters; Facturae allows {max}."));
        }
    }
}
