using System.Formats.Asn1;
using System.Security.Cryptography;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// A decoded CMS SignedData structure (RFC 3852): the embedded certificates, the SignerInfos and the
/// validation material of a signature container.
/// </summary>
internal sealed class CmsSignedData
{
    /// <summary>The greatest number of CRLs or OCSP responses read from the embedded validation
    /// material; additional embedded responses are ignored.</summary>
    internal const int MaxEmbeddedRevocation = 32;

    /// <summary>The content type of the encapsulated content (<c>id-data</c> for a detached signature).</summary>
    public string ContentType { get; }

    /// <summary>The encapsulated content, or <see langword="null"/> for a detached signature.</summary>
    public byte[]? Content { get; }

    /// <summary>The raw encodings of the embedded certificates.</summary>
    public IReadOnlyList<byte[]> CertificateData { get; }

    /// <summary>The first SignerInfo, decoded for verification.</summary>
    public CmsSignerInfo Signer { get; }

    /// <summary>The number of SignerInfos in the signature.</summary>
    public int SignerCount => EncodedSigners.Count;

    /// <summary>The revocation data embedded beside the certificates; empty when none is embedded.</summary>
    public RevocationData Revocation { get; }

    /// <summary>The raw DER of the embedded CRLs: those of the SignedData first, then those of the
    /// signer's adbe-revocationInfoArchival attribute; empty when none is embedded.</summary>
    public IEnumerable<byte[]> EmbeddedCrls => Revocation.Crls.Concat(Signer.ArchivedRevocation.Crls);

    /// <summary>The raw DER of the embedded OCSP responses: those of the SignedData first, then those of
    /// the signer's adbe-revocationInfoArchival attribute; empty when none is embedded.</summary>
    public IEnumerable<byte[]> EmbeddedOcspResponses =>
        Revocation.OcspResponses.Concat(Signer.ArchivedRevocation.OcspResponses);

    private CmsSignedData(
        string contentType, byte[]? content, List<byte[]> certificates, CmsSignerInfo signer,
        RevocationData revocation)
    {
        ContentType = contentType;
        Content = content;
        CertificateData = certificates;
        Signer = signer;
        Revocation = revocation;
    }

    /// <summary>The encodings of all decoded SignerInfos; the first is the one of <see cref="Signer"/>.</summary>
    public IReadOnlyList<ReadOnlyMemory<byte>> EncodedSigners { get; private init; } = [];

    /// <summary>Decodes the <paramref name="index"/>-th SignerInfo.</summary>
    public CmsSignerInfo ReadSigner(int index)
    {
        // Index 0 returns the signer decoded by Decode. Any other index is decoded again on each
        // call, and an index outside EncodedSigners throws ArgumentOutOfRangeException.
        if (index == 0)
        {
            return Signer;
        }

        try
        {
            return CmsSignerInfo.Read(
                new AsnReader(EncodedSigners[index], AsnEncodingRules.BER).ReadSequence());
        }
        catch (AsnContentException ex)
        {
            // Malformed content is wrapped so callers see the same exception type as from Decode.
            throw new System.Security.Cryptography.CryptographicException(
                "A SignerInfo of the CMS SignedData cannot be read.", ex);
        }
    }

    /// <summary>Whether data starts with the BER encoding of a SignedData content type.</summary>
    public static bool IsSignedData(ReadOnlyMemory<byte> data)
    {
        // A leading SEQUENCE tag; anything else is not CMS.
        if (data.Length < 2 || data.Span[0] != 0x30)
        {
            return false;
        }

        // The data must be exactly one encoded value whose content type names SignedData.
        try
        {
            // Trailing bytes after the first value, such as padding, make the result false. A
            // SEQUENCE with any other content type is also not accepted.
            var whole = new AsnReader(data, AsnEncodingRules.BER);
            ReadOnlyMemory<byte> encoded = whole.ReadEncodedValue();
            if (whole.HasData || encoded.Length != data.Length)
            {
                return false;
            }

            AsnReader sequence = new AsnReader(encoded, AsnEncodingRules.BER).ReadSequence();
            return sequence.ReadObjectIdentifier() == "1.2.840.113549.1.7.2";
        }
        catch (AsnContentException)
        {
            return false;
        }
    }

