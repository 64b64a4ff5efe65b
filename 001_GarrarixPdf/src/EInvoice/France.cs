using System.IO;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.EInvoice;

/// <summary>The French rules of the billing reform, behind a French vocabulary (see also <see cref="FranceProfile" />).</summary>
public static class France
{
    /// <summary>'FR', the country of the billing rules, the VAT rules and the electronic addressing.</summary>
    public const string CountryCode = "FR";

    /// <summary>'MC', a country the billing rules follow together with France.</summary>
    public const string MonacoCountryCode = "MC";

    /// <summary>The identifier of CIUS-FR, the French profile of EN 16931.</summary>
    public const string CiusFrProfileId = "cius-fr";

    /// <summary>The identifier of the Extended CTC FR profile (see <see cref="ExtendedCtcFr" />).</summary>
    public const string ExtendedCtcFrProfileId = "extended-ctc-fr";

    /// <summary>The guideline identifier of the Extended CTC FR profile (BT-24).</summary>
    public const string ExtendedCtcFrGuidelineId = "urn:cen.eu:en16931:2017#conformant#urn.cpro.gouv.fr:1p0:" + ExtendedCtcFrProfileId;

    /// <summary>The Peppol BIS process of a French regulated invoice (BT-23).</summary>
    public const string PeppolRegulatedProcess = "urn:peppol:france:billing:regulated";

    /// <summary>The Peppol BIS process of a French invoice outside the regulated electronic invoicing (BT-23).</summary>
    public const string PeppolNonRegulatedProcess = "urn:peppol:france:billing:non-regulated";

    /// <summary>The <see href="https://docs.peppol.eu/poacc/billing/3.0/codelist/eas/">scheme identifier (EAS) of a SIREN number</see> (BT-30, BT-47).</summary>
    public const string SirenScheme = "0002";

    /// <summary>The <see href="https://docs.peppol.eu/poacc/billing/3.0/codelist/eas/">scheme identifier (EAS) of a SIRET number</see> (BT-29, BT-46).</summary>
    public const string SiretScheme = "0009";

    /// <summary>The scheme identifier (EAS) of the electronic addressing of French parties: a SIREN number with, depending on the case, a SIRET number and a routing code, or a suffix.</summary>
    public const string RoutingScheme = "0225";

    /// <summary>The BT-21 subject qualifier of the code of a <see cref="France.BarValues">billing situation</see> (see <see cref="France.BarNote" />).</summary>
    public const string BarSubject = "BAR";

    /// <summary>The BT-21 subject qualifier of the fixed indemnity for recovery costs (<see cref="France.PaymentNotes" />).</summary>
    public const string RecoveryFeeSubject = "PMT";

    /// <summary>The BT-21 subject qualifier of the late payment penalties (<see cref="France.PaymentNotes" />).</summary>
    public const string LatePaymentInterestSubject = "PMD";

    /// <summary>The BT-21 subject qualifier of the conditions of the cash discount for prompt payment (<see cref="France.PaymentNotes" />).</summary>
    public const string CashDiscountSubject = "AAB";

    /// <summary>
    /// Key-date names are looked up by ordinal, case-sensitive comparison in ShippedKeyDate, so
    /// they must match the shipped CIUS-FR profile exactly.
    /// </summary>
    internal const string PaymentNotesBlockingKeyDate = "payment-notes-blocking";

    internal const string BasicWLEndKeyDate = "basic-wl-end";

    /// <summary>
    /// Key dates are read on first access only. If the profile lacks one, the
    /// InvalidOperationException from ShippedKeyDate is cached by Lazy, and every later access
    /// rethrows it.
    /// </summary>
    private static readonly Lazy<DateOnly> LazyPaymentNotesBlockingFrom = new(static () => ShippedKeyDate(PaymentNotesBlockingKeyDate));
    private static readonly Lazy<DateOnly> LazyBasicWLAcceptedUntil = new(static () => ShippedKeyDate(BasicWLEndKeyDate));
    private static readonly Lazy<EInvoiceProfileRegistry> LazyReadingRegistry = new(static () =>
    {
        // Both lookups run inside the Lazy factory, so a missing shipped profile surfaces on the
        // first read of ReadingRegistry, not at type load.
        var french = EInvoiceProfileRegistry.Default.Get(ExtendedCtcFrProfileId);
        var extended = EInvoiceProfileRegistry.Default.Get(Document.EInvoiceProfile.Extended);

        // The Extended CTC FR profile is also read under the identifiers of the Extended profile.
        var profiles = new List<EInvoiceProfileDefinition> { EInvoiceProfileRegistry.Default.Get(CiusFrProfileId) };
        // The with-expression builds a new definition, so the Default registry keeps the unwidened
        // Extended CTC FR. The copy accepts its own identifiers, then the Extended guideline id,
        // then the Extended identifiers.
        profiles.Add(french with
        {
            Identifiers = [.. french.Identifiers, extended.GuidelineId, .. extended.Identifiers]
        });
        // Both French ids are filtered out, so the unwidened Extended CTC FR is not added next to
        // the widened copy. The Extended profile itself stays, so its identifiers appear on two
        // definitions.
        profiles.AddRange(EInvoiceProfileRegistry.Default.Profiles.Where(p => p.Id is not (CiusFrProfileId or ExtendedCtcFrProfileId)));
        return EInvoiceProfileRegistry.Create(profiles);
    });

