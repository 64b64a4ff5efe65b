namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// A single validation finding: its rule identifier, severity, text and message, with an
/// optional localized message.
/// </summary>
public sealed record EInvoiceReportEntry(
    string Rule,
    EInvoiceSeverity Severity,
    string Text,
    string Message)
{
    /// <summary>The localized message, or <see cref="Message"/> when none is set.</summary>
    public string LocalizedMessage { get => field ?? Message; init; }
}
