namespace Garrarix.Pdf.EInvoice;

/// <summary>How the content of a Peppol envelope is carried.</summary>
public enum PeppolEnvelopeContentKind
{
    /// <summary>As text.</summary>
    Text,

    /// <summary>As base64 binary.</summary>
    Binary,
}
