/*
 * Defines an exception whose message names the report's standards and lists its failures, capped
 * at ListedInMessage.
 */
namespace Garrarix.Pdf.Conformance;

/// <summary>Thrown for a file that does not conform to the requested standards.</summary>
public sealed class PdfConformanceException(ValidationReport report) : Exception(Describe(report))
{
    private const int ListedInMessage = 10;

    public ValidationReport Report { get; } = report;
    public IReadOnlyList<ValidationFailure> Failures => Report.Failures;

    private static string Describe(ValidationReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // With 13 failures, the first 10 each appear on their own line indented two spaces,
        // followed by "... and 3 more".
        var listed = report.Failures.Take(ListedInMessage).Select(f => $"  {f}");
        var more = report.Failures.Count > ListedInMessage ? $"\n  ... and {report.Failures.Count - ListedInMessage} more" : string.Empty;
        return $"The file does not conform to {string.Join(", ", report.Standards)}:\n{string.Join('\n', listed)}{more}";
    }
}
