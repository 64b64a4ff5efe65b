namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Whether a signature's bytes and signature value hold.
/// </summary>
public enum PdfSignatureIntegrity
{
    /// <summary>The signed bytes are unchanged and the signature value verifies.</summary>
    Valid = 0,

    /// <summary>The signed bytes were changed after signing.</summary>
    Modified = 1,

    /// <summary>The signature value does not verify with the signer's key.</summary>
    InvalidSignature = 2,

    /// <summary>The signer certificate is missing or is not the one the signature names.</summary>
    CertificateMismatch = 3,

    /// <summary>The signature cannot be read.</summary>
    Malformed = 4,

    /// <summary>The signature uses a format or algorithm this library does not check.</summary>
    Unsupported = 5
}
