namespace Garrarix.Pdf.Conformance;

/// <summary>
/// What a conformance validation run checks: a combination of built-in
/// <see cref="ConformanceStandard"/>s and/or custom <see cref="IConformanceRule"/>s.
/// </summary>
public sealed record ValidationProfile
{
    /// <summary>The standards to validate against.</summary>
    public required IReadOnlyList<ConformanceStandard> Standards { get; init; }

    /// <summary>Additional custom rules run alongside the built-in set.</summary>
    public IReadOnlyList<IConformanceRule> Custom { get; init; } = [];

    /// <summary>
    /// Maximum recorded failures per rule before that rule stops for the run —
    /// <see cref="ValidationReport.IsTruncated"/> tells a caller findings were omitted.
    /// Defaults to 100.
    /// </summary>
    public int MaxFailuresPerRule { get; init; } = 100;

    /// <summary>
    /// Whether advisory findings are recorded in the report. Defaults to
    /// <see langword="true"/> — they never affect <see cref="ValidationReport.IsValid"/>;
    /// set <see langword="false"/> to omit them.
    /// </summary>
    public bool IncludeRecommendations { get; init; } = true;
}
