/*
 * Checks an Invoice against the French e-invoicing rules and reports each breach through two
 * callbacks, fail for blocking errors and warn for advisories, each given a rule code and a
 * message. Check is the entry point: it derives the numeric type code, the trimmed billing frame
 * and the BAR value once, then runs the private checkers in a fixed order. No checker returns a
 * value or stops early, so one invoice can produce many reports. Several code and value sets come
 * from EInvoiceRuleData.Current. For the grouped frames (8 and 9), the lines are linked into a
 * tree through their parent IDs, and the VAT of each sub-invoice is read from exemption reasons
 * that start with #number#.
 */
namespace Garrarix.Pdf.EInvoice;

using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Garrarix.Pdf.Document;

/// <summary>
/// The French national rules of electronic invoicing: the profile, the numbers and dates, the
/// mandatory notes and the BAR value, the SIREN and SIRET identifiers and the electronic
/// addresses, the VAT categories and rates, the decimals of quantities and prices, the billing
/// frames (BT-23) with the groups of the multi-vendor and bidirectional self-billed frames, the
/// use cases and the supporting documents.
/// </summary>
internal static class FranceRules
{
    internal const string Family = "france";

    /// <summary>The profile checks.</summary>
    internal const string ProfileRule = "GARRARIX-FR-PROFILE";

    /// <summary>The acceptance period of the BASIC WL profile.</summary>
    internal const string BasicWLRule = "GARRARIX-FR-BASIC-WL";

    /// <summary>The final-invoice payment checks.</summary>
    internal const string FinalInvoiceRule = "GARRARIX-FR-FINAL";

    /// <summary>The credit note check.</summary>
    internal const string NegativeCreditNoteRule = "GARRARIX-FR-CREDIT-NOTE";

    /// <summary>The debits check.</summary>
    internal const string DebitsRule = "GARRARIX-FR-DEBITS";

    /// <summary>The Monaco rule.</summary>
    internal const string MonacoRule = "GARRARIX-FR-MONACO";

    /// <summary>The factoring rule.</summary>
    internal const string FactoringRule = "GARRARIX-FR-FACTORING";

    /// <summary>The S3 frame rule.</summary>
    internal const string S3Rule = "GARRARIX-FR-S3";

    /// <summary>The Chorus Pro SIRET rule.</summary>
    internal const string ChorusProSiretRule = "GARRARIX-FR-CPRO-SIRET";

    /// <summary>The Chorus Pro references rule.</summary>
    internal const string ChorusProReferencesRule = "GARRARIX-FR-CPRO-REFERENCES";

    /// <summary>The scheme of a private identifier.</summary>
    internal const string PrivateIdScheme = "0224";

    /// <summary>The scheme of the identifier of a member of a single VAT taxpayer.</summary>
    internal const string SingleTaxpayerScheme = "0231";

    /// <summary>The subject of the tax note (TXD).</summary>
    internal const string TaxNoteSubject = "TXD";

    /// <summary>The mention of a member of a single VAT taxpayer.</summary>
    internal const string SingleTaxpayerMention = "MEMBRE_ASSUJETTI_UNIQUE";

