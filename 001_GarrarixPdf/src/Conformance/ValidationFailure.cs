using System.Globalization;
using System.Text;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// A single finding from conformance validation, citing the standards clause the rule
/// checks and, when the offending object is identifiable, its 1-based page number and
/// its object reference (so a failure can be located in the document).
/// </summary>
public sealed record ValidationFailure(
    string Standard,
    string Clause,
    string Rule,
    string Message,
    int? Page = null,
    PdfObjectId? ObjectRef = null)
{
    /// <summary>
    /// How strong a violation is. A <see cref="ValidationSeverity.Requirement"/> breaks
    /// conformance; a <see cref="ValidationSeverity.Recommendation"/> is advisory.
    /// </summary>
    public ValidationSeverity Severity { get; init; }

    /// <summary>
    /// <see langword="true"/> when this is an advisory recommendation rather than a
    /// requirement — <see cref="ValidationReport.IsValid"/> ignores such findings.
    /// </summary>
    public bool IsRecommendation => Severity == ValidationSeverity.Recommendation;

    /// <summary>
    /// Fields are joined in a fixed order, and the invariant culture keeps the text the same on
    /// every machine. For example, a finding with only a page set renders as "S C (R): M page 3
    /// [recommendation]".
    /// </summary>
    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture, $"{Standard} {Clause} ({Rule}): {Message}");
        // Page and ObjectRef are each appended only when set, so a finding with neither ends right
        // after the message.
        if (Page is { } page)
        {
            sb.Append(CultureInfo.InvariantCulture, $" page {page}");
        }
        if (ObjectRef is { } id)
        {
            sb.Append(CultureInfo.InvariantCulture, $" obj {id}");
        }
        if (IsRecommendation)
        {
            sb.Append(" [recommendation]");
        }
        return sb.ToString();
    }
}
