/*
 * Checks an Invoice object model, and some raw UBL XML, against the Peppol BIS Billing rules and
 * the common Peppol identifier formats. Check is the entry for the object model: it runs the
 * header, party, allowance and charge, payment, VAT and line-period checks in that order, then the
 * national rules unless the invoice is self-billed, and it reports each finding through the fail
 * or warn callback as a rule id and a message. The XML entry points (SelfBillingIdentifiers,
 * DocumentType, EmptyElements) return lists of EInvoiceRuleViolation instead. Both self-billing
 * paths share SelfBillingMismatch, so the reader and the object model produce the same R004/R007
 * outcome. Code lists are read from EInvoiceRuleData.Current, and the checksum helpers are
 * internal so other rule sets can reuse them.
 */
using System.Buffers;
using System.Globalization;
using System.Xml.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The rules Peppol adds on top of <c>EN16931</c> — the BIS Billing 3.0 rules <c>PEPPOL-EN16931-R*</c>
/// and <c>PEPPOL-EN16931-P01*</c>, the Peppol code lists and the common Peppol identifier checks
/// <c>PEPPOL-COMMON-*</c>.
/// </summary>
/// <remarks>
/// Most identifier-format rules are reported as fatal; the Italian, Dutch and Luxembourg identifier
/// formats and the country-specific VAT identifier formats are reported as warnings.
/// </remarks>
internal static class PeppolRules
{
    /// <summary>
    /// The UBL common basic components namespace; the XML checks use it to find CustomizationID,
    /// ProfileID and the type code as direct children of the root.
    /// </summary>
    private const string CbcNamespace = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    /// <summary>
    /// Matched as a prefix (StartsWith), so any specification identifier that begins with this text
    /// counts as self-billed.
    /// </summary>
    private const string SelfBillingCustomization = "urn:cen.eu:en16931:2017#compliant#urn:fdc:peppol.eu:2017:poacc:selfbilling:3.0";
    /// <summary>
    /// Matched exactly after trimming, unlike the customization prefix above.
    /// </summary>
    private const string SelfBillingProcess = "urn:fdc:peppol.eu:2017:poacc:selfbilling:01:1.0";
    /// <summary>
    /// Appears only as the example in the R007 message; the approved process lists come from
    /// EInvoiceRuleData.
    /// </summary>
    private const string BillingProcess = "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0";

    /// <summary>Whether both ends of the invoice are in Germany (country codes DE).</summary>
    public static bool IsGermanDomestic(Invoice invoice)
    {
        // A missing address or country code compares as null and gives false; the comparison trims
        // and ignores case, so " de " counts as Germany.
        return IsCountry(invoice.Seller.Address?.CountryCode, "DE") && IsCountry(invoice.Buyer.Address?.CountryCode, "DE");
    }

    /// <summary>
    /// Whether the invoice is a Peppol self-billed invoice — by the self-billing business process or by the
    /// self-billing specification identifier.
    /// </summary>
    public static bool IsSelfBilling(Invoice invoice)
    {
        // Either signal is enough; a null SpecificationId falls to false through the
        // null-coalescing operator.
        return string.Equals(invoice.BusinessProcess?.Trim(), SelfBillingProcess, StringComparison.Ordinal) ||
               (invoice.SpecificationId?.Trim().StartsWith(SelfBillingCustomization, StringComparison.Ordinal) ?? false);
    }

    /// <summary>
    /// The selfBilling flag comes from the caller and is not recomputed here; it chooses the
    /// approved process list and the type code lists in Header and decides whether the national
    /// rules run. Every finding is reported, and the steps do not stop at the first failure.
    /// </summary>
    public static void Check(Invoice invoice, bool selfBilling, Action<string, string> fail, Action<string, string> warn)
    {
        Header(invoice, selfBilling, fail);
        Parties(invoice, fail, warn);
        AllowancesAndCharges(invoice, fail);
        Payment(invoice, fail);
        Vat(invoice, fail);
        LinePeriods(invoice, fail);
        // Self-billed invoices skip the national rules entirely.
        if (!selfBilling)
        {
            PeppolNationalRules.Check(invoice, fail, warn);
        }
    }

    /// <summary>
    /// The self-billing identifier / business-process consistency of a read document, by element text — the
    /// <c>PEPPOL-EN16931-R004</c> and <c>R007</c> pair.
    /// </summary>
    public static IReadOnlyList<EInvoiceRuleViolation> SelfBillingIdentifiers(XElement root)
    {
        // A missing element becomes an empty string. A missing CustomizationID therefore never
        // counts as self-billed, while a self-billing CustomizationID with no ProfileID yields
        // R007 that names an empty process.
        var customization = root.Element(XName.Get("CustomizationID", CbcNamespace))?.Value.Trim() ?? string.Empty;
        var profile = root.Element(XName.Get("ProfileID", CbcNamespace))?.Value.Trim() ?? string.Empty;
        var violation = SelfBillingMismatch(customization, profile);
        // At most one violation is possible, so the result is either the shared empty array or a
        // one-element array.
        return violation is null ? Array.Empty<EInvoiceRuleViolation>() : [violation];
    }

    /// <summary>
    /// The same check on the object model — the read path's rules and its binding decisions must agree.
    /// </summary>
    public static EInvoiceRuleViolation? SelfBillingIdentifiers(Invoice invoice)
    {
        // Unlike the XML path, a missing or blank value on either side skips the check, so a
        // self-billing specification with no business process reports nothing here.
        return string.IsNullOrWhiteSpace(invoice.SpecificationId) || string.IsNullOrWhiteSpace(invoice.BusinessProcess)
            ? null
            : SelfBillingMismatch(invoice.SpecificationId!.Trim(), invoice.BusinessProcess!.Trim());
    }

