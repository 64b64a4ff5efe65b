/*
 * Parses CMS SignedData and SignerInfo into their raw encoded parts, builds the ats-hash-index-v3
 * and the octets an archive time-stamp covers, writes new unsigned attributes back into a
 * SignedData, and verifies existing archive time-stamps. Read and ReadSigner keep each field as
 * its original bytes, so the other methods can hash those bytes or write them back unchanged.
 * Index, ImprintInput and IndexProblem all depend on those exact bytes. Index hashes every
 * unsigned attribute present. IndexProblem skips the attribute that holds the time-stamp being
 * checked, so an index built before that attribute was added still matches.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text;

namespace Garrarix.Pdf.Signatures;

/// <summary>Reads, writes, and checks the ETSI EN 319 122-1 archive time-stamp (v3) of AdES-A.</summary>
static class CadesArchive
{
    /// <summary>
    /// ArchiveTimestampV3 selects the attributes that Check and TooManyTimestamps look at,
    /// AtsHashIndexV3 is searched for inside each token's signer, and OcspResponseFormat is written
    /// by OcspChoice.
    /// </summary>
    public const string ArchiveTimestampV3 = "0.4.0.1733.2.4";
    public const string AtsHashIndexV3 = "0.4.0.19122.1.5";
    public const string OcspResponseFormat = "1.3.6.1.5.5.7.16.2";

    /// <summary>Reads a ContentInfo holding SignedData into its parts.</summary>
    public static SignedDataParts Read(ReadOnlyMemory<byte> data)
    {
        // Input is read as BER, so indefinite lengths are accepted. Everything written here is
        // DER, except a SignedData whose copied parts are BER.
        var reader = new AsnReader(data, AsnEncodingRules.BER);
        var outer = reader.ReadSequence();
        // The ContentInfo's content-type OID is read past, and the explicit [0] wrapper is then
        // opened to reach the SignedData sequence.
        outer.ReadObjectIdentifier();
        var signed = outer.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
        // Version, digest algorithms and the encapsulated ContentInfo are kept as their full TLV
        // bytes, so ImprintInput and the writers can reuse them exactly.
        var version = signed.ReadEncodedValue();
        var digestAlgorithms = signed.ReadEncodedValue();
        var contentInfo = signed.ReadEncodedValue();
        var info = new AsnReader(contentInfo, AsnEncodingRules.BER).ReadSequence();
        var contentType = info.ReadEncodedValue();
        byte[]? content = null;
        // A detached signature has no content, which leaves content null; otherwise the octet
        // string inside the explicit [0] is read.
        if (info.HasData)
        {
            content = info.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadOctetString();
        }
        var certificates = new List<ReadOnlyMemory<byte>>();
        // Certificates ([0]) and revocation data ([1]) are both optional and are looked for in
        // that order. Each element is kept as encoded, so its hash matches what an index records.
        if (signed.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
        {
            var certificateSet = signed.ReadSetOf(new Asn1Tag(TagClass.ContextSpecific, 0));
            while (certificateSet.HasData) certificates.Add(certificateSet.ReadEncodedValue());
        }
        var revocation = new List<ReadOnlyMemory<byte>>();
        if (signed.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 1)))
        {
            var revocationSet = signed.ReadSetOf(new Asn1Tag(TagClass.ContextSpecific, 1));
            while (revocationSet.HasData) revocation.Add(revocationSet.ReadEncodedValue());
        }
        var signers = new List<ReadOnlyMemory<byte>>();
        // The remaining element is read as the SignerInfos set; each signer stays encoded and is
        // parsed later by ReadSigner.
        var set = signed.ReadSetOf();
        while (set.HasData) signers.Add(set.ReadEncodedValue());
        return new SignedDataParts(version, digestAlgorithms, contentInfo, contentType, content, certificates, revocation, signers);
    }

    /// <summary>Reads one SignerInfo into its parts, the unsigned attributes grouped by type.</summary>
    public static SignerInfoParts ReadSigner(ReadOnlyMemory<byte> signerInfo)
    {
        var reader = new AsnReader(signerInfo, AsnEncodingRules.BER);
        var entries = reader.ReadSequence();
        var version = entries.ReadEncodedValue();
        var sid = entries.ReadEncodedValue();
        var digestAlgorithm = entries.ReadEncodedValue();
        // Stays default (empty) when signed attributes are absent. WriteSigner then omits the
        // field because IsEmpty is true, and ImprintInput writes nothing for it.
        ReadOnlyMemory<byte> signedAttributes = default;
        if (entries.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
        {
            signedAttributes = entries.ReadEncodedValue();
        }
        var signatureAlgorithm = entries.ReadEncodedValue();
        var signature = entries.ReadEncodedValue();
        // Each unsigned attribute keeps three things: its type, its whole encoding, and its
        // encoded values. WriteSigner uses the whole encoding to write the attribute back, and
        // UnsignedValueHashes uses it to recognise the excluded attribute.
        var unsigned = new List<(string Type, ReadOnlyMemory<byte> Encoding, List<ReadOnlyMemory<byte>> Values)>();
        // HasData is checked first because the unsigned attributes are the last field and may be
        // absent.
        if (entries.HasData && entries.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 1)))
        {
            var set = entries.ReadSetOf(new Asn1Tag(TagClass.ContextSpecific, 1));
            while (set.HasData)
            {
                var encoding = set.ReadEncodedValue();
                var attribute = new AsnReader(encoding, AsnEncodingRules.BER).ReadSequence();
                var type = attribute.ReadObjectIdentifier();
                var values = new List<ReadOnlyMemory<byte>>();
                // An attribute may hold several values, such as several time-stamp tokens, and
                // each value is kept separately.
                var contents = attribute.ReadSetOf();
                while (contents.HasData) values.Add(contents.ReadEncodedValue());
                unsigned.Add((type, encoding, values));
            }
        }
        return new SignerInfoParts(version, sid, digestAlgorithm, signedAttributes, signatureAlgorithm, signature, unsigned);
    }

    /// <summary>
    ///     Writes the ats-hash-index-v3: the hash algorithm where it is not SHA-256, then the
    ///     hashes of each certificate, each revocation value, and each unsigned attribute value.
    /// </summary>
    public static byte[] Index(SignedDataParts parts, SignerInfoParts signer, HashAlgorithmName hash)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            // The algorithm identifier is left out for SHA-256. IndexProblem treats SHA-256 as the
            // default when the first element is not an algorithm.
            if (hash != HashAlgorithmName.SHA256) CmsWriter.WriteAlgorithm(writer, CmsAlgorithms.DigestOid(hash), false);
            // Certificates and revocation values are hashed over their whole stored encodings, in
            // the order Read found them.
            using (writer.PushSequence()) foreach (var certificate in parts.Certificates) writer.WriteOctetString(CmsAlgorithms.Hash(hash, certificate.Span));
            using (writer.PushSequence()) foreach (var revocation in parts.Revocation) writer.WriteOctetString(CmsAlgorithms.Hash(hash, revocation.Span));
            // No attribute is excluded here, so every unsigned value present at this point is
            // indexed.
            using (writer.PushSequence()) foreach (var encoding in UnsignedValueHashes(signer, hash))
                writer.WriteOctetString(encoding);
        }
        return writer.Encode();
    }

    /// <summary>The digest of each unsigned attribute value, prefixed by its type's DER, skipping the attribute whose encoding is given.</summary>
    public static IEnumerable<byte[]> UnsignedValueHashes(SignerInfoParts signer, HashAlgorithmName hash, ReadOnlyMemory<byte>? except = null)
    {
        // Digests are produced lazily, one per value, in attribute order and then value order. An
        // attribute holding three values yields three digests that share the same type prefix.
        foreach (var (type, encoding, values) in signer.UnsignedAttributes)
        {
            // Any attribute whose complete encoding equals the excluded bytes is skipped; this is
            // how IndexProblem leaves out the time-stamp being checked.
            if (except is { } skipped && encoding.Span.SequenceEqual(skipped.Span)) continue;
            var name = new AsnWriter(AsnEncodingRules.DER);
            name.WriteObjectIdentifier(type);
            var prefix = name.Encode();
            foreach (var value in values)
            {
                // The hash input is the type's DER OID TLV followed by the value's TLV, so the
                // same value under a different type gives a different hash.
                yield return CmsAlgorithms.Hash(hash, [..prefix, ..value.Span]);
            }
        }
    }

    /// <summary>The octets an archive time-stamp's imprint covers: the content type and hash, the signature's own DER parts, and the index.</summary>
    public static byte[] ImprintInput(SignedDataParts parts, SignerInfoParts signer, ReadOnlySpan<byte> content, HashAlgorithmName hash, ReadOnlySpan<byte> index)
    {
        // Fields are joined in a fixed order with no separators. The content is the only part that
        // is hashed first; every SignerInfo field goes in as its raw TLV, and the index comes
        // last. Any change in order or bytes changes the imprint that existing tokens are checked
        // against.
        using var buffer = new MemoryStream();
        buffer.Write(parts.ContentType.Span);
        buffer.Write(CmsAlgorithms.Hash(hash, content));
        buffer.Write(signer.Version.Span);
        buffer.Write(signer.Sid.Span);
        buffer.Write(signer.DigestAlgorithm.Span);
        // Empty when there are no signed attributes, so it adds no bytes.
        buffer.Write(signer.SignedAttributes.Span);
        buffer.Write(signer.SignatureAlgorithm.Span);
        buffer.Write(signer.Signature.Span);
        buffer.Write(index);
        return buffer.ToArray();
    }

    /// <summary>One unsigned attribute's own DER encoding: its type and its set of values.</summary>
    public static byte[] Attribute(string type, ReadOnlySpan<byte> value)
    {
        // The value must already be a complete encoding; it becomes the single element of the
        // attribute's SET.
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(type);
            using (writer.PushSetOf()) writer.WriteEncodedValue(value);
        }
        return writer.Encode();
    }

    /// <summary>An OtherRevocationInfoFormat choice carrying an OCSP response.</summary>
    public static byte[] OcspChoice(ReadOnlySpan<byte> response)
    {
        // The response is copied as given, after the format OID, inside a constructed [1] tag.
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 1, isConstructed: true)))
        {
            writer.WriteObjectIdentifier(OcspResponseFormat);
            writer.WriteEncodedValue(response);
        }
        return writer.Encode();
    }

    /// <summary>The SignedData with one more unsigned attribute on its first SignerInfo, writing that signer back in DER where the input parts allow it.</summary>
    public static byte[] AddUnsignedAttribute(ReadOnlyMemory<byte> contentInfo, ReadOnlySpan<byte> attribute)
    {
        // The SignedData's elements are collected whole. The last element is taken as the
        // SignerInfos set, and only its first signer is decoded.
        var outer = new AsnReader(contentInfo, AsnEncodingRules.BER).ReadSequence();
        var contentType = outer.ReadEncodedValue();
        var signed = outer.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
        var signedParts = new List<ReadOnlyMemory<byte>>();
        while (signed.HasData) signedParts.Add(signed.ReadEncodedValue());
        var signerSet = new AsnReader(signedParts[^1], AsnEncodingRules.BER).ReadSetOf();
        var info = ReadSigner(signerSet.ReadEncodedValue());
        var signerTail = new List<ReadOnlyMemory<byte>>();
        while (signerSet.HasData) signerTail.Add(signerSet.ReadEncodedValue());

        // RulesFor chooses the rules from all the SignedData elements, so a part that is not DER
        // keeps the whole output in BER.
        var writer = new AsnWriter(RulesFor(signedParts));
        using (writer.PushSequence())
        {
            writer.WriteEncodedValue(contentType.Span);
            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
            {
                using (writer.PushSequence())
                {
                    for (var i = 0; i < signedParts.Count - 1; i += 1) writer.WriteEncodedValue(signedParts[i].Span);
                    using (writer.PushSetOf())
                    {
                        // Existing attributes are written from their stored encodings and the new
                        // one is added after them. Under DER the writer sorts SET OF contents when
                        // the set is closed, so the final order follows the encoded bytes.
                        WriteSigner(writer, info, [..info.UnsignedAttributes.Select(a => a.Encoding.ToArray()), attribute.ToArray()]);
                        // The other signers are copied unchanged after the rebuilt one.
                        foreach (var tail in signerTail) writer.WriteEncodedValue(tail.Span);
                    }
                }
            }
        }
        return writer.Encode();
    }

    /// <summary>Writes a SignerInfo back under the writer's rules, its unsigned attributes as the given values.</summary>
    public static void WriteSigner(AsnWriter writer, SignerInfoParts signer, IReadOnlyList<byte[]> unsigned)
    {
        // Every field except the unsigned attributes is written from the bytes ReadSigner kept, so
        // the signed attributes and signature stay byte-identical.
        using (writer.PushSequence())
        {
            writer.WriteEncodedValue(signer.Version.Span);
            writer.WriteEncodedValue(signer.Sid.Span);
            writer.WriteEncodedValue(signer.DigestAlgorithm.Span);
            if (!signer.SignedAttributes.IsEmpty) writer.WriteEncodedValue(signer.SignedAttributes.Span);
            writer.WriteEncodedValue(signer.SignatureAlgorithm.Span);
            writer.WriteEncodedValue(signer.Signature.Span);
            // An empty list leaves out the [1] field entirely instead of writing an empty set.
            if (unsigned.Count > 0)
            {
                using var attributes = writer.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 1, isConstructed: true));
                foreach (var value in unsigned) writer.WriteEncodedValue(value);
            }
        }
    }

    /// <summary>The SignedData with one SignerInfo's unsigned attributes replaced, nothing else moved.</summary>
    public static byte[] WithUnsignedAttributes(ReadOnlyMemory<byte> contentInfo, int index, IReadOnlyList<byte[]> unsigned)
    {
        // Splits the SignedData as AddUnsignedAttribute does, but keeps every signer encoded and
        // decodes only the one at index. An index outside the range rebuilds no signer.
        var outer = new AsnReader(contentInfo, AsnEncodingRules.BER).ReadSequence();
        var contentType = outer.ReadEncodedValue();
        var signed = outer.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
        var signedParts = new List<ReadOnlyMemory<byte>>();
        while (signed.HasData) signedParts.Add(signed.ReadEncodedValue());
        var signerSet = new AsnReader(signedParts[^1], AsnEncodingRules.BER).ReadSetOf();
        var encodings = new List<ReadOnlyMemory<byte>>();
        while (signerSet.HasData) encodings.Add(signerSet.ReadEncodedValue());

        var writer = new AsnWriter(RulesFor(signedParts));
        using (writer.PushSequence())
        {
            writer.WriteEncodedValue(contentType.Span);
            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
            {
                using (writer.PushSequence())
                {
                    for (var i = 0; i < signedParts.Count - 1; i += 1) writer.WriteEncodedValue(signedParts[i].Span);
                    using (writer.PushSetOf())
                    {
                        for (var i = 0; i < encodings.Count; i += 1)
                        {
                            // The index is a position in the input set. Under DER the closing SET
                            // OF is sorted, so the rebuilt signer may land at a different
                            // position.
                            if (i == index) WriteSigner(writer, ReadSigner(encodings[i]), unsigned);
                            else writer.WriteEncodedValue(encodings[i].Span);
                        }
                    }
                }
            }
        }
        return writer.Encode();
    }

    /// <summary>True where the signer holds more than eight signature time-stamps or more than eight archive time-stamps.</summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
    public static bool TooManyTimestamps(SignerInfoParts signer) =>
        Count(signer, "1.2.840.113549.1.9.16.2.14") > 8 || Count(signer, ArchiveTimestampV3) > 8;

    /// <summary>
    /// Counts values, not attributes. One attribute with three tokens counts three, and eight of
    /// either kind is still allowed.
    /// </summary>
    // Parts with indefinite lengths cannot be copied into DER, so BER is written then.
    private static AsnEncodingRules RulesFor(List<ReadOnlyMemory<byte>> parts) =>
        parts.All(p => AsnDecoder.TryReadEncodedValue(p.Span, AsnEncodingRules.DER, out _, out _, out _, out _)) ? AsnEncodingRules.DER : AsnEncodingRules.BER;

    /// <summary>
    /// Sums the values of every attribute of that type. For example, two archive attributes holding
    /// four and five tokens give nine, so TooManyTimestamps returns true.
    /// </summary>
    private static int Count(SignerInfoParts signer, string type) =>
        signer.UnsignedAttributes.Where(a => a.Type == type).Sum(a => a.Values.Count);

    /// <summary>Checks each archive time-stamp; returns whether all of them hold and the earliest time one was generated.</summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
    public static (bool? Intact, DateTimeOffset? GenTime) Check(SignedDataParts parts, SignerInfoParts signer, ReadOnlyMemory<byte> content, AdesChecks checks, DateTimeOffset? validationTime, List<string> weak, List<string> problems)
    {
        // Stays null when the signer has no archive time-stamp at all, which keeps "none present"
        // apart from "all passed".
        bool? intact = null;
        DateTimeOffset? oldest = null;
        // Every value of every archive-time-stamp-v3 attribute is checked. self is that
        // attribute's whole encoding, which is later excluded from the unsigned hashes.
        foreach (var (_, self, values) in signer.UnsignedAttributes.Where(a => a.Type == ArchiveTimestampV3))
        foreach (var token in values)
        {
            var time = CheckOne(parts, signer, self, token, content, checks, validationTime, weak, problems);
            // Once false, intact stays false: tokens that pass, fail, then pass give true, false,
            // false.
            intact = (intact ?? true) && time is not null;
            // Only tokens that passed contribute a time, and the earliest of those is kept.
            if (time is { } generated && (oldest is not { } published || generated < published)) oldest = generated;
        }
        return (intact, oldest);
    }

    /// <summary>
    /// Checks one token and returns its result, or null after adding a problem. The imprint hash
    /// comes from the token's own imprint algorithm, while the index hashes use the algorithm the
    /// index names.
    /// </summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
    private static DateTimeOffset? CheckOne(SignedDataParts parts, SignerInfoParts signer, ReadOnlyMemory<byte> self, ReadOnlyMemory<byte> token, ReadOnlyMemory<byte> content, AdesChecks checks, DateTimeOffset? validationTime, List<string> weak, List<string> problems)
    {
        try
        {
            var imprint = CmsAlgorithms.HashOf(TimestampToken.Decode(token).ImprintOid) ?? throw new CryptographicException("The archive time-stamp uses an unknown hash algorithm.");
            // The token is itself a SignedData; its index is searched for among the unsigned
            // attributes of its first SignerInfo.
            var index = Read(token).Signers[0];
            // With no matching attribute, FirstOrDefault returns the default tuple, whose Values
            // is null; the next line reports that as a missing index.
            var unsigned = ReadSigner(index).UnsignedAttributes.FirstOrDefault(a => a.Type == AtsHashIndexV3).Values;
            ReadOnlyMemory<byte>? found = unsigned is null ? null : unsigned.FirstOrDefault();
            if (found is not { } covered) { problems.Add("ArchiveTimestamp: The archive-time-stamp-v3 has no ats-hash-index-v3."); return null; }

            // Coverage is checked before the imprint, so an index naming data the signature lacks
            // is reported as such instead of reaching the token check.
            var coverageProblem = IndexProblem(parts, signer, self, covered);
            if (coverageProblem is not null) { problems.Add("ArchiveTimestamp: " + coverageProblem); return null; }

            var input = ImprintInput(parts, signer, content.Span, imprint, covered.Span);
            // The token is checked against the rebuilt input, and its result, a time or null, is
            // what Check combines.
            return checks.CheckTimestamp(token.ToArray(), input, validationTime, weak, problems, onArchive: true);
        }
        catch (Exception exception) when (exception is CryptographicException or AsnContentException)
        {
            // Only CryptographicException and AsnContentException are turned into this message;
            // other exceptions propagate to the caller.
            problems.Add("ArchiveTimestamp: The archive time-stamp cannot be read.");
            return null;
        }
    }

    /// <summary>The problem with one index, where it names a certificate, revocation value, or unsigned value hash the signature does not hold.</summary>
    private static string? IndexProblem(SignedDataParts parts, SignerInfoParts signer, ReadOnlyMemory<byte> self, ReadOnlyMemory<byte> index)
    {
        // The index is read strictly as DER.
        var reader = new AsnReader(index, AsnEncodingRules.DER).ReadSequence();
        var hash = HashAlgorithmName.SHA256;
        // The first element is peeked without being consumed. If its first child is an OID, it is
        // the hash algorithm and is read; otherwise it is the certificate list and SHA-256
        // applies.
        var outer = new AsnReader(reader.PeekEncodedValue(), AsnEncodingRules.DER).ReadSequence();
        if (outer.HasData && outer.PeekTag().HasSameClassAndValue(Asn1Tag.ObjectIdentifier)) hash = CmsAlgorithms.HashOf(reader.ReadSequence().ReadObjectIdentifier()) ?? throw new CryptographicException("The ats-hash-index-v3 uses an unknown hash algorithm.");

        // Hashes are compared as Base64 strings in ordinal sets, so duplicates merge and order
        // does not matter.
        var certificates = parts.Certificates.Select(c => Convert.ToBase64String(CmsAlgorithms.Hash(hash, c.Span))).ToHashSet(StringComparer.Ordinal);
        var revocation = parts.Revocation.Select(c => Convert.ToBase64String(CmsAlgorithms.Hash(hash, c.Span))).ToHashSet(StringComparer.Ordinal);
        // The attribute holding this very time-stamp is excluded, matching an index that was
        // computed before that attribute was added.
        var unsigned = UnsignedValueHashes(signer, hash, self).Select(Convert.ToBase64String).ToHashSet(StringComparer.Ordinal);
        foreach (var (label, present) in new[]
        {
            ("certificate", certificates),
            ("revocation", revocation),
            ("unsigned attribute", unsigned),
        })
        {
            // The three reference lists are read in order. A missing list makes ReadSequence
            // throw, which CheckOne reports as unreadable.
            var reference = reader.ReadSequence();
            while (reference.HasData)
            {
                // Only the index's own entries are checked against the signature, and the first
                // missing entry ends the check. Values the signature holds but the index leaves
                // out are not reported.
                if (!present.Contains(Convert.ToBase64String(reference.ReadOctetString()))) return $"The ats-hash-index-v3 names a {label} that the signature does not hold.";
            }
        }
        return null;
    }
}
