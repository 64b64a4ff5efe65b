namespace Garrarix.Pdf.Signatures;

/// <summary>
/// What the revocation data says about a certificate.
/// </summary>
public enum PdfRevocationStatus
{
    /// <summary>No revocation data answers for the certificate.</summary>
    NoData = 0,

    /// <summary>It is not revoked.</summary>
    Good = 1,

    /// <summary>It is revoked.</summary>
    Revoked = 2,

    /// <summary>The responder does not know the certificate.</summary>
    Unknown = 3
}
