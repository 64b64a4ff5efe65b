namespace Garrarix.Pdf.Signatures;

/// <summary>
/// The format of a signature outside a PDF.
/// </summary>
public enum AdesFormat
{
    /// <summary>CAdES: a CMS signature.</summary>
    Cades = 0,

    /// <summary>XAdES: an XML signature.</summary>
    Xades = 1
}
