namespace Garrarix.Pdf.Tools;

/// <summary>A preflight finding: the rule, its message and the page it concerns, if any.</summary>
public sealed record PdfPreflightFinding(
    string Rule,
    string Message,
    int? PageNumber)
{
    /// <summary>
    /// Only a null PageNumber drops the page part; zero still prints.
    /// </summary>
    public override string ToString() =>
        PageNumber is { } number ? $"{Rule} (page {number}): {Message}" : $"{Rule}: {Message}";
}
