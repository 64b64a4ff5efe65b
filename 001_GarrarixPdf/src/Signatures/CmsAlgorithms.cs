using System.Formats.Asn1;
using System.Security.Cryptography;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// The digest and signature algorithms of the CMS signature profiles, mapped to their object identifiers.
/// </summary>
internal static class CmsAlgorithms
{
    /// <summary>The digest algorithm identifier for a hash algorithm.</summary>
    /// <exception cref="NotSupportedException">The hash algorithm is not supported.</exception>
    public static string DigestOid(HashAlgorithmName hash)
    {
        // Names are compared as exact, case-sensitive strings, so a HashAlgorithmName created as
        // "sha256" is rejected.
        switch (hash.Name)
        {
            case nameof(HashAlgorithmName.SHA256):
                return "2.16.840.1.101.3.4.2.1";
            case nameof(HashAlgorithmName.SHA384):
                return "2.16.840.1.101.3.4.2.2";
            case nameof(HashAlgorithmName.SHA512):
                return "2.16.840.1.101.3.4.2.3";
            case nameof(HashAlgorithmName.SHA1):
                return "1.3.14.3.2.26";
            default:
                throw new NotSupportedException($"The hash algorithm {hash.Name} is not supported; use SHA-256, SHA-384 or SHA-512.");
        }
    }

    /// <summary>The hash algorithm identified by a digest OID, or <see langword="null"/> when unknown.</summary>
    public static HashAlgorithmName? HashOf(string oid) => oid switch
    {
        "2.16.840.1.101.3.4.2.1" => HashAlgorithmName.SHA256,
        "2.16.840.1.101.3.4.2.2" => HashAlgorithmName.SHA384,
        "2.16.840.1.101.3.4.2.3" => HashAlgorithmName.SHA512,
        "1.3.14.3.2.26" => HashAlgorithmName.SHA1,
        _ => null
    };

    /// <summary>The signature algorithm identifier for a key type and hash algorithm.</summary>
    /// <exception cref="NotSupportedException">The combination is unsupported.</exception>
    public static string SignatureOid(PdfSignatureKeyType key, HashAlgorithmName hash)
    {
        // RSA-PSS uses one OID for every hash, and the hash travels in the PssParameters encoding.
        // SHA-1 is not accepted for signing here, although DigestOid maps it.
        return (key, hash.Name) switch
        {
            (PdfSignatureKeyType.Rsa, nameof(HashAlgorithmName.SHA256)) => "1.2.840.113549.1.1.11",
            (PdfSignatureKeyType.Rsa, nameof(HashAlgorithmName.SHA384)) => "1.2.840.113549.1.1.12",
            (PdfSignatureKeyType.Rsa, nameof(HashAlgorithmName.SHA512)) => "1.2.840.113549.1.1.13",
            (PdfSignatureKeyType.Ecdsa, nameof(HashAlgorithmName.SHA256)) => "1.2.840.10045.4.3.2",
            (PdfSignatureKeyType.Ecdsa, nameof(HashAlgorithmName.SHA384)) => "1.2.840.10045.4.3.3",
            (PdfSignatureKeyType.Ecdsa, nameof(HashAlgorithmName.SHA512)) => "1.2.840.10045.4.3.4",
            (PdfSignatureKeyType.RsaPss, nameof(HashAlgorithmName.SHA256) or nameof(HashAlgorithmName.SHA384)
                or nameof(HashAlgorithmName.SHA512)) => "1.2.840.113549.1.1.10",
            _ => throw new NotSupportedException($"Signing with {key} and {hash.Name} is not supported.")
        };
    }

