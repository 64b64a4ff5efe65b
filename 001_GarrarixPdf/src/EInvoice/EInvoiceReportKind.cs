namespace Garrarix.Pdf.EInvoice;

/// <summary>What a report tells of.</summary>
public enum EInvoiceReportKind
{
    /// <summary>The findings of a validation.</summary>
    Validation,

    /// <summary>The findings of a conversion.</summary>
    Conversion,
}
