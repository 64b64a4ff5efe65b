using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Signs with an X.509 certificate: the private key stays in the certificate or its store and only the
/// hash is signed. Accepts RSA (PKCS#1 or PSS) and ECDSA keys.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
public sealed class CertificateSigner : ISigner, IDisposable
{
    private readonly RSA? _rsa;
    private readonly ECDsa? _ecdsa;
    private bool _disposed;

    /// <param name="certificate">The signing certificate carrying its private key.</param>
    /// <param name="chain">Optional certificate chain (intermediates and root) embedded in the signature.</param>
    /// <param name="hashAlgorithm">The digest algorithm; SHA-256 by default.</param>
    public CertificateSigner(X509Certificate2 certificate, IEnumerable<X509Certificate2>? chain = null,
        HashAlgorithmName? hashAlgorithm = null)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        Certificate = certificate;
        Chain = chain?.ToArray() ?? [];
        HashAlgorithm = hashAlgorithm ?? HashAlgorithmName.SHA256;
        // The return value is discarded. The call throws NotSupportedException for any hash other
        // than SHA-256, SHA-384, SHA-512 or SHA-1, so an unusable algorithm fails at construction
        // rather than at signing time.
        CmsAlgorithms.DigestOid(HashAlgorithm); // validates the hash algorithm upfront

        // RSA is tried first. A certificate that yields an RSA key never gets an ECDSA key, and
        // KeyType then reports Rsa or RsaPss.
        _rsa = certificate.GetRSAPrivateKey();
        if (_rsa is not null)
        {
            return;
        }

        _ecdsa = certificate.GetECDsaPrivateKey();
        if (_ecdsa is null)
        {
            // After construction exactly one of _rsa and _ecdsa is non-null. The null-forgiving
            // operator in SignHashAsync relies on this.
            throw new ArgumentException("The certificate has no RSA or ECDSA private key.", nameof(certificate));
        }
    }

    /// <summary>The signing certificate.</summary>
    public X509Certificate2 Certificate { get; }

    /// <summary>The optional certificate chain embedded in the signature.</summary>
    public IReadOnlyList<X509Certificate2> Chain { get; }

    /// <inheritdoc />
    public PdfSignatureKeyType KeyType =>
        _rsa is not null ? UseRsaPss ? PdfSignatureKeyType.RsaPss : PdfSignatureKeyType.Rsa :
        PdfSignatureKeyType.Ecdsa;

    /// <summary>Uses RSASSA-PSS instead of PKCS#1 v1.5.</summary>
    public bool UseRsaPss { get; init; }

    /// <summary>The digest algorithm.</summary>
    public HashAlgorithmName HashAlgorithm { get; }

    /// <inheritdoc />
    public ValueTask<byte[]> SignHashAsync(ReadOnlyMemory<byte> hash, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The hash must already be a digest made with HashAlgorithm. ECDSA output is requested as
        // a DER SEQUENCE of r and s, the form CMS carries, not the fixed-width concatenation.
        byte[] signature = _rsa is not null
            ? _rsa.SignHash(hash.Span, HashAlgorithm, UseRsaPss ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1)
            : _ecdsa!.SignHash(hash.Span, DSASignatureFormat.Rfc3279DerSequence);
        return ValueTask.FromResult(signature);
    }

    /// <summary>Releases the private key.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before the keys are released so a repeated call returns early. Only the
        // keys taken from the certificate are disposed, not the certificate.
        _disposed = true;
        _rsa?.Dispose();
        _ecdsa?.Dispose();
    }
}
