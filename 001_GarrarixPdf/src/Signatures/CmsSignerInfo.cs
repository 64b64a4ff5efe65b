using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garrarix.Pdf;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// A cryptographic-message-syntax SignerInfo — the shape both a CMS SignerInfo and an RFC 3161
/// TimeStampToken's SignerInfo share.
/// </summary>
/// <remarks>
/// The identifier is either an IssuerAndSerialNumber or the SubjectKeyIdentifier. Parsing reads only
/// the fields signature validation evaluates; extra attributes are ignored. A repeated message-digest
/// or content-type attribute is flagged.
/// </remarks>
internal sealed class CmsSignerInfo
{
    /// <summary>
    /// IssuerName and SerialNumber are set together from an IssuerAndSerialNumber identifier.
    /// SubjectKeyIdentifier is set only when they are not.
    /// </summary>
    public byte[]? IssuerName { get; private init; }
    public byte[]? SerialNumber { get; private init; }
    public byte[]? SubjectKeyIdentifier { get; private init; }

    public string DigestOid { get; private init; } = string.Empty;

    /// <summary>The DER of the signed attribute SET, as it is hashed for the signature.</summary>
    public byte[]? SignedAttributes { get; private init; }

    /// <summary>The value of the message-digest signed attribute, when present.</summary>
    public byte[]? MessageDigest { get; private init; }

    public string? ContentTypeAttribute { get; private init; }
    public DateTimeOffset? SigningTime { get; private init; }

    /// <summary>The digest named by a CAdES ESSCertIDv1 or ESSCertIDv2 signing-certificate attribute.</summary>
    public (HashAlgorithmName Algorithm, byte[] Hash)? SigningCertificateHash { get; private init; }

    public string SignatureOid { get; private init; } = string.Empty;

    /// <summary>The DER of the signature algorithm's parameters, when present.</summary>
    public byte[]? SignatureParameters { get; private init; }

    public byte[] Signature { get; private init; } = Array.Empty<byte>();

    /// <summary>True when a message-digest or content-type signed attribute occurred more than once.</summary>
    public bool HasRepeatedAttributes { get; private init; }

    /// <summary>The DER of an unsigned timestamp token, when one accompanies this signature.</summary>
    public byte[]? TimestampToken { get; private init; }

    /// <summary>Revocation data carried as archival attributes, when present.</summary>
    public RevocationData ArchivedRevocation { get; private init; } = RevocationData.Empty;

    /// <summary>The digest algorithm, or <c>null</c> for an unrecognised oid.</summary>
    public HashAlgorithmName? Hash => CmsAlgorithms.HashOf(DigestOid);

    /// <summary>
    /// True for an RSASSA-PSS signature whose parameter hash differs from the digest algorithm, the
    /// one PSS form VerifySignature rejects.
    /// </summary>
    public bool HasUnsupportedPss => SignatureOid == "1.2.840.113549.1.1.10" && CmsAlgorithms.PssHash(SignatureParameters) != Hash;

