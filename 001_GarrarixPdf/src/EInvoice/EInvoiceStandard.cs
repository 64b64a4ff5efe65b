namespace Garrarix.Pdf.EInvoice;

/// <summary>The standards an e-invoice conforms to.</summary>
public enum EInvoiceStandard
{
    /// <summary>EN 16931-1, the European core invoice.</summary>
    En16931,

    /// <summary>Factur-X.</summary>
    FacturX,

    /// <summary>ZUGFeRD 1.</summary>
    Zugferd1,

    /// <summary>XRechnung.</summary>
    XRechnung,

    /// <summary>Peppol BIS Billing.</summary>
    Peppol,
}