    /// <summary>The RSASSA-PSS parameters (RFC 4056) for a hash algorithm: that hash, MGF1 with that hash
    /// and a salt of the hash length.</summary>
    public static byte[] PssParameters(HashAlgorithmName hash)
    {
        // Resolving the OID first makes an unsupported hash throw before anything is encoded.
        string digestOid = DigestOid(hash);
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true))) // hashAlgorithm
            {
                CmsWriter.WriteAlgorithm(writer, digestOid, nullParameters: false);
            }

            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 1, isConstructed: true))) // maskGenAlgorithm
            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier("1.2.840.113549.1.1.8"); // id-mgf1
                CmsWriter.WriteAlgorithm(writer, digestOid, nullParameters: false);
            }

            // The salt length equals the digest size, for example 32 for SHA-256 and 64 for
            // SHA-512. The trailerField [3] is left out because 1 is its DER default.
            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 2, isConstructed: true))) // saltLength
            {
                writer.WriteInteger(HashSize(hash));
            }
        }

        return writer.Encode();
    }

    /// <summary>The hash algorithm of encoded RSASSA-PSS parameters (RFC 4056): the subset this
    /// implementation emits, or <see langword="null"/> when the parameters cannot be attributed to it.</summary>
    public static HashAlgorithmName? PssHash(ReadOnlyMemory<byte>? parameters)
    {
        if (parameters is null)
        {
            return null;
        }

        try
        {
            AsnReader seq = new AsnReader(parameters.Value, AsnEncodingRules.DER).ReadSequence();
            // These are the RSASSA-PSS-params defaults that apply when a field is absent: SHA-1,
            // MGF1 with SHA-1, a 20-byte salt and trailer 1.
            string hashOid = CmsAlgorithms.DigestOid(HashAlgorithmName.SHA1); // the parameters' default
            string mgfOid = "1.2.840.113549.1.1.8";
            string mgfHashOid = CmsAlgorithms.DigestOid(HashAlgorithmName.SHA1);
            int saltLength = 20;
            int trailerField = 1;
            while (seq.HasData)
            {
                Asn1Tag tag = seq.PeekTag();
                // Every field is read as a constructed value. A primitive field throws
                // AsnContentException, which yields null.
                AsnReader value = seq.ReadSequence(tag);
                switch (tag.TagValue)
                {
                    case 0 when tag.TagClass == TagClass.ContextSpecific: // hashAlgorithm
                        // Only the digest OID is kept. Any parameters inside the algorithm
                        // identifier are ignored.
                        hashOid = value.ReadSequence().ReadObjectIdentifier();
                        break;
                    case 1 when tag.TagClass == TagClass.ContextSpecific: // maskGenAlgorithm
                        AsnReader mgf = value.ReadSequence();
                        mgfOid = mgf.ReadObjectIdentifier();
                        mgfHashOid = mgf.ReadSequence().ReadObjectIdentifier();
                        break;
                    case 2 when tag.TagClass == TagClass.ContextSpecific: // saltLength
                        // A salt that does not fit in an int becomes -1. That never equals a
                        // HashSize, so the parameters are not attributed.
                        saltLength = value.TryReadInt32(out int salt) ? salt : -1;
                        break;
                    case 3 when tag.TagClass == TagClass.ContextSpecific: // trailerField
                        trailerField = value.TryReadInt32(out int trailer) ? trailer : -1;
                        break;
                    default:
                        // Not an RSASSA-PSS parameter this implementation emits.
                        return null;
                }
            }

            // Only the combination emitted by this implementation is attributed to a hash algorithm.
            HashAlgorithmName? hash = HashOf(hashOid);
            // SHA-1 is excluded, matching SignatureOid, which rejects RSA-PSS with SHA-1. An empty
            // parameter SEQUENCE falls back to all defaults and therefore yields null. The MGF1
            // hash must equal the main hash.
            bool attributable = hash is not null && hash.Value != HashAlgorithmName.SHA1 &&
                                mgfOid == "1.2.840.113549.1.1.8" && mgfHashOid == hashOid &&
                                saltLength == HashSize(hash.Value) && trailerField == 1;
            return attributable ? hash : null;
        }
        catch (AsnContentException)
        {
            return null; // malformed parameters cannot be attributed to a digest
        }
    }

    /// <summary>The digest size in bytes of a hash algorithm.</summary>
    public static int HashSize(HashAlgorithmName hash) => hash.Name switch
    {
        nameof(HashAlgorithmName.SHA384) => 48,
        nameof(HashAlgorithmName.SHA512) => 64,
        nameof(HashAlgorithmName.SHA1) => 20,
        _ => 32
    };

    /// <summary>The hash algorithm implied by a signature algorithm OID, or <see langword="null"/>.</summary>
    public static HashAlgorithmName? HashOfSignature(string oid) => oid switch
    {
        "1.2.840.113549.1.1.11" or "1.2.840.10045.4.3.2" => HashAlgorithmName.SHA256,
        "1.2.840.113549.1.1.12" or "1.2.840.10045.4.3.3" => HashAlgorithmName.SHA384,
        "1.2.840.113549.1.1.13" or "1.2.840.10045.4.3.4" => HashAlgorithmName.SHA512,
        "1.2.840.113549.1.1.5" => HashAlgorithmName.SHA1,
        _ => null
    };

    /// <summary>Whether a signature algorithm OID carries a NULL parameters element.</summary>
    public static bool HasNullParameters(string signatureOid) =>
        signatureOid.StartsWith("1.2.840.113549.1.1.", StringComparison.Ordinal); // the RSA signature arcs

    /// <summary>The key type identified by a key algorithm or signature OID, or <see langword="null"/>.</summary>
    public static PdfSignatureKeyType? KeyTypeOf(string oid) => oid switch
    {
        "1.2.840.113549.1.1.1" or "1.2.840.113549.1.1.5" or "1.2.840.113549.1.1.11" or
            "1.2.840.113549.1.1.12" or "1.2.840.113549.1.1.13" => PdfSignatureKeyType.Rsa,
        "1.2.840.10045.2.1" or "1.2.840.10045.4.3.2" or "1.2.840.10045.4.3.3" or "1.2.840.10045.4.3.4" =>
            PdfSignatureKeyType.Ecdsa,
        "1.2.840.113549.1.1.10" => PdfSignatureKeyType.RsaPss,
        _ => null
    };

    /// <summary>Hashes data with a hash algorithm.</summary>
    /// <exception cref="NotSupportedException">The hash algorithm is not supported.</exception>
    public static byte[] Hash(HashAlgorithmName hash, ReadOnlySpan<byte> data) => hash.Name switch
    {
        nameof(HashAlgorithmName.SHA256) => SHA256.HashData(data),
        nameof(HashAlgorithmName.SHA384) => SHA384.HashData(data),
        nameof(HashAlgorithmName.SHA512) => SHA512.HashData(data),
        nameof(HashAlgorithmName.SHA1) => SHA1.HashData(data),
        _ => throw new NotSupportedException($"The hash algorithm {hash.Name} is not supported.")
    };
}
