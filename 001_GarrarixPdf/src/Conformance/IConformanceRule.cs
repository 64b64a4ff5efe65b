namespace Garrarix.Pdf.Conformance;

/// <summary>
/// A check of the caller's own that runs beside a standard's rules and reports through the same
/// validation report.
/// </summary>
public interface IConformanceRule
{
    /// <summary>The rule's identifier, as the report names it.</summary>
    string Id { get; }

    /// <summary>The name of the standard, or house rule set, the rule belongs to.</summary>
    string Standard { get; }

    /// <summary>Checks the file, reporting each failure through <paramref name="context"/>.</summary>
    void Check(ConformanceRuleContext context);
}
