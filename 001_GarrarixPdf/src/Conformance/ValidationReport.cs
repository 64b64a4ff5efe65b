using System.Linq;
using System.Text;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// The result of a conformance validation run. <see cref="IsValid"/> is
/// <see langword="true"/> only when no <see cref="ValidationSeverity.Requirement"/>
/// failure was found — advisory findings (see <see cref="ValidationFailure.IsRecommendation"/>)
/// are reported in <see cref="Failures"/> but do not break conformance.
/// </summary>
public sealed class ValidationReport
{
    /// <summary>
    /// This can only be true when IsTruncated is also true. It picks between the "truncated" and
    /// "recommendations truncated" wording in ToString.
    /// </summary>
    private readonly bool _truncatedRequirements;

    /// <summary>
    /// If truncatedRequirements is left at its default of true, any truncation is reported as
    /// "truncated".
    /// </summary>
    internal ValidationReport(
        IReadOnlyList<string> standards,
        IReadOnlyList<ValidationFailure> failures,
        bool truncated,
        bool truncatedRequirements = true)
    {
        Standards = standards;
        Failures = failures;
        IsTruncated = truncated;
        // `IsTruncated` is the any-rule flag; this is the requirement-rules-only view.
        _truncatedRequirements = truncated && truncatedRequirements;
    }

    /// <summary>The display names of the standards that were validated against.</summary>
    public IReadOnlyList<string> Standards { get; }

    /// <summary>Every finding; empty when the document conforms.</summary>
    public IReadOnlyList<ValidationFailure> Failures { get; }

    /// <summary>
    /// <see langword="true"/> when no <see cref="ValidationSeverity.Requirement"/> failure
    /// was found; <see cref="ValidationSeverity.Recommendation"/> findings do not flip
    /// this.
    /// </summary>
    public bool IsValid => !Failures.Any(f => f.Severity == ValidationSeverity.Requirement);

    /// <summary>
    /// <see langword="true"/> when any rule hit
    /// <see cref="ValidationProfile.MaxFailuresPerRule"/> and stopped early — the cap
    /// applies per rule, so other rules may have still run to completion.
    /// </summary>
    public bool IsTruncated { get; }

    /// <summary>The subset of <see cref="Failures"/> attributed to one standard's name.</summary>
    public IEnumerable<ValidationFailure> For(ConformanceStandard standard)
    {
        ArgumentNullException.ThrowIfNull(standard);
        // This uses exact string equality on the name, so findings labelled under any other
        // Standard string are excluded.
        return Failures.Where(f => f.Standard == standard.Name);
    }

    public override string ToString()
    {
        string names = string.Join(", ", Standards);
        // An empty report returns early with no truncation note and no listing.
        if (Failures.Count == 0)
        {
            return $"Conforms to {names}.";
        }
        var sb = new StringBuilder();
        // A valid report with findings holds only recommendations, so the whole count is advisory.
        if (IsValid)
        {
            sb.Append("Conforms to ").Append(names)
              .Append(", with ").Append(Failures.Count).Append(" recommendation(s) not met");
        }
        else
        {
            // For example, 5 failures with 2 advisory reads "3 failure(s), 2 recommendation(s) not
            // met".
            int advisory = Failures.Count(f => f.IsRecommendation);
            sb.Append("Does not conform to ").Append(names)
              .Append(": ").Append(Failures.Count - advisory).Append(" failure(s)");
            if (advisory > 0)
            {
                sb.Append(", ").Append(advisory).Append(" recommendation(s) not met");
            }
        }
        // When a requirement rule hit the cap we report "truncated"; otherwise a
        // truncation came from recommendation rules only.
        sb.Append(_truncatedRequirements ? ", truncated"
            : IsTruncated ? ", recommendations truncated" : string.Empty).Append('.');
        // Each finding goes on its own line in stored order, formatted by
        // ValidationFailure.ToString.
        foreach (ValidationFailure failure in Failures)
        {
            sb.Append('\n').Append(failure);
        }
        return sb.ToString();
    }
}
