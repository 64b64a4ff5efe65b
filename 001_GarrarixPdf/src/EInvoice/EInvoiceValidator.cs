using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Checks an <see cref="Invoice"/> against the business rules of EN 16931-1 and of the profile it is
/// written for: the core rules, Peppol BIS Billing 3.0, XRechnung, and the French and Romanian rules
/// a named profile selects. The severities and removals of the selected rule packs are applied to
/// the findings.
/// </summary>
[LicensedFeature(LicensedFeature.EInvoicing)]
public static class EInvoiceValidator
{
    /// <summary>A check that could not be made because an amount, or a product or sum of amounts, exceeds the range of a decimal.</summary>
    public const string OverflowRule = "GARRARIX-AMOUNT-RANGE";

    /// <summary>Something only the EXTENDED profile can carry.</summary>
    public const string ExtendedOnlyRule = "GARRARIX-EXTENDED-ONLY";

    /// <summary>The amounts a line without amounts states do not reach the file; the writers leave them out.</summary>
    public const string IgnoredAmountsRule = "GARRARIX-IGNORED-AMOUNTS";

    /// <summary>The further identifiers of the buyer do not reach the file.</summary>
    public const string IgnoredIdentifiersRule = "GARRARIX-IGNORED-IDENTIFIERS";

    /// <summary>A party identifier of scheme SEPA, which UBL keeps for the bank assigned creditor identifier (BT-90) of a direct debit.</summary>
    public const string SepaIdentifierRule = "GARRARIX-SEPA-IDENTIFIER";

    /// <summary>A semantic requirement that the edition of EN 16931-1 in force does not reach, or that only one edition or one binding writes.</summary>
    public const string EditionRule = "GARRARIX-EDITION";

    /// <summary>The 2026 edition is bound here onto UBL 2.1 and CII D16B; the binding the published 2026 standard gives (UBL 2.5, CII D25A) is not implemented yet.</summary>
    public const string EditionBindingRule = "GARRARIX-EDITION-BINDING";

    /// <summary>A code the conformance level does not let an identifier scheme, a charge reason or a VAT category carry.</summary>
    public const string ProfileRule = "GARRARIX-PROFILE";

    /// <summary>
    /// The error of a decimal calculation that is negligible at the given number of decimals: one
    /// unit of the last decimal at three and four decimals, one cent otherwise (the negligible
    /// error of EN 16931).
    /// </summary>
    private static decimal Tolerance(int decimals) => decimals switch
    {
        3 => 0.001m,
        4 => 0.0001m,
        _ => 0.01m,
    };

    /// <summary>Validates <paramref name="invoice"/> against EN 16931-1 and the rules of <paramref name="profile"/>, as an invoice to be written.</summary>
    public static EInvoiceValidationResult Validate(Invoice invoice, EInvoiceProfile profile)
        => Validate(invoice, profile, EInvoiceValidationMode.Writing);

    /// <summary>Validates <paramref name="invoice"/> against EN 16931-1 and the rules of <paramref name="profile"/>.</summary>
    /// <param name="mode">
    /// <see cref="EInvoiceValidationMode.Writing"/> checks an invoice about to be written;
    /// <see cref="EInvoiceValidationMode.Reading"/> checks a received document by its stated values and
    /// reports a missing due date or payment terms, and (outside Peppol) a line net amount that differs
    /// from its calculation, as warnings.
    /// </param>
    public static EInvoiceValidationResult Validate(
        Invoice invoice, EInvoiceProfile profile, EInvoiceValidationMode mode)
        => Validate(invoice, profile, mode, options: null);

    /// <summary>
    /// Null options select the packs from the default registry by the issue date. This path names
    /// no families and no country, so the French and Romanian rules are never applied.
    /// </summary>
    public static EInvoiceValidationResult Validate(
        Invoice invoice, EInvoiceProfile profile, EInvoiceValidationMode mode,
        EInvoiceValidationOptions? options)
        => ValidateCore(invoice, profile, families: null, country: null, mode, options);

    /// <summary>Validates against a named, versioned <see cref="EInvoiceProfileDefinition"/> (a conformance level, optionally national).</summary>
    public static EInvoiceValidationResult Validate(
        Invoice invoice, EInvoiceProfileDefinition profile, EInvoiceValidationMode mode, EInvoiceValidationOptions? options)
    {
        // The profile is dereferenced at once. The invoice is checked for null in ValidateCore.
        ArgumentNullException.ThrowIfNull(profile);
        return ValidateCore(invoice, profile.BaseProfile, profile.RulePacks, profile.Country, mode, options);
    }

