using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Makes signature values: the caller's hook for where the private key lives, whether in a certificate,
/// a store, a hardware token or a remote signing service. Only the hash is handed over, never the document.
/// </summary>
public interface ISigner
{
    /// <summary>The signing certificate.</summary>
    X509Certificate2 Certificate { get; }

    /// <summary>The certificates embedded beside the signing certificate: intermediates and, optionally, the root.</summary>
    IReadOnlyList<X509Certificate2> Chain { get; }

    /// <summary>The kind of key and padding the signature values are made with.</summary>
    PdfSignatureKeyType KeyType { get; }

    /// <summary>The digest algorithm the hashes are made with.</summary>
    HashAlgorithmName HashAlgorithm { get; }

    /// <summary>
    /// Signs a hash made with <see cref="HashAlgorithm"/>. An ECDSA value is the DER sequence of r and s.
    /// </summary>
    ValueTask<byte[]> SignHashAsync(ReadOnlyMemory<byte> hash, CancellationToken cancellationToken);
}
