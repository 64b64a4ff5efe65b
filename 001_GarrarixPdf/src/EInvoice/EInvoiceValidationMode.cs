namespace Garrarix.Pdf.EInvoice;

/// <summary>When an invoice is validated: as it is read, or before it is written.</summary>
public enum EInvoiceValidationMode
{
    /// <summary>While an invoice is read.</summary>
    Reading,

    /// <summary>Before an invoice is written.</summary>
    Writing,
}