    /// <summary>
    /// Two inputs give three outcomes. A self-billed customization with a process that is neither
    /// the self-billing one nor a French billing process gives R007. The self-billing process under
    /// a customization that is not self-billed gives R004. Any other pair gives null. For example,
    /// the self-billing customization with BillingProcess gives R007, and with
    /// "urn:peppol:france:billing:x" it gives null.
    /// </summary>
    private static EInvoiceRuleViolation? SelfBillingMismatch(string customization, string process)
    {
        var selfBilled = customization.StartsWith(SelfBillingCustomization, StringComparison.Ordinal);
        var selfBillingProcess = string.Equals(process, SelfBillingProcess, StringComparison.Ordinal);
        // Processes under the French billing prefix are accepted alongside a self-billed
        // customization without further checks.
        if (selfBilled && !selfBillingProcess && !process.StartsWith("urn:peppol:france:billing:", StringComparison.Ordinal))
        {
            return new EInvoiceRuleViolation("PEPPOL-EN16931-R007", EInvoiceSeverity.Fatal, $"A Peppol self-billed invoice (BT-24 {SelfBillingCustomization}) shall have the self-billing business process (BT-23) {SelfBillingProcess}; '{process}' is not one.");
        }

        // Reached when the customization is not self-billed, or is self-billed with an accepted
        // process; only the self-billing process under a customization that is not self-billed
        // fails.
        return !selfBillingProcess || selfBilled
            ? null
            : new EInvoiceRuleViolation("PEPPOL-EN16931-R004", EInvoiceSeverity.Fatal, $"The self-billing business process (BT-23) needs the specification identifier (BT-24) {SelfBillingCustomization}; '{customization}' is not it.");
    }