    /// <summary>The shipped key date from which the CIUS-FR demands the notes of the <see cref="France.PaymentNotes">payment conditions</see>.</summary>
    public static DateOnly PaymentNotesBlockingFrom => LazyPaymentNotesBlockingFrom.Value;

    /// <summary>The shipped key date until which a Factur-X basic WL invoice is still accepted.</summary>
    public static DateOnly BasicWLAcceptedUntil => LazyBasicWLAcceptedUntil.Value;

    /// <summary>The shipped CIUS-FR profile (see also <see cref="CiusFrProfileId" />).</summary>
    public static EInvoiceProfileDefinition CiusFr => EInvoiceProfileRegistry.Default.Get(CiusFrProfileId);

    /// <summary>The shipped Extended CTC FR profile.</summary>
    public static EInvoiceProfileDefinition ExtendedCtcFr => EInvoiceProfileRegistry.Default.Get(ExtendedCtcFrProfileId);

    /// <summary>The profiles a French invoice is read under: CIUS-FR, Extended CTC FR (also under the identifiers of Extended) and the other shipped profiles.</summary>
    public static EInvoiceProfileRegistry ReadingRegistry => LazyReadingRegistry.Value;

    /// <summary>The billing frames of the shipped CIUS-FR profile.</summary>
    public static IReadOnlyList<string> BillingFrames => EInvoiceRuleData.Current.List("france-billing-frames");

    /// <summary>The situation codes of the shipped CIUS-FR profile (see <see cref="BarNote" />).</summary>
    public static IReadOnlyList<string> BarValues => EInvoiceRuleData.Current.List("france-bar-values");

    /// <summary>The invoice type codes (BT-3) accepted in France.</summary>
    public static IReadOnlyList<int> InvoiceTypeCodes => EInvoiceRuleData.Current.Numbers("france-invoice-types");

    /// <summary>The type codes of a self-billed invoice.</summary>
    public static IReadOnlyList<int> SelfBilledTypeCodes => EInvoiceRuleData.Current.Numbers("france-self-billed-types");

    /// <summary>The type codes of a factored invoice.</summary>
    public static IReadOnlyList<int> FactoredTypeCodes => EInvoiceRuleData.Current.Numbers("france-factored-types");

    /// <summary>The type codes of the credit notes of France (BT-3).</summary>
    public static IReadOnlyList<int> CreditNoteTypeCodes => EInvoiceRuleData.Current.Numbers("france-credit-note-types");

    /// <summary>The buyer of an invoice to a French public entity: its SIRET number as identifier and electronic address, its SIREN number as legal registration.</summary>
    public static Party PublicBuyer(string name, string siret)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(siret);
        // Only the shape is checked here, not the Luhn key. The first nine digits are taken as the
        // SIREN, as RoutingAddress also requires.
        if (siret.Length != 14 || !AllDigits(siret))
        {
            throw new ArgumentException($"'{siret}' is not a SIRET number of fourteen digits.", nameof(siret));
        }

