using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;
static class CertificateChecks
{
    // The extended key usage OIDs a signer certificate is checked against.
    public const string TimeStamping = "1.3.6.1.5.5.7.3.8";
    public const string OcspSigning = "1.3.6.1.5.5.7.3.9";
    const string ExtendedKeyUsageOid = "2.5.29.37";

    /// <summary>
    /// Decodes the loose certificates of a signature. One that the cryptography API cannot read is left
    /// out rather than failing the result.
    /// </summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
    public static List<X509Certificate2> Load(IEnumerable<byte[]> data)
    {
        var certificates = new List<X509Certificate2>();
        foreach (var bytes in data)
        {
            try { certificates.Add(X509CertificateLoader.LoadCertificate(bytes)); }
            catch (CryptographicException) { }
        }
        return certificates;
    }

    // Whether the certificate's extended key usage holds the purpose OID, and holds nothing else when
    // critical is set, in which case the extension must also be critical. An extension that cannot be
    // decoded counts as not holding it.
    [System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
    public static bool HasExtendedKeyUsage(X509Certificate2 certificate, string purpose, bool critical)
    {
        foreach (var extension in certificate.Extensions)
        {
            // Only the first extended key usage extension is decoded, because the method returns
            // from inside the loop.
            if (extension.Oid?.Value is not ExtendedKeyUsageOid) continue;
            try
            {
                var found = new X509EnhancedKeyUsageExtension(extension, extension.Critical).EnhancedKeyUsages;
                var allowed = false;
                foreach (var usage in found)
                {
                    if (usage.Value == purpose) allowed = true;
                    else if (critical) return false;
                }
                // With critical set, a critical {time-stamping} passes. {time-stamping, server auth}
                // fails, and so does a non-critical {time-stamping}. A certificate without the
                // extension fails too.
                return allowed && (!critical || extension.Critical);
            }
            catch (CryptographicException) { return false; }
        }
        return false;
    }

    // A key usage, when present, must allow digital signatures or non-repudiation. Anything not
    // decoded is refused.
    [System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
    public static bool AllowsDocumentSigning(X509Certificate2 certificate)
    {
        const string keyUsage = "2.5.29.15";
        foreach (var extension in certificate.Extensions)
        {
            if (extension.Oid?.Value is not keyUsage) continue;
            try
            {
                var usage = new X509KeyUsageExtension(extension, extension.Critical).KeyUsages;
                return (usage & (X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)) != 0;
            }
            catch (CryptographicException) { return false; }
        }
        // A certificate with no key usage extension at all is allowed to sign.
        return true;
    }

    // Whether the subject's issuer is the issuer's subject and the subject's signature verifies with
    // the issuer's key.
    [System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
    public static bool IsIssuedBy(X509Certificate2 certificate, X509Certificate2 issuer)
    {
        // Names are compared as raw DER bytes, so the same name in a different encoding does not
        // match.
        if (!certificate.IssuerName.RawData.AsSpan().SequenceEqual(issuer.SubjectName.RawData)) return false;
        try
        {
            // tbsCertificate is taken with its tag and length, exactly as the issuer signed it.
            var outer = new AsnReader(certificate.RawData, AsnEncodingRules.DER).ReadSequence();
            var tbs = outer.ReadEncodedValue();
            var algorithm = outer.ReadSequence().ReadObjectIdentifier();
            var signature = outer.ReadBitString(out _);
            // If the signature algorithm has no known digest, the certificate counts as not issued
            // by this issuer.
            return CmsAlgorithms.HashOfSignature(algorithm) is { } hash &&
                   CmsSignerInfo.VerifyHash(issuer, CmsAlgorithms.Hash(hash, tbs.Span), hash, signature);
        }
        catch (AsnContentException) { return false; }
    }

    // Whether the instant is within the certificate's validity period. The certificate's own instants
    // are UTC.
    public static bool IsValidAt(X509Certificate2 certificate, DateTimeOffset time) =>
        certificate.NotBefore.ToUniversalTime() <= time.UtcDateTime && time.UtcDateTime <= certificate.NotAfter.ToUniversalTime();
}
