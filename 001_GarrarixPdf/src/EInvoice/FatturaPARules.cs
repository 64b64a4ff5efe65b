/*
 * Checks an invoice against what FatturaPA and the SDI accept before it is written, and collects
 * every problem as an EInvoiceRuleViolation instead of stopping at the first. Check runs its tests
 * in order: parties, recipient routing, VAT categories, lengths, a Latin-1 scan, the
 * Italy-specific data, and last the document type. It leans on FatturaPAWriter for tax
 * identifiers, the recipient, split payment VAT, pension fund charges and, unless a document is
 * passed in, a full write whose text nodes are scanned. Every finding is Fatal except the document
 * type note, which is a Warning. CarrierLengths reports through a callback, so any caller that
 * supplies one can use it.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Pre-writing checks on a <see cref="Invoice"/> bound for FatturaPA, with the SDI rule codes.
/// </summary>
internal static partial class FatturaPARules
{
    /// <summary>
    /// What FatturaPA cannot take from <paramref name="invoice"/>: the rule and the message for
    /// each violation. Empty when the invoice can be written.
    /// </summary>
    public static EInvoiceValidationResult Check(Invoice invoice, FatturaPAWriteOptions options,
                                                  XDocument? document = null)
    {
        // No check returns early, so one call reports every problem the invoice has.
        var violations = new List<EInvoiceRuleViolation>();
        // Fatal closes over the list. Only the document type warning at the end adds to the list
        // without it, because it needs a different severity.
        void Fatal(string rule, string message) =>
            violations.Add(new EInvoiceRuleViolation(rule, EInvoiceSeverity.Fatal, message));

        var seller = invoice.Seller;
        // TaxId yields a nullable pair of country code and number. A null result counts as a
        // missing VAT identifier.
        var sellerVat = FatturaPAWriter.TaxId(seller.VatId);
        if (sellerVat is null)
        {
            Fatal("GARRARIX-FATTURAPA-SELLER", "FatturaPA needs the VAT identifier of the seller (BT-31), " +
                "a country code followed by the number (IdFiscaleIVA).");
        }
        else if (sellerVat.Value.Code == "IT" && !ItalianVat().IsMatch(sellerVat.Value.Value))
        {
            // Only IT identifiers get the digit test. For example, IT with ten digits fails, while
            // other country codes pass with any number.
            Fatal("GARRARIX-FATTURAPA-SELLER", $"The Italian VAT identifier of the seller (BT-31) has " +
                $"eleven digits after IT, not '{sellerVat.Value.Value}'.");
        }

        var sellerAddress = seller.Address;
        // An empty Line1 or City counts as missing. The post code is tested only when CountryCode
        // is exactly "IT", and a null PostCode becomes empty and fails the five-digit pattern.
        if (sellerAddress is null || sellerAddress.Line1 is not { Length: > 0 }
            || sellerAddress.City is not { Length: > 0 }
            || (sellerAddress.CountryCode == "IT" && !PostCode().IsMatch(sellerAddress.PostCode ?? string.Empty)))
        {
            Fatal("GARRARIX-FATTURAPA-SELLER", "FatturaPA needs the address of the seller (BG-5) with the street " +
                "(BT-35), the city (BT-37) and, in Italy, the five-digit post code (BT-38).");
        }

        var buyer = invoice.Buyer;
        // Either identifier is enough. A TaxNumber made only of whitespace counts as absent.
        if (FatturaPAWriter.TaxId(buyer.VatId) is null && string.IsNullOrWhiteSpace(buyer.TaxNumber))
        {
            Fatal("GARRARIX-FATTURAPA-BUYER", "FatturaPA needs the VAT identifier (BT-48) or the Italian tax code " +
                "(codice fiscale, Party.TaxNumber) of the buyer.");
        }
        var buyerAddress = buyer.Address;
        // Same address rule as for the seller, reported under the buyer rule.
        if (buyerAddress is null || buyerAddress.Line1 is not { Length: > 0 }
            || buyerAddress.City is not { Length: > 0 }
            || (buyerAddress.CountryCode == "IT" && !PostCode().IsMatch(buyerAddress.PostCode ?? string.Empty)))
        {
            Fatal("GARRARIX-FATTURAPA-BUYER", "FatturaPA needs the address of the buyer (BG-8) with the street " +
                "(BT-50), the city (BT-52) and, in Italy, the five-digit post code (BT-53).");
        }

        // The format and code are those FatturaPAWriter will write. codeDetail is not checked
        // here.
        var (format, code, codeDetail) = FatturaPAWriter.Recipient(invoice, options);
        // Any other format fails, and the code check below is then skipped.
        if (format is not ("FPR12" or "FPA12"))
        {
            Fatal("GARRARIX-FATTURAPA-RECIPIENT", $"The format code is {format}; FatturaPA 1.2 has FPR12 and FPA12.");
        }
        else if (!RecipientCode().IsMatch(code) || code.Length != (format == "FPA12" ? 6 : 7))
        {
            // The pattern allows six or seven capital letters or digits, and the length test ties
            // the count to the format. For example, "ABC1234" passes for FPR12 but fails for
            // FPA12.
            Fatal("GARRARIX-FATTURAPA-RECIPIENT", format == "FPA12"
                ? $"An FPA12 invoice to a public body needs the six-character IPA office code as the recipient code, not '{code}'."
                : $"An FPR12 invoice needs a seven-character recipient code, not '{code}'.");
        }

        foreach (var (category, position) in invoice.Lines.Where(l => l.IsCounted)
            .Select((l, i) => (l.Vat, position: $"line {i + 1}"))
            .Concat(invoice.AllowancesAndCharges.Select((a, i) => (a.Vat, position: $"document allowance or charge {i + 1}"))))
        {
            switch (category.Code)
            {
                // These two categories fail whatever their rate.
                case VatCategoryCode.CanaryIslands or VatCategoryCode.CeutaMelilla:
                    Fatal("GARRARIX-FATTURAPA-VAT", $"FatturaPA has no nature for the VAT category " +
                        $"{category.Letter} of the {position} (BT-151).");
                    break;
                // Standard and SplitPayment (S, B) need a rate above zero, so a null rate fails
                // there. Every other category passes with a null rate or 0. CanaryIslands and
                // CeutaMelilla are caught by the case above first and never reach this rate
                // check.
                case var other when other is VatCategoryCode.StandardRate or VatCategoryCode.SplitPayment
                        ? category.Rate is not > 0
                        : category.Rate is not null and not 0:
                    Fatal("GARRARIX-FATTURAPA-VAT", $"The VAT rate of the {position} (BT-152) does not fit its " +
                        $"category {category.Letter}: S and B need a rate above zero, the other categories the rate 0.");
                    break;
            }
        }

        // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
        // counts twice.
        if (invoice.Number.Length > 20)
        {
            Fatal("GARRARIX-FATTURAPA-TEXT", $"The invoice number (BT-1) has {invoice.Number.Length} characters; " +
                $"FatturaPA allows 20 (Numero).");
        }

        // Counted lines and document allowances and charges share the numbering. For example, 9990
        // lines plus 10 charges make 10000 and fail.
        if (invoice.Lines.Count(l => l.IsCounted) + invoice.AllowancesAndCharges.Count > 9999)
        {
            Fatal("GARRARIX-FATTURAPA-TEXT", "FatturaPA numbers at most 9999 lines (NumeroLinea), counting the " +
                "document allowances and charges.");
        }

        // A document already built by the writer is checked as it is.
        var rejected = (document ?? FatturaPAWriter.Write(invoice, options)).Root!.DescendantNodes()
            .OfType<XText>().Select(t => t.Value).FirstOrDefault(t => !FatturaPAMapping.IsLatin(t));
        // The write runs even when earlier checks have failed. Only the first text that is not
        // Latin-1 is reported.
        if (rejected is string text)
        {
            // Text longer than 40 characters is cut to its first 40, followed by an ellipsis.
            Fatal("GARRARIX-FATTURAPA-TEXT", "The FatturaPA text types allow only Latin-1 characters; " +
                $"'{(text.Length > 40 ? text[..40] + "…" : text)}' has others.");
        }

        // The checks in this block run only when invoice.Italy is set. The document type warning
        // further down runs either way.
        var italy = invoice.Italy;
        if (italy is not null)
        {
            // Each contribution needs its document-level charge.
            if (FatturaPAWriter.PensionFundCharges(invoice).Count < italy.PensionFunds.Count)
            {
                // Only counts are compared: PensionFundCharges must return at least as many
                // charges as there are contributions.
                Fatal("GARRARIX-FATTURAPA-CASSA", "Each pension fund contribution (Invoice.Italy.PensionFunds) needs " +
                    "its document-level charge (BG-21) with the same amount and VAT category, such as " +
                    "ItalyPensionFund.Charge.");
            }

            // Ordinal set of counted line ids. An id that belongs to an uncounted line is reported
            // as unknown.
            var counted = invoice.Lines.Where(l => l.IsCounted).Select(l => l.Id).ToHashSet(StringComparer.Ordinal);
            // A null id list skips this check. Only the first unknown id is named.
            if (italy.WithholdingLineIds?.FirstOrDefault(id => !counted.Contains(id)) is string unknown)
            {
                Fatal("GARRARIX-FATTURAPA-RITENUTA", $"The line '{unknown}' of Invoice.Italy.WithholdingLineIds " +
                    "is not a counted line of the invoice (BT-126).");
            }
            // The opposite gap: lines are marked for withholding, but no withholding rate is
            // given.
            if (italy.WithholdingLineIds is { Count: > 0 } && italy.WithholdingTaxes.Count == 0)
            {
                Fatal("GARRARIX-FATTURAPA-RITENUTA", "Invoice.Italy.WithholdingLineIds names lines subject to a " +
                    "withholding tax, but Invoice.Italy.WithholdingTaxes is empty.");
            }

            var withholdingOnCharges = italy.PensionFunds.Any(f => f.Withheld);
            // Fails when no fund is withheld and either the id list is set but empty or the
            // invoice has no counted line. A null id list on an invoice with counted lines passes.
            if (italy.WithholdingTaxes.Count > 0 && !withholdingOnCharges
                && (italy.WithholdingLineIds is { Count: 0 }
                    || !invoice.Lines.Any(l => l.IsCounted)))
            {
                Fatal("GARRARIX-FATTURAPA-RITENUTA", "Invoice.Italy.WithholdingTaxes is set, but no line and no " +
                    "pension fund contribution is subject to it (SDI error 00411).");
            }
            // The converse: a withheld fund with no withholding rate.
            if (withholdingOnCharges && italy.WithholdingTaxes.Count == 0)
            {
                Fatal("GARRARIX-FATTURAPA-RITENUTA", "A pension fund contribution of Invoice.Italy.PensionFunds is " +
                    "subject to a withholding tax, but Invoice.Italy.WithholdingTaxes is empty (SDI error 00415).");
            }

            var carrier = italy.Transport?.Carrier;
            if (carrier is not null)
            {
                // && binds tighter than ||, so this fails when the VAT id is missing, or when Name
                // is empty and either the first or the last name is empty.
                if (FatturaPAWriter.TaxId(carrier.VatId) is null
                    || carrier.Name is not { Length: > 0 }
                    && (carrier.FirstName is not { Length: > 0 } || carrier.LastName is not { Length: > 0 }))
                {
                    Fatal("GARRARIX-FATTURAPA-CARRIER", "The carrier (Invoice.Italy.Transport.Carrier) needs a VAT " +
                        "identifier, a country code followed by the number (IdFiscaleIVA), and a name, or a first " +
                        "and a last name (Anagrafica).");
                }
                // The length checks run even after the failure above, so one carrier can yield
                // several violations.
                CarrierLengths(carrier, message => Fatal("GARRARIX-FATTURAPA-CARRIER", message));
            }

            // A further block without a condition, or with no detail, is not a payment term.
            if (italy.FurtherPayments.Any(b => b.Condition is not ("TP01" or "TP02" or "TP03") || b.Details.Count == 0))
            {
                // The condition must be exactly one of the three codes. A null condition fails.
                Fatal("GARRARIX-FATTURAPA-RATE", "Each block of Invoice.Italy.FurtherPayments needs the condition " +
                    "TP01, TP02 or TP03 and at least one payment detail.");
            }
            // Further blocks need the payment of the invoice, with a mappable means, as the first block.
            if (italy.FurtherPayments.Count > 0
                && (invoice.Payment is not { } paymentOfInvoice
                    || FatturaPAMapping.Method(paymentOfInvoice.MeansCode) is null))
            {
                // Fails when invoice.Payment is null or when Mapping.Method finds no method for
                // its means code.
                Fatal("GARRARIX-FATTURAPA-RATE", "Invoice.Italy.FurtherPayments needs a first payment block: the " +
                    "payment of the invoice (BG-16) with a payment means FatturaPA has a method for. Without it " +
                    "the first further block would be read back as the payment of the invoice.");
            }
            // Instalment and further-detail methods are checked together. A null method becomes
            // empty and fails the pattern, so every method must be set. Only the first bad one is
            // named.
            if (italy.Instalments.Select(i => i.Method).Concat(italy.FurtherPayments.SelectMany(b => b.Details).Select(d => d.Method))
                .Select(m => m ?? string.Empty).FirstOrDefault(m => !PaymentMethod().IsMatch(m)) is string illegalMethod)
            {
                Fatal("GARRARIX-FATTURAPA-RATE", $"The payment method '{illegalMethod}' of Invoice.Italy." +
                    "Instalments or Invoice.Italy.FurtherPayments is not a FatturaPA payment method (MP01 to MP23).");
            }

            // Only an explicit override is checked. Otherwise the type comes from TypeCode through
            // the writer.
            if (italy.DocumentType is string customType && !DocumentTypeCode().IsMatch(customType))
            {
                Fatal("GARRARIX-FATTURAPA-TYPE", $"The document type '{customType}' of Invoice.Italy.DocumentType " +
                    "is not a FatturaPA document type (TD01 to TD06, TD16 to TD29).");
            }

            // Runs only when there are instalments or a withholding total above zero. For example,
            // payable 1000 less split payment VAT 220, withholding 200 and instalments 600 gives
            // -20 and fails.
            if ((italy.Instalments.Count > 0 || italy.WithholdingTotal > 0)
                && invoice.Totals.Payable - FatturaPAWriter.SplitPaymentVat(invoice) - italy.WithholdingTotal
                   - italy.Instalments.Sum(i => i.Amount) < 0)
            {
                Fatal("GARRARIX-FATTURAPA-RATE", "The instalments of Invoice.Italy.Instalments and the withholding " +
                    "tax (Invoice.Italy.WithholdingTaxes) add up to more than the amount due less the split payment " +
                    "VAT: the first payment detail would be negative.");
            }
        }

        // The effective type is the Italy override when set, or else the type mapped from
        // TypeCode. An explicit TD01 override on a type code other than Commercial or Corrected
        // also draws this warning.
        if ((italy?.DocumentType ?? FatturaPAWriter.DocumentType(invoice.TypeCode)) == "TD01"
            && invoice.TypeCode is not (InvoiceTypeCode.Commercial or InvoiceTypeCode.Corrected))
        {
            violations.Add(new EInvoiceRuleViolation("GARRARIX-FATTURAPA-TYPE", EInvoiceSeverity.Warning,
                $"FatturaPA has no document type for the invoice type code {(int)invoice.TypeCode} (BT-3): it is " +
                "written as an ordinary invoice (TD01), with the code under [BT-3] in Causale."));
        }

        // The profile is always EN16931, whatever was found.
        return new EInvoiceValidationResult(EInvoiceProfile.EN16931, violations);
    }

    /// <summary>
    /// The length of every FatturaPA text field a <see cref="ItalyCarrier"/> reaches: the VAT number
    /// (IdCodice), the tax code (CodiceFiscale), the name (Denominazione) or first and last name
    /// (Nome, Cognome), and the driving licence number (NumeroLicenzaGuida). Each violation goes
    /// to <paramref name="fatal"/> with the message the caller reports.
    /// </summary>
    internal static void CarrierLengths(ItalyCarrier carrier, Action<string> fatal)
    {
        // Null or empty text passes. Only text longer than max is reported, and the numbers are
        // formatted with the invariant culture.
        void Check(string? text, string element, int max)
        {
            if (text is { Length: > 0 } && text.Length > max)
            {
                fatal($"The {element} of the carrier (Invoice.Italy.Transport.Carrier) has " +
                    $"{text.Length.ToString(CultureInfo.InvariantCulture)} characters; FatturaPA allows " +
                    $"{max.ToString(CultureInfo.InvariantCulture)}.");
            }
        }

        // Only the number part is measured, without the country code.
        Check(FatturaPAWriter.TaxId(carrier.VatId)?.Value, "VAT number (IdCodice)", 28);
        // Lowercase letters fail this pattern, as does any length outside 11 to 16.
        if (carrier.TaxCode is { Length: > 0 } taxCode && !CarrierTaxCode().IsMatch(taxCode))
        {
            fatal($"The tax code (CodiceFiscale) of the carrier (Invoice.Italy.Transport.Carrier) is '{taxCode}'; " +
                "FatturaPA asks for 11 to 16 capital letters and digits.");
        }
        // When Name is set, the first and last names are not measured, which matches the name rule
        // in Check.
        if (carrier.Name is { Length: > 0 })
        {
            Check(carrier.Name, "name (Denominazione)", 80);
        }
        else
        {
            Check(carrier.FirstName, "first name (Nome)", 60);
            Check(carrier.LastName, "last name (Cognome)", 60);
        }
        Check(carrier.LicenceNumber, "driving licence number (NumeroLicenzaGuida)", 20);
    }

    /// <summary>
    /// All patterns here are anchored at both ends and culture-invariant, so partial matches never
    /// pass.
    /// </summary>
    [GeneratedRegex("^[A-Z0-9]{11,16}$", RegexOptions.CultureInvariant)]
    private static partial Regex CarrierTaxCode();

    [GeneratedRegex("^[0-9]{11}$", RegexOptions.CultureInvariant)]
    private static partial Regex ItalianVat();

    // TipoDocumento: TD01 to TD06 and TD16 to TD29.
    [GeneratedRegex("^TD(0[1-6]|1[6-9]|2[0-9])$", RegexOptions.CultureInvariant)]
    private static partial Regex DocumentTypeCode();

    // ModalitaPagamento: MP01 to MP23.
    [GeneratedRegex("^MP(0[1-9]|1[0-9]|2[0-3])$", RegexOptions.CultureInvariant)]
    private static partial Regex PaymentMethod();

    // CAP: five digits.
    [GeneratedRegex("^[0-9]{5}$", RegexOptions.CultureInvariant)]
    private static partial Regex PostCode();

    // The six-character IPA office code for an FPA12 invoice to a public body, the seven for an FPR12 one.
    [GeneratedRegex("^[A-Z0-9]{6,7}$", RegexOptions.CultureInvariant)]
    private static partial Regex RecipientCode();
}
