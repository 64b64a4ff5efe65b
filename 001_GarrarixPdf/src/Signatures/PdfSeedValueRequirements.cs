namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Which entries of a seed value dictionary are requirements rather than hints (its Ff flags).
/// </summary>
[Flags]
public enum PdfSeedValueRequirements
{
    /// <summary>None.</summary>
    None = 0,

    /// <summary>The signature handler.</summary>
    Filter = 1 << 0,

    /// <summary>The signature format.</summary>
    SubFilter = 1 << 1,

    /// <summary>The seed value version.</summary>
    Version = 1 << 2,

    /// <summary>The reasons.</summary>
    Reasons = 1 << 3,

    /// <summary>The legal attestations.</summary>
    LegalAttestation = 1 << 4,

    /// <summary>Embedding revocation information.</summary>
    AddRevocationInfo = 1 << 5,

    /// <summary>The digest method.</summary>
    DigestMethod = 1 << 6,

    /// <summary>Locking the document.</summary>
    LockDocument = 1 << 7,

    /// <summary>The appearance filter.</summary>
    AppearanceFilter = 1 << 8
}