    internal static EInvoiceValidationResult Validate(
        Invoice invoice, EInvoiceProfileDefinition profile, EInvoiceValidationMode mode, EInvoiceValidationOptions? options,
        EInvoiceSyntax? syntax)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ValidateCore(invoice, profile.BaseProfile, profile.RulePacks, profile.Country, mode, options, syntax);
    }

    // The named-profile path names a level, the rule packs of a national level within it and the
    // country its national rules were written for. The packs are selected by the date the options
    // name, else by the date the invoice is issued on.
    internal static EInvoiceValidationResult ValidateCore(
        Invoice invoice, EInvoiceProfile profile, IReadOnlyList<string>? families, string? country,
        EInvoiceValidationMode mode, EInvoiceValidationOptions? options, EInvoiceSyntax? syntax = null)
    {
        // The license is required before any argument is looked at.
        License.Require(LicensedFeature.EInvoicing);

        ArgumentNullException.ThrowIfNull(invoice);
        // This rejects values cast into the enum that name neither mode.
        if (mode is not (EInvoiceValidationMode.Writing or EInvoiceValidationMode.Reading))
        {
            throw new ArgumentOutOfRangeException(nameof(mode), mode, "The validation mode is not defined.");
        }
        if (!EInvoiceValidationFeature.IsSupported)
        {
            throw EInvoiceValidationFeature.Unavailable();
        }

        var rulePacks = options?.RulePacks ?? EInvoiceRulePackRegistry.Default;

        // A self-billing Peppol invoice brings its own rule family along unless the caller selected
        // it already, and a 2026 invoice the core family of its edition.
        var selfBillingSelected = families?.Contains("peppol-selfbilling", StringComparer.OrdinalIgnoreCase) ?? false;
        // Self-billing only counts on the Peppol profile. Naming the family for another profile
        // does not switch on the self-billing checks.
        var selfBilling = profile == EInvoiceProfile.Peppol && (selfBillingSelected || PeppolRules.IsSelfBilling(invoice));
        var edition2026 = invoice.Edition == En16931Edition.V2026;
        IReadOnlyList<string>? fullFamilies = selfBilling && !selfBillingSelected
            ? edition2026
                ? ["peppol-selfbilling", "en16931-2026"]
                : ["peppol-selfbilling"]
            : edition2026
                ? ["en16931-2026"]
                : null;
        var date = options?.Date ?? invoice.IssueDate;
        var limit = RulePackSelection.Limit(License.Current);
        // Without named families, the selection goes by the profile plus any families added above.
        // With named families, the added families are appended to them.
        var selection = families is null
            ? rulePacks.SelectFor(profile, date, options?.Pins, limit, fullFamilies)
            : rulePacks.SelectFor([.. families, .. fullFamilies ?? []], date, options?.Pins, limit);
        if (invoice.Edition == En16931Edition.V2026
            && !selection.Used.Any(p => string.Equals(p.Family, "en16931-2026", StringComparison.OrdinalIgnoreCase)))
        {
            // The core 2026 rules ride with every 2026 invoice, whatever the packs name.
            var core2026 = EInvoiceRulePackRegistry.Default.Select("en16931-2026", date, null, limit);
            if (core2026 is not null)
            {
                selection = selection with { Used = [.. selection.Used, core2026] };
            }
        }
        var used = selection.Used;

        // The code lists the rules read come from the packs this validation applies.
        using var ruleData = EInvoiceRuleData.Use(rulePacks.DataFor(used));

        var level = EInvoiceProfiles.Level(profile);
        var v = new List<EInvoiceRuleViolation>();
        void FailAt(string rule, string message)
            => v.Add(new EInvoiceRuleViolation(rule, EInvoiceSeverity.Fatal, message));
        void WarnAt(string rule, string message)
            => v.Add(new EInvoiceRuleViolation(rule, EInvoiceSeverity.Warning, message));
        // Both delegates append to v. The same instances are handed to every check, so
        // XRechnungRules can wrap them and the Step lambdas can capture them.
        var fail = (Action<string, string>)FailAt;
        var warn = (Action<string, string>)WarnAt;

        var amounts = new CalculatedAmounts(invoice);

        var xrechnung = profile == EInvoiceProfile.XRechnung;

        var reading = mode == EInvoiceValidationMode.Reading;

        // A check that overflows (an amount or a product too large for a decimal calculation) is a
        // finding about the invoice, not a crash of the call (GARRARIX-AMOUNT-RANGE).
        void Step(string group, Action check)
        {
            try
            {
                check();
            }
            catch (OverflowException)
            {
                fail(OverflowRule, $"The {group} cannot be checked: an amount, or a product or sum of amounts, exceeds the range of a decimal number.");
            }
        }

        if (level >= 4)
        {
            Step("sub-lines", () => SubLines(invoice, reading, fail));
        }

        // Group and information lines, manufacturers and financial adjustments live in the
        // EXTENDED profile; below it they are refused.
        if (level >= 4)
        {
            ExtendedLines(invoice, fail, warn);
        }
        else
        {
            ExtendedOnly(invoice, profile, fail);
        }

        Edition(invoice, profile, fail, warn);

        // When reading, the due date rule BR-CO-25 is only a warning. Every other header rule
        // fails.
        Step("document header", () => Header(invoice, amounts, level, xrechnung, fail, reading ? warn : fail));

        // The Cross-Industry Invoice writes these references as supporting documents; a call that
        // names no syntax is checked as one.
        if (level >= 3 && syntax is null or EInvoiceSyntax.Cii)
        {
            CiiReferences(invoice, level, fail);
        }

        Parties(invoice, level, ublOnly: profile == EInvoiceProfile.Peppol, fail, warn);

        // The line level is reached from level 2; XRechnung reports unit codes and item schemes as
        // warnings, and a read document outside Peppol its line net amounts.
        if (level >= 2)
        {
            // Line net amounts are only warned about for XRechnung, or for a read document outside
            // Peppol. Peppol keeps them fatal even when reading.
            var lineAmounts = xrechnung || (reading && profile != EInvoiceProfile.Peppol) ? warn : fail;
            Step("invoice lines", () => Lines(invoice, fail, xrechnung ? warn : fail, lineAmounts));
        }
        // Allowances, totals and VAT run at every level. Totals and Vat gate their own rules by
        // level.
        Step("allowances and charges", () => AllowancesAndCharges(invoice, fail));
        Step("document totals", () => Totals(invoice, level, fail));
        Step("VAT breakdown", () => Vat(invoice, amounts, level, fail));
        if (level >= 1)
        {
            Step("payment instructions", () => Payment(invoice, fail, warn));
        }
        if (profile == EInvoiceProfile.XRechnung)
        {
            Step("XRechnung rules", () => XRechnungRules(invoice, amounts, fail, warn));
        }
        // The Peppol rules extend the core ones.
        if (profile == EInvoiceProfile.Peppol)
        {
            Step("Peppol rules", () => PeppolRules.Check(invoice, selfBilling, fail, warn));
            // A Peppol invoice between two German parties is checked against the German rules as
            // well, under their Peppol numbers.
            if (!selfBilling && PeppolRules.IsGermanDomestic(invoice))
            {
                Step("German rules of Peppol", () => XRechnungRules(invoice, amounts, fail, warn, peppol: true));
            }
        }

        // France's own rules stand on top of the core and the profile rules.
        if (string.Equals(country, "FR", StringComparison.OrdinalIgnoreCase))
        {
            Step("French rules", () => FranceRules.Check(invoice, profile, syntax, fail, warn));

            // The grouped frames (BT-23) lift the rules that only hold for an invoice one order answers.
            if (profile == EInvoiceProfile.Extended && FranceRules.IsGroupedFrame(invoice.BusinessProcess))
            {
                // This removal runs after the core, profile and French steps, so it drops their
                // findings of the lifted rules as well. The Romanian step below runs later and its
                // findings are not filtered.
                v.RemoveAll(r => FranceRules.LiftedInGroupedFrames.Contains(r.Rule));
            }
        }

        // The Romanian rules only run when the named profile lists the ro-cius family. Families
        // added here for self-billing or the 2026 edition never include it.
        if (families?.Contains("ro-cius", StringComparer.OrdinalIgnoreCase) == true)
        {
            Step("Romanian rules", () => RomaniaRules.Check(invoice, reading, fail));
        }

        return new EInvoiceValidationResult(
            profile, ApplyRulePacks(v, used, rulePacks), used, selection.Uncovered, selection.Notice());
    }

    /// <summary>
    /// Applies the published severities and removals of the selected packs: a removal drops the
    /// violations of a rule, a severity re-grades them. A rule that a family of the registry adds is
    /// only reported when one of the selected packs adds it.
    /// </summary>
    internal static List<EInvoiceRuleViolation> ApplyRulePacks(
        List<EInvoiceRuleViolation> violations, IReadOnlyList<EInvoiceRulePack> packs,
        EInvoiceRulePackRegistry registry)
    {
        // Nothing to re-grade, remove or filter: the same list instance is returned unchanged.
        if (!packs.Any(p => p.RemovedRules.Count > 0 || p.Severities.Count > 0) && !registry.HasAddedRules)
        {
            return violations;
        }

        var engine = new List<EInvoiceRuleViolation>(violations.Count);
        foreach (var original in violations)
        {
            var current = original;
            // An added rule that none of the selected packs adds is not part of this selection.
            if (registry.IsAddedRule(current.Rule) && !packs.Any(p => p.Adds(current.Rule)))
            {
                continue;
            }
            var removed = false;
            // The packs are applied in order, and the first one that removes the rule drops the
            // violation. A severity set by a later pack overwrites an earlier one. For example, if
            // pack A grades a rule Warning and pack B grades it Fatal, it ends Fatal. If pack B
            // removes it instead, it is gone.
            foreach (var pack in packs)
            {
                if (pack.Removes(current.Rule))
                {
                    removed = true;
                    break;
                }
                if (pack.SeverityOf(current.Rule) is { } severity && severity != current.Severity)
                {
                    current = current with { Severity = severity };
                }
            }
            if (!removed)
            {
                engine.Add(current);
            }
        }
        return engine;
    }

    /// <summary>The edition of EN 16931-1: the 2026 terms need the 2026 edition, and the 2026 edition has conditions of its own.</summary>
    private static void Edition(Invoice invoice, EInvoiceProfile profile, Action<string, string> fail, Action<string, string> warn)
    {
        if (invoice.Edition == En16931Edition.V2017)
        {
            if (invoice.UsesEdition2026Terms)
            {
                fail(EditionRule, "The issue time (BT-166), the VAT accounting exchange rate (BT-167), several buyer references, purchase orders, receiving and despatch advices, several payment terms (BG-33), cash discounts (BG-35), late payment interest (BG-36), charges collected for a third party (BT-179), the preceding invoice type code (BT-202) and the delivery of a line need the 2026 edition of EN 16931-1 (Invoice.Edition = V2026).");
            }
        }
        else if (invoice.Edition != En16931Edition.V2026)
        {
            fail(EditionRule, $"The edition {(int)invoice.Edition} of EN 16931-1 is not defined.");
        }
        else
        {
            // Every 2026 invoice gets this warning, whatever the profile.
            warn(EditionBindingRule, "The 2026 edition of EN 16931-1 is written on a provisional binding onto UBL 2.1 and CII D16B; a receiver that implements the published 2026 bindings (UBL 2.5, CII D25A) may not read the file. Send the 2017 edition to receivers that do not accept this binding.");
            if (profile != EInvoiceProfile.EN16931)
            {
                fail(EditionRule, "The 2026 edition of EN 16931-1 is written for the EN 16931 profile only, not for " + EInvoiceProfiles.ConformanceLevel(profile) + ".");
            }

            if (invoice.TaxCurrencyExchangeRate is { } exchangeRate)
            {
                // The rate must be above zero with at most six decimals. For example, 1.123456
                // passes and 1.1234567 fails.
                if (exchangeRate <= 0 || Decimals(exchangeRate) > 6)
                {
                    fail(EditionRule, "The VAT accounting currency exchange rate (BT-167) shall be positive and have at most six decimals.");
                }
                if (invoice.TaxCurrency is null || invoice.TaxCurrency == invoice.Currency)
                {
                    fail(EditionRule, "The VAT accounting currency exchange rate (BT-167) needs a VAT accounting currency (BT-6) other than the invoice currency (BT-5).");
                }
            }

            foreach (var discount in invoice.CashDiscounts)
            {
                if (discount.EndDate == default)
                {
                    fail(EditionRule, "A cash discount (BG-35) shall give the last day it applies (BT-170).");
                }
                if (discount.Percent is null && discount.Amount is null)
                {
                    fail(EditionRule, $"A cash discount (BG-35) ending {XmlText.IsoDate(discount.EndDate)} shall give a percentage (BT-171) or an amount (BT-172).");
                }
            }
            foreach (var interest in invoice.LateInterests)
            {
                if (interest.StartDate == default)
                {
                    fail(EditionRule, "A late payment interest (BG-36) shall give the first day it applies (BT-181).");
                }
                if (interest.YearlyPercent is null && interest.Amount is null)
                {
                    fail(EditionRule, $"A late payment interest (BG-36) starting {XmlText.IsoDate(interest.StartDate)} shall give a yearly percentage (BT-182) or an amount (BT-183).");
                }
            }

            if (invoice.AdditionalPurchaseOrderReferences.Count > 0 && invoice.PurchaseOrderReference is null)
            {
                fail(EditionRule, "Further purchase order references need a first one (BT-13).");
            }
            if (invoice.AdditionalPaymentTerms.Count > 0 && invoice.PaymentTerms is null)
            {
                fail(EditionRule, "Further payment terms (BG-33) need a first one (BT-20).");
            }
            if (invoice.AdditionalBuyerReferences.Count > 0 && invoice.BuyerReference is null)
            {
                fail(EditionRule, "Further buyer references need a first one (BT-10).");
            }
            if (invoice.AdditionalReceivingAdviceReferences.Count > 0 && invoice.ReceivingAdviceReference is null)
            {
                fail(EditionRule, "Further receiving advice references need a first one (BT-15).");
            }
            if (invoice.AdditionalDespatchAdviceReferences.Count > 0 && invoice.DespatchAdviceReference is null)
            {
                fail(EditionRule, "Further despatch advice references need a first one (BT-16).");
            }

            var decimals = invoice.AmountDecimals;
            foreach (var charge in invoice.ThirdPartyCharges)
            {
                if (Decimals(charge.Amount) > decimals)
                {
                    fail(EditionRule, $"A charge collected for a third party (BT-179) shall have {AtMost(decimals)} in {invoice.Currency}.");
                }
            }
            // Missing amounts give null here and are skipped.
            foreach (var amount in invoice.CashDiscounts.Select(c => c.Amount).Concat(invoice.LateInterests.Select(i => i.Amount)))
            {
                if (amount is { } value && Decimals(value) > decimals)
                {
                    fail(EditionRule, $"A cash discount amount (BT-172) or an interest amount (BT-183) shall have {AtMost(decimals)} in {invoice.Currency}.");
                }
            }

            if (invoice.AdditionalPaymentTerms.Any(string.IsNullOrWhiteSpace)
                || invoice.AdditionalPurchaseOrderReferences.Any(string.IsNullOrWhiteSpace))
            {
                fail(EditionRule, "Further payment terms (BG-33) and purchase order references shall not be blank.");
            }
            if (invoice.AdditionalBuyerReferences.Any(string.IsNullOrWhiteSpace)
                || invoice.AdditionalDespatchAdviceReferences.Any(string.IsNullOrWhiteSpace)
                || invoice.AdditionalReceivingAdviceReferences.Any(string.IsNullOrWhiteSpace))
            {
                fail(EditionRule, "Further buyer references, despatch advice references and receiving advice references shall not be blank.");
            }
        }
    }

    /// <summary>The EN 16931 block: its document dates and settlement rules, the codes and the references the rules pin down, and the supporting documents.</summary>
    private static void Header(
        Invoice invoice, CalculatedAmounts amounts, int level, bool xrechnung,
        Action<string, string> fail, Action<string, string> dueDateRule)
    {
        if (string.IsNullOrWhiteSpace(invoice.Number))
        {
            fail("BR-02", "An invoice shall have an invoice number (BT-1).");
        }
        if (invoice.IssueDate == default)
        {
            fail("BR-03", "An invoice shall have an invoice issue date (BT-2).");
        }
        if (invoice.TypeCode <= 0)
        {
            fail("BR-04", "An invoice shall have an invoice type code (BT-3).");
        }
        else if (!EInvoiceCodeLists.InvoiceTypes.Contains(((int)invoice.TypeCode).ToString(CultureInfo.InvariantCulture)))
        {
            fail("BR-CL-01", $"The invoice type code (BT-3) shall be a code of UNTDID 1001 that EN 16931 allows; {(int)invoice.TypeCode} is not one.");
        }
        if (string.IsNullOrWhiteSpace(invoice.Currency))
        {
            fail("BR-05", "An invoice shall have an invoice currency code (BT-5).");
        }
        else if (!EInvoiceCodeLists.Currencies.Contains(invoice.Currency))
        {
            fail("BR-CL-04", $"The invoice currency code (BT-5) shall be an ISO 4217 code; '{invoice.Currency}' is not one.");
        }

        // Both period rules only apply when an invoicing period is given.
        if (level >= 1 && invoice.Period is { Start: { } start, End: { } end } && end < start)
        {
            fail("BR-29", "The invoicing period end date (BT-74) shall be later or equal to the start date (BT-73).");
        }

        if (level >= 1 && invoice.Period is { Start: null, End: null })
        {
            fail("BR-CO-19", "An invoicing period (BG-14) shall have a start date (BT-73), an end date (BT-74), or both.");
        }

        // BR-CO-25 works with the payment terms (BT-20) as well as the due date.
        var totals = amounts.Totals;
        // The due date rule uses the stated totals, else the calculated ones. A zero or negative
        // amount due needs neither a due date nor payment terms.
        if (level >= 1 && totals.Payable > 0 && invoice.DueDate is null && string.IsNullOrWhiteSpace(invoice.PaymentTerms))
        {
            dueDateRule("BR-CO-25",
                "When the amount due for payment (BT-115) is positive, the payment due date (BT-9) or the payment terms (BT-20) shall be present.");
        }

        if (invoice.TaxPointDate is not null && invoice.TaxPointDateCode is not null)
        {
            fail("BR-CO-3", "The value added tax point date (BT-7) and the value added tax point date code (BT-8) are mutually exclusive.");
        }

        // A failed lookup means the scheme is present and not blank, so InvoicedObject is not null
        // in the message.
        if (!Coded(invoice.InvoicedObject?.Scheme, EInvoiceCodeLists.ObjectIdentifierSchemes))
        {
            fail("BR-CL-07", $"The scheme of the invoiced object identifier (BT-18-1) shall be a code of UNTDID 1153; '{invoice.InvoicedObject!.Scheme}' is not one.");
        }

        // CII writes BT-18 as an additional supporting document (BG-24), and CII requires the
        // document reference to hold a value; BR-52 on every supporting document.
        if (level >= 3 && invoice.InvoicedObject is { } invoicedObject && string.IsNullOrWhiteSpace(invoicedObject.Value))
        {
            fail("BR-52", "The invoiced object identifier (BT-18) is written as an additional supporting document (BG-24), so it shall have a value like each supporting document reference (BT-122); it has none.");
        }

        foreach (var note in invoice.Notes.Where(n => !Coded(n.SubjectCode, EInvoiceCodeLists.NoteSubjects)))
        {
            fail("BR-CL-08", $"The invoice note subject code (BT-21) shall be a code of UNTDID 4451; '{note.SubjectCode}' is not one.");
        }

        if (invoice.TaxCurrency is { } taxCurrency)
        {
            if (!EInvoiceCodeLists.Currencies.Contains(taxCurrency))
            {
                fail("BR-CL-05", $"The VAT accounting currency code (BT-6) shall be an ISO 4217 code; '{taxCurrency}' is not one.");
            }
            if (invoice.VatTotalInTaxCurrency is null)
            {
                fail("BR-53", "If the VAT accounting currency code (BT-6) is present, the invoice total VAT amount in accounting currency (BT-111) shall be provided.");
            }
        }

        // BR-DEC-15: the minor unit of the VAT accounting currency in the 2026 edition, two
        // decimals before.
        var taxCurrencyDecimals = invoice.Edition == En16931Edition.V2026
            ? EInvoiceCodeLists.MinorUnit(invoice.TaxCurrency!) : 2;
        if (invoice.VatTotalInTaxCurrency is { } taxTotal && Decimals(taxTotal) > taxCurrencyDecimals)
        {
            fail("BR-DEC-15", $"The invoice total VAT amount in accounting currency (BT-111) shall have {AtMost(taxCurrencyDecimals)}.");
        }

        // BR-52: every reference carries its document reference.
        // BR-CL-24: an attachment has a MIME code of the list of its edition, or of XRechnung.
        for (var i = 0; i < invoice.SupportingDocuments.Count; i++)
        {
            var document = invoice.SupportingDocuments[i];
            if (string.IsNullOrWhiteSpace(document.Reference))
            {
                fail("BR-52", $"Each additional supporting document (BG-24) shall contain a supporting document reference (BT-122); document {i + 1} has none.");
            }
            // The XRechnung list takes precedence over the edition lists.
            var mimeList = xrechnung ? "xrechnung-mime-codes"
                : invoice.Edition == En16931Edition.V2026 ? "mime-codes-2026" : "mime-codes";
            if (document.Attachment is { } attachment && !EInvoiceRuleData.Current.Set(mimeList).Contains(attachment.MimeCode))
            {
                fail("BR-CL-24", $"The MIME code of an attached document (BT-125-1) shall be one of {string.Join(", ", EInvoiceRuleData.Current.List(mimeList))}; '{attachment.MimeCode}' is not.");
            }
        }
    }

    /// <summary>
    /// The references the Cross-Industry Invoice writes as additional referenced documents (BG-24):
    /// the tender or lot reference and the line object identifiers. CII requires each such document
    /// reference to hold a value (BR-52); a reference that is not set is not checked.
    /// </summary>
    private static void CiiReferences(Invoice invoice, int level, Action<string, string> fail)
    {
        if (invoice.TenderOrLotReference is { } tenderOrLot && string.IsNullOrWhiteSpace(tenderOrLot))
        {
            fail("BR-52",
                "The tender or lot reference (BT-17) is written in CII as an additional referenced document, so it shall have a value like each supporting document reference (BT-122); it has none.");
        }

        for (var i = 0; i < invoice.Lines.Count; i++)
        {
            var line = invoice.Lines[i];
            // Below EXTENDED only the first identifier is written, so only that one must hold a
            // value.
            var identifiers = level < 4
                // Below EXTENDED only the first line object identifier is written.
                ? line.ObjectIdentifier is { } objectIdentifier ? new[] { objectIdentifier } : Array.Empty<ObjectIdentifier>()
                : line.AllObjectIdentifiers;
            if (identifiers.Any(identifier => string.IsNullOrWhiteSpace(identifier.Value)))
            {
                fail("BR-52",
                    $"The line object identifier (BT-128) of {At(line, i)} is written in CII as an additional referenced document, so it shall have a value like each supporting document reference (BT-122); it has none.");
            }
        }
    }

    /// <summary>The party block: the names, the postal addresses, the identifiers and the VAT identifiers.</summary>
    /// <remarks>
    /// <paramref name="ublOnly"/> is set for Peppol, which is written in UBL: a seller or payee
    /// identifier of scheme SEPA is then warned about (<see cref="SepaIdentifierRule"/>) rather than refused.
    /// </remarks>
    private static void Parties(
        Invoice invoice, int level, bool ublOnly, Action<string, string> fail, Action<string, string> warn)
    {
        // A party identifier of scheme SEPA collides in UBL with the bank assigned creditor
        // identifier (BT-90).
        void warnSepa(string term)
            => warn(SepaIdentifierRule,
                $"The {term} uses the scheme SEPA, which UBL keeps for the bank assigned creditor identifier (BT-90): a reader takes the value as BT-90, so it is lost as an identifier and can clash with the creditor identifier of the direct debit. Set the creditor identifier in PaymentInstructions.DirectDebit.CreditorId instead.");

        var seller = invoice.Seller;
        var buyer = invoice.Buyer;

        if (string.IsNullOrWhiteSpace(seller.Name))
        {
            fail("BR-06", "An invoice shall contain the seller name (BT-27).");
        }
        if (string.IsNullOrWhiteSpace(buyer.Name))
        {
            fail("BR-07", "An invoice shall contain the buyer name (BT-44).");
        }

        if (seller.Address is null)
        {
            fail("BR-08", "An invoice shall contain the seller postal address (BG-5).");
        }
        else if (string.IsNullOrWhiteSpace(seller.Address.CountryCode))
        {
            fail("BR-09", "The seller postal address (BG-5) shall contain a seller country code (BT-40).");
        }

        if (level >= 1)
        {
            if (buyer.Address is null)
            {
                fail("BR-10", "An invoice shall contain the buyer postal address (BG-8).");
            }
            else if (string.IsNullOrWhiteSpace(buyer.Address.CountryCode))
            {
                fail("BR-11", "The buyer postal address (BG-8) shall contain a buyer country code (BT-55).");
            }
        }

        // BR-CL-14, on whatever address names a country.
        foreach (var (address, term) in new (PostalAddress?, string)[]
        {
            (seller.Address, "BT-40"), (buyer.Address, "BT-55"),
            (invoice.SellerTaxRepresentative?.Address, "BT-69"), (invoice.DeliverTo?.Address, "BT-80"),
        })
        {
            // A blank country code is skipped here; the BR-09, BR-11, BR-20 and BR-57 rules report
            // it.
            if (address?.CountryCode is { } country && !string.IsNullOrWhiteSpace(country) && !EInvoiceCodeLists.Countries.Contains(country))
            {
                fail("BR-CL-14", $"The country code ({term}) shall be an ISO 3166-1 alpha-2 code; '{country}' is not one.");
            }
        }

        foreach (var (address, rule, term) in new[]
        {
            (seller.ElectronicAddress, "BR-62", "seller electronic address (BT-34)"),
            (buyer.ElectronicAddress, "BR-63", "buyer electronic address (BT-49)"),
        })
        {
            if (address is null)
            {
                continue;
            }
            if (string.IsNullOrWhiteSpace(address.Scheme))
            {
                fail(rule, $"The {term} shall have a scheme identifier.");
            }
            else if (!EInvoiceCodeLists.ElectronicAddressSchemes.Contains(address.Scheme))
            {
                fail("BR-CL-25", $"The scheme of the {term} shall be a code of the EAS list; '{address.Scheme}' is not one.");
            }
        }

        if (invoice.Payee is { } payee && string.IsNullOrWhiteSpace(payee.Name))
        {
            fail("BR-17", "The payee name (BT-59) shall be provided when the payee (BG-10) is different from the seller.");
        }

        // The seller tax representative block: its name, its address and its country code (BR-18,
        // BR-19, BR-20) and its VAT identifier (BR-56).
        if (invoice.SellerTaxRepresentative is { } representative)
        {
            if (string.IsNullOrWhiteSpace(representative.Name))
            {
                fail("BR-18", "The seller tax representative name (BT-62) shall be provided when the seller has a tax representative (BG-11).");
            }
            if (representative.Address is null)
            {
                fail("BR-19", "The seller tax representative postal address (BG-12) shall be provided when the seller has a tax representative (BG-11).");
            }
            else if (string.IsNullOrWhiteSpace(representative.Address.CountryCode))
            {
                fail("BR-20", "The seller tax representative postal address (BG-12) shall contain a tax representative country code (BT-69).");
            }
            if (string.IsNullOrWhiteSpace(representative.VatId))
            {
                fail("BR-56", "Each seller tax representative party (BG-11) shall have a seller tax representative VAT identifier (BT-63).");
            }
        }

        // BT-80 belongs to the address.
        if (invoice.DeliverTo?.Address is { } deliveryAddress && string.IsNullOrWhiteSpace(deliveryAddress.CountryCode))
        {
            fail("BR-57", "Each deliver-to address (BG-15) shall contain a deliver-to country code (BT-80).");
        }
        for (var i = 0; i < invoice.Lines.Count; i++)
        {
            if (invoice.Lines[i].DeliverTo?.Address is { } lineAddress && string.IsNullOrWhiteSpace(lineAddress.CountryCode))
            {
                fail("BR-57", $"Each deliver-to address (BG-15) shall contain a deliver-to country code (BT-80) ({At(invoice.Lines[i], i)}).");
            }
        }

        // The schemes of the identifiers (BT-29-1, BT-30-1, BT-46-1, BT-47-1, BT-60-1, BT-61-1,
        // BT-71-1) are ISO/IEC 6523 ICD codes (BR-CL-10, BR-CL-11, BR-CL-26).
        foreach (var (identifier, term, isSeller) in new[]
        {
            (seller.Identifier, "seller identifier (BT-29-1)", true),
            (buyer.Identifier, "buyer identifier (BT-46-1)", false),
            (invoice.Payee?.Identifier, "payee identifier (BT-60-1)", true),
        })
        {
            // The second clause only runs when the scheme is present, not blank and not in the ICD
            // list, so identifier is not null there. On Peppol, a seller or payee scheme of SEPA
            // falls through to the warning below instead of failing BR-CL-10.
            if (!Coded(identifier?.Scheme, EInvoiceCodeLists.IdentifierSchemes)
                && !(ublOnly && isSeller && identifier!.Scheme.Trim() == "SEPA"))
            {
                fail("BR-CL-10", $"The scheme of the {term} shall be an ISO/IEC 6523 ICD code; '{identifier!.Scheme}' is not one.");
            }
            else if (ublOnly && isSeller && IsSepaScheme(identifier))
            {
                warnSepa(term);
            }
        }
        // Further identifiers of the seller (BG-4, BT-29).
        for (var i = 0; i < seller.AdditionalIdentifiers.Count; i++)
        {
            var identifier = seller.AdditionalIdentifiers[i];
            if (!Coded(identifier.Scheme, EInvoiceCodeLists.IdentifierSchemes)
                && !(ublOnly && identifier.Scheme.Trim() == "SEPA"))
            {
                fail("BR-CL-10", $"The scheme of the further seller identifier {i + 1} (BT-29-1) shall be an ISO/IEC 6523 ICD code; '{identifier.Scheme}' is not one.");
            }
            else if (ublOnly && IsSepaScheme(identifier))
            {
                warnSepa($"further seller identifier {i + 1} (BT-29)");
            }
        }
        if (buyer.AdditionalIdentifiers.Count > 0)
        {
            warn(IgnoredIdentifiersRule, $"The buyer carries one identifier (BT-46); the writers leave out its {buyer.AdditionalIdentifiers.Count} further identifier(s).");
        }
        foreach (var (identifier, term) in new[]
        {
            (seller.LegalRegistrationId, "seller legal registration identifier (BT-30-1)"),
            (buyer.LegalRegistrationId, "buyer legal registration identifier (BT-47-1)"),
            (invoice.Payee?.LegalRegistrationId, "payee legal registration identifier (BT-61-1)"),
        })
        {
            if (!Coded(identifier?.Scheme, EInvoiceCodeLists.IdentifierSchemes))
            {
                fail("BR-CL-11", $"The scheme of the {term} shall be an ISO/IEC 6523 ICD code; '{identifier!.Scheme}' is not one.");
            }
        }
        if (!Coded(invoice.DeliverTo?.LocationId?.Scheme, EInvoiceCodeLists.IdentifierSchemes))
        {
            fail("BR-CL-26", $"The scheme of the deliver-to location identifier (BT-71-1) shall be an ISO/IEC 6523 ICD code; '{invoice.DeliverTo!.LocationId!.Scheme}' is not one.");
        }

        if (seller.Identifier is null && seller.LegalRegistrationId is null && seller.VatId is null)
        {
            fail("BR-CO-26", "The seller shall be identified by a seller identifier (BT-29), a legal registration identifier (BT-30) or a VAT identifier (BT-31).");
        }

        // BR-CO-9.
        foreach (var (vatId, term) in new[] { (seller.VatId, "BT-31"), (buyer.VatId, "BT-48") })
        {
            // A VAT identifier needs at least three characters and two capital ASCII letters in
            // front. For example, "DE123456789" passes, while "de123" and "DE" fail.
            if (vatId is not null && (vatId.Length < 3 || !char.IsAsciiLetterUpper(vatId[0]) || !char.IsAsciiLetterUpper(vatId[1])))
            {
                fail("BR-CO-9", $"The VAT identifier ({term}) shall have an ISO 3166-1 alpha-2 prefix (EL for Greece); '{vatId}' has none.");
            }
        }
    }

    /// <summary>The line block: the identifiers, the net amounts, the unit codes and the characteristics the lines carry.</summary>
    private static void Lines(
        Invoice invoice, Action<string, string> fail, Action<string, string> failOrWarn, Action<string, string> lineAmounts)
    {
        // The settlement scale of the amounts is the invoice's own.
        var decimals = invoice.AmountDecimals;

        if (invoice.Lines.Count == 0)
        {
            fail("BR-16", "An invoice shall have at least one invoice line (BG-25).");
        }

        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < invoice.Lines.Count; i++)
        {
            var line = invoice.Lines[i];
            // Lines without an Id are not checked. Ids compare ordinally and are not trimmed here,
            // so "A1" and "a1" are distinct.
            if (line.Id is { } id && (string.IsNullOrWhiteSpace(id) || !seenIds.Add(id)))
            {
                fail("BR-21", $"Each invoice line shall have a unique invoice line identifier (BT-126); {At(line, i)} has an empty or repeated one.");
            }

            if (string.IsNullOrWhiteSpace(line.UnitCode))
            {
                fail("BR-23", $"An invoice line shall have an invoiced quantity unit of measure code (BT-130); {At(line, i)} has none.");
            }
            else if (!EInvoiceCodeLists.UnitCodes.Contains(line.UnitCode))
            {
                failOrWarn("BR-CL-23", $"The unit code (BT-130) shall be a code of UN/ECE Recommendation 20 or 21; '{line.UnitCode}' is not one ({At(line, i)}).");
            }

            if (string.IsNullOrWhiteSpace(line.Name))
            {
                fail("BR-25", $"Each invoice line shall contain the item name (BT-153); {At(line, i)} has none.");
            }
            // BR-27: the item net price shall not be negative.
            if (line.NetPrice < 0)
            {
                fail("BR-27", $"The item net price (BT-146) shall not be negative; {At(line, i)} has {line.NetPrice.ToString(CultureInfo.InvariantCulture)}.");
            }
            // PEPPOL-EN16931-R121: a positive base quantity; BR-28: a gross price that is not negative.
            if (line.BaseQuantity is <= 0)
            {
                fail("PEPPOL-EN16931-R121", $"The item price base quantity (BT-149) shall be above zero; {At(line, i)} has {line.BaseQuantity.Value.ToString(CultureInfo.InvariantCulture)}.");
            }
            if (line.GrossPrice is < 0)
            {
                fail("BR-28", $"The item gross price (BT-148) shall not be negative; {At(line, i)} has {line.GrossPrice.Value.ToString(CultureInfo.InvariantCulture)}.");
            }
            // PEPPOL-EN16931-R046 (net price = gross price - discount).
            if (line.GrossPrice is { } stated && line.NetPrice != stated - (line.PriceDiscount ?? 0))
            {
                fail("PEPPOL-EN16931-R046", $"The item net price (BT-146) shall equal the gross price (BT-148) minus the price discount (BT-147) ({At(line, i)}).");
            }
            if (line.GrossPrice is null && line.PriceDiscount is not null)
            {
                fail("PEPPOL-EN16931-R046", $"A price discount (BT-147) needs the item gross price (BT-148) it is taken from ({At(line, i)}).");
            }

            LineAllowancesAndCharges(line, i, decimals, fail);

            // A present but blank scheme fails BR-64; only a filled scheme goes on to the list
            // lookup.
            if (line.StandardItemId?.Scheme is { } itemScheme && string.IsNullOrWhiteSpace(itemScheme))
            {
                fail("BR-64", $"The item standard identifier (BT-157) shall have a scheme identifier ({At(line, i)}).");
            }
            else if (!Coded(line.StandardItemId?.Scheme, EInvoiceCodeLists.IdentifierSchemes))
            {
                failOrWarn("BR-CL-21", $"The scheme of the item standard identifier (BT-157-1) shall be an ISO/IEC 6523 ICD code; '{line.StandardItemId!.Scheme}' is not one ({At(line, i)}).");
            }
            foreach (var classification in line.Classifications)
            {
                if (string.IsNullOrWhiteSpace(classification.ListId))
                {
                    fail("BR-65", $"The item classification identifier (BT-158) '{classification.Code}' shall have a scheme identifier ({At(line, i)}).");
                }
            }
            foreach (var classification in line.Classifications)
            {
                if (!Coded(classification.ListId, EInvoiceCodeLists.ItemClassificationSchemes))
                {
                    // The CVD scheme is accepted on an invoice whose specification identifier names it.
                    if (string.Equals(classification.ListId?.Trim(), "CVD", StringComparison.Ordinal)
                        && invoice.SpecificationId is { } cvdSpecificationId
                        && cvdSpecificationId.Contains("cvd", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    fail("BR-CL-13", $"The scheme of the item classification identifier (BT-158-1) shall be a code of UNTDID 7143; '{classification.ListId}' is not one ({At(line, i)}).");
                }
            }

            // BR-CL-07.
            if (!Coded(line.ObjectIdentifier?.Scheme, EInvoiceCodeLists.ObjectIdentifierSchemes))
            {
                fail("BR-CL-07", $"The scheme of the invoice line object identifier (BT-128-1) shall be a code of UNTDID 1153; '{line.ObjectIdentifier!.Scheme}' is not one ({At(line, i)}).");
            }
            foreach (var attribute in line.Attributes)
            {
                // Attributes of a line that is not counted are never checked.
                if (line.IsCounted && (string.IsNullOrWhiteSpace(attribute.Name) || string.IsNullOrWhiteSpace(attribute.Value)))
                {
                    // Only the attributes of a counted line are checked.
                    fail("BR-54", $"Each item attribute (BG-32) shall contain an item attribute name (BT-160) and value (BT-161) ({At(line, i)}).");
                }
            }

            // BR-CL-15.
            if (line.OriginCountry is { } origin && !EInvoiceCodeLists.Countries.Contains(origin))
            {
                fail("BR-CL-15", $"The item country of origin (BT-159) shall be an ISO 3166-1 alpha-2 code; '{origin}' is not one ({At(line, i)}).");
            }

            if (line.Period is { } period)
            {
                if (period is { Start: null, End: null })
                {
                    fail("BR-CO-20", $"An invoice line period (BG-26) shall have a start date (BT-134), an end date (BT-135), or both; {At(line, i)} has neither.");
                }
                if (period is { Start: { } from, End: { } until } && until < from)
                {
                    fail("BR-30", $"The invoice line period end date (BT-135) shall be later or equal to the start date (BT-134) ({At(line, i)}).");
                }
            }

            // Only group and information lines (BT-X-8) may leave out their amounts.
            if (line.WithoutAmounts && line.IsCounted)
            {
                fail("BR-24", $"Only group and information lines (BT-X-8) may leave out their amounts; a regular line shall have an invoice line net amount (BT-131) ({At(line, i)}).");
            }
            var netAmount = line.NetAmountIn(decimals);
            if (Decimals(netAmount) > decimals)
            {
                // BR-DEC-23: the line net amount shares the invoice total's settlement scale.
                fail("BR-DEC-23", $"The invoice line net amount (BT-131) shall have {AtMost(decimals)} ({At(line, i)}).");
            }
            // Here the difference has to exceed the tolerance. At two decimals, a stated 10.00
            // against a calculated 10.01 passes, and 10.02 fails.
            if (line.IsCounted && Math.Abs(netAmount - line.CalculateNetAmount(decimals)) > Tolerance(decimals))
            {
                // PEPPOL-EN16931-R120, within the negligible error of the invoice's scale.
                lineAmounts("PEPPOL-EN16931-R120", $"The invoice line net amount (BT-131) shall equal quantity times net price divided by the base quantity ({At(line, i)}: {Amount(netAmount)} instead of {Amount(line.CalculateNetAmount(decimals))}).");
            }

            // The 2026 edition: at most four decimals for the quantity, and at most two more than
            // the amounts for the prices of a line with amounts.
            if (invoice.Edition == En16931Edition.V2026 && !line.WithoutAmounts)
            {
                // The quantity may have up to four decimals, and the prices two more than the
                // amounts. At two decimals, 1.2345 passes and 1.23456 fails.
                if (Decimals(line.Quantity) > 4)
                {
                    fail(EditionRule, $"The invoiced quantity (BT-129) shall have at most four decimals ({At(line, i)}).");
                }
                foreach (var (price, term) in new (decimal? Value, string Name)[]
                    {
                        (line.NetPrice, "item net price (BT-146)"),
                        (line.PriceDiscount, "item price discount (BT-147)"),
                        (line.GrossPrice, "item gross price (BT-148)"),
                    })
                {
                    if (price is { } value && Decimals(value) > decimals + 2)
                    {
                        fail(EditionRule, $"The {term} shall have {AtMost(decimals + 2)} in {invoice.Currency} ({At(line, i)}).");
                    }
                }
            }
        }
    }

    /// <summary>The sub-lines of the EXTENDED profile: their parents must exist, and the net amounts of a group line's sub-lines add up to it.</summary>
    private static void SubLines(Invoice invoice, bool reading, Action<string, string> fail)
    {
        // No parent ids and no subtypes: there are no sub-lines to check.
        if (!invoice.Lines.Any(l => l.ParentLineId is not null || l.Subtype is not null))
        {
            return;
        }

        var ids = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < invoice.Lines.Count; i++)
        {
            // A line without an Id is known by its 1-based position, trimmed. A parent "3"
            // therefore matches the third line when that line has no Id.
            ids.Add(LineId(invoice.Lines[i], i).Trim());
        }

        var tree = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var groupsWithoutTheirSubLines = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < invoice.Lines.Count; i++)
        {
            var line = invoice.Lines[i];
            var parent = line.ParentLineId?.Trim();
            if (string.IsNullOrEmpty(parent))
            {
                continue;
            }
            var where = "line " + LineId(line, i);
            if (line.Subtype is null)
            {
                fail("BR-FXEXT-06", $"A sub-line with a parent line identifier (BT-X-304) shall have a line subtype (BT-X-8) ({where}).");
            }
            if (!ids.Contains(parent))
            {
                fail("BR-FXEXT-11", $"The parent line identifier (BT-X-304) shall refer to an invoice line identifier (BT-126); '{parent}' is none ({where}).");
            }
            // Regular and group sub-lines add up to the net amount of their parent.
            if (line.Subtype is InvoiceLineSubtype.Detail or InvoiceLineSubtype.Group)
            {
                // A group sub-line without a net amount of its own is left out of the sum and its
                // parent is marked (BR-FXEXT-08 / BR-FXEXT-12).
                if (line.Subtype == InvoiceLineSubtype.Group && (line.WithoutAmounts || (reading && line.StatedNetAmount is null)))
                {
                    groupsWithoutTheirSubLines.Add(parent);
                    continue;
                }
                // For example, a regular sub-line of 100.00 and a group sub-line of 50.00 under
                // parent G give G a sum of 150.00.
                tree[parent] = (tree.TryGetValue(parent, out var sum) ? sum : 0) + line.NetAmount;
            }
        }

        for (var i = 0; i < invoice.Lines.Count; i++)
        {
            var line = invoice.Lines[i];
            var id = LineId(line, i).Trim();
            var total = InvoiceCalculator.Round(tree.TryGetValue(id, out var subTotal) ? subTotal : 0);
            // A group line is only compared when it carries amounts. When reading, it must also
            // state its net amount.
            if (line.Subtype == InvoiceLineSubtype.Group && !line.WithoutAmounts && (!reading || line.StatedNetAmount is not null))
            {
                // Both rules are reported and the sum is not compared, since it would miss the
                // marked sub-line.
                if (groupsWithoutTheirSubLines.Contains(id))
                {
                    fail("BR-FXEXT-08", $"The net amount (BT-131) of a group line shall equal the sum of the net amounts of its regular and group sub-lines, so each sub-line needs one; a group sub-line has none (line {id}).");
                    fail("BR-FXEXT-12", $"A group line that states a net amount (BT-131) shall have a net amount on each of its group sub-lines; leave out the amounts of this line as well (line {id}).");
                    continue;
                }

                // The rounded sum must match exactly; no tolerance applies here.
                if (line.NetAmount != total)
                {
                    fail("BR-FXEXT-08", $"The net amount (BT-131) of a group line shall equal the sum of the net amounts of its regular and group sub-lines: {Amount(line.NetAmount)} instead of {Amount(total)} (line {id}).");
                }
            }
        }
    }

    /// <summary>The extended lines: the amounts a line without amounts leaves out, and the codes of their manufacturers.</summary>
    private static void ExtendedLines(Invoice invoice, Action<string, string> fail, Action<string, string> warn)
    {
        for (var i = 0; i < invoice.Lines.Count; i++)
        {
            var line = invoice.Lines[i];
            var at = "line " + LineId(line, i);
            // The warning is for lines left out of the totals that still state amounts; these
            // amounts are never written.
            if (line.WithoutAmounts && !line.IsCounted)
            {
                var ignored = new List<string>(4);
                if (line.StatedNetAmount is not null)
                {
                    ignored.Add("the net amount (BT-131)");
                }
                if (line.GrossPrice is not null)
                {
                    ignored.Add("the gross price (BT-148)");
                }
                if (line.PriceDiscount is not null)
                {
                    ignored.Add("the price discount (BT-147)");
                }
                if (line.BaseQuantity is not null)
                {
                    ignored.Add("the base quantity (BT-149)");
                }
                if (ignored.Count > 0)
                {
                    warn(IgnoredAmountsRule, $"A line without amounts (BT-X-8) does not carry {string.Join(", ", ignored)}; the writer leaves {(ignored.Count == 1 ? "it" : "them")} out ({at}).");
                }
            }

            if (line.Manufacturer is { } manufacturer)
            {
                // A blank country or scheme is not checked against its list.
                if (manufacturer.Address?.CountryCode is { } mCountry && !string.IsNullOrWhiteSpace(mCountry) && !EInvoiceCodeLists.Countries.Contains(mCountry))
                {
                    fail("BR-CL-14", $"The country code of the manufacturer address shall be an ISO 3166-1 alpha-2 code; '{mCountry}' is not one ({at}).");
                }
                if (manufacturer.ElectronicAddress?.Scheme is { } mScheme && !string.IsNullOrWhiteSpace(mScheme) && !EInvoiceCodeLists.ElectronicAddressSchemes.Contains(mScheme))
                {
                    fail("BR-CL-25", $"The scheme of the manufacturer electronic address shall be a code of the EAS list; '{mScheme}' is not one ({at}).");
                }
                foreach (var mIdentifier in manufacturer.AllIdentifiers)
                {
                    if (!Coded(mIdentifier.Scheme, EInvoiceCodeLists.IdentifierSchemes))
                    {
                        fail("BR-CL-10", $"The scheme of a manufacturer identifier shall be an ISO/IEC 6523 ICD code; '{mIdentifier.Scheme}' is not one ({at}).");
                    }
                }
            }
        }
    }

    /// <summary>What only the EXTENDED profile carries: group and information lines, and financial adjustments of the amount due.</summary>
    private static void ExtendedOnly(Invoice invoice, EInvoiceProfile profile, Action<string, string> fail)
    {
        var levelName = EInvoiceProfiles.ConformanceLevel(profile);
        for (var i = 0; i < invoice.Lines.Count; i++)
        {
            // Below EXTENDED every line would be counted, so a line that is not counted is
            // refused.
            if (!invoice.Lines[i].IsCounted)
            {
                fail(ExtendedOnlyRule, $"Group and information lines (BT-X-8) need the EXTENDED profile; {levelName} would count line {LineId(invoice.Lines[i], i)} in the totals.");
            }
        }
        if (invoice.FinancialAdjustments.Count > 0)
        {
            fail(ExtendedOnlyRule, $"Financial adjustments of the amount due need the ZUGFeRD 2.5 EXTENDED profile; {levelName} does not carry them.");
        }
    }

    /// <summary>
    /// Gives the Id, else the 1-based position. For example, the third line without an Id is "3".
    /// </summary>
    private static string LineId(InvoiceLine line, int index) => line.Id ?? (index + 1).ToString(CultureInfo.InvariantCulture);

    private static string At(InvoiceLine line, int index) => "line " + LineId(line, index);

    /// <summary>BR-42 & BR-CO-23 (allowances), BR-44 & BR-CO-24 (charges), with their reason codes, decimals and percentages.</summary>
    private static void LineAllowancesAndCharges(InvoiceLine line, int index, int d, Action<string, string> fail)
    {
        foreach (var allowanceCharge in line.AllowancesAndCharges)
        {
            var (kind, brAmount, brDec1, brDec2) = allowanceCharge.IsCharge
                ? ("charge", "BR-44", "BR-DEC-27", "BR-DEC-28")
                : ("allowance", "BR-42", "BR-DEC-24", "BR-DEC-25");

            if (string.IsNullOrWhiteSpace(allowanceCharge.Reason) && string.IsNullOrWhiteSpace(allowanceCharge.ReasonCode))
            {
                // One message is filed under both the BR and the BR-CO rule, so a pack can remove
                // or re-grade each on its own.
                var message = $"Each invoice line {kind} shall have a reason ({(allowanceCharge.IsCharge ? "BT-144" : "BT-139")}) or a reason code ({(allowanceCharge.IsCharge ? "BT-145" : "BT-140")}) ({At(line, index)}).";
                fail(brAmount, message);
                fail(allowanceCharge.IsCharge ? "BR-CO-24" : "BR-CO-23", message);
            }
            ReasonCode(allowanceCharge.IsCharge, allowanceCharge.ReasonCode, allowanceCharge.IsCharge ? "BT-145" : "BT-140", fail);

            if (Decimals(allowanceCharge.Amount) > d)
            {
                fail(brDec1, $"The invoice line {kind} amount ({(allowanceCharge.IsCharge ? "BT-141" : "BT-136")}) shall have {AtMost(d)} ({At(line, index)}).");
            }
            if (allowanceCharge.BaseAmount is { } lineBase && Decimals(lineBase) > d)
            {
                fail(brDec2, $"The invoice line {kind} base amount ({(allowanceCharge.IsCharge ? "BT-142" : "BT-137")}) shall have {AtMost(d)} ({At(line, index)}).");
            }
            // An allowance or charge stated as a monetary amount outright carries no percentage to
            // check against.
            if (allowanceCharge is { BaseAmount: { } baseAmount, Percentage: { } percentage }
                && Math.Abs(InvoiceCalculator.Round(baseAmount * percentage / 100, d) - allowanceCharge.Amount) > Tolerance(d))
            {
                // PEPPOL-EN16931-R040 (amount = base amount * percentage / 100).
                fail("PEPPOL-EN16931-R040", $"The line {kind} amount shall equal the base amount times the percentage divided by 100 ({At(line, index)}).");
            }
        }
    }

    /// <summary>BR-33 & BR-CO-21 (allowances), BR-38 & BR-CO-22 (charges), with their reason codes, decimals and percentages.</summary>
    private static void AllowancesAndCharges(Invoice invoice, Action<string, string> fail)
    {
        var d = invoice.AmountDecimals;

        foreach (var allowanceCharge in invoice.AllowancesAndCharges)
        {
            var (kind, brAmount, brDec) = allowanceCharge.IsCharge
                ? ("charge", "BR-38", "BR-DEC-05")
                : ("allowance", "BR-33", "BR-DEC-01");

            // BR-33 & BR-38: a reason or a reason code.
            if (string.IsNullOrWhiteSpace(allowanceCharge.Reason) && string.IsNullOrWhiteSpace(allowanceCharge.ReasonCode))
            {
                var message = $"Each document level {kind} shall have a reason ({(allowanceCharge.IsCharge ? "BT-104" : "BT-97")}) or a reason code ({(allowanceCharge.IsCharge ? "BT-105" : "BT-98")}).";
                fail(brAmount, message);
                fail(allowanceCharge.IsCharge ? "BR-CO-22" : "BR-CO-21", message);
            }
            ReasonCode(allowanceCharge.IsCharge, allowanceCharge.ReasonCode, allowanceCharge.IsCharge ? "BT-105" : "BT-98", fail);

            if (Decimals(allowanceCharge.Amount) > d)
            {
                fail(brDec, $"The document level {kind} amount shall have {AtMost(d)}.");
            }
            if (allowanceCharge.BaseAmount is { } documentBase && Decimals(documentBase) > d)
            {
                fail(allowanceCharge.IsCharge ? "BR-DEC-06" : "BR-DEC-02", $"The document level {kind} base amount ({(allowanceCharge.IsCharge ? "BT-100" : "BT-93")}) shall have {AtMost(d)}.");
            }
            // PEPPOL-EN16931-R040: an allowance or charge stated as a monetary amount outright
            // carries no percentage to check against.
            if (allowanceCharge is { BaseAmount: { } baseAmount, Percentage: { } percentage }
                && Math.Abs(InvoiceCalculator.Round(baseAmount * percentage / 100, d) - allowanceCharge.Amount) > Tolerance(d))
            {
                fail("PEPPOL-EN16931-R040", $"The {kind} amount shall equal the base amount times the percentage divided by 100.");
            }
        }
    }

    /// <summary>BR-CL-19/BR-CL-20: a stated allowance or charge reason code is a code of its list.</summary>
    private static void ReasonCode(bool isCharge, string? code, string term, Action<string, string> fail)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }
        // The code is trimmed for the lookup, but the message shows it as given.
        if (isCharge && !EInvoiceCodeLists.ChargeReasons.Contains(code.Trim()))
        {
            fail("BR-CL-20", $"The charge reason code ({term}) shall be a code of UNTDID 7161; '{code}' is not one.");
        }
        else if (!isCharge && !EInvoiceCodeLists.AllowanceReasons.Contains(code.Trim()))
        {
            fail("BR-CL-19", $"The allowance reason code ({term}) shall be a code of UNTDID 5189 that EN 16931 allows; '{code}' is not one.");
        }
    }

    /// <summary>BR-CO-10 to BR-CO-16: the document totals that must add up, and their decimals.</summary>
    private static void Totals(Invoice invoice, int level, Action<string, string> fail)
    {
        // The totals the invoice states: the arithmetic applies to the figures the file carries.
        var totals = invoice.StatedTotals;
        var decimals = invoice.AmountDecimals;

        // BR-DEC-16 & BR-DEC-17: the paid and the rounding amount.
        foreach (var (amount, term, rule) in new[]
        {
            (invoice.PrepaidAmount, "paid amount (BT-113)", "BR-DEC-16"),
            (invoice.RoundingAmount, "rounding amount (BT-114)", "BR-DEC-17"),
        })
        {
            if (Decimals(amount) > decimals)
            {
                fail(rule, $"The {term} shall have {AtMost(decimals)}.");
            }
        }

        if (totals is null)
        {
            return;
        }

        // Only counted lines add up to BT-106. Each line is taken at the invoice's scale.
        var lineNetTotal = invoice.Lines.Where(l => l.IsCounted).Sum(l => l.NetAmountIn(decimals));
        var allowanceTotal = invoice.AllowancesAndCharges.Where(a => !a.IsCharge).Sum(a => a.Amount);
        var chargeTotal = invoice.AllowancesAndCharges.Where(a => a.IsCharge).Sum(a => a.Amount);

        if (level >= 2 && Differs(totals.LineNetTotal, lineNetTotal, decimals))
        {
            fail("BR-CO-10", $"The sum of invoice line net amounts (BT-106) shall equal the sum of the line net amounts (BT-131): {Amount(totals.LineNetTotal)} instead of {Amount(lineNetTotal)}.");
        }
        if (level >= 1 && Differs(totals.AllowanceTotal, allowanceTotal, decimals))
        {
            fail("BR-CO-11", $"The sum of allowances on document level (BT-107) shall equal the sum of the allowance amounts (BT-92): {Amount(totals.AllowanceTotal)} instead of {Amount(allowanceTotal)}.");
        }
        if (level >= 1 && Differs(totals.ChargeTotal, chargeTotal, decimals))
        {
            fail("BR-CO-12", $"The sum of charges on document level (BT-108) shall equal the sum of the charge amounts (BT-99): {Amount(totals.ChargeTotal)} instead of {Amount(chargeTotal)}.");
        }
        // Worked from the stated figures: 1000.00 - 50.00 + 20.00 = 970.00 for BT-109.
        if (level >= 1 && Differs(totals.TaxExclusive, totals.LineNetTotal - totals.AllowanceTotal + totals.ChargeTotal, decimals))
        {
            fail("BR-CO-13", "The invoice total without VAT (BT-109) shall equal the sum of line net amounts (BT-106) minus allowances (BT-107) plus charges (BT-108).");
        }
        // BR-CO-14 against the stated VAT breakdown.
        var stated = invoice.StatedVatBreakdown;
        // BR-CO-14 is only checked against a stated breakdown.
        if (level >= 1 && stated is not null && Differs(totals.VatTotal, stated.Sum(b => b.TaxAmount), decimals))
        {
            fail("BR-CO-14", "The invoice total VAT amount (BT-110) shall equal the sum of the VAT category tax amounts (BT-117).");
        }
        // BR-CO-15 and BR-CO-16 apply at every level.
        if (Differs(totals.TaxInclusive, totals.TaxExclusive + totals.VatTotal, decimals))
        {
            fail("BR-CO-15", "The invoice total with VAT (BT-112) shall equal the total without VAT (BT-109) plus the total VAT amount (BT-110).");
        }
        var adjustmentTotal = invoice.FinancialAdjustments.Sum(a => a.Amount)
            + invoice.ThirdPartyCharges.Sum(c => c.Amount);
        // For example, 1190.00 - 100.00 + 0.01 + 0 adjustments + 0 third-party charges gives
        // 1090.01 due. Financial adjustments and third-party charges both add to the amount due.
        if (Differs(totals.Payable, totals.TaxInclusive - totals.Prepaid + totals.Rounding + adjustmentTotal, decimals))
        {
            fail("BR-CO-16",
                (invoice.FinancialAdjustments.Count, invoice.ThirdPartyCharges.Count) switch
                {
                    (0, 0)
                        => "The amount due for payment (BT-115) shall equal the total with VAT (BT-112) minus the paid amount (BT-113) plus the rounding amount (BT-114).",
                    (_, 0)
                        => "The amount due for payment (BT-115) shall equal the total with VAT (BT-112) minus the paid amount (BT-113) plus the rounding amount (BT-114) plus the financial adjustments.",
                    (0, _)
                        => "The amount due for payment (BT-115) shall equal the total with VAT (BT-112) minus the paid amount (BT-113) plus the rounding amount (BT-114) plus the charges collected for a third party (BT-179).",
                    _ => "The amount due for payment (BT-115) shall equal the total with VAT (BT-112) minus the paid amount (BT-113) plus the rounding amount (BT-114) plus the financial adjustments plus the charges collected for a third party (BT-179).",
                });
        }

        // BR-DEC-09 to 14 and BR-DEC-18: no further decimals than the invoice prescribes.
        foreach (var (amount, term, rule) in new[]
            {
                (totals.LineNetTotal, "BT-106", "BR-DEC-09"),
                (totals.AllowanceTotal, "BT-107", "BR-DEC-10"),
                (totals.ChargeTotal, "BT-108", "BR-DEC-11"),
                (totals.TaxExclusive, "BT-109", "BR-DEC-12"),
                (totals.VatTotal, "BT-110", "BR-DEC-13"),
                (totals.TaxInclusive, "BT-112", "BR-DEC-14"),
                (totals.Payable, "BT-115", "BR-DEC-18"),
            })
        {
            if (Decimals(amount) > decimals)
            {
                fail(rule, $"The amount {term} shall have {AtMost(decimals)}.");
            }
        }
    }

    /// <summary>BR-45 to BR-48 and BR-CO-17: the VAT breakdown.</summary>
    private static void Vat(Invoice invoice, CalculatedAmounts amounts, int level, Action<string, string> fail)
    {
        var perInvoice = level >= 4;
        var decimals = invoice.AmountDecimals;
        // At level 4 and above, the breakdown is recalculated by exemption reason instead of using
        // the cached calculation.
        var calculated = perInvoice
            ? InvoiceCalculator.Breakdown(invoice, byExemptionReason: true)
            : amounts.Breakdown;
        // When the invoice states no breakdown, the calculated one is checked against itself.
        var stated = invoice.StatedVatBreakdown ?? calculated;
        var index = new Dictionary<(VatCategoryCode, decimal?), VatBreakdown>();
        foreach (var entry in calculated)
        {
            // Only the first entry of each category and rate pair is indexed; later duplicates are
            // ignored.
            index.TryAdd((entry.Category, entry.Rate), entry);
        }

        // BR-CO-18 from level 1.
        if (level >= 1 && stated.Count == 0)
        {
            fail("BR-CO-18", "An invoice shall have at least one VAT breakdown group (BG-23).");
        }

        // The rules of the VAT categories.
        VatCategoryRules.Check(invoice, stated, index, calculated, level, fail);

        foreach (var entry in stated)
        {
            var letter = VatCategories.ToLetter(entry.Category);

            // BR-CO-17: the category tax amount is the taxable amount times the rate (BT-119),
            // rounded per invoice or per line.
            if (!CoTaxAmountHolds(entry))
            {
                // A missing rate is shown as zero in the expected amount.
                fail("BR-CO-17", $"The VAT category tax amount (BT-117) shall equal the taxable amount (BT-116) times the rate (BT-119), within one currency unit: {letter} {Amount(entry.TaxAmount)} instead of {Amount(InvoiceCalculator.Round(entry.TaxableAmount * entry.Rate.GetValueOrDefault() / 100))}.");
            }

            if (Decimals(entry.TaxableAmount) > decimals)
            {
                fail("BR-DEC-19", $"The VAT category taxable amount (BT-116) of {letter} shall have {AtMost(decimals)}.");
            }
            if (Decimals(entry.TaxAmount) > decimals)
            {
                fail("BR-DEC-20", $"The VAT category tax amount (BT-117) of {letter} shall have {AtMost(decimals)}.");
            }

            if (entry.ExemptionReasonCode is { } exemption
                && !string.IsNullOrWhiteSpace(exemption)
                && !EInvoiceCodeLists.ExemptionReasons.Contains(exemption.Trim().ToUpperInvariant()))
            {
                fail("BR-CL-22", $"The VAT exemption reason code (BT-121) shall be a VATEX code; '{exemption}' is not one.");
            }
        }
    }

    /// <summary>BR-CO-17 holds when the tax rounds to zero at a missing or zero rate, or else when the taxable amount times the rate matches the tax.</summary>
    private static bool CoTaxAmountHolds(VatBreakdown entry)
    {
        // A missing rate, or one that rounds to zero, demands a tax amount that rounds to zero.
        if (entry.Rate is not { } rate || VatCategoryRules.RoundHalfUp(rate) == 0m)
        {
            return VatCategoryRules.RoundHalfUp(entry.TaxAmount) == 0m;
        }
        return VatCategoryRules.TaxMatchesRate(entry.TaxAmount, entry.TaxableAmount, rate);
    }

    /// <summary>BR-49, BR-50, BR-51, BR-61 and BR-CL-16: the payment instructions.</summary>
    private static void Payment(Invoice invoice, Action<string, string> fail, Action<string, string> warn)
    {
        var payment = invoice.Payment;
        if (payment is null)
        {
            return;
        }

        if (payment.MeansCode <= 0)
        {
            fail("BR-49", "The payment instructions (BG-16) shall specify the payment means type code (BT-81).");
        }
        else if (!EInvoiceCodeLists.PaymentMeans.Contains(((int)payment.MeansCode).ToString(CultureInfo.InvariantCulture)))
        {
            // BR-CL-16: a code of UNTDID 4461 that EN 16931 allows.
            fail("BR-CL-16", $"The payment means type code (BT-81) shall be a code of UNTDID 4461; {(int)payment.MeansCode} is not one.");
        }

        // This counts characters, not digits, after trimming. Ten characters or fewer pass.
        if (payment.Card is { } card && card.AccountNumber.Trim().Length > 10)
        {
            // BR-51: at most the first six and last four digits.
            warn("BR-51", "The payment card primary account number (BT-87) should show at most the first six and the last four digits of the card number.");
        }

        // Codes 30 and 58 need at least one credit transfer. An empty list fails here even if
        // other payment data is given.
        if (payment.MeansCode is PaymentMeansCode.CreditTransfer or PaymentMeansCode.SepaCreditTransfer
            && payment.CreditTransfers.Count == 0)
        {
            fail("BR-61", "When the payment means is a credit transfer (BT-81 code 30 or 58), the payment account identifier (BT-84) shall be present.");
        }

        foreach (var creditTransfer in payment.CreditTransfers)
        {
            if (string.IsNullOrWhiteSpace(creditTransfer.AccountId))
            {
                fail("BR-50", "A payment account identifier (BT-84) shall be present when credit transfer information (BG-17) is given.");
            }
        }
    }

    /// <summary>The German rules (BR-DE) of an XRechnung, and of a Peppol invoice between German parties under their Peppol numbers.</summary>
    private static void XRechnungRules(
        Invoice invoice, CalculatedAmounts amounts, Action<string, string> fail, Action<string, string> warn, bool peppol = false)
    {
        var noun = peppol ? "A Peppol invoice between German parties" : "An XRechnung";
        // The German rules of Peppol work on the same facts, but file them under their own
        // numbers (GermanPeppolRule).
        if (peppol)
        {
            // The original delegates are copied before the parameters are reassigned. The lambdas
            // capture the variable, not its value, so a lambda that called fail itself would call
            // itself again and never return.
            var failPeppol = fail;
            var warnPeppol = warn;
            fail = (rule, message) => failPeppol(GermanPeppolRule(rule), message);
            warn = (rule, message) => warnPeppol(GermanPeppolRule(rule), message);
        }
        var seller = invoice.Seller;
        var buyer = invoice.Buyer;

        if (invoice.Payment is null)
        {
            fail("BR-DE-1", $"{noun} shall contain payment instructions (BG-16).");
        }

        var contact = seller.Contact;
        if (contact is null)
        {
            fail("BR-DE-2", $"{noun} shall contain the seller contact (BG-6).");
        }
        else
        {
            if (string.IsNullOrWhiteSpace(contact.Name))
            {
                fail("BR-DE-5", $"{noun} shall contain the seller contact point (BT-41).");
            }
            if (string.IsNullOrWhiteSpace(contact.Phone))
            {
                fail("BR-DE-6", $"{noun} shall contain the seller contact telephone number (BT-42).");
            }
            else if (contact.Phone.Count(char.IsAsciiDigit) < 3)
            {
                warn("BR-DE-27", "The seller contact telephone number (BT-42) should contain at least three digits.");
            }
            if (string.IsNullOrWhiteSpace(contact.Email))
            {
                fail("BR-DE-7", $"{noun} shall contain the seller contact e-mail address (BT-43).");
            }
            else if (!LooksLikeEmail(contact.Email))
            {
                warn("BR-DE-28", "The seller contact e-mail address (BT-43) should contain exactly one @ with at least two characters on both sides.");
            }
        }

        if (string.IsNullOrWhiteSpace(seller.Address?.City))
        {
            fail("BR-DE-3", $"{noun} shall contain the seller city (BT-37).");
        }
        if (string.IsNullOrWhiteSpace(seller.Address?.PostCode))
        {
            fail("BR-DE-4", $"{noun} shall contain the seller post code (BT-38).");
        }
        if (string.IsNullOrWhiteSpace(buyer.Address?.City))
        {
            fail("BR-DE-8", $"{noun} shall contain the buyer city (BT-52).");
        }
        if (string.IsNullOrWhiteSpace(buyer.Address?.PostCode))
        {
            fail("BR-DE-9", $"{noun} shall contain the buyer post code (BT-53).");
        }

        if (string.IsNullOrWhiteSpace(invoice.BuyerReference))
        {
            fail("BR-DE-15", $"{noun} shall contain the buyer reference (BT-10), such as the Leitweg-ID.");
        }

        // BR-DE-18: the cash discount lines of the payment terms read #SKONTO#TAGE=#PROZENT=.
        if (invoice.PaymentTerms is { } paymentTerms && !Skonto.IsValid(paymentTerms))
        {
            fail("BR-DE-18", "Each cash discount line (Skonto) of the payment terms (BT-20) shall read #SKONTO#TAGE=n#PROZENT=n.nn#, with an optional #BASISBETRAG=n.nn# segment, in capitals and without spaces, and the last one shall end with a line break.");
        }

        var breakdown = amounts.VatBreakdown;
        // Only the OutsideScope category may leave out its rate.
        foreach (var entry in breakdown.Where(b => b.Category != VatCategoryCode.OutsideScope && b.Rate is null))
        {
            // An applicable VAT category rate (BT-119) per VAT breakdown.
            fail("BR-DE-14", $"{noun} shall contain the VAT category rate (BT-119) of category {VatCategories.ToLetter(entry.Category)}.");
        }
        // A VAT identifier, a tax registration identifier or a tax representative.
        if (breakdown.Any(b => b.Category != VatCategoryCode.OutsideScope)
            && seller.VatId is null && seller.TaxNumber is null
            && string.IsNullOrWhiteSpace(invoice.SellerTaxRepresentative?.VatId))
        {
            fail("BR-DE-16", $"{noun} with the VAT categories S, Z, E, AE, K, G, L or M shall contain the seller VAT identifier (BT-31), tax registration identifier (BT-32) or tax representative VAT identifier (BT-63).");
        }

        if (invoice.DeliverTo?.Address is { } deliveryAddress)
        {
            if (string.IsNullOrWhiteSpace(deliveryAddress.City))
            {
                fail("BR-DE-10", $"{noun}: the deliver-to address (BG-15) shall contain the deliver-to city (BT-77).");
            }
            if (string.IsNullOrWhiteSpace(deliveryAddress.PostCode))
            {
                fail("BR-DE-11", $"{noun}: the deliver-to address (BG-15) shall contain the deliver-to post code (BT-78).");
            }
        }

        var attachmentNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var attachment in invoice.SupportingDocuments.Select(d => d.Attachment).OfType<SupportingAttachment>())
        {
            // Names are compared ordinally, so "a.pdf" and "A.pdf" do not repeat. Documents
            // without an attachment are skipped by OfType.
            if (!attachmentNames.Add(attachment.FileName))
            {
                fail("BR-DE-22", $"The file names of attached documents (BT-125-2) shall be unique within {(peppol ? "the invoice" : "an XRechnung")}; '{attachment.FileName}' repeats.");
            }
        }

        var data = EInvoiceRuleData.Current;

        // BR-DE-17: the invoice type code.
        if (!data.NumberSet("xrechnung-invoice-types").Contains((int)invoice.TypeCode))
        {
            warn("BR-DE-17", $"The invoice type code (BT-3) should be {EInvoiceRuleData.Either(data.Numbers("xrechnung-invoice-types"))}, not {(int)invoice.TypeCode}.");
        }

        if (invoice.TypeCode == InvoiceTypeCode.Corrected && invoice.PrecedingInvoices.Count == 0)
        {
            // BR-DE-26.
            warn("BR-DE-26", "A corrected invoice (BT-3 384) should refer to the preceding invoice (BG-3).");
        }

        // BR-DE-23-a/b, BR-DE-24-a/b, BR-DE-25-a/b: the code and the matching group together.
        if (invoice.Payment is { } paymentInstructions)
        {
            // One means code may be in several of these lists; each list is checked on its own.
            var means = (int)paymentInstructions.MeansCode;
            if (data.NumberSet("xrechnung-credit-transfer-means").Contains(means))
            {
                var list = EInvoiceRuleData.Either(data.Numbers("xrechnung-credit-transfer-means"));
                if (paymentInstructions.CreditTransfers.Count == 0)
                {
                    fail("BR-DE-23-a", $"When the payment means is a credit transfer (BT-81 code {list}), credit transfer information (BG-17) shall be present.");
                }
                if (paymentInstructions.DirectDebit is not null)
                {
                    fail("BR-DE-23-b", $"When the payment means is a credit transfer (BT-81 code {list}), direct debit information (BG-19) shall not be present.");
                }
            }
            if (data.NumberSet("xrechnung-card-means").Contains(means))
            {
                var list = EInvoiceRuleData.Either(data.Numbers("xrechnung-card-means"));
                if (paymentInstructions.Card is null)
                {
                    fail("BR-DE-24-a", $"When the payment means is a card payment (BT-81 code {list}), payment card information (BG-18) shall be present.");
                }
                if (paymentInstructions.CreditTransfers.Count > 0 || paymentInstructions.DirectDebit is not null)
                {
                    fail("BR-DE-24-b", $"When the payment means is a card payment (BT-81 code {list}), credit transfer (BG-17) and direct debit (BG-19) information shall not be present.");
                }
            }
            if (data.NumberSet("xrechnung-direct-debit-means").Contains(means))
            {
                var list = EInvoiceRuleData.Either(data.Numbers("xrechnung-direct-debit-means"));
                if (paymentInstructions.DirectDebit is null)
                {
                    fail("BR-DE-25-a", $"When the payment means is a SEPA direct debit (BT-81 code {list}), direct debit information (BG-19) shall be present.");
                }
                if (paymentInstructions.CreditTransfers.Count > 0)
                {
                    fail("BR-DE-25-b", $"When the payment means is a SEPA direct debit (BT-81 code {list}), credit transfer information (BG-17) shall not be present.");
                }
            }

            if (paymentInstructions.DirectDebit is { } directDebit)
            {
                // Checked on the XRechnung path only. On the Peppol path the name would pass
                // unchanged through GermanPeppolRule.
                if (string.IsNullOrWhiteSpace(directDebit.MandateReference) && !peppol)
                {
                    // PEPPOL-EN16931-R061.
                    fail("PEPPOL-EN16931-R061", "A direct debit (BG-19) shall have a mandate reference (BT-89).");
                }
                if (string.IsNullOrWhiteSpace(directDebit.CreditorId))
                {
                    fail("BR-DE-30", "A direct debit (BG-19) shall have the bank assigned creditor identifier (BT-90).");
                }
                if (string.IsNullOrWhiteSpace(directDebit.DebitedAccountId))
                {
                    fail("BR-DE-31", "A direct debit (BG-19) shall have the debited account identifier (BT-91).");
                }
                else if (paymentInstructions.MeansCode == PaymentMeansCode.SepaDirectDebit && !Iban.IsValid(directDebit.DebitedAccountId))
                {
                    warn("BR-DE-20", "The debited account identifier (BT-91) should be a valid IBAN for a SEPA direct debit.");
                }
            }

            if (paymentInstructions.MeansCode == PaymentMeansCode.SepaCreditTransfer)
            {
                foreach (var creditTransfer in paymentInstructions.CreditTransfers.Where(a => !Iban.IsValid(a.AccountId)))
                {
                    warn("BR-DE-19", $"The payment account identifier (BT-84) '{creditTransfer.AccountId}' should be a valid IBAN for a SEPA credit transfer.");
                }
            }
        }
        // On the Peppol path the rules below do not apply: electronic addresses and line periods
        // are XRechnung rules here.
        if (peppol)
        {
            return;
        }

        // The electronic addresses of seller and buyer.
        if (seller.ElectronicAddress is null)
        {
            fail("PEPPOL-EN16931-R020", $"{noun} shall contain the seller electronic address (BT-34).");
        }
        if (buyer.ElectronicAddress is null)
        {
            fail("PEPPOL-EN16931-R010", $"{noun} shall contain the buyer electronic address (BT-49).");
        }

        // The line periods lie within the invoicing period.
        if (invoice.Period is { } invoicePeriod)
        {
            // Each line period is checked against each bound the invoicing period has. The finding
            // does not name the line, and one line can give both findings.
            foreach (var line in invoice.Lines.Where(l => l.Period is not null))
            {
                if (invoicePeriod.Start is { } periodStart && line.Period!.Start is { } from && from < periodStart)
                {
                    fail("PEPPOL-EN16931-R110", "The start date of an invoice line period (BT-134) shall be within the invoicing period (BG-14).");
                }
                if (invoicePeriod.End is { } periodEnd && line.Period!.End is { } until && until > periodEnd)
                {
                    fail("PEPPOL-EN16931-R111", "The end date of an invoice line period (BT-135) shall be within the invoicing period (BG-14).");
                }
            }
        }
    }

    /// <summary>Files a BR-DE rule under its number in the German rules of Peppol (DE-R-nnn, with the a and b variants as -1 and -2). Any other rule is handed over unchanged.</summary>
    private static string GermanPeppolRule(string rule)
    {
        if (!rule.StartsWith("BR-DE-", StringComparison.Ordinal))
        {
            return rule;
        }
        // The number is padded to three digits and an a or b variant becomes -1 or -2. For
        // example, "BR-DE-23-a" becomes "DE-R-023-1" and "BR-DE-5" becomes "DE-R-005".
        // NumberStyles.None accepts plain digits only, so every BR-DE rule passed here needs a
        // numeric number part. Any other text makes int.Parse throw.
        var parts = rule["BR-DE-".Length..].Split('-');
        var number = int.Parse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture)
            .ToString("000", CultureInfo.InvariantCulture);
        var suffix = parts.Length > 1 ? "-" + parts[1] switch
        {
            "a" => "1",
            "b" => "2",
            var other => other,
        } : string.Empty;
        return "DE-R-" + number + suffix;
    }

    /// <summary>Heuristic for BR-DE-28: exactly one @, at least two characters on both sides, no space, and no dot next to the @ or at either end.</summary>
    private static bool LooksLikeEmail(string email)
    {
        var separator = email.IndexOf('@', StringComparison.Ordinal);
        return separator >= 2
            && separator == email.LastIndexOf('@')
            && email.Length - separator - 1 >= 2
            && !email.Contains(' ', StringComparison.Ordinal)
            && email[separator - 1] != '.' && email[separator + 1] != '.'
            && email[0] != '.' && email[^1] != '.';
    }

    /// <summary>
    /// The difference is reported once it reaches the tolerance. At two decimals, a stated 100.00
    /// against an expected 100.01 counts as differing, because 0.01 &gt;= 0.01.
    /// </summary>
    private static bool Differs(decimal stated, decimal expected, int decimals)
        => Math.Abs(stated - expected) >= Tolerance(decimals);

    /// <summary>
    /// A null or blank code counts as coded, so callers can pass x?.Scheme and only a present
    /// scheme is looked up, trimmed. A false result therefore means the scheme is present and not
    /// blank, so its owner is not null. The ! dereferences in the messages that follow a failed
    /// Coded depend on this.
    /// </summary>
    private static bool Coded(string? code, FrozenSet<string> list)
        => string.IsNullOrWhiteSpace(code) || list.Contains(code.Trim());

    /// <summary>
    /// Dividing by a one written with many trailing zeros drops the trailing zeros of the value, so
    /// the scale read from the fourth bits word counts only the significant decimals. For example,
    /// 12.300m counts one decimal, 12.345m counts three, and 0m counts none. Without the division,
    /// 12.300m would count three and break the BR-DEC rules.
    /// </summary>
    private static int Decimals(decimal value)
        => (decimal.GetBits(value / 1.0000000000000000000000000000m)[3] >> 16) & 0xFF;

    /// <summary>
    /// Always two decimals, so an amount at three or four decimals is shown rounded in the message.
    /// </summary>
    private static string Amount(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Gives the wording of a decimals limit; anything above six is spelled with its number.
    /// </summary>
    private static string AtMost(int decimals) => decimals switch
    {
        0 => "no decimals",
        1 => "at most one decimal",
        2 => "at most two decimals",
        3 => "at most three decimals",
        4 => "at most four decimals",
        5 => "at most five decimals",
        6 => "at most six decimals",
        _ => "at most " + decimals.ToString(CultureInfo.InvariantCulture) + " decimals",
    };

    /// <summary>
    /// The trimmed scheme must be exactly "SEPA"; "sepa" does not match.
    /// </summary>
    internal static bool IsSepaScheme(PartyIdentifier? identifier)
        => identifier?.Scheme?.Trim() == "SEPA";

    /// <summary>The breakdown and totals calculated from the invoice, computed once (the breakdown walks every line).</summary>
    private sealed class CalculatedAmounts(Invoice invoice)
    {
        private IReadOnlyList<VatBreakdown>? _breakdown;
        private InvoiceTotals? _totals;

        /// <summary>The calculated VAT breakdown.</summary>
        public IReadOnlyList<VatBreakdown> Breakdown
            => _breakdown ??= InvoiceCalculator.Breakdown(invoice);

        /// <summary>The breakdown a writer puts in front of a receiver: the one a tax calculation wrote, else the calculated one.</summary>
        public IReadOnlyList<VatBreakdown> VatBreakdown => invoice.StatedVatBreakdown ?? Breakdown;

        /// <summary>The totals a writer puts in front of a receiver: a tax calculation's, else the ones calculated from the lines.</summary>
        public InvoiceTotals Totals => invoice.StatedTotals ?? (_totals ??= InvoiceCalculator.Totals(invoice, Breakdown));
    }
}
