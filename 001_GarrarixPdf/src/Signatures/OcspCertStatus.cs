namespace Garrarix.Pdf.Signatures;

/// <summary>
/// The status an OCSP response gives a certificate (RFC 6960).
/// </summary>
internal enum OcspCertStatus
{
    /// <summary>Not revoked.</summary>
    Good = 0,

    /// <summary>Revoked.</summary>
    Revoked = 1,

    /// <summary>The responder does not know the certificate.</summary>
    Unknown = 2
}
