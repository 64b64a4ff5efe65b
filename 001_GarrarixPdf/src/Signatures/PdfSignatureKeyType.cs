namespace Garrarix.Pdf.Signatures;

/// <summary>
/// The kind of key and padding a signature is made with.
/// </summary>
public enum PdfSignatureKeyType
{
    /// <summary>RSA with PKCS #1 v1.5 padding.</summary>
    Rsa = 0,

    /// <summary>RSA with PSS padding.</summary>
    RsaPss = 1,

    /// <summary>ECDSA.</summary>
    Ecdsa = 2
}
