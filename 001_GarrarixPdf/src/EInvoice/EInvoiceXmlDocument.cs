using System.Collections.Concurrent;
using System.Xml.Serialization;
using Garrarix.Pdf;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The invoice read back out of an e-invoice XML document — the XML counterpart to
/// <see cref="EInvoiceAttachment"/>, for a document held as plain XML rather than embedded in a PDF.
/// </summary>
/// <param name="Invoice">The invoice.</param>
/// <param name="Syntax">The XML syntax that arrived.</param>
/// <param name="Standard">The data standard the parser modelled.</param>
/// <param name="Profile">
/// The semantic profile the document declares, when it declares one this library knows. Independent of
/// <paramref name="GuidelineId"/>.
/// </param>
/// <param name="GuidelineId">
/// The raw customization identifier the document declared, whether or not it was recognized as a known
/// profile.
/// </param>
public sealed record EInvoiceXmlDocument(
    Invoice Invoice,
    EInvoiceSyntax Syntax,
    EInvoiceStandard Standard,
    EInvoiceProfile? Profile,
    string? GuidelineId)
{
    /// <summary>
    /// Findings about the document that are not errors.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>
    /// The fields the document had populated that bound no term of the standard, and so cannot survive.
    /// </summary>
    public IReadOnlyList<EInvoiceTermLoss> UnreadTerms { get; init; } = [];

    /// <summary>
    /// The profile the document's <see cref="GuidelineId"/> identified, when it identified one.
    /// <see langword="null"/> when no profile was recognized at all.
    /// </summary>
    public EInvoiceProfileDefinition? ProfileDefinition { get; init; }

    /// <summary>The unrecognized-profile warning, reported as a finding by <see cref="Validate()"/>.</summary>
    internal string? ProfileWarning { get; init; }

    /// <summary>
    /// Identifiers of rules that are not checked here; <see cref="Validate()"/> reports no finding for them.
    /// </summary>
    public IReadOnlySet<string> UncheckedRules { get; init; } = new HashSet<string>();

    /// <summary>
    /// Structural problems the shape of the document cannot express as rule checks.
    /// </summary>
    public IReadOnlyList<EInvoiceRuleViolation> SchemaViolations { get; init; } = [];

    /// <summary>Raw-document constraints checked while the XML is still available.</summary>
    internal IReadOnlyList<EInvoiceRuleViolation> XmlViolations { get; init; } = [];

    /// <summary>Supplemental checks evaluated from the raw document.</summary>
    internal XmlRuleChecks XmlChecks { get; init; } = XmlRuleChecks.Empty;

    /// <summary>
    /// Rules answered from the raw document; the model validator's findings for these are dropped
    /// in Validate, so even a nonempty set with no findings leads to a rebuilt result.
    /// </summary>
    internal IReadOnlySet<string> XmlRules { get; init; } = new HashSet<string>();

    internal IReadOnlyList<EInvoiceRuleViolation>? FranceXmlViolations => FranceXmlCheck?.Value;
    /// <summary>
    /// Deferred so the check runs only on first read of FranceXmlViolations; null means no check is
    /// attached and that property is null too.
    /// </summary>
    internal Lazy<IReadOnlyList<EInvoiceRuleViolation>>? FranceXmlCheck { get; init; }
    /// <summary>
    /// Reads IsValueCreated only, so asking whether the check ran never runs it.
    /// </summary>
    internal bool FranceXmlChecked => FranceXmlCheck?.IsValueCreated ?? false;

    /// <summary>
    /// Checks the invoice against its profile and the business rules of its standard.
    /// </summary>
    [LicensedFeature(LicensedFeature.EInvoicing)]
    public EInvoiceValidationResult Validate() => Validate(null);

    /// <summary>Validates with explicit validation options.</summary>
    [LicensedFeature(LicensedFeature.EInvoicing)]
    public EInvoiceValidationResult Validate(EInvoiceValidationOptions? options)
    {
        var definition = ProfileDefinition;
        // The recognized definition is used only when it matches the declared profile; otherwise
        // the declared profile applies, or EN16931 when none was declared.
        var result = definition is not null && Profile == definition.BaseProfile
            ? EInvoiceValidator.Validate(Invoice, definition, EInvoiceValidationMode.Reading, options, Syntax)
            : EInvoiceValidator.Validate(Invoice, Profile ?? EInvoiceProfile.EN16931,
                EInvoiceValidationMode.Reading, options);
        // The same pack registry must serve both the usage data here and ApplyRulePacks below.
        var pack = options?.RulePacks ?? EInvoiceRulePackRegistry.Default;
        var usageViolations = XmlChecks.Evaluate(pack.DataFor(result.RulePacks));

        // Nothing to merge, so the validator's result is returned as is.
        if (UncheckedRules.Count == 0 && SchemaViolations.Count == 0 && usageViolations.Count == 0
            && XmlViolations.Count == 0 && XmlRules.Count == 0
            && ProfileWarning is null)
            return result;

        // Taken from the result, not Profile, because Profile may be null when EN16931 was
        // assumed.
        var profile = result.Profile;
        var findings = new List<EInvoiceRuleViolation>();
        if (ProfileWarning is not null)
            findings.Add(new EInvoiceRuleViolation("GARRARIX-PROFILE", EInvoiceSeverity.Warning, ProfileWarning));
        // Schema findings are never filtered by UncheckedRules and never pass through the rule
        // packs.
        foreach (var v in SchemaViolations) findings.Add(v);
        // Unchecked rules are removed before the packs are applied, so a pack never sees them.
        findings.AddRange(EInvoiceValidator.ApplyRulePacks(usageViolations.Concat(XmlViolations)
            .Where(v => !UncheckedRules.Contains(v.Rule)).ToList(), result.RulePacks, pack));
        // Validator findings for XmlRules are dropped, leaving those rules to the raw-document
        // findings above.
        findings.AddRange(result.Violations.Where(v => !UncheckedRules.Contains(v.Rule) && !XmlRules.Contains(v.Rule)));
        return new EInvoiceValidationResult(
            profile,
            new ArrayEquatableList<EInvoiceRuleViolation>(findings),
            result.RulePacks, result.UncoveredRulePacks, result.RulePackNotice);
    }
}

/// <summary>
/// An e-invoice XML document that is not well-formed XML, or that a strict carrier does not recognize as
/// an e-invoice.
/// </summary>
public sealed class EInvoiceFormatException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="EInvoiceFormatException"/> class.</summary>
    public EInvoiceFormatException() { }

    /// <summary>Initializes a new instance of the <see cref="EInvoiceFormatException"/> class.</summary>
    public EInvoiceFormatException(string message) : base(message) { }

    /// <summary>Initializes a new instance of the <see cref="EInvoiceFormatException"/> class.</summary>
    public EInvoiceFormatException(string message, Exception innerException) : base(message, innerException) { }
}
