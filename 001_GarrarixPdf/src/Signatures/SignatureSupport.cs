using System.Buffers;
using System.Formats.Asn1;
using System.Globalization;
using System.Numerics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garrarix.Pdf.FileStructure;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// The shared core behind every signature variety: placing, measuring and filling in the
/// signature value, and finding the signatures a file holds.
/// </summary>
internal static class SignatureCos
{
    // Marks inside the ByteRange array, found in the serialized output and then overwritten with
    // the real measurements. They are long enough to be unmistakable in a PDF and short enough
    // that the array keeps its place, so no byte after them ever moves.
    private const long Sentinel1 = 9999999991L;
    private const long Sentinel2 = 9999999992L;
    private const long Sentinel3 = 9999999993L;

    /// <summary>The array that stands where the ranges are not yet known.</summary>
    public static PdfArray PlaceholderByteRange()
        => new([PdfInteger.Of(0), PdfInteger.Of(Sentinel1), PdfInteger.Of(Sentinel2), PdfInteger.Of(Sentinel3)]);

    /// <summary>
    /// The blank hex string that stands where the signature will go. Blank rather than filled so
    /// that the whole of the document, apart from the value itself, can be hashed afterwards.
    /// </summary>
    public static PdfString PlaceholderContents(int size) => new(new byte[size], hex: true);

    public static SignaturePlaceholder Locate(byte[] data, int from, int reserved)
    {
        // This must match the serializer's output byte for byte: "[0 9999999991 9999999992
        // 9999999993]" is 36 bytes, and the 34 inside the brackets become ByteRangeLength.
        var byteRange = System.Text.Encoding.ASCII.GetBytes(
            string.Create(CultureInfo.InvariantCulture, $"[0 {Sentinel1} {Sentinel2} {Sentinel3}]"));
        // The search starts at from, so a placeholder left by an earlier revision is never
        // matched. The first match after from is taken.
        var byteRangeAt = data.AsSpan(from).IndexOf(byteRange);
        if (byteRangeAt < 0) throw new InvalidOperationException("The signature's /ByteRange placeholder was not written.");

        // Each reserved byte takes two hex digits, plus the two delimiters. A reservation of 8192
        // gives 16386 bytes. The zero bytes of PlaceholderContents are expected to come out as '0'
        // digits.
        var blank = new byte[reserved * 2 + 2];
        blank.AsSpan().Fill((byte)'0');
        blank[0] = (byte)'<';
        blank[^1] = (byte)'>';
        var contentsAt = data.AsSpan(from).IndexOf(blank);
        if (contentsAt < 0) throw new InvalidOperationException("The signature's /Contents placeholder was not written.");

        // Where the ranges will go: straight after the '[', as long as the array they replace.
        return new SignaturePlaceholder(
            from + byteRangeAt + 1, byteRange.Length - 2,
            from + contentsAt, from + contentsAt + blank.Length);
    }

    /// <summary>
    /// Locates the placeholder through the signature dictionary's own address in the cross-reference
    /// table, which is how the reader will look it up, rather than by searching for text. Text
    /// matching alone cannot attach a signature to anything.
    /// </summary>
    public static SignaturePlaceholder Locate(byte[] data, int from, int reserved, int signatureNumber)
    {
        long at;
        using (var parsed = PdfFile.Open(data))
        {
            // The entry has to be in use and to lie inside the appended update. That stops a
            // dictionary from an earlier revision, or an offset past the end, from being patched.
            if (!parsed.CrossReference.TryGetEntry(signatureNumber, out var entry) ||
                entry.Type != PdfXrefEntryType.InUse || entry.Offset < from || entry.Offset >= data.Length)
                throw new InvalidOperationException("The signature dictionary was not written as an object of its own in the update.");
            at = entry.Offset;
        }

        var header = System.Text.Encoding.ASCII.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{signatureNumber} 0 obj"));
        // Only generation 0 is accepted. The cast cannot overflow because the offset was checked
        // against data.Length.
        if (!data.AsSpan((int)at).StartsWith(header))
            throw new InvalidOperationException("The cross-reference data of the update does not point at the signature dictionary.");

        return Locate(data, (int)at, reserved);
    }