    /// <summary>
    /// Whether a text is not empty and holds only letters, digits and '+', '-', '_', '/'.
    /// </summary>
    internal static bool IsRoutingText(string text) =>
        text.Length > 0 && text.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9'
            or '+' or '-' or '_' or '/');

    /// <summary>
    /// Whether a text is not empty and holds only letters, digits and '+', '-', '_', '.'.
    /// </summary>
    internal static bool IsAddressText(string text) =>
        text.Length > 0 && text.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9'
            or '+' or '-' or '_' or '.');

    /// <summary>Whether the billing frame groups the lines of several companies.</summary>
    internal static bool IsGroupedFrame(string? frame) => IsMultiVendorFrame(frame) || IsBidirectionalFrame(frame);

    /// <summary>Whether the billing frame is a multi-vendor frame (M8, S8, B8).</summary>
    internal static bool IsMultiVendorFrame(string? frame) => frame?.Trim() is "B8" or "S8" or "M8";

    /// <summary>Whether the billing frame is a bidirectional self-billed frame (M9, S9, B9).</summary>
    internal static bool IsBidirectionalFrame(string? frame) => frame?.Trim() is "B9" or "S9" or "M9";

    /// <summary>The code of the BAR note of an invoice, trimmed.</summary>
    internal static string? BarOf(Invoice invoice) =>
        invoice.Notes.FirstOrDefault(n => IsSubject(n, "BAR"))?.Text.Trim();

    /// <summary>Whether a buyer is a Chorus Pro buyer (a public-sector one).</summary>
    internal static bool IsChorusProBuyer(Party buyer) =>
        IsScheme(buyer.ElectronicAddress?.Scheme, "0009");

    /// <summary>The France checks of an invoice; <paramref name="syntax"/> null when unknown.</summary>
    public static void Check(Invoice invoice, EInvoiceProfile profile, EInvoiceSyntax? syntax, Action<string, string> fail, Action<string, string> warn)
    {
        // Profile only reports; a rejected profile such as MINIMUM does not stop the checks below,
        // so the caller still gets every other finding.
        Profile(invoice, profile, fail, warn);

        // The enum is cast to its numeric code so it can be looked up in the number sets of the
        // rule data and compared with literal codes such as 262 further down.
        var type = (int)invoice.TypeCode;
        // Trimmed once here so that every later `frame is "B2"`-style comparison and the
        // IsBillingFrame lookup see " S1 " as "S1"; it is null when BT-23 is absent.
        var frame = invoice.BusinessProcess?.Trim();
        // Only the first BAR note is used for the B2B and B2BINT decisions; Notes still inspects
        // every BAR note on its own.
        var bar = BarOf(invoice);

        // Number reports the length rule and the character rule independently, so one bad number
        // can yield two failures.
        Number(invoice.Number, "invoice number (BT-1)", fail);
        foreach (var preceding in invoice.PrecedingInvoices)
            Number(preceding.Number, "preceding invoice number (BT-25)", fail);
        // Dates only inspects years, so it runs before any rule that compares one date with
        // another.
        Dates(invoice, fail);

        // The allowed type codes come from the rule data, while the message lists
        // France.InvoiceTypeCodes.
        if (!EInvoiceRuleData.Current.NumberSet("france-invoice-types").Contains(type))
            fail("BR-FR-04", $"The invoice type code (BT-3) shall be one of {string.Join(", ", France.InvoiceTypeCodes)}; {type} is not one.");

        Notes(invoice, bar, fail, warn);
        // Because frame was trimmed, a BT-23 made only of spaces is reported as missing rather
        // than as an unknown code.
        if (string.IsNullOrEmpty(frame))
            fail("BR-FR-08", "The billing frame (cadre de facturation, BT-23) is mandatory; use a code such as S1, B1 or M1. Its first letter is the category of the operation.");
        else if (!France.IsBillingFrame(frame))
            fail("BR-FR-08", $"The billing frame (BT-23) shall be one of {string.Join(", ", France.BillingFrames)}; '{frame}' is not one.");

        // The self-billed flag comes from the "france-self-billed-types" set of the rule data; it
        // decides whether BR-FR-21 or BR-FR-22 applies to the electronic addresses.
        Parties(invoice, bar, EInvoiceRuleData.Current.NumberSet("france-self-billed-types").Contains(type), syntax, fail);
        Vat(invoice, fail);
        Lines(invoice, frame, fail);
        // The EXTENDED flag is passed on because GroupedLines may compute the VAT breakdown
        // itself, and that computation takes the profile into account.
        Frames(invoice, type, frame, profile == EInvoiceProfile.Extended, fail);
        UseCases(invoice, type, frame, fail, warn);
        Attachments(invoice, fail);
    }

    /// <summary>
    /// Only MINIMUM, BASIC and BASIC WL produce a report; any other profile falls through the
    /// switch without one.
    /// </summary>
    private static void Profile(Invoice invoice, EInvoiceProfile profile, Action<string, string> fail, Action<string, string> warn)
    {
        switch (profile)
        {
            case EInvoiceProfile.Minimum:
                fail(ProfileRule, "Factur-X MINIMUM is excluded from the French reform; write EN 16931 or EXTENDED.");
                break;
            case EInvoiceProfile.Basic:
                warn(ProfileRule, "Factur-X BASIC is not used in the French reform; declare EN 16931 instead.");
                break;
            case EInvoiceProfile.BasicWL:
                // The cutoff is inclusive: an issue date equal to France.BasicWLAcceptedUntil
                // already fails, and only earlier dates get the warning.
                if (invoice.IssueDate >= France.BasicWLAcceptedUntil)
                    fail(BasicWLRule, "Factur-X BASIC WL is accepted in France until " + Iso(France.BasicWLAcceptedUntil) + " only; write EN 16931 or EXTENDED.");
                else
                    warn(BasicWLRule, "Factur-X BASIC WL is accepted in France until " + Iso(France.BasicWLAcceptedUntil) + ", subject to confirmation; the Arrêté of 27 July 2026 names EN 16931 and EXTENDED only.");
                break;
        }
    }

    /// <summary>
    /// Shared by BT-1 and every BT-25, so the term is only used to name the field in the message.
    /// </summary>
    private static void Number(string number, string term, Action<string, string> fail)
    {
        // The length counts UTF-16 characters; a 36-character number fails here even when its
        // characters are all allowed.
        if (number.Length > 35)
            fail("BR-FR-01", $"The {term} shall have at most 35 characters; '{number}' has {number.Length}.");
        // IsRoutingText also rejects the empty string, so an empty number fails BR-FR-02 but not
        // BR-FR-01; "INV-17/A" passes, while "INV 17" fails because of the space.
        if (!IsRoutingText(number))
            fail("BR-FR-02", $"The {term} shall hold letters, digits, '+', '-', '_' and '/' only; '{number}' has other characters.");
    }

    private static void Dates(Invoice invoice, Action<string, string> fail)
    {
        // A null date matches no pattern and is skipped, so only dates that are present need a
        // year from 2000 to 2099; 1999-12-31 fails.
        void Year(DateOnly? date, string term)
        {
            if (date is { Year: < 2000 or > 2099 } d)
                fail("BR-FR-03", $"The {term} shall have a year from 2000 to 2099; {Iso(d)} has not.");
        }

        Year(invoice.IssueDate, "issue date (BT-2)");
        Year(invoice.TaxPointDate, "VAT point date (BT-7)");
        Year(invoice.DueDate, "due date (BT-9)");
        Year(invoice.DeliveryDate, "delivery date (BT-72)");
        Year(invoice.Period?.Start, "invoicing period start (BT-73)");
        Year(invoice.Period?.End, "invoicing period end (BT-74)");
        foreach (var preceding in invoice.PrecedingInvoices)
            Year(preceding.IssueDate, "preceding invoice issue date (BT-26)");
        // Each line period is checked as well, so a message can appear once for every line whose
        // period is out of range.
        foreach (var line in invoice.Lines)
        {
            Year(line.Period?.Start, "line period start (BT-134)");
            Year(line.Period?.End, "line period end (BT-135)");
        }
    }

    /// <summary>
    /// Reports missing and repeated mandatory notes, checks the BAR notes, and adds two advisory
    /// checks that depend on the tax point code and on a buyer in Monaco.
    /// </summary>
    private static void Notes(Invoice invoice, string? bar, Action<string, string> fail, Action<string, string> warn)
    {
        // fail and warn have the same delegate type, so the blocking level of the
        // missing-payment-note rule is chosen once by issue date: from
        // France.PaymentNotesBlockingFrom on, a missing note is an error; before that, it is a
        // warning.
        var notes = invoice.IssueDate >= France.PaymentNotesBlockingFrom ? fail : warn;

        // Presence is checked only for the three payment notes; TXD is optional, but it joins the
        // duplicate check below.
        foreach (var subject in new[] { "PMT", "PMD", "AAB" })
            if (!invoice.Notes.Any(n => IsSubject(n, subject)))
                notes("BR-FR-05", $"The invoice shall carry a note with the subject {subject} (BT-21): {Describe(subject)}.");

        // Duplicates always fail, whatever the issue date; two PMT notes give count 2 and one
        // BR-FR-06 report for PMT.
        foreach (var subject in new[] { "PMT", "PMD", "AAB", TaxNoteSubject })
        {
            var count = invoice.Notes.Count(n => IsSubject(n, subject));
            if (count > 1)
                fail("BR-FR-06", $"The invoice shall carry the note with the subject {subject} (BT-21) once; it carries it {count} times.");
        }

        // Every BAR note is collected, not just the first one used by BarOf, so an invalid second
        // BAR note is still reported.
        var barNotes = invoice.Notes.Where(n => IsSubject(n, "BAR")).ToList();
        // The note text is compared ordinally as stored, without the trimming that BarOf applies.
        foreach (var note in barNotes)
            if (!France.BarValues.Contains(note.Text, StringComparer.Ordinal))
                fail("BR-FR-20", $"The BAR note (BT-22) shall be one of {string.Join(", ", France.BarValues)}; '{note.Text}' is not one.");
        // Only texts accepted by France.IsBarValue are counted; two notes both reading B2B give
        // barValues 2 and fail BR-FR-31, while an invalid note counts only toward BR-FR-20.
        var barValues = barNotes.Count(n => France.IsBarValue(n.Text));
        if (barValues > 1)
            fail("BR-FR-31", $"The invoice shall carry one BAR value of {string.Join(", ", France.BarValues)}; it carries {barValues}.");

        // When the VAT point date code says VAT is due on the issue date, any note containing
        // "débit" or "debit", in any case, is enough to silence the warning.
        if (invoice.TaxPointDateCode == TaxPointDateCode.InvoiceIssueDate &&
            !invoice.Notes.Any(n => n.Text.Contains("débit", StringComparison.OrdinalIgnoreCase) ||
                                     n.Text.Contains("debit", StringComparison.OrdinalIgnoreCase)))
            warn(DebitsRule, "The VAT is due on debits (BT-8: 5 in CII, 3 in UBL): the invoice should also carry the mention \"Option pour le paiement de la taxe d'après les débits\" in a note.");

        // All three conditions must hold: BAR B2BINT, a buyer country that trims to MC in any
        // case, and a buyer VAT identifier that starts with FR.
        if (bar == "B2BINT" &&
            string.Equals(invoice.Buyer.Address?.CountryCode?.Trim(), "MC", StringComparison.OrdinalIgnoreCase) &&
            HasFrenchVatId(invoice.Buyer))
            warn(MonacoRule, "A buyer in Monaco with a French VAT identifier is not foreign for the reform: use the BAR value B2B and its SIREN number.");
    }

    /// <summary>
    /// Checks the SIREN and SIRET numbers, the electronic addresses, the private and
    /// single-taxpayer identifiers, and which identifiers need a scheme.
    /// </summary>
    private static void Parties(Invoice invoice, string? bar, bool selfBilled, EInvoiceSyntax? syntax, Action<string, string> fail)
    {
        var seller = invoice.Seller;
        var buyer = invoice.Buyer;
        // SirenOf yields the trimmed value only under scheme 0002; any other scheme, or no
        // identifier, gives null, and that null drives the SIREN and routing checks below.
        var sellerSiren = SirenOf(seller.LegalRegistrationId);
        var buyerSiren = SirenOf(buyer.LegalRegistrationId);
        // Materialized because the seller identifiers are enumerated several times; the main
        // identifier comes first, then the additional ones.
        var sellerIdentifiers = Identifiers(seller).ToList();

        // A seller SIREN that is missing, under another scheme, or not nine ASCII digits after
        // trimming fails BR-FR-10.
        if (sellerSiren is null || !IsNineDigits(sellerSiren))
            fail("BR-FR-10", "The seller legal registration identifier (BT-30) shall be its SIREN number of nine digits with the scheme 0002.");
        // The buyer SIREN is required only when the first BAR note is exactly B2B.
        if (bar == "B2B" && (buyerSiren is null || !IsNineDigits(buyerSiren)))
            fail("BR-FR-11", "In a B2B operation (BAR note) the buyer legal registration identifier (BT-47) shall be its SIREN number of nine digits with the scheme 0002.");

        // A whitespace-only address value counts as missing.
        if (string.IsNullOrWhiteSpace(buyer.ElectronicAddress?.Value))
            fail("BR-FR-12", "The buyer electronic address (BT-49) is mandatory.");
        if (string.IsNullOrWhiteSpace(seller.ElectronicAddress?.Value))
            fail("BR-FR-13", "The seller electronic address (BT-34) is mandatory.");

        // With no seller SIREN an empty string is passed, not null, so any seller identifier under
        // scheme 0009 then fails BR-FR-09, because its prefix never equals "".
        foreach (var id in sellerIdentifiers)
            Siret(id, sellerSiren ?? string.Empty, "seller (BT-29)", fail);
        if (buyer.Identifier is { } buyerId)
            Siret(buyerId, buyerSiren ?? string.Empty, "buyer (BT-46)", fail);
        // Here the payee SIREN may be null, and Siret then checks only the fourteen digits, not
        // the prefix.
        if (invoice.Payee?.Identifier is { } payeeId)
            Siret(payeeId, SirenOf(invoice.Payee.LegalRegistrationId), "payee (BT-60)", fail);
        // No SIREN is tied to the delivery location, so only its length and digits are checked.
        if (invoice.DeliverTo?.LocationId is { } locationId)
            Siret(locationId, null, "deliver-to location (BT-71)", fail);

        // If the buyer SIREN is null, StartsWith("") is true and only scheme 0225 is required;
        // with SIREN 123456789, the address "123456789_ACME" passes and "ACME" fails.
        if (bar == "B2B" && !selfBilled && !IsRoutingAddressOf(buyer.ElectronicAddress, buyerSiren))
            fail("BR-FR-21", $"In a B2B operation that is not self-billed the buyer electronic address (BT-49) shall have the scheme 0225 and start with the buyer SIREN number{Siren(buyerSiren)}; it is {Describe(buyer.ElectronicAddress)}.");
        // The self-billed case mirrors the rule above: the seller, who receives the invoice, is
        // the one that needs the 0225 address.
        if (bar == "B2B" && selfBilled && !IsRoutingAddressOf(seller.ElectronicAddress, sellerSiren))
            fail("BR-FR-22", $"In a self-billed B2B operation the seller electronic address (BT-34) shall have the scheme 0225 and start with the seller SIREN number{Siren(sellerSiren)}; it is {Describe(seller.ElectronicAddress)}.");
        // The 0225 character check applies only to that scheme, while the 125-character limit
        // applies to every scheme; a null address is skipped.
        foreach (var (address, term) in new[] { (seller.ElectronicAddress, "seller (BT-34)"), (buyer.ElectronicAddress, "buyer (BT-49)") })
        {
            if (address is null) continue;
            if (IsScheme(address.Scheme, "0225") && !IsAddressText(address.Value))
                fail("BR-FR-23", $"The 0225 address of the {term} shall hold letters, digits, '+', '-', '_' and '.' only; '{address.Value}' has other characters.");
            if (address.Value.Length > 125)
                fail("BR-FR-25", $"The electronic address of the {term} shall have at most 125 characters; it has {address.Value.Length}.");
        }

        // buyer.Identifier can be null despite the ! operator, which only silences the compiler;
        // the loops below skip null entries.
        var identifiers = sellerIdentifiers.Select(id => (Id: id, Term: "seller (BT-29)"))
            .Append((buyer.Identifier!, "buyer (BT-46)"))
            .ToList();
        // Only scheme 0224 identifiers are checked here: they need the address character set and
        // at most 100 characters.
        foreach (var (id, term) in identifiers)
            if (id is not null && IsScheme(id.Scheme, PrivateIdScheme))
            {
                if (!IsAddressText(id.Value))
                    fail("BR-FR-24", $"The private identifier (scheme 0224) of the {term} shall hold letters, digits, '+', '-', '_' and '.' only; '{id.Value}' has other characters.");
                if (id.Value.Length > 100)
                    fail("BR-FR-26", $"The private identifier (scheme 0224) of the {term} shall have at most 100 characters; it has {id.Value.Length}.");
            }

        // Legal registration identifiers under scheme 0002 need nine digits after trimming;
        // BR-FR-10 and BR-FR-11 can fire in addition for the seller and buyer.
        foreach (var (id, term) in new[] { (seller.LegalRegistrationId, "seller legal registration (BT-30)"), (buyer.LegalRegistrationId, "buyer legal registration (BT-47)"), (invoice.Payee?.LegalRegistrationId, "payee legal registration (BT-61)") })
            if (id is not null && IsScheme(id.Scheme, "0002") && !IsNineDigits(id.Value))
                fail("BR-FR-32", $"The SIREN number of the {term} shall have nine digits; '{id.Value}' has not.");
        // The payee identifier joins the list here; schemes 0002 and 0231 both need nine digits,
        // under the same rule code.
        foreach (var (id, term) in identifiers.Append((invoice.Payee?.Identifier, "payee (BT-60)")))
            if (id is not null && (IsScheme(id.Scheme, "0002") || IsScheme(id.Scheme, SingleTaxpayerScheme)) && !IsNineDigits(id.Value))
                fail("BR-FR-32", $"The identifier of the {term} with the scheme {id.Scheme.Trim()} shall have nine digits; '{id.Value}' has not.");

        // Only a known CII syntax relaxes the scheme rule; for null, or any other syntax, every
        // identifier must carry a non-blank scheme.
        var everyIdHasScheme = syntax != EInvoiceSyntax.Cii;
        // Under CII, only identifiers whose scheme is not null take part, and a blank scheme is
        // allowed; otherwise only non-blank schemes count, so a blank one makes the counts differ.
        var filled = sellerIdentifiers.Where(id => everyIdHasScheme ? !string.IsNullOrWhiteSpace(id.Scheme) : id.Scheme is not null).ToList();
        // && binds tighter than ||, so this reads: a seller identifier without a scheme when one
        // is required, or a scheme that repeats among the filled ones; two seller identifiers both
        // under 0009 give 1 distinct of 2 and fail.
        if (everyIdHasScheme && filled.Count != sellerIdentifiers.Count
            || filled.Select(id => id.Scheme!.Trim()).Distinct(StringComparer.Ordinal).Count() != filled.Count)
            fail("BR-FR-CO-10", everyIdHasScheme ? "Each identifier of the seller (BT-29) shall have a scheme, and each scheme shall appear once." : "Each scheme of the seller identifiers (BT-29) shall appear once.");
        // Under CII this loop reports nothing; elsewhere the buyer, payee and delivery-location
        // identifiers each need a non-blank scheme when present.
        foreach (var (id, term) in new[] { (buyer.Identifier!, "buyer (BT-46)"), (invoice.Payee?.Identifier!, "payee (BT-60)"), (invoice.DeliverTo?.LocationId!, "deliver-to location (BT-71)") })
            if (everyIdHasScheme && id is not null && string.IsNullOrWhiteSpace(id.Scheme))
                fail("BR-FR-CO-10", "The identifier of the " + term + " shall have a scheme.");

        // Any seller identifier under scheme 0231 triggers both checks below.
        if (sellerIdentifiers.Any(id => IsScheme(id.Scheme, SingleTaxpayerScheme)))
        {
            // Only the first TXD note is read, after trimming; it must match
            // MEMBRE_ASSUJETTI_UNIQUE exactly.
            if (invoice.Notes.FirstOrDefault(n => IsSubject(n, TaxNoteSubject))?.Text.Trim() != SingleTaxpayerMention)
                fail("BR-FR-CO-14", "A seller identified as a member of a single VAT taxpayer (scheme 0231) shall carry the note TXD MEMBRE_ASSUJETTI_UNIQUE.");
            if (string.IsNullOrWhiteSpace(invoice.SellerTaxRepresentative?.VatId))
                fail("BR-FR-CO-15", "A seller identified as a member of a single VAT taxpayer (scheme 0231) shall name the single taxpayer as tax representative (BG-11) with its VAT identifier (BT-63).");
        }
    }

    /// <summary>
    /// Scheme 0009 values are SIRET numbers; a null siren disables the prefix comparison by
    /// comparing the prefix with itself.
    /// </summary>
    private static void Siret(PartyIdentifier id, string? siren, string term, Action<string, string> fail)
    {
        if (!IsScheme(id.Scheme, "0009"))
            return;
        var value = id.Value.Trim();
        // Math.Min avoids a range exception when the value is shorter than nine characters; a
        // short value still fails on its length.
        var prefix = value[..Math.Min(9, value.Length)];
        // With SIREN 123456789, 12345678900012 passes, 98765432100012 fails on its prefix, and
        // 1234567890001 fails on its length of 13.
        if (value.Length != 14 || !value.All(char.IsAsciiDigit) || !string.Equals(prefix, siren ?? prefix, StringComparison.Ordinal))
            fail("BR-FR-09", $"The SIRET number of the {term} shall have fourteen digits and start with its SIREN number{Siren(siren)}; '{value}' does not.");
    }

    /// <summary>
    /// Collects every VAT category and rate from the lines, the allowances and charges, and the
    /// breakdown, then checks each one with its own term for the message.
    /// </summary>
    private static void Vat(Invoice invoice, Action<string, string> fail)
    {
        // The cast gives the line tuples the same nullable rate type as the other two sources, so
        // Concat can join them.
        var categories = invoice.Lines.Select(l => (l.Vat.Code, (decimal?)l.Vat.Rate, "line (BT-151, BT-152)"))
            .Concat(invoice.AllowancesAndCharges.Select(a => (a.Vat.Code, a.Vat.Rate, a.IsCharge ? "charge (BT-102, BT-103)" : "allowance (BT-95, BT-96)")))
            .Concat(invoice.VatBreakdown.Select(b => (b.Category, b.Rate, "VAT breakdown (BT-118, BT-119)")))
            .ToList();
        var rates = EInvoiceRuleData.Current.DecimalSet("france-vat-rates");
        foreach (var (code, rate, term) in categories)
        {
            // The category is reported even when no rate is present.
            if (code is VatCategoryCode.CanaryIslands or VatCategoryCode.CeutaMelilla)
                fail("BR-FR-15", $"The VAT category of the {term} shall be one of S, E, AE, K, G, O and Z; {VatCategories.ToLetter(code)} is not used in France.");
            // A null rate skips both rate checks.
            if (rate is { } value)
            {
                if (!rates.Contains(value))
                    fail("BR-FR-16", $"The VAT rate of the {term} shall be a French rate ({string.Join(", ", EInvoiceRuleData.Current.Decimals("france-vat-rates").Select(Plain))}); {Plain(value)} is not one.");
                // Counts are taken from the text written by XmlText.Number; written as 20.125, the
                // rate has three decimals and fails, and written as 5.5 it has one decimal and two
                // digits and passes.
                if (value < 0 || Decimals(value) > 2 || Digits(value) > 4)
                    fail("BR-FR-DEC-04", $"The VAT rate of the {term} shall be positive with at most four digits and two decimals; {Plain(value)} is not.");
            }
        }
    }

    /// <summary>
    /// Checks the precision and sign of quantities and prices, and the item attribute names, line
    /// by line.
    /// </summary>
    private static void Lines(Invoice invoice, string? frame, Action<string, string> fail)
    {
        // Negative prices are accepted only in the bidirectional frames, where lines of both
        // directions share one invoice.
        var hasPositiveAndNegativeLines = frame is "B9" or "S9" or "M9";
        foreach (var line in invoice.Lines)
        {
            // Used only for messages; a line without an Id is named by its item name.
            var id = line.Id ?? line.Name;
            // Quantities allow four decimals and nineteen digits in all; written as 1.23456, the
            // quantity has five decimals and fails.
            foreach (var (value, term) in new (decimal?, string)[] { (line.Quantity, "quantity (BT-129)"), (line.BaseQuantity, "base quantity (BT-149)") })
                if (value is { } q && (Decimals(q) > 4 || Digits(q) > 19))
                    fail("BR-FR-DEC-02", $"The {term} of line {id} shall have at most four decimals; {Plain(q)} has more.");
            // Prices allow six decimals; the sign condition applies to each of the three prices
            // separately.
            foreach (var (value, term) in new (decimal?, string)[] { (line.NetPrice, "net price (BT-146)"), (line.PriceDiscount, "price discount (BT-147)"), (line.GrossPrice, "gross price (BT-148)") })
                if (value is { } p && (Decimals(p) > 6 || Digits(p) > 19 || (p < 0 && !hasPositiveAndNegativeLines)))
                    fail("BR-FR-DEC-03", $"The {term} of line {id} shall have at most six decimals and, outside the frames B9, S9 and M9, no minus sign; {Plain(p)} does not.");
            // Each attribute with a blank name fails, but the line is reported only once.
            if (line.Attributes.Any(a => string.IsNullOrWhiteSpace(a.Name)))
                fail("BR-FR-27", $"Each item attribute (BG-32) of line {id} shall have a name (BT-160).");
        }
    }

    /// <summary>
    /// Checks the structural rules of the grouped frames, hands their lines to GroupedLines and
    /// PriorSubInvoices, and checks the scheme and value of the invoiced object.
    /// </summary>
    private static void Frames(Invoice invoice, int type, string? frame, bool extended, Action<string, string> fail)
    {
        var multiVendor = IsMultiVendorFrame(frame);
        var bidirectional = IsBidirectionalFrame(frame);

        // A top GROUP line is a Group line with a null or empty parent ID; these stand for the
        // vendors or directions of the frame.
        var topGroups = invoice.Lines.Where(IsTopGroup).ToList();
        // This uses the self-billed codes of France, while Check takes its flag from the rule
        // data.
        var selfBilled = France.SelfBilledTypeCodes.Contains(type);

        if (multiVendor && topGroups.Count == 0)
            fail("BR-FR-MV-02", $"A multi-vendor invoice ({frame}) shall have at least one GROUP line without a parent line, one per vendor.");
        if (multiVendor && selfBilled)
            fail("BR-FR-MV-13", $"A multi-vendor invoice ({frame}) shall not have a self-billed type code ({string.Join(", ", France.SelfBilledTypeCodes)}); it has {type}.");

        // Exactly two top groups are required; the loop below can still fail when there are two
        // but they do not match the seller and the buyer.
        if (bidirectional && topGroups.Count != 2)
            fail("BR-FR-BD-02", $"A bidirectional self-billed invoice ({frame}) shall have exactly two GROUP lines without a parent line, one per direction; it has {topGroups.Count}.");
        if (bidirectional)
        {
            foreach (var (party, id, name) in new[]
                     {
                         (invoice.Seller, "BT-30", "seller"),
                         (invoice.Buyer, "BT-47", "buyer"),
                     })
            {
                var legal = party.LegalRegistrationId?.Value;
                // The legal identifiers are compared as raw strings, without trimming or
                // normalizing; a missing legal identifier gives count 0 and always fails.
                var count = legal is null ? 0 : topGroups.Count(g => g.ItemSeller?.LegalRegistrationId?.Value == legal);
                if (count != 1)
                    fail("BR-FR-BD-02", legal is null
                        ? $"A bidirectional self-billed invoice ({frame}) shall have exactly one GROUP line whose vendor has the legal registration identifier of the {name} ({id}, which is missing); it has {count}."
                        : $"A bidirectional self-billed invoice ({frame}) shall have exactly one GROUP line whose vendor has the legal registration identifier of the {name} ({id} {legal}); it has {count}.");
            }
        }
        if (bidirectional && !selfBilled)
            fail("BR-FR-BD-13", $"A bidirectional invoice ({frame}) shall have a self-billed type code ({string.Join(", ", France.SelfBilledTypeCodes)}); it has {type}.");

        // Only the grouped frames get the line-level checks; a frame with neither 8 nor 9 skips
        // them.
        if (multiVendor || bidirectional)
        {
            GroupedLines(invoice, extended, fail);
            // Each frame family has its own list of type codes that require prior sub-invoices;
            // for any other type, PriorSubInvoices returns at once.
            if (multiVendor)
                PriorSubInvoices(invoice.Lines, type, "BR-FR-MV-14", [384, 472, 381, 396, 503], fail);
            else
                PriorSubInvoices(invoice.Lines, type, "BR-FR-BD-14", [261, 471, 473, 502], fail);
        }

        // Only the schemes AFL and AVV require a value for BT-18.
        if (invoice.InvoicedObject is { } invoicedObject &&
            (IsScheme(invoicedObject.Scheme, "AFL") || IsScheme(invoicedObject.Scheme, "AVV")) &&
            string.IsNullOrWhiteSpace(invoicedObject.Value))
            fail("BR-FR-29", $"The invoiced object (BT-18) with the scheme {invoicedObject.Scheme.Trim()} shall have a value.");
    }

    /// <summary>
    /// The rules of the lines of the multi-vendor (B8, S8, M8) and bidirectional self-billed
    /// (B9, S9, M9) frames: the vendor and the sub-invoice of each line, the exemption reasons of
    /// the detail lines, the unique sub-invoice numbers and the checks of each top GROUP line.
    /// </summary>
    private static void GroupedLines(Invoice invoice, bool extended, Action<string, string> fail)
    {
        // Every line gets a normalized ID, falling back to its 1-based position, so parent
        // references resolve the same way InvoiceCalculator normalizes them.
        var lines = invoice.Lines;
        var ids = new string[lines.Count];
        var indexByLine = new Dictionary<string, int>(lines.Count, StringComparer.Ordinal);
        for (var i = 0; i < lines.Count; i++)
        {
            ids[i] = Normalize(LineId(lines[i], i));
            // TryAdd keeps the first line with a given ID, so a repeated ID always resolves to its
            // first occurrence.
            indexByLine.TryAdd(ids[i], i);
        }
        // A line whose parent ID resolves to no line keeps a null parent index; the MV-06 and
        // MV-07 checks then compare it with an empty string, so it fails both as soon as it has a
        // vendor and a sub-invoice.
        var parentOf = new int?[lines.Count];
        var children = new Dictionary<int, List<InvoiceLine>>();
        for (var i = 0; i < lines.Count; i++)
        {
            if (lines[i].ParentLineId is { } parent && indexByLine.TryGetValue(Normalize(parent), out var index))
            {
                parentOf[i] = index;
                if (!children.TryGetValue(index, out var group))
                    children[index] = group = [];
                group.Add(lines[i]);
            }
        }

        // Only direct children are returned. With notInformation true, every child except
        // Information lines is kept; with false, only Detail and Group children.
        List<InvoiceLine> SubLines(int parent, bool notInformation)
        {
            if (!children.TryGetValue(parent, out var siblings))
                return [];
            return siblings.Where(l => notInformation
                ? l.Subtype != InvoiceLineSubtype.Information
                : l.Subtype is InvoiceLineSubtype.Detail or InvoiceLineSubtype.Group).ToList();
        }

        // A stated breakdown is used as written; otherwise one is computed, taking the EXTENDED
        // profile into account.
        var breakdown = invoice.StatedVatBreakdown ?? InvoiceCalculator.Breakdown(invoice, extended);
        var vatOfSubInvoice = SubInvoiceVat(breakdown);
        var sellerLegal = invoice.Seller.LegalRegistrationId?.Value;
        // Counts the AFL identifiers equal to the invoice number, using raw values, across the top
        // groups whose vendor is the seller; GroupLine uses this for BR-FR-MV-11.
        var ownSubInvoices = sellerLegal is null ? 0 : lines
            .Where(g => IsTopGroup(g) && g.ItemSeller?.LegalRegistrationId?.Value == sellerLegal)
            .Sum(g => g.AllObjectIdentifiers.Count(o => o.Scheme == "AFL" && o.Value == invoice.Number));
        // Shared across all lines in list order: every preceding-invoice number and every object
        // identifier, of any scheme, is added. A top group's AFL number fails MV-12 if an earlier
        // line, or its own prior sub-invoice, already carried that value, so a sub-line placed
        // before its group line makes the group fail.
        var accounted = new HashSet<string>(StringComparer.Ordinal);

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var id = ids[i];
            var subInvoice = SubInvoice(line);

            var vendor = Normalize(line.ItemSeller?.LegalRegistrationId?.Value);
            // A line with a parent must name the same vendor as its parent; a top-level line only
            // needs a non-empty vendor.
            if (vendor.Length == 0
                || (line.ParentLineId is not null && vendor != (parentOf[i] is { } v ? Normalize(lines[v].ItemSeller?.LegalRegistrationId?.Value) : string.Empty)))
                fail("BR-FR-MV-06", $"Line {id} shall carry the legal registration identifier of its vendor (EXT-FR-FE-167), the same as its parent line; it has '{vendor}'.");
            if (subInvoice.Length == 0
                || (line.ParentLineId is not null && subInvoice != (parentOf[i] is { } p ? SubInvoice(lines[p]) : string.Empty)))
                fail("BR-FR-MV-07", $"Line {id} shall carry the number of its sub-invoice (BT-128 with the scheme AFL), the same as its parent line; it has '{subInvoice}'.");

            // With sub-invoice A17, a Detail line's exemption reason must start with "#A17#"; the
            // reason is compared as written, not normalized.
            if (line.Subtype is InvoiceLineSubtype.Detail &&
                (string.IsNullOrWhiteSpace(line.Vat.ExemptionReason) ||
                 subInvoice.Length == 0 ||
                 !line.Vat.ExemptionReason.StartsWith("#" + subInvoice + "#", StringComparison.Ordinal)))
                fail("BR-FR-MV-08", $"The VAT exemption reason (EXT-FR-FE-178) of line {id} shall start with the number of its sub-invoice between two # signs (#{subInvoice}#); it is '{line.Vat.ExemptionReason}'.");

            if (line.PrecedingInvoice is { } prior)
                accounted.Add(prior.Number);
            foreach (var subInvoiceId in line.AllObjectIdentifiers)
            {
                if (IsTopGroup(line) && subInvoiceId.Scheme is "AFL" && accounted.Contains(subInvoiceId.Value))
                    fail("BR-FR-MV-12", $"The sub-invoice number (BT-128 with the scheme AFL) of each GROUP line shall be unique; '{subInvoiceId.Value}' of line {id} is not.");
                accounted.Add(subInvoiceId.Value);
            }

            // GroupLine gets the non-information children for the net sum and the count of Detail
            // and Group children for the tolerance of the gross total.
            if (IsTopGroup(line))
                GroupLine(invoice, line, id, subInvoice, breakdown, vatOfSubInvoice, SubLines(i, true), SubLines(i, false).Count, sellerLegal, ownSubInvoices, fail);
        }
    }

    /// <summary>
    /// The rules of a top GROUP line: its vendor, its VAT amounts, its sub-invoice identifiers,
    /// its net amount against its sub-lines, its VAT against the breakdowns of its sub-invoice,
    /// its total with VAT and the sub-invoice of the seller.
    /// </summary>
    private static void GroupLine(Invoice invoice, InvoiceLine line, string id, string subInvoice, IReadOnlyList<VatBreakdown> breakdown, Dictionary<string, decimal> vatOfSubInvoice, List<InvoiceLine> subLines, int detailAndGroupLines, string? sellerLegal, int ownSubInvoices, Action<string, string> fail)
    {
        // A null vendor fails all three vendor checks below.
        var vendor = line.ItemSeller;
        if (string.IsNullOrWhiteSpace(vendor?.Name))
            fail("BR-FR-MV-03", $"The GROUP line {id} shall name its vendor (EXT-FR-FE-164).");
        if (string.IsNullOrWhiteSpace(vendor?.LegalRegistrationId?.Value))
            fail("BR-FR-MV-03", $"The GROUP line {id} shall carry the legal registration identifier of its vendor (EXT-FR-FE-167).");
        if (string.IsNullOrWhiteSpace(vendor?.Address?.CountryCode))
            fail("BR-FR-MV-03", $"The GROUP line {id} shall carry the country code of its vendor (EXT-FR-FE-177).");
        if (line.StatedVatAmount is null)
            fail("BR-FR-MV-03", $"The GROUP line {id} shall state the VAT amount of its sub-invoice in the invoice currency (EXT-FR-FE-181).");
        // When the VAT accounting currency equals the invoice currency, the amount in the invoice
        // currency serves for both; otherwise the separate amount in the tax currency is required.
        if (invoice.TaxCurrency is { } taxCurrency && !string.IsNullOrWhiteSpace(taxCurrency) &&
            (taxCurrency == invoice.Currency ? line.StatedVatAmount : line.StatedVatAmountInTaxCurrency) is null)
            fail("BR-FR-MV-03", $"The GROUP line {id} shall state the VAT amount of its sub-invoice in the VAT accounting currency {taxCurrency} (EXT-FR-FE-182).");
        foreach (var subInvoiceId in line.AllObjectIdentifiers)
        {
            if (subInvoiceId.Scheme == "AFL" && string.IsNullOrWhiteSpace(subInvoiceId.Value))
                fail("BR-FR-MV-03", $"The sub-invoice number of the GROUP line {id} (BT-128 with the scheme AFL) shall have a value.");
            // An AVV value equal to a multi-vendor frame code is rejected like an empty one.
            if (subInvoiceId.Scheme == "AVV" && (string.IsNullOrWhiteSpace(subInvoiceId.Value) || subInvoiceId.Value is "M8" or "S8" or "B8"))
                fail("BR-FR-MV-03", $"The vendor identifier of the GROUP line {id} (BT-128 with the scheme AVV) shall have a value other than M8, S8 and B8; it is '{subInvoiceId.Value}'.");
        }

        // The tolerance is one cent per counted sub-line.
        var countedLines = subLines.Where(HasNetAmount).ToList();
        // With three counted sub-lines summing to 100.00, the tolerance is 0.03, so a net of
        // 100.02 passes and 100.04 fails; with no counted sub-lines, the tolerance is zero and the
        // net must be exactly 0.
        var computedNet = countedLines.Sum(l => l.NetAmount);
        // A group line without amounts has no net, which always fails BR-FR-MV-05.
        var net = HasNetAmount(line) ? line.NetAmount : (decimal?)null;
        if (net is null || Math.Abs(net.Value - computedNet) > 0.01m * countedLines.Count)
            fail("BR-FR-MV-05", $"The net amount (BT-131) of the GROUP line {id} shall equal the sum of the net amounts of its sub-lines, {Amount(computedNet)}; it is {(net is null ? "missing" : Amount(net.Value))}.");

        // Keys of SubInvoiceVat stop at the second #, so they can never match a number that
        // contains #; such numbers are matched by scanning the reason prefixes instead. A number
        // with no breakdown gives 0.
        var computedVat = subInvoice.Contains('#', StringComparison.Ordinal)
            ? breakdown.Where(b => b.ExemptionReason?.StartsWith("#" + subInvoice + "#", StringComparison.Ordinal) == true).Sum(b => b.TaxAmount)
            : vatOfSubInvoice.GetValueOrDefault(subInvoice);
        // The VAT tolerance is a single cent, whatever the number of sub-lines.
        if (line.StatedVatAmount is not { } statedVat || Math.Abs(statedVat - computedVat) > 0.01m)
            fail("BR-FR-MV-09", $"The VAT amount (EXT-FR-FE-181) of the GROUP line {id} shall equal the VAT of the breakdowns whose exemption reason starts with #{subInvoice}#, {Amount(computedVat)}; it is {(line.StatedVatAmount is null ? "missing" : Amount(line.StatedVatAmount.Value))}.");

        // Checked only when a gross total is stated; with net 100.00, VAT 20.00 and one child
        // line, a gross of 120.01 passes and 120.02 fails.
        if (line.StatedGrossAmount is { } gross &&
            (net is null || line.StatedVatAmount is null ||
             Math.Abs(gross - net.Value - line.StatedVatAmount.Value) > 0.01m * detailAndGroupLines))
            fail("BR-FR-MV-10", $"The total with VAT (EXT-FR-FE-184) of the GROUP line {id} shall equal its net amount plus its VAT amount; it is {Amount(gross)}.");

        // With exactly one seller sub-invoice, nothing is reported. With none, every seller group
        // fails unless its normalized sub-invoice equals the invoice number. With several, only
        // the seller groups that carry the invoice number fail.
        if (sellerLegal is not null &&
            vendor?.LegalRegistrationId?.Value == sellerLegal &&
            ownSubInvoices != 1 && !(ownSubInvoices == 0 && subInvoice == invoice.Number) && !(ownSubInvoices > 1 && subInvoice != invoice.Number))
            fail("BR-FR-MV-11", $"Exactly one GROUP line of the seller shall carry the invoice number {invoice.Number} (BT-1) as its sub-invoice number (BT-128 with the scheme AFL); line {id} breaks this.");
    }

    /// <summary>
    /// In an invoice of one of the given types, each GROUP line shall name the prior sub-invoice
    /// and its issue date.
    /// </summary>
    private static void PriorSubInvoices(IReadOnlyList<InvoiceLine> lines, int type, string rule, int[] types, Action<string, string> fail)
    {
        // The type list is supplied by Frames for each frame family; any other type returns at
        // once.
        if (!types.Contains(type))
            return;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (!IsTopGroup(line))
                continue;
            var id = LineId(line, i);
            // A missing prior sub-invoice reports both messages, since its issue date is then null
            // too.
            if (line.PrecedingInvoice is null)
                fail(rule, $"The GROUP line {id} of an invoice of type {type} shall name the prior sub-invoice (EXT-FR-FE-136).");
            if (line.PrecedingInvoice?.IssueDate is null)
                fail(rule, $"The GROUP line {id} of an invoice of type {type} shall name the issue date of the prior sub-invoice (EXT-FR-FE-138).");
        }
    }

    /// <summary>
    /// The VAT of each sub-invoice, read from the reasons of exemption which start with its
    /// number between two # signs.
    /// </summary>
    private static Dictionary<string, decimal> SubInvoiceVat(IReadOnlyList<VatBreakdown> breakdown)
    {
        var result = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var b in breakdown)
        {
            // Reasons shorter than two characters, or not starting with #, carry no sub-invoice
            // number.
            if (b.ExemptionReason is not { Length: > 1 } reason || reason[0] != '#')
                continue;
            // IndexOf returns -1 when there is no closing #; the search starts after the opening #
            // so that it is not found again.
            var end = reason.IndexOf('#', 1);
            if (end <= 0)
                continue;
            // "#A17#exempt" gives the key A17; "##x" gives the empty key.
            var number = reason[1..end];
            // Tax amounts of breakdowns sharing one number add up; the key is the raw text, not
            // normalized.
            result[number] = result.GetValueOrDefault(number) + b.TaxAmount;
        }
        return result;
    }

    private static bool IsTopGroup(InvoiceLine line) =>
        line.Subtype == InvoiceLineSubtype.Group && string.IsNullOrEmpty(line.ParentLineId);

    /// <summary>
    /// A line has a net amount when it is counted or not marked without amounts; either property is
    /// enough.
    /// </summary>
    private static bool HasNetAmount(InvoiceLine line) => line is { IsCounted: true } or { WithoutAmounts: false };

    /// <summary>
    /// The first AFL identifier is taken, normalized; the sub-invoice number is compared across the
    /// parent and child lines in this form.
    /// </summary>
    private static string SubInvoice(InvoiceLine line) =>
        Normalize(line.AllObjectIdentifiers.FirstOrDefault(o => o.Scheme == "AFL")?.Value);

    /// <summary>
    /// The third line without an Id is named "3".
    /// </summary>
    private static string LineId(InvoiceLine line, int index) => line.Id ?? (index + 1).ToString(CultureInfo.InvariantCulture);

    private static string Normalize(string? value) => InvoiceCalculator.Normalize(value);

    /// <summary>
    /// Checks the use-case rules: credit notes and corrective invoices, due dates, paid and final
    /// invoices, currency, factoring and public-sector buyers.
    /// </summary>
    private static void UseCases(Invoice invoice, int type, string? frame, Action<string, string> fail, Action<string, string> warn)
    {
        // Code 262 requires all three items; a period with only a start still fails.
        if (type == 262 && (string.IsNullOrWhiteSpace(invoice.ContractReference) || invoice.Period?.Start is null || invoice.Period?.End is null))
            fail("BR-FR-CO-03", "A global credit note (262) shall carry the contract reference (BT-12) and the invoicing period with its start and end (BT-73, BT-74).");

        var rules = EInvoiceRuleData.Current;
        // Corrective types need exactly one preceding invoice; none and two both fail.
        if (rules.NumberSet("france-corrective-types").Contains(type) && invoice.PrecedingInvoices.Count != 1)
            fail("BR-FR-CO-04", $"A corrective invoice ({type}) shall reference exactly one preceding invoice (BG-3); it references {invoice.PrecedingInvoices.Count}.");
        // A preceding invoice counts only when it has both a non-blank number and an issue date;
        // type 262 is exempt, since it has its own rule above.
        if (rules.NumberSet("france-credit-note-types").Contains(type) && type != 262 &&
            !invoice.PrecedingInvoices.Any(p => p.Number.Trim().Length > 0 && p.IssueDate is not null))
            fail("BR-FR-CO-05", $"A credit note ({type}) shall reference at least one preceding invoice (BG-3) with its number (BT-25) and its issue date (BT-26).");

        var paymentRequest = frame is "B2" or "S2" or "M2";
        // A due date before the issue date fails unless the frame is 2 or the type is a prepayment
        // one; a due date equal to the issue date passes.
        if (!paymentRequest && !rules.NumberSet("france-prepayment-types").Contains(type) && invoice.DueDate is { } due && due < invoice.IssueDate)
            fail("BR-FR-CO-07", $"The due date (BT-9) {Iso(due)} shall not be before the issue date {Iso(invoice.IssueDate)}, unless the invoice is a prepayment ({string.Join(", ", rules.Numbers("france-prepayment-types"))}) or already paid (B2, S2, M2).");

        var finalInvoice = frame is "B4" or "S4" or "M4";
        if (finalInvoice && rules.NumberSet("france-prepayment-types").Contains(type))
            fail("BR-FR-CO-08", $"A final invoice after a deposit ({frame}) shall not have the prepayment type {type}.");

        var totals = invoice.Totals;
        // In the frames of already-paid invoices, the prepaid amount must equal the total with VAT
        // exactly, with no cent of tolerance, and the payable amount must be zero.
        if (paymentRequest)
        {
            if (totals.Prepaid != totals.TaxInclusive)
                fail("BR-FR-CO-09", $"An invoice already paid ({frame}) shall have the paid amount (BT-113) equal to the total with VAT (BT-112) {Amount(totals.TaxInclusive)}; it is {Amount(totals.Prepaid)}.");
            if (totals.Payable != 0)
                fail("BR-FR-CO-09", $"An invoice already paid ({frame}) shall have the amount due for payment (BT-115) 0; it has {Amount(totals.Payable)}.");
            if (invoice.DueDate is null)
                fail("BR-FR-CO-09", $"An invoice already paid ({frame}) shall carry the payment date as due date (BT-9).");
        }
        if (finalInvoice && invoice.PrepaidAmount <= 0)
            warn(FinalInvoiceRule, $"A final invoice after a deposit ({frame}) should state the paid amount (BT-113).");
        if (finalInvoice && invoice.DueDate is null && string.IsNullOrWhiteSpace(invoice.PaymentTerms))
            warn(FinalInvoiceRule, $"A final invoice after a deposit ({frame}) should carry a due date (BT-9) or payment terms (BT-20).");

        // A non-EUR invoice needs both the EUR tax currency and the VAT total in it; missing
        // either fails.
        if (!string.Equals(invoice.Currency, "EUR", StringComparison.OrdinalIgnoreCase) &&
            (!string.Equals(invoice.TaxCurrency, "EUR", StringComparison.OrdinalIgnoreCase) || invoice.VatTotalInTaxCurrency is null))
            fail("BR-FR-CO-12", $"An invoice in {invoice.Currency} shall have the VAT accounting currency EUR (BT-6) and the VAT total in EUR (BT-111).");

        // A zero total passes; only a negative total with VAT fails.
        if (rules.NumberSet("france-credit-note-types").Contains(type) && totals.TaxInclusive < 0)
            fail(NegativeCreditNoteRule, $"A French credit note has no negative total: the total with VAT (BT-112) is {Amount(totals.TaxInclusive)}. Write the amounts as positive values.");
        if (rules.NumberSet("france-factored-types").Contains(type) && invoice.Payee is null)
            fail(FactoringRule, $"A factored invoice ({type}) shall name the factor as payee (BG-10).");

        // A buyer addressed under scheme 0009 counts as a public-sector buyer here, and the S3
        // frame is allowed only for it.
        var chorusPro = IsChorusProBuyer(invoice.Buyer);
        if (frame == "S3" && !chorusPro)
            fail(S3Rule, "The billing frame S3 (payment request of a subcontractor with direct payment) is for public-sector buyers only: address the buyer by its SIRET number (BT-49, scheme 0009).");
        if (chorusPro)
        {
            if (!IsScheme(invoice.Buyer.Identifier?.Scheme, "0009"))
                fail(ChorusProSiretRule, "A B2G invoice to Chorus Pro shall name the SIRET number of the buyer (BT-46, scheme 0009).");
            // Either missing reference triggers the warning, which is advisory only.
            if (string.IsNullOrWhiteSpace(invoice.PurchaseOrderReference) || string.IsNullOrWhiteSpace(invoice.BuyerReference))
                warn(ChorusProReferencesRule, "A B2G invoice to Chorus Pro should carry the legal commitment number (engagement juridique, BT-13) and the service code (BT-10) when the public buyer asks for them.");
        }
    }

    /// <summary>
    /// Checks the supporting-document descriptions against the rule data and allows at most one
    /// LISIBLE document.
    /// </summary>
    private static void Attachments(Invoice invoice, Action<string, string> fail)
    {
        var legible = 0;
        foreach (var document in invoice.SupportingDocuments)
        {
            // Descriptions are trimmed; a blank or missing description is skipped, so it neither
            // fails nor counts.
            var description = document.Description?.Trim();
            if (string.IsNullOrEmpty(description))
                continue;
            if (!EInvoiceRuleData.Current.Set("france-attachment-descriptions").Contains(description))
                fail("BR-FR-17", $"The description (BT-123) of the supporting document '{document.Reference}' shall be one of {string.Join(", ", EInvoiceRuleData.Current.List("france-attachment-descriptions"))}.");
            // The comparison with LISIBLE is ordinal and case-sensitive, so a lower-case "lisible"
            // fails BR-FR-17 and is not counted.
            if (description == "LISIBLE")
                legible++;
        }
        if (legible > 1)
            fail("BR-FR-18", $"The invoice shall carry at most one supporting document described LISIBLE; it carries {legible}.");
    }

    private static IEnumerable<PartyIdentifier> Identifiers(Party party) =>
        party.Identifier is { } main ? party.AdditionalIdentifiers.Prepend(main) : party.AdditionalIdentifiers;

    /// <summary>
    /// A null SIREN makes StartsWith("") true, so only the 0225 scheme is then required.
    /// </summary>
    private static bool IsRoutingAddressOf(ElectronicAddress? address, string? siren) =>
        address is not null && IsScheme(address.Scheme, "0225") && address.Value.StartsWith(siren ?? string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// The value is trimmed, but the scheme must be exactly 0002 after trimming.
    /// </summary>
    private static string? SirenOf(PartyIdentifier? id) => id is not null && IsScheme(id.Scheme, "0002") ? id.Value.Trim() : null;

    /// <summary>
    /// Gives a leading space before the number, or nothing, so messages read "number 123456789" or
    /// just "number".
    /// </summary>
    private static string Siren(string? siren) => string.IsNullOrEmpty(siren) ? string.Empty : " " + siren;

    private static string Describe(ElectronicAddress? address) => address is null ? "missing" : $"'{address.Value}' with the scheme {address.Scheme}";

    /// <summary>
    /// Any subject other than PMT and PMD, in practice AAB, gets the cash-discount text.
    /// </summary>
    private static string Describe(string subject) => subject switch { "PMT" => "the flat recovery fee of EUR 40", "PMD" => "the late-payment interest", _ => "the cash discount, or \"néant\"" };

    /// <summary>
    /// Subject codes are compared ordinally and untrimmed, so "pmt" or "PMT " does not count as a
    /// PMT note.
    /// </summary>
    private static bool IsSubject(InvoiceNote note, string subject) => string.Equals(note.SubjectCode, subject, StringComparison.Ordinal);

    /// <summary>Whether a scheme, trimmed, is exactly the expected one.</summary>
    private static bool IsScheme(string? scheme, string expected) => string.Equals(scheme?.Trim(), expected, StringComparison.Ordinal);

    /// <summary>
    /// The value is trimmed first; only ASCII 0 to 9 count as digits.
    /// </summary>
    private static bool IsNineDigits(string value) => value.Trim() is { Length: 9 } s && s.All(char.IsAsciiDigit);

    /// <summary>
    /// A missing VAT identifier gives false through the == true comparison with a null result.
    /// </summary>
    private static bool HasFrenchVatId(Party party) => party.VatId?.Trim().StartsWith("FR", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Decimals and Digits count on this text, so they follow whatever form XmlText.Number writes.
    /// </summary>
    private static string Plain(decimal value) => XmlText.Number(value);

    /// <summary>The number of decimals of a value as written.</summary>
    private static int Decimals(decimal value)
    {
        var s = Plain(value);
        var point = s.IndexOf('.', StringComparison.Ordinal);
        // For "12.345", the point is at index 2 and the length is 6, giving 3 decimals; a text
        // without a point has none.
        return point < 0 ? 0 : s.Length - point - 1;
    }

    /// <summary>The number of digits of a value as written, the decimals included.</summary>
    private static int Digits(decimal value) => Plain(value).Count(char.IsAsciiDigit);

    private static string Iso(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Used only in messages: two decimals with a point, whatever the current culture.
    /// </summary>
    private static string Amount(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// The rules lifted in the multi-vendor and bidirectional frames.
    /// </summary>
    internal static readonly FrozenSet<string> LiftedInGroupedFrames =
        new[] { "BR-27", "BR-28", "BR-S-10", "BR-Z-10" }.ToFrozenSet(StringComparer.Ordinal);
}
