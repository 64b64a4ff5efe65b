namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Which entries of a certificate seed value dictionary are requirements (its Ff flags).
/// </summary>
[Flags]
public enum PdfCertificateSeedValueRequirements
{
    /// <summary>None.</summary>
    None = 0,

    /// <summary>The signing certificates.</summary>
    Subject = 1 << 0,

    /// <summary>The issuers.</summary>
    Issuer = 1 << 1,

    /// <summary>The policy identifiers.</summary>
    Oid = 1 << 2,

    /// <summary>The subject distinguished names.</summary>
    SubjectDN = 1 << 3,

    /// <summary>The key usage.</summary>
    KeyUsage = 1 << 5,

    /// <summary>The URL.</summary>
    Url = 1 << 6
}
