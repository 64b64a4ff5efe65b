namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// A requirement of the German turnover tax law on the invoice, deduced from its
/// content, with its wording in German, English and optionally French.
/// </summary>
public sealed record UStGFinding(
    /// <summary>The provision of the law the requirement stems from.</summary>
    string Provision,

    /// <summary>What the requirement states, in technical terms.</summary>
    string Terms,

    /// <summary>The requirement in the law's own wording, German.</summary>
    string German,

    /// <summary>The same requirement in English.</summary>
    string English)
{
    /// <summary>The same requirement in French, empty when there is none.</summary>
    public string French { get; init; } = string.Empty;

    /// <summary>The requirement in the wording of a report language.</summary>
    public string Text(EInvoiceReportLanguage language) => language switch
    {
        EInvoiceReportLanguage.German => German,
        EInvoiceReportLanguage.French when French.Length > 0 => French,
        _ => English,
    };

    /// <summary>
    /// Always English, whatever report language is chosen. Text falls back to English likewise when
    /// the French wording is empty.
    /// </summary>
    public override string ToString() => $"{Provision} ({Terms}): {English}";
}
