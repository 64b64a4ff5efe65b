namespace Garrarix.Pdf.EInvoice;

/// <summary>How serious a finding of a validation is.</summary>
public enum EInvoiceSeverity
{
    /// <summary>A recommendation the invoice does not follow.</summary>
    Warning,

    /// <summary>A rule the invoice breaks.</summary>
    Error,

    /// <summary>A rule whose breach makes the invoice invalid.</summary>
    Fatal,
}
