namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Whether the signer's certificate chains to a trusted root.
/// </summary>
public enum PdfCertificateTrust
{
    /// <summary>Trust was not evaluated.</summary>
    NotChecked = 0,

    /// <summary>The chain ends at a trusted root and no certificate in it is revoked.</summary>
    Trusted = 1,

    /// <summary>The chain ends at a root that is not trusted.</summary>
    UnknownRoot = 2,

    /// <summary>Nothing is revoked, but the revocation of the chain could not be settled.</summary>
    RevocationInconclusive = 3,

    /// <summary>The chain is broken, expired, revoked or otherwise not acceptable.</summary>
    Untrusted = 4
}