    /// <summary>
    /// The document type / element name consistency — <c>PEPPOL-EN16931-P0100/P0101</c>.
    /// </summary>
    public static IReadOnlyList<EInvoiceRuleViolation> DocumentType(XElement root)
    {
        // Only the local name is compared and the namespace is ignored, so any root not named
        // CreditNote is treated as an invoice.
        var creditNote = root.Name.LocalName == "CreditNote";
        var name = creditNote ? "CreditNoteTypeCode" : "InvoiceTypeCode";
        var text = root.Element(XName.Get(name, CbcNamespace))?.Value.Trim();
        // NumberStyles.None rejects signs and inner spaces, so a missing or non-numeric type code
        // produces no violation here. A code whose credit-note status, as
        // EInvoiceCodeLists.IsCreditNote decides it, matches the root element also passes.
        if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var code) || EInvoiceCodeLists.IsCreditNote(code) == creditNote)
        {
            return Array.Empty<EInvoiceRuleViolation>();
        }

        return creditNote
            ? [new EInvoiceRuleViolation("PEPPOL-EN16931-P0101", EInvoiceSeverity.Fatal, $"The type code (BT-3) {text} of a UBL CreditNote is not a credit note code. Use 381, 396, 81, 83 or 532.")]
            : [new EInvoiceRuleViolation("PEPPOL-EN16931-P0100", EInvoiceSeverity.Fatal, $"The type code (BT-3) {text} of a UBL Invoice is a credit note code; write the document as a UBL CreditNote.")];
    }

    /// <summary>
    /// The empty-element rule (<c>PEPPOL-EN16931-R008</c>), with the paths of the first offenders in the message.
    /// </summary>
    public static IReadOnlyList<EInvoiceRuleViolation> EmptyElements(XElement root)
    {
        // Despite its name, this list holds violations: up to 50 that each name a path, then one
        // summary. For example, 53 empty elements give 50 entries and then "3 more empty
        // element(s)".
        var paths = new List<EInvoiceRuleViolation>();
        var more = 0;
        // Walks the root and every descendant in document order, so the first offenders reported
        // are the earliest in the document.
        foreach (var element in root.DescendantsAndSelf())
        {
            // An element counts as empty when it has no child elements and its text is blank.
            // Attributes are not considered, so an element that carries only attributes is
            // reported.
            if (element.HasElements || !string.IsNullOrWhiteSpace(element.Value))
            {
                continue;
            }

            if (paths.Count < 50)
            {
                paths.Add(new EInvoiceRuleViolation("PEPPOL-EN16931-R008", EInvoiceSeverity.Fatal, $"A Peppol document shall not contain empty elements; {Path(element)} is empty."));
            }
            else
            {
                more++;
            }
        }

        if (more > 0)
        {
            paths.Add(new EInvoiceRuleViolation("PEPPOL-EN16931-R008", EInvoiceSeverity.Fatal, $"{more.ToString(CultureInfo.InvariantCulture)} more empty element(s)."));
        }

        return paths;
    }

    // -- the header --------------------------------------------------------------

    private static void Header(Invoice invoice, bool selfBilling, Action<string, string> fail)
    {
        // Read once, so every code-list lookup in this header check uses the same rule data.
        var codeLists = EInvoiceRuleData.Current;
        // The identifier pair (R004/R007) is decided with the same messages as the reader.
        var selfBillingPair = SelfBillingIdentifiers(invoice);
        // Only the rule and message of the shared violation are forwarded through fail.
        if (selfBillingPair is not null)
        {
            fail(selfBillingPair.Rule, selfBillingPair.Message);
        }

        // A null BusinessProcess means unset and is not an error here; only a value that is
        // present but blank raises R001.
        if (invoice.BusinessProcess is { } process)
        {
            if (string.IsNullOrWhiteSpace(process))
            {
                fail("PEPPOL-EN16931-R001", "A Peppol invoice shall contain the business process type (BT-23); leave it unset to write the Peppol billing process.");
            }
            else if (selfBillingPair?.Rule != "PEPPOL-EN16931-R007")
            {
                // The identifier pair's own R007 (self-billed document without the process) already
                // reported the mismatch.
                var approved = selfBilling ? codeLists.PeppolSelfBillingProcesses : codeLists.PeppolBusinessProcesses;
                // The trimmed value is looked up. Only the pair's own R007 suppresses this check,
                // so a pair R004 can still be followed by this R007 when the process is not in the
                // chosen list.
                if (!approved.Contains(process.Trim()))
                {
                    fail("PEPPOL-EN16931-R007", $"The business process type (BT-23) shall be an approved Peppol identifier, such as {BillingProcess}; '{process}' is not one.");
                }
            }
        }

        var germanDomestic = IsGermanDomestic(invoice);
        // Zero or one note always passes; more than one passes only when both address country
        // codes are DE.
        if (invoice.Notes.Count > 1 && !germanDomestic)
        {
            fail("PEPPOL-EN16931-R002", "A Peppol invoice shall contain at most one invoice note (BG-1) unless seller and buyer are both in Germany; it has " + invoice.Notes.Count.ToString(CultureInfo.InvariantCulture) + ".");
        }

        // Fails only when both references are null or blank; either one alone is enough.
        if (string.IsNullOrWhiteSpace(invoice.BuyerReference) && string.IsNullOrWhiteSpace(invoice.PurchaseOrderReference))
        {
            fail("PEPPOL-EN16931-R003", "A Peppol invoice shall contain the buyer reference (BT-10) or the purchase order reference (BT-13).");
        }

        // An unset tax currency skips the check. The comparison trims but is ordinal and
        // case-sensitive, so "eur" against "EUR" is not flagged.
        if (invoice.TaxCurrency is { } taxCurrency && string.Equals(taxCurrency.Trim(), invoice.Currency.Trim(), StringComparison.Ordinal))
        {
            fail("PEPPOL-EN16931-R005", "The VAT accounting currency code (BT-6) shall differ from the invoice currency code (BT-5); both are " + invoice.Currency + ".");
        }

        // The enum's numeric value is used both to pick the code list and in the messages.
        var code = (int)invoice.TypeCode;
        var text = code.ToString(CultureInfo.InvariantCulture);
        var creditNote = EInvoiceCodeLists.IsCreditNote(code);
        // The self-billed branch returns early, so the German and Slovak P0112 restrictions below
        // never apply to self-billed invoices.
        if (selfBilling)
        {
            var allowed = creditNote ? codeLists.PeppolSelfBillingCreditNoteTypes : codeLists.PeppolSelfBillingInvoiceTypes;
            if (!allowed.Contains(code))
            {
                // The rule id follows the credit-note status of the code, but both cases use the
                // same advice text.
                fail(creditNote ? "PEPPOL-EN16931-P0101" : "PEPPOL-EN16931-P0100", "The type code (BT-3) " + text + " is not allowed in a Peppol self-billed invoice. Use 389 (self-billed invoice), 527 (self-billed debit note) or 261 (self-billed credit note).");
            }

            return;
        }
        else if (creditNote)
        {
            if (!codeLists.PeppolCreditNoteTypes.Contains(code))
            {
                fail("PEPPOL-EN16931-P0101", "The credit note type code (BT-3) " + text + " is not allowed in a Peppol credit note. Use 381, 396, 81, 83 or 532.");
            }
        }
        else if (!codeLists.PeppolInvoiceTypes.Contains(code))
        {
            fail("PEPPOL-EN16931-P0100", "The invoice type code (BT-3) " + text + " is not allowed in a Peppol invoice.");
        }

        // Some type codes belong to the German domestic select; 384 (corrected) is also allowed where
        // both ends are in Slovakia.
        var supplier = SupplierCountry(invoice);
        // These countries prefer the VAT number prefix over the address, while germanDomestic uses
        // address country codes only. A seller whose VAT id starts with SK but whose address is
        // elsewhere therefore counts as Slovak for 384.
        var customer = CustomerCountry(invoice);
        // The pattern binds first: the code is either Partial or SelfBilled, and that result is
        // combined with the German condition.
        if (invoice.TypeCode is InvoiceTypeCode.Partial or InvoiceTypeCode.SelfBilled && !germanDomestic)
        {
            fail("PEPPOL-EN16931-P0112", "The invoice type code (BT-3) " + code.ToString(CultureInfo.InvariantCulture) + " is allowed only when seller and buyer are both in Germany.");
        }

        // Both sides must resolve to SK; the "XX" fallback never matches, so an invoice without
        // VAT ids or address countries fails unless it is German domestic.
        if (invoice.TypeCode == InvoiceTypeCode.Corrected && !germanDomestic && (supplier != "SK" || customer != "SK"))
        {
            fail("PEPPOL-EN16931-P0112", "The invoice type code (BT-3) 384 is allowed only when seller and buyer are both in Germany or both in Slovakia.");
        }
    }

    // -- the parties and the electronic addresses --------------------------------

    private static void Parties(Invoice invoice, Action<string, string> fail, Action<string, string> warn)
    {
        var seller = invoice.Seller;
        var buyer = invoice.Buyer;
        // A missing address is reported once here and skipped by the format loop below.
        if (seller.ElectronicAddress is null)
        {
            fail("PEPPOL-EN16931-R020", "A Peppol invoice shall contain the seller electronic address (BT-34).");
        }

        if (buyer.ElectronicAddress is null)
        {
            fail("PEPPOL-EN16931-R010", "A Peppol invoice shall contain the buyer electronic address (BT-49).");
        }

        // Each party is paired with its electronic address and the business-term label used in the
        // messages.
        foreach (var (party, address, term) in new[] { (seller, seller.ElectronicAddress, "BT-34"), (buyer, buyer.ElectronicAddress, "BT-49") })
        {
            if (address is null)
            {
                continue;
            }

            if (!EInvoiceRuleData.Current.PeppolAddressSchemes.Contains(address.Scheme))
            {
                fail("PEPPOL-EN16931-CL008", $"The scheme of the electronic address ({term}-1) of {party.Name} shall be a code of the Peppol Electronic Address Scheme list; '{address.Scheme}' is not one.");
            }

            // Every address also goes through the scheme-specific format checks; a scheme that has
            // no case in Identifier gets no format check.
            Identifier(address.Value, address.Scheme, "the electronic address (" + term + ") of " + party.Name, fail, warn);
            // Scheme 9907 has no case in Identifier, so the codice fiscale warning for electronic
            // addresses is raised here, under R046 rather than the R045 used for scheme 0210.
            if (address.Scheme.Trim() == "9907" && !PeppolNationalRules.IsCodiceFiscale(address.Value.Trim()))
            {
                warn("PEPPOL-COMMON-R046", $"An Italian codice fiscale (scheme 9907) should have 16 characters in the pattern of a personal code, or 11 digits; the electronic address ({term}) of {party.Name}, '{address.Value}', does not.");
            }
        }

        // WrittenIdentifiers is called with true for the seller and false for the buyer;
        // identifiers without a scheme are not format-checked.
        foreach (var (party, selling) in new[] { (seller, true), (buyer, false) })
        {
            foreach (var identifier in party.WrittenIdentifiers(selling))
            {
                if (identifier.Scheme is { } scheme)
                {
                    Identifier(identifier.Value, scheme, "the identifier of " + party.Name, fail, warn);
                }
            }

            // The property pattern matches only when the registration id and its scheme are both
            // non-null, and binds both.
            if (party.LegalRegistrationId is { Scheme: { } lrScheme } lr)
            {
                Identifier(lr.Value, lrScheme, "the legal registration identifier of " + party.Name, fail, warn);
            }

            // The VAT id checks only ever warn; they never call fail.
            DutchVatId(party.VatId, party.Name, warn);
            VatIdFormats(party.VatId, party.Name, warn);
        }

        // The payee gets identifier format checks but no VAT id checks, while the tax
        // representative below gets only the VAT id checks.
        if (invoice.Payee is { } payee)
        {
            if (payee.Identifier is { Scheme: { } payeeScheme } id)
            {
                Identifier(id.Value, payeeScheme, "the identifier of the payee " + payee.Name, fail, warn);
            }

            if (payee.LegalRegistrationId is { Scheme: { } payeeLegalScheme } reg)
            {
                Identifier(reg.Value, payeeLegalScheme, "the legal registration identifier of the payee " + payee.Name, fail, warn);
            }
        }

        if (invoice.SellerTaxRepresentative is { } representative)
        {
            DutchVatId(representative.VatId, representative.Name, warn);
            VatIdFormats(representative.VatId, representative.Name, warn);
        }
    }

    // -- allowances and charges --------------------------------------------------

    private static void AllowancesAndCharges(Invoice invoice, Action<string, string> fail)
    {
        // Document-level entries are labelled "document level" in the messages.
        foreach (var change in invoice.AllowancesAndCharges)
        {
            AllowanceCharge(change.IsCharge, change.BaseAmount, change.Percentage, change.ReasonCode, "document level", fail);
        }

        for (var i = 0; i < invoice.Lines.Count; i++)
        {
            var line = invoice.Lines[i];
            foreach (var change in line.AllowancesAndCharges)
            {
                AllowanceCharge(change.IsCharge, change.BaseAmount, change.Percentage, change.ReasonCode, "line " + (line.Id ?? (i + 1).ToString(CultureInfo.InvariantCulture)), fail);
            }
        }
    }

    /// <summary>
    /// Base amount and percentage must appear together; with neither or both present, R041 and R042
    /// stay silent, and at most one of them can fire. The reason code is then checked against the
    /// allowance list or the charge list, depending on isCharge.
    /// </summary>
    private static void AllowanceCharge(bool isCharge, decimal? baseAmount, decimal? percentage, string? reasonCode, string at, Action<string, string> fail)
    {
        var word = isCharge ? "charge" : "allowance";
        if (percentage.HasValue && !baseAmount.HasValue)
        {
            fail("PEPPOL-EN16931-R041", $"An {word} with a percentage shall also state its base amount ({at}).");
        }

        if (baseAmount.HasValue && !percentage.HasValue)
        {
            fail("PEPPOL-EN16931-R042", $"An {word} with a base amount shall also state its percentage ({at}).");
        }

        if (reasonCode is null || string.IsNullOrWhiteSpace(reasonCode))
        {
            return;
        }

        // The code is trimmed before the lookup, and the message shows the trimmed form.
        var code = reasonCode.Trim();
        if (!isCharge && !EInvoiceRuleData.Current.PeppolAllowanceReasons.Contains(code))
        {
            fail("PEPPOL-EN16931-CL002", $"The allowance reason code shall be one of the UNCL 5189 codes Peppol allows; '{code}' is not ({at}).");
        }

        if (isCharge && !EInvoiceRuleData.Current.PeppolChargeReasons.Contains(code))
        {
            fail("PEPPOL-EN16931-CL003", $"The charge reason code shall be a UNCL 7161 code; '{code}' is not ({at}).");
        }
    }

    // -- payment -----------------------------------------------------------------

    private static void Payment(Invoice invoice, Action<string, string> fail)
    {
        var payment = invoice.Payment;
        // Applies only when payment data exists and its means is one of the two direct-debit
        // codes; a missing DirectDebit block counts as a missing mandate reference.
        if (payment is { MeansCode: PaymentMeansCode.SepaDirectDebit or PaymentMeansCode.DirectDebit } && string.IsNullOrWhiteSpace(payment.DirectDebit?.MandateReference))
        {
            fail("PEPPOL-EN16931-R061", "A direct debit (BT-81 code 49 or 59) shall have the mandate reference identifier (BT-89).");
        }
    }

    // -- the VAT breakdown -------------------------------------------------------

    private static readonly (string Code, VatCategoryCode Category, string Rule)[] ExemptionCategories =
    [
        ("VATEX-EU-G", VatCategoryCode.Export, "PEPPOL-EN16931-P0104"),
        ("VATEX-EU-O", VatCategoryCode.OutsideScope, "PEPPOL-EN16931-P0105"),
        ("VATEX-EU-IC", VatCategoryCode.IntraCommunity, "PEPPOL-EN16931-P0106"),
        ("VATEX-EU-AE", VatCategoryCode.ReverseCharge, "PEPPOL-EN16931-P0107"),
        ("VATEX-EU-D", VatCategoryCode.Exempt, "PEPPOL-EN16931-P0108"),
        ("VATEX-EU-F", VatCategoryCode.Exempt, "PEPPOL-EN16931-P0109"),
        ("VATEX-EU-I", VatCategoryCode.Exempt, "PEPPOL-EN16931-P0110"),
        ("VATEX-EU-J", VatCategoryCode.Exempt, "PEPPOL-EN16931-P0111"),
    ];

    /// <summary>
    /// The exemption table has eight rows; four of them require the Exempt category, so several
    /// codes can lead to the same category requirement.
    /// </summary>
    private static void Vat(Invoice invoice, Action<string, string> fail)
    {
        // Runs only when a tax currency is set and the VAT total in that currency is present. Zero
        // agrees with either sign: BT-110 = 10 with BT-111 = -5 fails, while 0 with -5 passes.
        if (invoice is { TaxCurrency: not null } && invoice.VatTotalInTaxCurrency is { } inTaxCurrency && invoice.Totals.VatTotal is var vat && !(inTaxCurrency <= 0 && vat <= 0) && !(inTaxCurrency >= 0 && vat >= 0))
        {
            fail("PEPPOL-EN16931-R055", "The invoice total VAT amount (BT-110) and the total VAT amount in accounting currency (BT-111) shall have the same sign.");
        }

        foreach (var entry in invoice.VatBreakdown)
        {
            // Breakdown entries without an exemption reason code are skipped.
            if (entry.ExemptionReasonCode is not { } reason)
            {
                continue;
            }

            // The trimmed code is compared case-insensitively with every row. A code found in no
            // row raises nothing, and a match fails only when the entry's category differs.
            foreach (var (code, category, rule) in ExemptionCategories)
            {
                if (string.Equals(reason.Trim(), code, StringComparison.OrdinalIgnoreCase) && entry.Category != category)
                {
                    fail(rule, $"The exemption reason code {code} (BT-121) requires the VAT category {VatCategories.ToLetter(category)}, not {VatCategories.ToLetter(entry.Category)}.");
                }
            }
        }
    }

    // -- the invoice periods -----------------------------------------------------

    /// <summary>Peppol's content rules of the invoice period and the line periods.</summary>
    private static void LinePeriods(Invoice invoice, Action<string, string> fail)
    {
        // Without an invoice period there is nothing to compare, so line periods are not checked.
        if (invoice.Period is not { } period)
        {
            return;
        }

        foreach (var line in invoice.Lines.Where(l => l.Period is not null))
        {
            // A date is compared only when both it and its counterpart are present, and the
            // comparison is strict, so a line that starts on the period's first day passes.
            if (period.Start is { } start && line.Period!.Start is { } lineStart && lineStart < start)
            {
                fail("PEPPOL-EN16931-R110", "The start date of an invoice line period (BT-134) shall be within the invoicing period (BG-14).");
            }

            if (period.End is { } end && line.Period!.End is { } lineEnd && lineEnd > end)
            {
                fail("PEPPOL-EN16931-R111", "The end date of an invoice line period (BT-135) shall be within the invoicing period (BG-14).");
            }
        }
    }

    // -- common Peppol identifiers -----------------------------------------------

    /// <summary>
    /// Whether a GLN check digit verifies: the last digit is the GS1 check digit of the digits before it.
    /// </summary>
    internal static bool IsGln(string digits)
    {
        // An empty string gives false. Otherwise the GS1 check character of all but the last digit
        // is compared with the last character. Length and digit-only input are left to the caller.
        return digits.Length > 0 && Garrarix.Pdf.Barcodes.Gs1Checks.CheckCharacter(digits.AsSpan(0, digits.Length - 1)) == digits[^1];
    }

    /// <summary>Whether the weighted sum of a Norwegian organisation number's body agrees with its modulo 11 check digit.</summary>
    internal static bool IsMod11(string digits)
    {
        // The weights run 2, 3, 4, 5, 6, 7 and repeat, starting at the digit just left of the
        // check digit. For "123456785" the sum is 138, 138 % 11 = 6 and 11 - 6 = 5, which matches
        // the last digit.
        var sum = 0;
        for (var i = 0; i < digits.Length - 1; i++)
        {
            sum += (digits[^(2 + i)] - '0') * (i % 6 + 2);
        }

        // An all-zero number is rejected, since its sum of 0 would otherwise pass with check digit
        // 0. A remainder of 1 gives 10, which no single digit can match.
        return digits.Any(c => c != '0') && (11 - sum % 11) % 11 == digits[^1] - '0';
    }

    /// <summary>Whether the eight-digit base of a Belgian enterprise number and its check digits agree modulo 97.</summary>
    internal static bool IsBelgianEnterpriseNumber(string digits)
    {
        // Expects ten digits from the caller. The value 97 - body % 97 lies in 1..97, so the check
        // digits 00 never pass. For example, body 00000001 gives 96, so "0000000196" passes.
        var body = long.Parse(digits.AsSpan(0, 8), NumberStyles.None, CultureInfo.InvariantCulture);
        var checkDigits = int.Parse(digits.AsSpan(8, 2), NumberStyles.None, CultureInfo.InvariantCulture);
        return 97 - body % 97 == checkDigits;
    }

    /// <summary>Whether the weighted sums of a Swedish ten-digit organisation number's body agree with its check digit.</summary>
    internal static bool IsLuhn(string digits)
    {
        // Walks the nine body digits from right to left. Odd steps double the digit and add the
        // two digits of the product, for example 9 becomes 18 and then 9. For "1234567897" the sum
        // is 43, and (10 - 3) % 10 = 7 matches.
        var sum = 0;
        for (var i = 1; i <= 9; i++)
        {
            var digit = digits[9 - i] - '0';
            sum += i % 2 == 1 ? (digit * 2) % 10 + (digit * 2) / 10 : digit;
        }

        return (10 - sum % 10) % 10 == digits[9] - '0';
    }

    /// <summary>Whether the weights of an Australian Business Number's eleven digits sum to a multiple of 89.</summary>
    internal static bool IsAbn(string digits)
    {
        // One is subtracted from the first digit before weighting. For 51824753556 the weighted
        // sum is 534, which is 6 × 89, so it passes. Length and digit-only input are left to the
        // caller.
        ReadOnlySpan<int> weights = [10, 1, 3, 5, 7, 9, 11, 13, 15, 17, 19];
        var sum = (digits[0] - '0' - 1) * weights[0];
        for (var i = 1; i < 11; i++)
        {
            sum += (digits[i] - '0') * weights[i];
        }

        return sum % 89 == 0;
    }

    /// <summary>Warns where a Luxembourg or Belgian VAT identifier is not arithmetically well formed.</summary>
    private static void VatIdFormats(string? vatId, string name, Action<string, string> warn)
    {
        // A null VAT id produces no warning.
        if (vatId is null)
        {
            return;
        }

        var id = vatId.Trim();
        // An LU identifier is eight digits; its last two are the first six modulo 89.
        if (id.StartsWith("LU", StringComparison.OrdinalIgnoreCase) && !IsLuxembourgVatId(id))
        {
            warn("PEPPOL-COMMON-R058", $"A Luxembourg VAT identifier should be LU and eight digits, the last two the first six modulo 89; that of {name}, '{vatId}', is not.");
        }

        // This test is case-sensitive, unlike the LU test, although IsBelgianVatId itself accepts
        // either case.
        if (id.StartsWith("BE", StringComparison.Ordinal) && !IsBelgianVatId(id))
        {
            warn("PEPPOL-COMMON-R062", $"A Belgian VAT identifier should be BE and ten digits, starting with 0 or 1, with valid check digits; that of {name}, '{vatId}', is not.");
        }
    }

    /// <summary>Whether the LU number has eight digits and its last two are the first six modulo 89.</summary>
    internal static bool IsLuxembourgVatId(string id)
    {
        // Ten characters are "LU" followed by eight digits; any non-digit fails before parsing.
        if (id.Length != 10 || !id.StartsWith("LU", StringComparison.OrdinalIgnoreCase) || !AllDigits(id.AsSpan(2)))
        {
            return false;
        }

        // For example, in LU12345613 the body 123456 % 89 = 13, which matches the last two digits.
        var body = int.Parse(id.AsSpan(2, 6), NumberStyles.None, CultureInfo.InvariantCulture);
        var checkDigits = int.Parse(id.AsSpan(8, 2), NumberStyles.None, CultureInfo.InvariantCulture);
        return body % 89 == checkDigits;
    }

    /// <summary>Whether the BE number is right: ten digits starting with 0 or 1, the last two 97 minus the first eight modulo 97.</summary>
    internal static bool IsBelgianVatId(string id)
    {
        // Twelve characters are "BE" followed by ten digits. The first digit must be 0 or 1, and
        // the last two are checked modulo 97, so "BE0000000196" passes.
        return id.Length == 12 && id.StartsWith("BE", StringComparison.OrdinalIgnoreCase) && AllDigits(id.AsSpan(2)) && id[2] is '0' or '1' && IsBelgianEnterpriseNumber(id[2..]);
    }

    /// <summary>
    /// The Luxembourg register number's check: a weighted sum of its first ten digits taken modulo 11
    /// gives the check digit — 0 for remainder 0, else 11 minus the remainder; legal form 24 also accepts
    /// 1 for remainder 0, 0 for remainder 1, else 12 minus the remainder. Companies have a legal form of
    /// at least 20 in digits five and six.
    /// </summary>
    internal static bool IsLuxembourgMatricule(string id)
    {
        // Anything other than eleven ASCII digits fails before the form or checksum is read.
        if (id.Length != 11 || !AllDigits(id.AsSpan()))
        {
            return false;
        }

        // The legal form is read from the fifth and sixth digits; any value below 20 is rejected.
        var form = (id[4] - '0') * 10 + (id[5] - '0');
        if (form < 20)
        {
            return false;
        }

        ReadOnlySpan<int> weights = [5, 4, 3, 2, 7, 6, 5, 4, 3, 2];
        var sum = 0;
        for (var i = 0; i < 10; i++)
        {
            sum += (id[i] - '0') * weights[i];
        }

        var remainder = sum % 11;
        var check = id[10] - '0';
        // A remainder of 1 gives 10, which no digit matches, so such numbers pass only with legal
        // form 24, where the alternative is 0. For remainder 3, the check digit must be 8, or 9
        // under form 24.
        var computed = remainder == 0 ? 0 : 11 - remainder;
        var alternative = remainder switch { 0 => 1, 1 => 0, _ => 12 - remainder };
        return check == computed || (form == 24 && check == alternative);
    }

    /// <summary>A Dutch VAT identifier is NL, nine digits, a B and two digits.</summary>
    private static void DutchVatId(string? vatId, string name, Action<string, string> warn)
    {
        if (vatId is null)
        {
            return;
        }

        // The NL prefix is matched case-sensitively; the pattern only binds the trimmed value.
        if (vatId.Trim() is { } id && id.StartsWith("NL", StringComparison.Ordinal) && !IsDutchVatId(id))
        {
            warn("PEPPOL-COMMON-R056-2", $"A Dutch VAT identifier should look like NL123456789B12; that of {name}, '{vatId}', does not.");
        }
    }

    private static bool IsDutchVatId(string id)
    {
        // Checks only the layout: 2 letters, 9 digits, 'B' and 2 digits, 14 characters in all. It
        // computes no checksum.
        return id.Length == 14 && id.StartsWith("NL", StringComparison.Ordinal) && AllDigits(id.AsSpan(2, 9)) && id[11] == 'B' && AllDigits(id.AsSpan(12, 2));
    }

    /// <summary>
    /// Only the ASCII digits 0 to 9 count, so other Unicode decimal digits make AllDigits false.
    /// </summary>
    private static readonly SearchValues<char> Digits = SearchValues.Create("0123456789");

    // -- common helpers ----------------------------------------------------------

    private static bool AllDigits(ReadOnlySpan<char> text)
    {
        // An empty span is not all digits, so empty identifiers always fail the checks that use
        // this.
        return text.Length > 0 && !text.ContainsAnyExcept(Digits);
    }

    private static bool IsCountry(string? code, string country)
    {
        return string.Equals(code?.Trim(), country, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The country the supplier invoices from: the country code of the seller's VAT number, else of the tax representative's, else of the seller's address, else "XX".</summary>
    internal static string SupplierCountry(Invoice invoice)
    {
        // The first non-null source wins. A seller VAT id decides even when the address lies
        // elsewhere, and "XX" marks an unknown country.
        return Prefix(invoice.Seller.VatId) ?? Prefix(invoice.SellerTaxRepresentative?.VatId) ?? Country(invoice.Seller.Address?.CountryCode) ?? "XX";
    }

    /// <summary>The country the buyer is invoiced in: the country code of the buyer's VAT number, else of the buyer's address, else "XX".</summary>
    internal static string CustomerCountry(Invoice invoice)
    {
        return Prefix(invoice.Buyer.VatId) ?? Country(invoice.Buyer.Address?.CountryCode) ?? "XX";
    }

    internal static string? Prefix(string? vatId)
    {
        // Takes the first two characters as written, upper-cased, without checking that they are
        // letters.
        if (vatId is null || vatId.Length < 2)
        {
            return null;
        }

        return vatId[..2].ToUpperInvariant();
    }

    private static string? Country(string? code)
    {
        return string.IsNullOrWhiteSpace(code) ? null : code.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Builds a slash path of local names from the root down, without namespaces or positions, so
    /// same-named siblings give identical paths.
    /// </summary>
    private static string Path(XElement element)
    {
        var names = new List<string>();
        // Collects names from the element up to the root; the list is reversed afterwards to read
        // top-down.
        for (var e = element; e is not null; e = e.Parent)
        {
            names.Add(e.Name.LocalName);
        }

        names.Reverse();
        return "/" + string.Join('/', names);
    }

    /// <summary>The format checks of a country-specific Peppol identifier scheme.</summary>
    internal static void Identifier(string value, string scheme, string what, Action<string, string> fail, Action<string, string> warn)
    {
        // Unknown schemes fall through the switch with no check. Cases 0184, 0096 and 0198 test
        // the value as given, so surrounding spaces fail them, while the other cases test the
        // trimmed id.
        var id = value.Trim();
        switch (scheme.Trim())
        {
            case "0088":
                // A GLN is a GS1 identification number with a valid GS1 check digit; where the rule
                // changed, it must also have thirteen digits.
                if (!AllDigits(id) || !IsGln(id) || (id.Length != 13 && EInvoiceRuleData.Current.Changes("PEPPOL-COMMON-R040")))
                {
                    // When EInvoiceRuleData.Current.Changes reports true for R040, thirteen digits
                    // are required and the message says so; otherwise any digit-only value with a
                    // valid check digit passes.
                    fail("PEPPOL-COMMON-R040", EInvoiceRuleData.Current.Changes("PEPPOL-COMMON-R040")
                        ? $"A GLN (scheme 0088) shall have 13 digits with a valid GS1 check digit; {what} '{value}' does not."
                        : $"A GLN (scheme 0088) shall be numeric with a valid GS1 check digit; {what} '{value}' is not.");
                }

                break;
            case "0192":
                // Nine digits with the modulo 11 check above; for example, 123456785 passes.
                if (id.Length != 9 || !AllDigits(id) || !IsMod11(id))
                {
                    fail("PEPPOL-COMMON-R041", $"A Norwegian organisation number (scheme 0192) shall have nine digits with a valid check digit; {what} '{value}' is not.");
                }

                break;
            case "0184":
                // Accepts "DK" followed by eight digits, or eight bare digits; && binds tighter
                // than ||, which keeps the two forms separate.
                if (!(value.Length == 10 && value.StartsWith("DK", StringComparison.Ordinal) && AllDigits(value.AsSpan(2)) || value.Length == 8 && AllDigits(value)))
                {
                    fail("PEPPOL-COMMON-R042", $"A Danish CVR number (scheme 0184) shall be eight digits, optionally after DK; {what} '{value}' is not.");
                }

                break;
            case "0096":
                // Only length and digit-only content are checked; no checksum is computed.
                if (value.Length != 10 || !AllDigits(value))
                {
                    fail("PEPPOL-COMMON-R052", $"A Danish P number (scheme 0096) shall have ten digits; {what} '{value}' is not.");
                }

                break;
            case "0198":
                // Unlike scheme 0184, the DK prefix is mandatory here, so eight bare digits fail.
                if (!(value.Length == 10 && value.StartsWith("DK", StringComparison.Ordinal) && AllDigits(value.AsSpan(2))))
                {
                    fail("PEPPOL-COMMON-R053", $"A Danish SE number (scheme 0198) shall be DK and eight digits; {what} '{value}' is not.");
                }

                break;
            case "0208":
                // The leading 0 or 1 is enforced only when Changes reports true for R043; the
                // modulo 97 check always applies.
                if (!(id.Length == 10 && AllDigits(id) && IsBelgianEnterpriseNumber(id) && (id[0] is '0' or '1' || !EInvoiceRuleData.Current.Changes("PEPPOL-COMMON-R043"))))
                {
                    fail("PEPPOL-COMMON-R043", $"A Belgian enterprise number (scheme 0208) shall have ten digits, starting with 0 or 1, with valid check digits; {what} '{value}' is not.");
                }

                break;
            case "0240":
                // A Luxembourg register number (Matricule): eleven digits with a legal form and a check digit.
                if (!IsLuxembourgMatricule(id))
                {
                    // The Matricule only warns; the range in the message matches the form test,
                    // which rejects forms below 20.
                    warn("PEPPOL-COMMON-R059", $"A Luxembourg register number (Matricule, scheme 0240) should have eleven digits, a legal form 20 to 99 in digits 5 and 6, and a valid check digit; {what} '{value}' does not.");
                }

                break;
            case "0007":
                // Ten digits with the Luhn-style check above; for example, 1234567897 passes.
                if (id.Length != 10 || !AllDigits(id) || !IsLuhn(id))
                {
                    fail("PEPPOL-COMMON-R049", $"A Swedish organisation number (scheme 0007) shall have ten digits with a valid check digit; {what} '{value}' is not.");
                }

                break;
            case "0151":
                // Eleven digits with the modulo 89 weighting; for example, 51824753556 passes.
                if (id.Length != 11 || !AllDigits(id) || !IsAbn(id))
                {
                    fail("PEPPOL-COMMON-R050", $"An Australian Business Number (scheme 0151) shall have eleven digits with valid check digits; {what} '{value}' is not.");
                }

                break;
            case "0106":
                // Length and digits only; a wrong KVK number raises a warning, never a failure.
                if (id.Length != 8 || !AllDigits(id))
                {
                    warn("PEPPOL-COMMON-R054", $"A Dutch KVK number (scheme 0106) should have eight digits; {what} '{value}' does not.");
                }

                break;
            case "0190":
                if (id.Length != 20 || !AllDigits(id))
                {
                    warn("PEPPOL-COMMON-R055", $"A Dutch OIN (scheme 0190) should have twenty digits; {what} '{value}' does not.");
                }

                break;
            case "9944":
                // Uses the same layout test as the VAT id check, but reports R056-1 here, while
                // VAT ids report R056-2.
                if (!IsDutchVatId(id))
                {
                    warn("PEPPOL-COMMON-R056-1", $"A Dutch VAT number (scheme 9944) should look like NL123456789B12; {what} '{value}' does not.");
                }

                break;
            case "0201":
                if (!PeppolNationalRules.IsIpaCode(id))
                {
                    warn("PEPPOL-COMMON-R044", $"An Italian IPA code (scheme 0201) should have six letters or digits; {what} '{value}' does not.");
                }

                break;
            case "0210":
                if (!PeppolNationalRules.IsCodiceFiscale(id))
                {
                    warn("PEPPOL-COMMON-R045", $"An Italian codice fiscale (scheme 0210) should have 16 characters in the pattern of a personal code, or 11 digits; {what} '{value}' does not.");
                }

                break;
            case "0211":
                if (!PeppolNationalRules.IsPartitaIva(id))
                {
                    warn("PEPPOL-COMMON-R047", $"An Italian VAT number (scheme 0211) with prefix IT should have eleven digits with a valid check digit; {what} '{value}' does not.");
                }

                break;
            case "0217":
                // The establishment number is checked only for twelve digits and raises a warning.
                if (id.Length != 12 || !AllDigits(id))
                {
                    warn("PEPPOL-COMMON-R057", $"A Dutch KVK establishment number (scheme 0217) should have twelve digits; {what} '{value}' does not.");
                }

                break;
        }
    }
}