        return new Party(name)
        {
            Identifier = Siret(siret),
            LegalRegistrationId = Siren(siret[..9]),
            ElectronicAddress = new ElectronicAddress(siret, SiretScheme),
        };
    }

    /// <summary>Whether a buyer is a French public entity (see <see cref="PublicBuyer" />).</summary>
    public static bool IsPublicBuyer(Party party)
    {
        ArgumentNullException.ThrowIfNull(party);
        return FranceRules.IsChorusProBuyer(party);
    }

    /// <summary>Whether a value is one of the <see cref="BillingFrames">billing frames</see> of the shipped CIUS-FR profile.</summary>
    public static bool IsBillingFrame(string? code) => code is not null && EInvoiceRuleData.Current.Set("france-billing-frames").Contains(code.Trim());

    /// <summary>The kind of products invoiced under a billing frame, or null when it is not one of them.</summary>
    public static FranceOperationCategory? OperationCategory(string? frame) => IsBillingFrame(frame) ? frame!.Trim()[0] switch
    {
        'B' => FranceOperationCategory.Goods,
        'S' => FranceOperationCategory.Services,
        _ => FranceOperationCategory.Mixed,
    } : null;

    /// <summary>Whether a value is one of the <see cref="BarValues">situation codes</see> of the shipped CIUS-FR profile.</summary>
    public static bool IsBarValue(string? value) => value is not null && EInvoiceRuleData.Current.Set("france-bar-values").Contains(value.Trim());

    /// <summary>Whether a string is a SIREN number, that is, nine digits that pass the Luhn check (see also <see cref="IsSiret" />).</summary>
    public static bool IsSiren(string? siren) => siren is not null && siren.Length == 9 && AllDigits(siren) && Luhn(siren);

    /// <summary>Whether a string is a SIRET number of fourteen digits: those beginning '356000000' carry a digit sum divisible by five instead of the Luhn key.</summary>
    public static bool IsSiret(string? siret)
    {
        if (siret is null || siret.Length != 14 || !AllDigits(siret))
        {
            return false;
        }

        // For this prefix the digit sum must be a multiple of five. Every other SIRET must pass
        // the Luhn check over all fourteen digits.
        return siret.StartsWith("356000000", StringComparison.Ordinal)
            ? siret.Sum(static c => c - '0') % 5 == 0
            : Luhn(siret);
    }

    /// <summary>The electronic address of a French party at <see cref="RoutingScheme" />: the SIREN number, followed by '_' and the SIRET number with an optional routing code, or by a suffix. A <paramref name="routingCode" /> needs a <paramref name="siret" />, a <paramref name="suffix" /> excludes it, and both may hold letters, digits, '+', '-' and '.'.</summary>
    public static ElectronicAddress RoutingAddress(string siren, string? siret = null, string? routingCode = null, string? suffix = null)
    {
        ArgumentNullException.ThrowIfNull(siren);
        if (siren.Length != 9 || !AllDigits(siren))
        {
            throw new ArgumentException($"'{siren}' is not a SIREN number of nine digits.", nameof(siren));
        }

        // The SIRET is checked for shape and for starting with the SIREN, not for its check key.
        if (siret is not null && (siret.Length != 14 || !AllDigits(siret) || !siret.StartsWith(siren, StringComparison.Ordinal)))
        {
            throw new ArgumentException($"'{siret}' is not a SIRET number of fourteen digits that starts with the SIREN {siren}.", nameof(siret));
        }

        // A routing code only follows a SIRET, so one without a SIRET is rejected rather than
        // dropped.
        if (routingCode is not null && siret is null)
        {
            throw new ArgumentException("A routing code needs a SIRET number.", nameof(routingCode));
        }

        // SIRET and suffix are exclusive. Both would occupy the part after the first '_'.
        if (suffix is not null && siret is not null)
        {
            throw new ArgumentException("A suffix goes on a SIREN address, not on a SIRET address.", nameof(suffix));
        }

        // The parameter name travels with each text so the ArgumentException names the argument
        // that failed.
        foreach ((var text, var name) in new (string? Text, string Name)[] { (routingCode, nameof(routingCode)), (suffix, nameof(suffix)) })
        {
            // '_' is rejected even if IsAddressText allows it, because '_' separates the parts of
            // the address; a part holding one could not be split back.
            if (text is not null && (!FranceRules.IsAddressText(text) || text.Contains('_', StringComparison.Ordinal)))
            {
                throw new ArgumentException($"'{text}' may hold letters, digits, '+', '-' and '.' only.", name);
            }
        }

        // For example, SIREN 123456789, SIRET 12345678900011 and routing code ABC give
        // "123456789_12345678900011_ABC". SIREN 123456789 with suffix X gives "123456789_X", and a
        // bare SIREN stays as is.
        var value = siren;
        if (siret is not null)
        {
            value += "_" + siret;
            if (routingCode is not null)
            {
                value += "_" + routingCode;
            }
        }
        else if (suffix is not null)
        {
            value += "_" + suffix;
        }

        return new ElectronicAddress(value, RoutingScheme);
    }

    /// <summary>The identification of a France-registered party with its SIREN number (BT-30) (see also <see cref="SirenScheme" />).</summary>
    public static PartyIdentifier Siren(string siren) => new(siren, SirenScheme);

    /// <summary>The identification of a France-registered party with its SIRET number (BT-29) (see also <see cref="SiretScheme" />).</summary>
    public static PartyIdentifier Siret(string siret) => new(siret, SiretScheme);

    /// <summary>The note reporting a <see cref="BarValues">situation code</see> on an invoice (see also <see cref="BarSubject" />).</summary>
    public static InvoiceNote BarNote(string value)
    {
        // A null value fails IsBarValue, so it raises ArgumentException, not
        // ArgumentNullException. A value with surrounding spaces passes.
        if (!IsBarValue(value))
        {
            throw new ArgumentException($"'{value}' is not a BAR value; use one of {string.Join(", ", BarValues)}.", nameof(value));
        }

        // The trimmed value is stored, matching the trimmed comparison in IsBarValue.
        return new InvoiceNote(value.Trim(), BarSubject);
    }

    /// <summary>The notes stating the payment conditions of an invoice issued in France: the indemnity for recovery costs (<see cref="RecoveryFeeSubject" />), the late payment penalties (<see cref="LatePaymentInterestSubject" />) and the cash discount (<see cref="CashDiscountSubject" />), each with a default French text when not given.</summary>
    public static IReadOnlyList<InvoiceNote> PaymentNotes(string? recoveryFee = null, string? latePaymentInterest = null, string? cashDiscount = null) =>
    [
        new(recoveryFee ?? "Indemnité forfaitaire pour frais de recouvrement en cas de retard de paiement : 40 EUR.", RecoveryFeeSubject),
        new(latePaymentInterest ?? "Pénalités de retard : trois fois le taux d'intérêt légal.", LatePaymentInterestSubject),
        new(cashDiscount ?? "Pas d'escompte pour paiement anticipé (néant).", CashDiscountSubject),
    ];

    /// <summary>Writes an invoice as the XML of the French electronic invoicing, under the chosen French profile, optionally validating it.</summary>
    [LicensedFeature(LicensedFeature.EInvoicing)]
    public static byte[] Write(Invoice invoice, FranceProfile profile = FranceProfile.CiusFr, EInvoiceSyntax syntax = EInvoiceSyntax.Cii, bool validate = true)
    {
        // The license is checked before the invoice or profile is looked at.
        License.Require(LicensedFeature.EInvoicing);

        // ProfileDefinition throws ArgumentOutOfRangeException for any value other than CiusFr or
        // ExtendedCtcFr.
        return EInvoiceXml.Write(invoice, ProfileDefinition(profile), syntax, validate);
    }

    /// <summary>The definition of a French profile.</summary>
    public static EInvoiceProfileDefinition ProfileDefinition(FranceProfile profile) => profile switch
    {
        FranceProfile.CiusFr => CiusFr,
        FranceProfile.ExtendedCtcFr => ExtendedCtcFr,
        _ => throw new ArgumentOutOfRangeException(nameof(profile), profile, "The French profile is CiusFr or ExtendedCtcFr."),
    };

    /// <summary>Validates an invoice against the French rules: EN 16931 under CIUS-FR, Extended under Extended CTC FR, any other profile with its own rule packs and the French ones.</summary>
    [LicensedFeature(LicensedFeature.EInvoicing)]
    public static EInvoiceValidationResult Validate(Invoice invoice, Document.EInvoiceProfile profile = Document.EInvoiceProfile.EN16931, EInvoiceValidationMode mode = EInvoiceValidationMode.Writing, EInvoiceValidationOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);

        return ValidateCore(invoice, profile, mode, options, null);
    }

    /// <summary>Validates a French electronic invoice as read: the invoice under its own profile (EN 16931 when none is declared), together with the reference checks of its XML and the French XML rules.</summary>
    [LicensedFeature(LicensedFeature.EInvoicing)]
    public static EInvoiceValidationResult Validate(EInvoiceXmlDocument document, EInvoiceValidationOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(document);

        // A document without a declared profile is checked as EN 16931, that is, under CIUS-FR,
        // and always in Reading mode.
        var values = ValidateCore(document.Invoice, document.Profile ?? Document.EInvoiceProfile.EN16931, EInvoiceValidationMode.Reading, options, document.Syntax);
        // When the XML reference rules ran, their verdicts replace any invoice-level violations of
        // the same rules. The XML findings are passed through the result's rule packs, so each
        // rule is reported once.
        if (document.XmlRules.Overlaps(CiiReferenceRules.Rules))
        {
            values = new EInvoiceValidationResult(values.Profile,
                [.. values.Violations.Where(v => !CiiReferenceRules.Rules.Contains(v.Rule)), .. EInvoiceValidator.ApplyRulePacks([.. document.XmlViolations.Where(v => CiiReferenceRules.Rules.Contains(v.Rule))], values.RulePacks, options?.RulePacks ?? EInvoiceRulePackRegistry.Default)],
                values.RulePacks, values.UncoveredRulePacks, values.RulePackNotice);
        }

        // Null means the French XML rules did not run on this document, and the result is returned
        // unchanged.
        var franceRules = document.FranceXmlViolations;
        return franceRules is null ? values : FranceXmlRules.Merge(values, franceRules, options);
    }

    private static EInvoiceValidationResult ValidateCore(Invoice invoice, Document.EInvoiceProfile profile, EInvoiceValidationMode mode, EInvoiceValidationOptions? options, EInvoiceSyntax? syntax)
    {
        // These two profiles are rejected outright rather than checked with the French rule pack
        // appended.
        if (profile is Document.EInvoiceProfile.XRechnungBasic or Document.EInvoiceProfile.OrderX)
        {
            throw new ArgumentException($"{EInvoiceProfiles.ConformanceLevel(profile)} is not a profile of the French reform; check the invoice as EN 16931 (cius-fr) or EXTENDED (extended-ctc-fr).", nameof(profile));
        }

        // EN 16931 and Extended are checked under their French definitions, with the French rule
        // packs those definitions carry.
        if (profile == Document.EInvoiceProfile.EN16931)
        {
            return EInvoiceValidator.Validate(invoice, CiusFr, mode, options, syntax);
        }

        if (profile == Document.EInvoiceProfile.Extended)
        {
            return EInvoiceValidator.Validate(invoice, ExtendedCtcFr, mode, options, syntax);
        }

        // Any other profile keeps its own rule packs, with "france" appended last and the country
        // fixed to FR.
        var rulePacks = EInvoiceProfileRegistry.Default.Get(profile).RulePacks.Append("france").ToArray();
        return EInvoiceValidator.ValidateCore(invoice, profile, rulePacks, CountryCode, mode, options, syntax);
    }

    /// <summary>
    /// A billing frame in BT-23, a BAR note or a seller in France or Monaco is enough. The country
    /// code is trimmed and upper-cased first, so " fr" counts, and a missing seller or address does
    /// not.
    /// </summary>
    internal static bool HasFrenchContent(Invoice invoice) =>
        IsBillingFrame(invoice.BusinessProcess)
        || FranceRules.BarOf(invoice) is not null
        || invoice.Seller?.Address?.CountryCode?.Trim().ToUpperInvariant() is CountryCode or MonacoCountryCode;

    private static bool AllDigits(string text)
    {
        foreach (var character in text)
        {
            // char.IsAsciiDigit admits '0' to '9' only, so full-width or other Unicode digits
            // fail. An empty string passes, and the length checks of the callers decide then.
            if (!char.IsAsciiDigit(character))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Digits are walked from the right, doubling every second one. Subtracting 9 from a doubled
    /// digit above 9 equals summing its two digits. For "18", 8 plus 1 doubled gives 10, which
    /// passes.
    /// </summary>
    private static bool Luhn(string digits)
    {
        var sum = 0;
        var doubled = false;
        for (var position = digits.Length - 1; position >= 0; position--)
        {
            var digit = digits[position] - '0';
            if (doubled)
            {
                digit *= 2;
                if (digit > 9)
                {
                    digit -= 9;
                }
            }

            sum += digit;
            doubled = !doubled;
        }

        return sum % 10 == 0;
    }

    /// <summary>
    /// The first key date with the exact name wins. When there is none, the call throws rather than
    /// returning a default date.
    /// </summary>
    private static DateOnly ShippedKeyDate(string name) =>
        EInvoiceProfileRegistry.Default.Get(CiusFrProfileId).KeyDates.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.Ordinal)) is { } keyDate
        ? keyDate.Date
        : throw new InvalidOperationException($"The shipped profile '{CiusFrProfileId}' has no key date '{name}'.");
}