    /// <summary>Writes the real ranges over the placeholder, keeping its width.</summary>
    public static long[] PatchByteRange(byte[] data, SignaturePlaceholder placeholder)
    {
        // The ranges leave out the whole hex string, '<' and '>' included. For a 100000-byte file
        // with ContentsStart 5000 and ContentsEnd 21386 this gives [0 5000 21386 78614]. That is
        // 18 characters, padded to the 34 reserved.
        var range = new[] { 0L, placeholder.ContentsStart, placeholder.ContentsEnd, data.Length - placeholder.ContentsEnd };

        // Padded out to the width reserved for it, so that nothing afterwards has to move.
        var text = string.Create(CultureInfo.InvariantCulture, $"{range[0]} {range[1]} {range[2]} {range[3]}").PadRight(placeholder.ByteRangeLength);
        System.Text.Encoding.ASCII.GetBytes(text, data.AsSpan(placeholder.ByteRangeStart, placeholder.ByteRangeLength));
        return range;
    }

    /// <summary>Hashes the bytes that the ranges cover, which is everything except the value itself.</summary>
    public static byte[] HashRanges(ReadOnlySpan<byte> data, IReadOnlyList<long> range, HashAlgorithmName hash)
    {
        using var incremental = IncrementalHash.CreateHash(hash);
        // Range entries are taken as offset/length pairs, and an odd trailing entry is ignored. A
        // pair that reaches outside data makes Slice throw.
        for (var i = 0; i + 1 < range.Count; i += 2)
            incremental.AppendData(data.Slice((int)range[i], (int)range[i + 1]));
        return incremental.GetHashAndReset();
    }

    public static void WriteContents(byte[] data, SignaturePlaceholder placeholder, ReadOnlySpan<byte> cms)
    {
        // The suggested size leaves 1024 bytes of headroom above what this signature needed.
        if (cms.Length > placeholder.Capacity)
            throw new InvalidOperationException(
                $"The signature needs {cms.Length} bytes but only {placeholder.Capacity} were reserved; set " +
                $"ReservedSize to at least {cms.Length + 1024}.");

        // Written by byte rather than through Encoding.ASCII so that no text is decoded along the way.
        var at = placeholder.ContentsStart + 1;
        // Bytes past the signature keep their '0' digits, so the signature is zero-padded up to
        // the reservation. Writing starts after the '<', and 0x3C becomes '3','C'.
        for (var i = 0; i < cms.Length; i++)
        {
            data[at + 2 * i] = Hex(cms[i] >> 4);
            data[at + 2 * i + 1] = Hex(cms[i] & 0xF);
        }
    }

    /// <summary>
    /// Every signature field in the current state of the file that has a name and holds a
    /// signature dictionary, together with that dictionary.
    /// </summary>
    public static List<SignatureEntry> Enumerate(PdfFile file)
    {
        var result = new List<SignatureEntry>();
        var fields = file.Catalog.GetDictionary(SignatureNames.AcroForm)?.GetArray(SignatureNames.Fields);
        if (fields is null) return result;

        // Reference equality lets a dictionary reached twice through /Kids be walked only once.
        // This also breaks cycles.
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        foreach (var field in fields) Walk(field, null, null, seen, result, 0);
        return result;
    }

    /// <summary>Where one signature's hashed ranges lie, or <see langword="null"/> when <c>/ByteRange</c> is not there.</summary>
    public static long[]? ReadByteRange(PdfDictionary signature)
    {
        var range = signature.GetArray(SignatureNames.ByteRange);
        // Any array other than four non-negative integers gives null, so a range with more than
        // two pieces is not read.
        if (range is null || range.Count != 4) return null;

        var result = new long[4];
        for (var i = 0; i < 4; i++)
        {
            if (range[i].Resolve() is not PdfInteger integer || integer.Value < 0) return null;
            result[i] = integer.Value;
        }
        return result;
    }