    /// <summary>Decodes a CMS SignedData structure.</summary>
    /// <exception cref="System.Security.Cryptography.CryptographicException">The data is malformed.</exception>
    public static CmsSignedData Decode(ReadOnlyMemory<byte> data)
    {
        try
        {
            // Only ASN.1 decoding errors are translated. CryptographicExceptions thrown by
            // DecodeCore pass through unchanged.
            return DecodeCore(data);
        }
        catch (AsnContentException ex)
        {
            throw new System.Security.Cryptography.CryptographicException(
                "The signature is not a valid CMS SignedData structure.", ex);
        }
    }

    private static CmsSignedData DecodeCore(ReadOnlyMemory<byte> data)
    {
        // ContentInfo ::= SEQUENCE { contentType OBJECT IDENTIFIER, content [0] EXPLICIT ANY }
        AsnReader contentInfo = new AsnReader(data, AsnEncodingRules.BER).ReadSequence();
        if (contentInfo.ReadObjectIdentifier() != "1.2.840.113549.1.7.2")
        {
            throw new System.Security.Cryptography.CryptographicException("The CMS content is not SignedData.");
        }

        // The explicit [0] content wraps the SignedData SEQUENCE.
        AsnReader wrapper = contentInfo.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
        AsnReader signedData = wrapper.ReadSequence();

        // The version and the digestAlgorithms are read only to advance the reader. Their values
        // are not checked.
        signedData.ReadInteger(); // version

        signedData.ReadSetOf(); // digestAlgorithms

        // encapContentInfo: the content type, then the optional eContent [0].
        AsnReader encapContentInfo = signedData.ReadSequence();
        string contentType = encapContentInfo.ReadObjectIdentifier();
        byte[]? content = null;
        // When eContent is absent the signature is detached and Content stays null.
        if (encapContentInfo.HasData)
        {
            AsnReader eContent = encapContentInfo.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
            content = eContent.ReadOctetString();
        }

        // The optional certificates [0] and crls [1] sets precede the SignerInfos.
        var certificates = new List<byte[]>();
        // The order matters: SignedData fields come in sequence, so [0] certificates, then [1]
        // crls, must be consumed before the SignerInfos SET is read.
        if (signedData.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
        {
            var choices = signedData.ReadSetOf(new Asn1Tag(TagClass.ContextSpecific, 0));
            while (choices.HasData)
            {
                Asn1Tag tag = choices.PeekTag();
                ReadOnlyMemory<byte> value = choices.ReadEncodedValue();
                // Only SEQUENCE-tagged choices, that is plain certificates, are kept. Tagged
                // alternatives such as attribute certificates are dropped without error.
                if (tag.HasSameClassAndValue(Asn1Tag.Sequence)) // an X.509 certificate; other choices are skipped
                {
                    certificates.Add(value.ToArray());
                }
            }
        }

        RevocationData embeddedRevocation = RevocationData.Empty;
        if (signedData.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 1)))
        {
            // The whole [1] element is handed over so ReadChoices can swallow its own malformed
            // content. A broken crls set does not fail the decoding.
            embeddedRevocation = RevocationData.ReadChoices(signedData.ReadEncodedValue());
        }

        var signers = signedData.ReadSetOf();
        // An empty SignerInfos set is rejected, so encodedSigners[0] always exists and Signer is
        // never null.
        if (!signers.HasData)
        {
            throw new System.Security.Cryptography.CryptographicException("The CMS SignedData has no signer.");
        }

        var encodedSigners = new List<ReadOnlyMemory<byte>>();
        while (signers.HasData)
        {
            // Later SignerInfos stay encoded. A malformed one surfaces only when ReadSigner asks
            // for it.
            encodedSigners.Add(signers.ReadEncodedValue());
        }
        var signer = CmsSignerInfo.Read(
            new AsnReader(encodedSigners[0], AsnEncodingRules.BER).ReadSequence());

        return new CmsSignedData(contentType, content, certificates, signer, embeddedRevocation)
        {
            EncodedSigners = encodedSigners
        };
    }
}

