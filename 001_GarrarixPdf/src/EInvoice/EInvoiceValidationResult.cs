using System.Text;
using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Options for validating e-invoice documents against rule packs.
/// </summary>
public sealed record EInvoiceValidationOptions
{
    /// <summary>The default options.</summary>
    public static EInvoiceValidationOptions Default { get; } = new();

    /// <summary>Registry of rule packs.</summary>
    public EInvoiceRulePackRegistry? RulePacks { get; init; }

    /// <summary>
    /// Versions of rule packs to use when checking, keyed by rule pack id.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Pins { get; init; }

    /// <summary>Date against which the document is validated.</summary>
    public DateOnly? Date { get; init; }
}

/// <summary>
/// A violation of the e-invoice rules.
/// </summary>
public sealed record EInvoiceRuleViolation(string Rule, EInvoiceSeverity Severity, string Message)
{
    /// <summary>
    /// Only warnings get a label, so fatal violations print as "[R1] msg" and warnings as "[R1]
    /// warning: msg".
    /// </summary>
    public override string ToString() => $"[{Rule}] {(Severity == EInvoiceSeverity.Warning ? "warning: " : string.Empty)}{Message}";
}

/// <summary>
/// Result of validating an electronic invoice.
/// </summary>
public sealed class EInvoiceValidationResult
{
    internal EInvoiceValidationResult(
        EInvoiceProfile profile,
        IReadOnlyList<EInvoiceRuleViolation> violations,
        IReadOnlyList<EInvoiceRulePack>? rulePacks = null,
        IReadOnlyList<EInvoiceRulePack>? uncoveredRulePacks = null,
        string? rulePackNotice = null)
    {
        Profile = profile;
        Violations = violations;
        // Missing lists become empty arrays so callers never need a null check.
        RulePacks = rulePacks ?? Array.Empty<EInvoiceRulePack>();
        UncoveredRulePacks = uncoveredRulePacks ?? Array.Empty<EInvoiceRulePack>();
        RulePackNotice = rulePackNotice;
    }

    /// <summary>
    /// The profile the electronic invoice was checked against.
    /// </summary>
    public EInvoiceProfile Profile { get; }

    /// <summary>
    /// Violations found.
    /// </summary>
    public IReadOnlyList<EInvoiceRuleViolation> Violations { get; }

    /// <summary>
    /// The rule packs applicable to the document.
    /// </summary>
    public IReadOnlyList<EInvoiceRulePack> RulePacks { get; }

    /// <summary>
    /// The applicable rule packs whose rules have not been checked when validating.
    /// </summary>
    public IReadOnlyList<EInvoiceRulePack> UncoveredRulePacks { get; }

    /// <summary>
    /// Information of what part of a rule pack the validation takes into account.
    /// </summary>
    public string? RulePackNotice { get; }

    /// <summary>
    /// Violations that invalidate the document (severity "fatal").
    /// </summary>
    public IEnumerable<EInvoiceRuleViolation> Errors => Violations.Where(v => v.Severity == EInvoiceSeverity.Fatal);

    /// <summary>
    /// Violations that are warnings (severity "warning") they do not invalidate the document.
    /// </summary>
    public IEnumerable<EInvoiceRuleViolation> Warnings => Violations.Where(v => v.Severity == EInvoiceSeverity.Warning);

    /// <summary>
    /// Whether the document passed the validation
    /// (warnings do not invalidate a document).
    /// </summary>
    public bool IsValid => !Errors.Any();

    /// <summary>
    /// Warnings never cause a throw; only fatal violations do.
    /// </summary>
    public void ThrowIfInvalid()
    {
        if (!IsValid)
        {
            throw new EInvoiceValidationException(this);
        }
    }

    public override string ToString()
    {
        var builder = new StringBuilder();
        // "valid" appears only when there are no violations at all; a warnings-only result still
        // prints "0 error(s), 2 warning(s)" and its list, though IsValid is true.
        if (Violations.Count == 0)
        {
            // Invariant culture keeps the summary from changing with the current culture.
            builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"{EInvoiceProfiles.ConformanceLevel(Profile)}: valid");
        }
        else
        {
            builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"{EInvoiceProfiles.ConformanceLevel(Profile)}: {Errors.Count()} error(s), {Warnings.Count()} warning(s)");
            foreach (var violation in Violations)
            {
                // A literal '\n' keeps the summary identical on every platform.
                builder.Append('\n').Append(violation);
            }
        }

        if (RulePackNotice is not null)
        {
            builder.Append('\n').Append(RulePackNotice);
        }
        return builder.ToString();
    }
}

/// <summary>
/// An invoice that does not comply with its regulatory profile.
/// </summary>
public sealed class EInvoiceValidationException : Exception
{
    public EInvoiceValidationException() : this("The e-invoice is not valid.")
    {
    }

    public EInvoiceValidationException(string message) : base(message)
    {
        // Message-only constructors attach an empty EN16931 result so Result is never null, even
        // though that result reports IsValid as true.
        Result = new EInvoiceValidationResult(EInvoiceProfile.EN16931, Array.Empty<EInvoiceRuleViolation>());
    }

    public EInvoiceValidationException(string message, Exception innerException) : base(message, innerException)
    {
        Result = new EInvoiceValidationResult(EInvoiceProfile.EN16931, Array.Empty<EInvoiceRuleViolation>());
    }

    /// <summary>
    /// Describe runs as the base constructor argument, so a null result throws
    /// ArgumentNullException before the exception exists and Result is never null.
    /// </summary>
    public EInvoiceValidationException(EInvoiceValidationResult result) : base(Describe(result))
    {
        Result = result;
    }

    /// <summary>
    /// The full result of the validation.
    /// </summary>
    public EInvoiceValidationResult Result { get; }

    private static string Describe(EInvoiceValidationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Only fatal errors go into the message; warnings stay reachable through Result.
        return $"The e-invoice breaks {result.Errors.Count()} rule(s) of {EInvoiceProfiles.ConformanceLevel(result.Profile)}: "
            + string.Join("; ", result.Errors.Select(e => e.ToString()));
    }
}