    /// <summary>The certification level of the file, or <see langword="null"/> when it is not certified.</summary>
    public static int? CertificationLevel(PdfFile file)
    {
        var signature = file.Catalog.GetDictionary(SignatureNames.Perms)?.GetDictionary(SignatureNames.DocMdp);
        return signature is null ? null : DocMdpLevel(signature);
    }

    /// <summary>How many changes a certifying signature still allows, 2 when it says nothing.</summary>
    public static int? DocMdpLevel(PdfDictionary signature)
    {
        // The first reference with a DocMDP transform decides the level. Without one the result is
        // null, not 2.
        foreach (var reference in signature.GetArray(SignatureNames.Reference) ?? new PdfArray())
        {
            if (reference.Resolve() is not PdfDictionary dictionary ||
                !SignatureNames.DocMdp.Equals(dictionary.GetName(SignatureNames.TransformMethod))) continue;

            var p = dictionary.GetDictionary(SignatureNames.TransformParams)?.GetInt(SignatureNames.P, 2) ?? 2;
            // A /P outside 1 to 3 is read as 2, the same as a missing one.
            return p is >= 1 and <= 3 ? p : 2;
        }
        return null;
    }

    /// <summary>A text string's value, or <see langword="null"/> when the entry is absent or not one.</summary>
    public static string? Text(PdfDictionary dictionary, PdfName key)
        => (dictionary.Get(key)?.Resolve() as PdfString)?.ToText();

    // ---- private ----

    private static void Walk(
        PdfObject item, string? parentName, PdfName? inheritedType,
        HashSet<PdfDictionary> seen, List<SignatureEntry> result, int depth)
    {
        // Past 64 levels the walk stops quietly rather than recursing without bound.
        if (depth > 64 || item.Resolve() is not PdfDictionary field || !seen.Add(field)) return;

        // The partial name accumulates down the hierarchy; only a field that has one names a signature.
        var partialName = Text(field, SignatureNames.T);
        // A parent "form" with partial name "sig1" gives "form.sig1". A field without /T passes
        // its parent's name down unchanged.
        var fullName = partialName is null ? parentName : parentName is null ? partialName : $"{parentName}.{partialName}";

        // The type is inherited, so remembered on the way down rather than read from each kid.
        var fieldType = field.GetName(SignatureNames.FT) ?? inheritedType;

        if (field.GetArray(SignatureNames.Kids) is { } kids)
            foreach (var kid in kids) Walk(kid, fullName, fieldType, seen, result, depth + 1);

        // A kid with no /T of its own is never reported, even when it inherits /FT Sig.
        if (partialName is not null && SignatureNames.Sig.Equals(fieldType) &&
            field[SignatureNames.V] is { } value && value.Resolve() is PdfDictionary signature)
        {
            // The object number is known only when /V is an indirect reference. A direct
            // dictionary gives null.
            var reference = value is PdfReference owned ? owned.Id.Number : (int?)null;
            result.Add(new SignatureEntry(fullName, field, signature, reference));
        }
    }

    /// <summary>
    /// Only 0 to 15 is valid here, and 10 to 15 become uppercase 'A' to 'F'.
    /// </summary>
    private static byte Hex(int value) => (byte)(value < 10 ? '0' + value : 'A' + value - 10);
}