/// <summary>
/// The revocation material of a SignedData: CRLs and OCSP responses. Read from the set of
/// RevocationInfoChoices (RFC 5652 §10.2.1) or from the value of the adbe-revocationInfoArchival
/// attribute.
/// </summary>
internal sealed record RevocationData(List<byte[]> Crls, List<byte[]> OcspResponses)
{
    /// <summary>The id-ri-ocsp-response format of an embedded OCSP response "other" choice; an "other"
    /// choice of another format holds something else and is ignored together with non-OCSP choice
    /// alternatives (other CRL formats).</summary>
    internal const string OcspResponseFormat = "1.3.6.1.5.5.7.16.2";

    /// <summary>No revocation material.</summary>
    public static RevocationData Empty { get; } = new([], []);

    /// <summary>Reads a set of RFC 5652 revocationInfoChoice alternatives, tolerating anything else in
    /// the set as a broken validation archive rather than rejecting the signature.</summary>
    public static RevocationData ReadChoices(ReadOnlyMemory<byte> encoded)
    {
        var crls = new List<byte[]>();
        var ocspResponses = new List<byte[]>();
        try
        {
            // The set carries the implicit [1] tag in place of the SET tag.
            var choices = new AsnReader(encoded, AsnEncodingRules.BER).ReadSetOf(
                new Asn1Tag(TagClass.ContextSpecific, 1));
            while (choices.HasData)
            {
                Asn1Tag tag = choices.PeekTag();
                ReadOnlyMemory<byte> value = choices.ReadEncodedValue();
                if (tag.HasSameClassAndValue(Asn1Tag.Sequence)) // CertificateList
                {
                    Add(crls, value);
                }
                else if (tag.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 1))) // OtherRevocationInfoFormat
                {
                    AsnReader other = new AsnReader(value, AsnEncodingRules.BER)
                        .ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 1));
                    // An "other" choice of any format besides OCSP responses is skipped.
                    if (other.ReadObjectIdentifier() == OcspResponseFormat)
                    {
                        // The full TLV of the response is kept, not just its content octets.
                        Add(ocspResponses, other.ReadEncodedValue()); // the encoded OCSP response
                    }
                }
            }
        }
        catch (AsnContentException)
        {
            // A malformed archival does not invalidate the signature it rides in.
        }

        // Entries read before a malformed point are kept. When nothing was found, the shared Empty
        // instance is returned.
        return crls.Count + ocspResponses.Count == 0 ? Empty : new(crls, ocspResponses);
    }

    /// <summary>Reads an adbe-revocationInfoArchival attribute value: a SEQUENCE whose entries of
    /// context-specific tag crl (0) or ocsp (1) hold sequences of encoded CRLs or OCSP responses; other
    /// entries are skipped.</summary>
    public static RevocationData ReadArchival(AsnReader values)
    {
        var crls = new List<byte[]>();
        var ocspResponses = new List<byte[]>();
        try
        {
            var entries = values.ReadSequence();
            while (entries.HasData)
            {
                Asn1Tag tag = entries.PeekTag();
                // otherRevInfo (2) and entries outside the context-specific class are skipped
                // whole.
                if (tag.TagClass != TagClass.ContextSpecific || tag.TagValue > 1) // crl 0, ocsp 1, otherRevInfo 2
                {
                    entries.ReadEncodedValue();
                    continue;
                }

                List<byte[]> target = tag.TagValue == 0 ? crls : ocspResponses;
                // The explicit tag wraps a SEQUENCE whose elements are the encoded CRLs or OCSP
                // responses.
                AsnReader bytes = entries.ReadSequence(tag).ReadSequence();
                while (bytes.HasData)
                {
                    Add(target, bytes.ReadEncodedValue());
                }
            }
        }
        catch (AsnContentException)
        {
            // A malformed archival does not invalidate the signature it rides in.
        }

        return crls.Count + ocspResponses.Count == 0 ? Empty : new(crls, ocspResponses);
    }

    /// <summary>Keeps at most <see cref="CmsSignedData.MaxEmbeddedRevocation"/> entries per category.</summary>
    private static void Add(List<byte[]> target, ReadOnlyMemory<byte> value)
    {
        // The cap applies per list and per source. EmbeddedCrls can therefore yield up to 64 CRLs:
        // 32 from the SignedData and 32 from the archival attribute. A 33rd entry in one list is
        // dropped silently.
        if (target.Count < CmsSignedData.MaxEmbeddedRevocation)
        {
            target.Add(value.ToArray());
        }
    }
}
