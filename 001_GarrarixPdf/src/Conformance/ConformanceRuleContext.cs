using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// What a single conformance rule sees of the validation run: the file, its pages,
/// and a way to report failed requirements and recommendations.
/// </summary>
public sealed class ConformanceRuleContext
{
    private readonly ValidationRun _run;
    private readonly IConformanceRule _rule;

    internal ConformanceRuleContext(ValidationRun run, IConformanceRule rule)
    {
        _run = run;
        _rule = rule;
    }

    public PdfFile File => _run.File;

    public IReadOnlyList<PdfDictionary> Pages => _run.PageDictionaries;

    /// <summary>
    /// Always reported, regardless of IncludeRecommendations. Throws on a null or empty clause or
    /// message.
    /// </summary>
    public void Fail(string clause, string message, int? page = null, PdfObjectId? objectRef = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(clause);
        ArgumentException.ThrowIfNullOrEmpty(message);
        _run.Report(_rule.Standard, clause, _rule.Id, message, page, objectRef, ValidationSeverity.Requirement);
    }

    public bool IncludeRecommendations => _run.IncludeRecommendations;

    /// <summary>Reported only when the run includes recommendations.</summary>
    public void Recommend(string clause, string message, int? page = null, PdfObjectId? objectRef = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(clause);
        ArgumentException.ThrowIfNullOrEmpty(message);
        // Arguments are checked before this, so a bad call throws even when recommendations are
        // off.
        if (_run.IncludeRecommendations)
            _run.Report(_rule.Standard, clause, _rule.Id, message, page, objectRef, ValidationSeverity.Recommendation);
    }
}
