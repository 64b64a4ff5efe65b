/*
 * Builds the DER CMS structures a signer needs, in two steps that must happen in order.
 * SignedAttributes first returns a universal SET OF attributes: content type, an optional signing
 * time, the message digest and a signing-certificate-v2 entry. The caller hashes and signs exactly
 * those bytes. It then passes the same bytes, with the signature, to SignedData, which re-reads
 * each attribute and embeds it under the SignerInfo's [0] tag inside a ContentInfo. The private
 * helpers write into the caller's AsnWriter, and no state outlives a call.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>Writes the restricted CMS structures used for signing and timestamping.</summary>
internal static class CmsWriter
{
    /// <summary>
    /// Returns the attribute SET with its universal SET OF tag, which is the form that gets hashed.
    /// In DER mode the writer sorts SET OF members by encoding, so the order of the blocks below
    /// does not fix their order in the output.
    /// </summary>
    public static byte[] SignedAttributes(
        ReadOnlySpan<byte> messageDigest,
        X509Certificate2 certificate,
        HashAlgorithmName hash,
        string contentType = "1.2.840.113549.1.7.1",
        DateTimeOffset? signingTime = null)
    {
        AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSetOf())
        {
            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier("1.2.840.113549.1.9.3");
                using (writer.PushSetOf())
                {
                    writer.WriteObjectIdentifier(contentType);
                }
            }

            if (signingTime is { } signed)
            {
                using (writer.PushSequence())
                {
                    writer.WriteObjectIdentifier("1.2.840.113549.1.9.5");
                    using (writer.PushSetOf())
                    {
                        // Dates in 1950 through 2049 take UTCTime and the rest take
                        // GeneralizedTime. A 2049 date gives UTCTime; a 2050 date gives
                        // GeneralizedTime with no fractional seconds.
                        if (signed.UtcDateTime.Year is >= 1950 and < 2050) writer.WriteUtcTime(signed); else writer.WriteGeneralizedTime(signed, omitFractionalSeconds: true);
                    }
                }
            }

            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier("1.2.840.113549.1.9.4");
                using (writer.PushSetOf())
                {
                    writer.WriteOctetString(messageDigest);
                }
            }

            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier("1.2.840.113549.1.9.16.2.47");
                using (writer.PushSetOf())
                {
                    // The certificate is hashed with the signing hash, so this attribute binds the
                    // signer's certificate into the signed bytes.
                    WriteSigningCertificateV2(writer, certificate, hash);
                }
            }
        }

        return writer.Encode();
    }

    /// <summary>Builds a DER CMS <c>ContentInfo</c> holding a <c>SignedData</c> with one signer.</summary>
    /// <param name="encapsulatedContent">
    /// The content to encapsulate (tag [0] OCTET STRING), or null for a detached signature. A PDF
    /// signature is always detached; an RFC 3161 timestamp token always encapsulates its TSTInfo.
    /// </param>
    /// <param name="revocationChoices">
    /// DER revocation choices for Adobe long-term validation. Each item must be a single DER object;
    /// the caller owns PDF-specific semantics such as OCSPResponse, DER CRL, and version tagging.
    /// </param>
    public static byte[] SignedData(
        X509Certificate2 signer,
        IEnumerable<X509Certificate2> certificates,
        HashAlgorithmName hash,
        PdfSignatureKeyType key,
        ReadOnlySpan<byte> signedAttributes,
        ReadOnlySpan<byte> signature,
        ReadOnlySpan<byte> timestampToken,
        byte[]? encapsulatedContent = null,
        IReadOnlyList<byte[]>? revocationChoices = null)
    {
        // Both OIDs are looked up from the hash and the key type, so the SignerInfo and the
        // digest-algorithm set name the same digest.
        string digestOid = CmsAlgorithms.DigestOid(hash);
        string signatureOid = CmsAlgorithms.SignatureOid(key, hash);

        AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier("1.2.840.113549.1.7.2");
            // The outer [0] is the explicit content wrapper of ContentInfo; the SEQUENCE inside it
            // is SignedData, version 1.
            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
            using (writer.PushSequence())
            {
                writer.WriteInteger(1);

                using (writer.PushSetOf())
                {
                    // Only one digest algorithm is listed, the signer's, and it has no parameters.
                    WriteAlgorithm(writer, digestOid, false);
                }

                using (writer.PushSequence())
                {
                    writer.WriteObjectIdentifier("1.2.840.113549.1.7.1");
                    // When encapsulatedContent is null, only the id-data type is written, which
                    // leaves the signature detached.
                    if (encapsulatedContent is not null)
                    {
                        using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
                        {
                            writer.WriteOctetString(encapsulatedContent);
                        }
                    }
                }

                using (writer.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
                {
                    // Certificates are deduplicated by thumbprint using ordinal comparison. A
                    // signer certificate that also appears in the chain is written only once.
                    var encoded = new HashSet<string>(StringComparer.Ordinal);
                    foreach (X509Certificate2 certificate in certificates)
                    {
                        if (encoded.Add(certificate.Thumbprint))
                        {
                            writer.WriteEncodedValue(certificate.RawData);
                        }
                    }
                }

                // A null or empty list leaves out the [1] revocation field entirely. Each item is
                // copied verbatim, so it must already be one complete DER value.
                if (revocationChoices is { Count: > 0 })
                {
                    using (writer.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 1, isConstructed: true)))
                    {
                        foreach (byte[] revocation in revocationChoices)
                        {
                            writer.WriteEncodedValue(revocation);
                        }
                    }
                }

                using (writer.PushSetOf())
                using (writer.PushSequence())
                {
                    // Version 1 goes with the issuer-and-serial signer identifier written next.
                    writer.WriteInteger(1);
                    WriteIssuerAndSerial(writer, signer);
                    WriteAlgorithm(writer, digestOid, false);

                    using (writer.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
                    {
                        // The signed bytes are parsed back and each attribute is re-emitted under
                        // implicit [0]. Only the outer tag changes, so a verifier that swaps the
                        // tag back hashes the same bytes that were signed. Input that is not a DER
                        // SET OF makes the reader throw.
                        AsnReader attributes = new AsnReader(signedAttributes.ToArray(), AsnEncodingRules.DER).ReadSetOf();
                        while (attributes.HasData)
                        {
                            writer.WriteEncodedValue(attributes.ReadEncodedValue().Span);
                        }
                    }

                    // RSA-PSS carries explicit parameters derived from the hash. Other algorithms
                    // get NULL parameters only when CmsAlgorithms says their OID takes them.
                    if (key == PdfSignatureKeyType.RsaPss)
                    {
                        using (writer.PushSequence())
                        {
                            writer.WriteObjectIdentifier(signatureOid);
                            writer.WriteEncodedValue(CmsAlgorithms.PssParameters(hash));
                        }
                    }
                    else
                    {
                        WriteAlgorithm(writer, signatureOid, CmsAlgorithms.HasNullParameters(signatureOid));
                    }

                    writer.WriteOctetString(signature);

                    // An empty span means no timestamp. A non-empty one is inserted as raw DER, so
                    // it must be a single complete ContentInfo.
                    if (!timestampToken.IsEmpty)
                    {
                        // The unsigned timestamp rides as an attribute inside the [1] SET OF.
                        using (writer.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 1, isConstructed: true)))
                        using (writer.PushSequence())
                        {
                            writer.WriteObjectIdentifier("1.2.840.113549.1.9.16.2.14");
                            using (writer.PushSetOf())
                            {
                                writer.WriteEncodedValue(timestampToken);
                            }
                        }
                    }
                }
            }
        }

        return writer.Encode();
    }

    /// <summary>Writes an AlgorithmIdentifier, with NULL parameters when asked.</summary>
    public static void WriteAlgorithm(AsnWriter writer, string oid, bool nullParameters)
    {
        // When nullParameters is false, the parameters field is left out entirely rather than
        // written as NULL.
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(oid);
            if (nullParameters)
            {
                writer.WriteNull();
            }
        }
    }

    private static void WriteIssuerAndSerial(AsnWriter writer, X509Certificate2 certificate)
    {
        using (writer.PushSequence())
        {
            // The issuer Name's DER is copied byte for byte, so byte comparison against the
            // certificate's own issuer still matches.
            writer.WriteEncodedValue(certificate.IssuerName.RawData);
            writer.WriteInteger(certificate.SerialNumberBytes.Span);
        }
    }

    /// <summary>
    /// Writes the SigningCertificateV2 value as a SEQUENCE of certs, then the first ESSCertIDv2,
    /// then that entry's fields.
    /// </summary>
    private static void WriteSigningCertificateV2(AsnWriter writer, X509Certificate2 certificate, HashAlgorithmName hash)
    {
        using (writer.PushSequence())
        {
            using (writer.PushSequence())
            {
                using (writer.PushSequence())
                {
                    // SHA-256 is the default algorithm, so its identifier is left out. For
                    // example, SHA-384 writes the identifier and SHA-256 writes nothing here.
                    if (hash != HashAlgorithmName.SHA256)
                    {
                        WriteAlgorithm(writer, CmsAlgorithms.DigestOid(hash), nullParameters: false);
                    }

                    // The certificate hash is taken over the whole certificate DER.
                    writer.WriteOctetString(CmsAlgorithms.Hash(hash, certificate.RawData));
                    using (writer.PushSequence())
                    {
                        using (writer.PushSequence())
                        using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 4, isConstructed: true)))
                        {
                            // DirectoryName is the issuer Name; reusing its exact DER keeps nested context tags exact.
                            writer.WriteEncodedValue(certificate.IssuerName.RawData);
                        }
                        // This serial, together with the directoryName above, forms the
                        // IssuerSerial that names the certificate alongside its hash.
                        writer.WriteInteger(certificate.SerialNumberBytes.Span);
                    }
                }
            }
        }
    }
}
