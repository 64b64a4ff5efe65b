namespace Garrarix.Pdf.EInvoice;

/// <summary>The findings of the checks on the raw XML, with the count of those left out past the cap.</summary>
internal sealed class XmlRuleChecks(IReadOnlyList<XmlRuleCheck> checks, int more)
{
    /// <summary>No findings.</summary>
    public static XmlRuleChecks Empty { get; } = new([], 0);

    /// <summary>The findings kept.</summary>
    public IReadOnlyList<XmlRuleCheck> Checks { get; } = checks;

    /// <summary>The findings past the cap, counted only.</summary>
    public int More { get; } = more;

    /// <summary>The violations of the findings with the code lists of <paramref name="data"/>, and one more that counts those past the cap.</summary>
    public IReadOnlyList<EInvoiceRuleViolation> Evaluate(EInvoiceRuleData data)
    {
        var violations = new List<EInvoiceRuleViolation>();
        foreach (var check in Checks)
            if (check.Evaluate(data) is { } violation)
                violations.Add(violation);
        if (More > 0)
            violations.Add(new EInvoiceRuleViolation("GARRARIX-MORE", EInvoiceSeverity.Fatal,
                $"{More} more required terms are missing; only the first 50 are listed."));
        return violations;
    }
}
