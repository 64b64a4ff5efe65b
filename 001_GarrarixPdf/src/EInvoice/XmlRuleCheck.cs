namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// One finding of the checks on the raw XML: either a violation found as it stands, or a code whose code list
/// is only known once the rule packs that apply are, checked then.
/// </summary>
internal sealed class XmlRuleCheck
{
    /// <summary>A violation found as it stands.</summary>
    public XmlRuleCheck(string rule, EInvoiceRuleViolation violation)
    {
        Rule = rule;
        Violation = violation;
    }

    /// <summary>A code to check against the code list <paramref name="list"/> of the rule packs that apply.</summary>
    public XmlRuleCheck(string rule, string list, string code, string subject)
    {
        Rule = rule;
        List = list;
        Code = code;
        Subject = subject;
    }

    /// <summary>The rule the finding falls under.</summary>
    public string Rule { get; }

    /// <summary>The violation of a finding found as it stands; null for a code check.</summary>
    public EInvoiceRuleViolation? Violation { get; }

    /// <summary>The name of the code list a code check looks in.</summary>
    public string? List { get; }

    /// <summary>The code a code check looks for.</summary>
    public string? Code { get; }

    /// <summary>What the code stands in, such as an element's name.</summary>
    public string? Subject { get; }

    /// <summary>How many times the same code stood in the same subject.</summary>
    public int Count { get; set; } = 1;

    /// <summary>The violation this finding gives with the code lists of <paramref name="data"/>; null for a code the list holds.</summary>
    public EInvoiceRuleViolation? Evaluate(EInvoiceRuleData data)
    {
        if (Violation is not null) return Violation;
        if (data.TryList(List!) is { } codes && codes.Contains(Code!, StringComparer.Ordinal)) return null;
        string times = Count > 1 ? $" ({Count} times)" : string.Empty;
        return new EInvoiceRuleViolation(Rule, EInvoiceSeverity.Fatal,
            $"The code '{Code}' of {Subject} is not in the code list {List}{times}.");
    }
}
