namespace Garrarix.Pdf.Templates;

/// <summary>Whether a template's e-invoice profile comes from the invoice data rather than the template.</summary>
internal enum EInvoiceDataProfile
{
    /// <summary>The template fixes the profile, or declares no e-invoice.</summary>
    None,
    /// <summary><c>einvoice="data"</c>: the data must name the profile.</summary>
    Required,
    /// <summary><c>einvoice="auto"</c>: the data names the profile, else EN 16931 is used.</summary>
    Optional,
}