/// <summary>The names a signature's structures are written with, pre-built.</summary>
internal static class SignatureNames
{
    public static readonly PdfName AcroForm = PdfName.Of("AcroForm");
    public static readonly PdfName Annots = PdfName.Of("Annots");
    public static readonly PdfName AdobePpkLite = PdfName.Of("Adobe.PPKLite");
    public static readonly PdfName AdbePkcs7Detached = PdfName.Of("adbe.pkcs7.detached");
    public static readonly PdfName ByteRange = PdfName.Of("ByteRange");
    public static readonly PdfName CAdESDetached = PdfName.Of("ETSI.CAdES.detached");
    public static readonly PdfName Cert = PdfName.Of("Cert");
    public static readonly PdfName Certs = PdfName.Of("Certs");
    public static readonly PdfName ContactInfo = PdfName.Of("ContactInfo");
    public static readonly PdfName Contents = PdfName.Of("Contents");
    public static readonly PdfName Crl = PdfName.Of("CRL");
    public static readonly PdfName Crls = PdfName.Of("CRLs");
    public static readonly PdfName DocMdp = PdfName.Of("DocMDP");
    public static readonly PdfName DocTimeStamp = PdfName.Of("DocTimeStamp");
    public static readonly PdfName Dss = PdfName.Of("DSS");
    public static readonly PdfName Fields = PdfName.Of("Fields");
    public static readonly PdfName FieldMdp = PdfName.Of("FieldMDP");
    public static readonly PdfName Data = PdfName.Of("Data");
    public static readonly PdfName FT = PdfName.Of("FT");
    public static readonly PdfName Location = PdfName.Of("Location");
    public static readonly PdfName M = PdfName.Of("M");
    public static readonly PdfName Name = PdfName.Of("Name");
    public static readonly PdfName Ocsp = PdfName.Of("OCSP");
    public static readonly PdfName Ocsps = PdfName.Of("OCSPs");
    public static readonly PdfName P = PdfName.Of("P");
    public static readonly PdfName Parent = PdfName.Of("Parent");
    public static readonly PdfName Perms = PdfName.Of("Perms");
    public static readonly PdfName Reason = PdfName.Of("Reason");
    public static readonly PdfName Reference = PdfName.Of("Reference");
    public static readonly PdfName Rfc3161 = PdfName.Of("ETSI.RFC3161");
    public static readonly PdfName Sig = PdfName.Of("Sig");
    public static readonly PdfName SigFlags = PdfName.Of("SigFlags");
    public static readonly PdfName SigRef = PdfName.Of("SigRef");
    public static readonly PdfName SubFilter = PdfName.Of("SubFilter");
    public static readonly PdfName T = PdfName.Of("T");
    public static readonly PdfName TransformMethod = PdfName.Of("TransformMethod");
    public static readonly PdfName TransformParams = PdfName.Of("TransformParams");
    public static readonly PdfName V = PdfName.Of("V");
    public static readonly PdfName Version12 = PdfName.Of("1.2");
    public static readonly PdfName Vri = PdfName.Of("VRI");
    public static readonly PdfName Widget = PdfName.Of("Widget");
    public static readonly PdfName AP = PdfName.Of("AP");
    public static readonly PdfName N = PdfName.Of("N");
    public static readonly PdfName Kids = PdfName.Of("Kids");
}

/// <summary>A time-stamp token, which is a CMS structure the authority has signed.</summary>
internal sealed class TimestampToken
{
    /// <summary>
    /// The constructor is private, so every token comes from Decode and carries a checked TSTInfo
    /// content type.
    /// </summary>
    private TimestampToken(byte[] encoded, CmsSignedData signedData, string policy,
        string imprintOid, byte[] imprint, DateTimeOffset time, BigInteger? nonce)
    {
        Encoded = encoded;
        SignedData = signedData;
        Policy = policy;
        ImprintOid = imprintOid;
        Imprint = imprint;
        Time = time;
        Nonce = nonce;
    }

    public byte[] Encoded { get; }
    public CmsSignedData SignedData { get; }

    public string Policy { get; }
    public string ImprintOid { get; }
    public byte[] Imprint { get; }
    public DateTimeOffset Time { get; }
    public BigInteger? Nonce { get; }

