namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Which revocation evidence <see cref="HttpRevocationSource"/> fetches.
/// </summary>
public enum RevocationMode
{
    /// <summary>OCSP, and CRLs only when no OCSP responder answers.</summary>
    EmbedOcspThenCrl,

    /// <summary>Both OCSP and CRLs.</summary>
    EmbedOcspAndCrl,

    /// <summary>CRLs only.</summary>
    EmbedCrl
}