    /// <summary>Finds the certificate this signer identifies, among those supplied.</summary>
    [UnsupportedOSPlatform("browser")]
    public X509Certificate2? FindCertificate(IEnumerable<X509Certificate2> candidates)
    {
        foreach (X509Certificate2 certificate in candidates)
        {
            // When an issuer and serial are present, a candidate is matched on those alone and the
            // key-identifier branch is never tried.
            if (IssuerName is not null && SerialNumber is not null)
            {
                if (!certificate.IssuerName.RawData.AsSpan().SequenceEqual(IssuerName))
                {
                    continue;
                }

                // Serials are compared without leading zero bytes, so a DER serial 00 8F matches
                // 8F.
                if (!SameSerial(certificate.SerialNumberBytes.Span, SerialNumber))
                {
                    continue;
                }

                return certificate;
            }

            if (SubjectKeyIdentifier is not null)
            {
                X509SubjectKeyIdentifierExtension? extension =
                    certificate.Extensions.OfType<X509SubjectKeyIdentifierExtension>().FirstOrDefault();
                // A candidate without the key-identifier extension is skipped, not matched.
                if (extension is not null && extension.SubjectKeyIdentifierBytes.Span.SequenceEqual(SubjectKeyIdentifier))
                {
                    return certificate;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Whether the signature over the signed attributes verifies under the certificate's key.
    /// </summary>
    /// <remarks>
    /// Only the signed-attribute path is supported — the detached, un-attributed form (the signature
    /// over the raw content) does not arise for PDF, whose ByteRange digest is always carried as a
    /// message-digest attribute.
    /// </remarks>
    [UnsupportedOSPlatform("browser")]
    public bool VerifySignature(X509Certificate2 certificate)
    {
        // With no signed attributes or an unrecognised digest there is nothing to hash, so
        // verification fails.
        if (SignedAttributes is null || Hash is not { } algorithm)
        {
            return false;
        }

        byte[] hash = CmsAlgorithms.Hash(algorithm, SignedAttributes);
        if (SignatureOid == "1.2.840.113549.1.1.10")
        {
            // PSS verifies only when its parameters name the same hash as the digest algorithm.
            return CmsAlgorithms.PssHash(SignatureParameters) == algorithm &&
                VerifyHash(certificate, hash, algorithm, Signature, RSASignaturePadding.Pss);
        }

        return VerifyHash(certificate, hash, algorithm, Signature);
    }

    /// <summary>Verifies a signature over an already-computed hash.</summary>
    /// <remarks>
    /// Exposed for the timestamp token, whose signature is over its signed attributes exactly as a
    /// CMS SignerInfo's is.
    /// </remarks>
    [UnsupportedOSPlatform("browser")]
    public static bool VerifyHash(X509Certificate2 certificate, ReadOnlySpan<byte> hash, HashAlgorithmName algorithm, ReadOnlySpan<byte> signature, RSASignaturePadding? padding = null)
    {
        try
        {
            using RSA? rsa = certificate.GetRSAPublicKey();
            if (rsa is not null)
            {
                return rsa.VerifyHash(hash, signature, algorithm, padding ?? RSASignaturePadding.Pkcs1);
            }

            // Only an RSA key can use the requested padding, so a non-RSA certificate fails here
            // instead of falling through to ECDSA.
            if (padding is not null)
            {
                return false;
            }

            using ECDsa? ecdsa = certificate.GetECDsaPublicKey();
            // CMS carries ECDSA signatures as a DER SEQUENCE of r and s, not as the fixed-width
            // concatenation.
            return ecdsa is not null &&
                ecdsa.VerifyHash(hash, signature, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            // A malformed key or signature counts as a failed verification rather than an
            // exception.
            return false;
        }
    }

    public static bool SameSerial(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b) => TrimLeadingZeros(a).SequenceEqual(TrimLeadingZeros(b));

    internal static ReadOnlySpan<byte> TrimLeadingZeros(ReadOnlySpan<byte> value)
    {
        int index = 0;
        // The loop stops before the last byte, so an all-zero value keeps one zero byte: 00 00
        // becomes 00. An empty span stays empty.
        while (index < value.Length - 1 && value[index] == 0)
        {
            index++;
        }

        return value[index..];
    }

    /// <summary>Parses one SignerInfo from its DER reader.</summary>
    public static CmsSignerInfo Read(System.Formats.Asn1.AsnReader reader)
    {
        // The version is read only to move past it.
        reader.ReadInteger();

        byte[]? issuer = null;
        byte[]? serial = null;
        byte[]? subjectKeyId = null;
        // A SEQUENCE is an IssuerAndSerialNumber. Anything else must be the [0] key identifier, or
        // the reader throws.
        if (reader.PeekTag().HasSameClassAndValue(System.Formats.Asn1.Asn1Tag.Sequence))
        {
            System.Formats.Asn1.AsnReader identifier = reader.ReadSequence();
            issuer = identifier.ReadEncodedValue().ToArray();
            serial = identifier.ReadIntegerBytes().ToArray();
        }
        else
        {
            subjectKeyId = reader.ReadOctetString(new System.Formats.Asn1.Asn1Tag(System.Formats.Asn1.TagClass.ContextSpecific, 0));
        }

        // The digest algorithm's parameters are ignored and only the oid is kept.
        string digestOid = reader.ReadSequence().ReadObjectIdentifier();

        byte[]? signedAttributes = null;
        byte[]? messageDigest = null;
        string? contentType = null;
        DateTimeOffset? signingTime = null;
        (HashAlgorithmName Algorithm, byte[] Hash)? signingCertificate = null;
        bool repeated = false;
        RevocationData archivedRevocation = RevocationData.Empty;

        if (reader.PeekTag().HasSameClassAndValue(new System.Formats.Asn1.Asn1Tag(System.Formats.Asn1.TagClass.ContextSpecific, 0)))
        {
            // The [0] constructed tag byte is 0xA0. The rewrite below makes it 0x31, which is SET
            // OF (0x11) with the constructed bit (0x20).
            byte[] encoded = reader.ReadEncodedValue().ToArray();
            // The value hashed for the signature is the attribute SET's contents behind a universal
            // SET OF tag, not the [0] the attributes carry in the SignerInfo.
            encoded[0] = (byte)System.Formats.Asn1.UniversalTagNumber.SetOf | (byte)0b0010_0000;
            signedAttributes = encoded;

            // Read as BER, so attributes that are not canonical DER still parse. Apart from the
            // tag, the hashed bytes stay as received.
            System.Formats.Asn1.AsnReader attributes = new System.Formats.Asn1.AsnReader(encoded, System.Formats.Asn1.AsnEncodingRules.BER).ReadSetOf();
            while (attributes.HasData)
            {
                System.Formats.Asn1.AsnReader attribute = attributes.ReadSequence();
                string oid = attribute.ReadObjectIdentifier();
                System.Formats.Asn1.AsnReader values = attribute.ReadSetOf();

                switch (oid)
                {
                    case "1.2.840.113549.1.9.4":
                        // A second attribute of this type, or a second value within one, marks the
                        // set as repeated. The first value of the last such attribute is kept.
                        repeated |= messageDigest is not null;
                        messageDigest = values.ReadOctetString();
                        repeated |= values.HasData;
                        break;
                    case "1.2.840.113549.1.9.3":
                        repeated |= contentType is not null;
                        contentType = values.ReadObjectIdentifier();
                        repeated |= values.HasData;
                        break;
                    case "1.2.840.113549.1.9.5":
                        // Signing time is not checked for repetition, and the last occurrence
                        // wins.
                        signingTime = ReadTime(values);
                        break;
                    case "1.2.840.113549.1.9.16.2.47":
                        // A v2 identifier overrides any v1 read earlier, so v2 is preferred
                        // whatever the order.
                        signingCertificate = ReadEssCertId(values, v2: true);
                        break;
                    // A v1 identifier is read only while none is held. This includes after a v2
                    // whose hash algorithm was unrecognised.
                    case "1.2.840.113549.1.9.16.2.12" when signingCertificate is null:
                        signingCertificate = ReadEssCertId(values, v2: false);
                        break;
                    // Only the first archival revocation attribute is read, while the value is
                    // still the Empty instance.
                    case "1.2.840.113583.1.1.8" when ReferenceEquals(archivedRevocation, RevocationData.Empty):
                        archivedRevocation = RevocationData.ReadArchival(values);
                        break;
                }
            }
        }

        System.Formats.Asn1.AsnReader algorithm = reader.ReadSequence();
        string signatureOid = algorithm.ReadObjectIdentifier();
        // Absent parameters leave null, which the PSS checks then pass to PssHash.
        byte[]? parameters = algorithm.HasData ? algorithm.ReadEncodedValue().ToArray() : null;
        byte[] signature = reader.ReadOctetString();

        byte[]? timestampToken = null;
        // The unsigned attributes follow, when present, as the [1] SET OF. Within it the timestamp
        // token is the signature-time-stamp attribute — itself a ContentInfo wrapping a SignedData,
        // carried whole as the value behind its SET.
        if (reader.HasData && reader.PeekTag().HasSameClassAndValue(new System.Formats.Asn1.Asn1Tag(System.Formats.Asn1.TagClass.ContextSpecific, 1)))
        {
            System.Formats.Asn1.AsnReader unsignedAttributes = reader.ReadSetOf(new System.Formats.Asn1.Asn1Tag(System.Formats.Asn1.TagClass.ContextSpecific, 1));
            while (unsignedAttributes.HasData)
            {
                System.Formats.Asn1.AsnReader attribute = unsignedAttributes.ReadSequence();
                string oid = attribute.ReadObjectIdentifier();
                System.Formats.Asn1.AsnReader values = attribute.ReadSetOf();
                // Only the first signature-time-stamp attribute is kept, and other unsigned
                // attributes are skipped.
                if (oid == "1.2.840.113549.1.9.16.2.14" && timestampToken is null)
                {
                    timestampToken = values.ReadEncodedValue().ToArray();
                }
            }
        }

        return new CmsSignerInfo
        {
            IssuerName = issuer,
            SerialNumber = serial,
            SubjectKeyIdentifier = subjectKeyId,
            DigestOid = digestOid,
            SignedAttributes = signedAttributes,
            MessageDigest = messageDigest,
            ContentTypeAttribute = contentType,
            HasRepeatedAttributes = repeated,
            SigningTime = signingTime,
            SigningCertificateHash = signingCertificate,
            SignatureOid = signatureOid,
            SignatureParameters = parameters,
            Signature = signature,
            TimestampToken = timestampToken,
            ArchivedRevocation = archivedRevocation
        };
    }

    /// <summary>
    /// Reads UTCTime or GeneralizedTime, whichever tag the attribute value carries.
    /// </summary>
    private static DateTimeOffset ReadTime(System.Formats.Asn1.AsnReader values) =>
        values.PeekTag().HasSameClassAndValue(System.Formats.Asn1.Asn1Tag.UtcTime) ? values.ReadUtcTime() : values.ReadGeneralizedTime();

    private static (HashAlgorithmName Algorithm, byte[] Hash)? ReadEssCertId(System.Formats.Asn1.AsnReader values, bool v2)
    {
        // The reads go through the attribute value, then the certs list, then the first ESSCertID.
        // Only the first identifier in the list is used.
        System.Formats.Asn1.AsnReader identifier = values.ReadSequence().ReadSequence().ReadSequence();
        // v1 always uses SHA-1. v2 defaults to SHA-256 when its hashAlgorithm field is omitted.
        HashAlgorithmName algorithm = v2 ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA1;
        if (v2 && identifier.PeekTag().HasSameClassAndValue(System.Formats.Asn1.Asn1Tag.Sequence))
        {
            // An unrecognised hash algorithm yields no signing-certificate hash at all.
            if (CmsAlgorithms.HashOf(identifier.ReadSequence().ReadObjectIdentifier()) is not { } parsed)
            {
                return null;
            }
            algorithm = parsed;
        }
        return (algorithm, identifier.ReadOctetString());
    }
}