    public static TimestampToken Decode(ReadOnlyMemory<byte> data)
    {
        // Only the first ASN.1 value is kept. Anything after it, such as the '0' padding left over
        // from a larger reserved /Contents, is dropped before strict DER decoding.
        var length = EncodedLength(data.Span);
        var encoded = data.Slice(0, length).ToArray();

        var signedData = CmsSignedData.Decode(encoded);

        // A token wraps a TSTInfo, and nothing else: a different content type is a token that was
        // mangled or stolen, not an empty one.
        if (signedData.ContentType != "1.2.840.113549.1.9.16.1.4" || signedData.Content is not { } content)
            throw new CryptographicException("The CMS content is not an RFC 3161 TSTInfo.");

        try
        {
            var outer = new AsnReader(content, AsnEncodingRules.DER).ReadSequence();
            // The version is read only to move past it.
            outer.ReadInteger();
            var policy = outer.ReadObjectIdentifier();

            var imprint = outer.ReadSequence();
            var imprintOid = imprint.ReadSequence().ReadObjectIdentifier();
            var imprintValue = imprint.ReadOctetString();

            outer.ReadIntegerBytes();                       // the serial number, which is for the TSA
            var time = outer.ReadGeneralizedTime();

            BigInteger? nonce = null;
            // Of the optional fields after genTime, only the nonce is an untagged INTEGER.
            // Accuracy, ordering, tsa and extensions are skipped whole.
            while (outer.HasData)
            {
                if (outer.PeekTag().HasSameClassAndValue(Asn1Tag.Integer)) nonce = outer.ReadInteger();
                else outer.ReadEncodedValue();
            }

            return new TimestampToken(encoded, signedData, policy, imprintOid, imprintValue, time, nonce);
        }
        catch (AsnContentException ex)
        {
            throw new CryptographicException("The time-stamp token has an invalid TSTInfo.", ex);
        }
    }

    /// <summary>The number of bytes the first value occupies, without copying it anywhere.</summary>
    public static int EncodedLength(ReadOnlySpan<byte> data)
    {
        int contentOffset, contentLength, total;
        try
        {
            // BER rather than DER: the length has to be measured, not validated, because the whole
            // point is finding out how long it is. The value itself is decoded strictly afterwards.
            AsnDecoder.ReadEncodedValue(data, AsnEncodingRules.BER, out contentOffset, out contentLength, out total);
        }
        catch (AsnContentException ex) { throw new CryptographicException("The data is not a valid ASN.1 value.", ex); }
        // Total covers tag, length and content. For 30 82 01 00 followed by 256 content bytes it
        // is 260.
        return total;
    }

    /// <summary>
    /// Whether the token covers the given bytes, by hashing them with the algorithm the token
    /// declares rather than with this token's own signature algorithm: the two need not be the
    /// same, and a TSA that uses a newer hash naturally has a newer verifier.
    /// </summary>
    public bool Covers(ReadOnlySpan<byte> data)
        => CmsAlgorithms.HashOf(ImprintOid) is { } algorithm
            && CmsAlgorithms.Hash(algorithm, data).SequenceEqual(Imprint);

    /// <summary>
    /// The certificate that signed the token, or <see langword="null"/> when the signature does not
    /// check out or the certificate is not embedded. The caller decides whether that certificate
    /// is one it trusts; nothing here says anything about time-stamping rights.
    /// </summary>
    [UnsupportedOSPlatform("browser")]
    public X509Certificate2? Verify(IEnumerable<X509Certificate2>? extra = null)
    {
        var signer = SignedData.Signer;

        // A signed attribute that appears twice would have its first copy checked against the
        // digest while its second one is ignored, which turns the digest check into a decoy.
        if (signer.HasRepeatedAttributes || signer.ContentTypeAttribute != "1.2.840.113549.1.9.16.1.4" ||
            signer.Hash is not { } hash || signer.MessageDigest is null) return null;

        // Embedded certificates are tried before the caller's extra ones.
        var candidates = CertificateChecks.Load(SignedData.CertificateData).Concat(extra ?? []);
        if (signer.FindCertificate(candidates) is not { } certificate) return null;

        // Over the TSTInfo as it was encoded rather than over one re-encoded from its fields, which
        // is the same bytes only when the TSA happened to write DER.
        if (!CmsAlgorithms.Hash(hash, SignedData.Content!).SequenceEqual(signer.MessageDigest))
            return null;

        return signer.VerifySignature(certificate) ? certificate : null;
    }
}
