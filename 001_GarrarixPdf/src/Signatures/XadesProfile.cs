namespace Garrarix.Pdf.Signatures;

/// <summary>
/// The XAdES signature an XML document gets, as its format asks for it.
/// </summary>
public enum XadesProfile
{
    /// <summary>A plain enveloped XAdES signature.</summary>
    XadesBes = 0,

    /// <summary>A UBL invoice signature, in the UBL extension content.</summary>
    Ubl = 1,

    /// <summary>A Spanish Facturae signature, with its signature policy.</summary>
    Facturae = 2,

    /// <summary>An Italian FatturaPA signature.</summary>
    FatturaPa = 3
}
