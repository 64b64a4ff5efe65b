using System.Buffers.Binary;

namespace Garrarix.Pdf.Licensing;

/// <summary>
/// Finds the "APK Signing Block" that precedes an APK's central directory and reads the signing
/// certificates out of its v2, v3 or v3.1 signature scheme.
/// </summary>
internal static class ApkSignatures
{
    public const uint V2BlockId = 0x7109871a;
    public const uint V3BlockId = 0xf05368c0;
    public const uint V31BlockId = 0x1b93ad61;
    public const uint ProofOfRotationId = 0x3ba06f8c;
    public const int V3MinSdkVersion = 28; //API_P.
    public const int V31MinSdkVersion = 33; //API_TIRAMISU.

    private const uint EndOfCentralDirectory = 0x06054b50;
    private const int EndOfCentralDirectorySize = 22;
    private const int MaxCommentLength = 0xffff;
    /// <summary>
    /// 16 MiB (16,777,216 bytes) caps how much of the file is read into memory.
    /// </summary>
    private const long MaxBlockSize = 16L << 20;

    /// <summary>The closing magic of the block, stored 8 bytes before its end.</summary>
    public static ReadOnlySpan<byte> Magic => "APK Sig Block 42"u8;

    /// <summary>
    /// Returns the distinct signing certificates for the SDK version that will check this APK.
    /// The v3.1 scheme is used when it has a signer for that SDK version, otherwise the v3
    /// scheme, otherwise the v2 scheme.
    /// </summary>
    public static IReadOnlyList<byte[]> ReadCertificates(Stream apk, int sdkVersion)
    {
        var blocks = ReadBlocks(apk);
        if (blocks is null)
            return Array.Empty<byte[]>();

        var certificates = new List<byte[]>();
        if (sdkVersion >= V31MinSdkVersion && blocks.TryGetValue(V31BlockId, out var v31))
        {
            // None (no v3.1 signer covers this SDK) falls through to v3. Invalid refuses the APK
            // rather than trying an older scheme.
            switch (ReadV3Signer(v31.Span, sdkVersion, certificates))
            {
                case Selection.Found:
                    return Distinct(certificates);
                case Selection.Invalid:
                    return Array.Empty<byte[]>();
            }
        }

        // When a v3 block is present on SDK 28 or later, the result comes from v3 alone, and v2 is
        // not consulted.
        if (sdkVersion >= V3MinSdkVersion && blocks.TryGetValue(V3BlockId, out var v3))
        {
            return ReadV3Signer(v3.Span, sdkVersion, certificates) == Selection.Invalid
                ? new List<byte[]>()
                : Distinct(certificates);
        }

        // A v2 block that is missing or fails to parse yields nothing.
        if (!blocks.TryGetValue(V2BlockId, out var v2) || !ReadV2Signers(v2.Span, certificates))
            return new List<byte[]>();

        return Distinct(certificates);
    }

    private static List<byte[]> Distinct(List<byte[]> certificates)
    {
        var distinct = new List<byte[]>();
        foreach (byte[] certificate in certificates)
        {
            // Compares contents, since byte arrays otherwise compare by reference.
            if (!distinct.Exists(c => c.AsSpan().SequenceEqual(certificate)))
                distinct.Add(certificate);
        }
        return distinct;
    }

    /// <summary>
    /// Locates the APK Signing Block through the End of Central Directory record. Its last two
    /// bytes are the length of the archive's comment, which must reach exactly to the end of the
    /// file; searching for the magic instead would be ambiguous, because the same string is legal
    /// inside any certificate or file name the archive contains.
    /// </summary>
    private static Dictionary<uint, ReadOnlyMemory<byte>>? ReadBlocks(Stream apk)
    {
        long length = apk.Length;
        if (length < EndOfCentralDirectorySize)
            return null;

        // The record is 22 bytes plus a comment of at most 65,535 bytes, so it lies within the
        // last 65,557 bytes, or the whole file if that is shorter.
        byte[] tail = ReadAt(apk, length - Math.Min(length, EndOfCentralDirectorySize + MaxCommentLength),
            (int)Math.Min(length, EndOfCentralDirectorySize + MaxCommentLength));

        int record = -1;
        // Scanning backwards returns the record nearest the end whose comment reaches exactly to
        // the end of the file.
        for (int offset = tail.Length - EndOfCentralDirectorySize; offset >= 0; offset--)
        {
            // Offset 20 holds the comment length. A record at offset 100 of a 122-byte tail must
            // declare length 0.
            if (BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(offset)) == EndOfCentralDirectory
                && BinaryPrimitives.ReadUInt16LittleEndian(tail.AsSpan(offset + 20))
                    == tail.Length - offset - EndOfCentralDirectorySize)
            {
                record = offset;
                break;
            }
        }
        if (record < 0)
            return null;

        // Offset 16 holds where the central directory starts.
        long centralDirectoryOffset = BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(record + 16));
        long recordOffset = length - tail.Length + record;
        // 0xffffffff marks ZIP64, which is not read. 32 bytes is the smallest possible block: two
        // 8-byte sizes and the 16-byte magic.
        if (centralDirectoryOffset == 0xffffffff || centralDirectoryOffset > recordOffset || centralDirectoryOffset < 32)
            return null;

        //The block ends where the central directory begins, magic last.
        byte[] footer = ReadAt(apk, centralDirectoryOffset - 24, 24);
        // The last 24 bytes are the block size (8) followed by the magic (16).
        if (!footer.AsSpan(8).SequenceEqual(Magic))
            return null;

        ulong blockSize = BinaryPrimitives.ReadUInt64LittleEndian(footer);
        // The size excludes the leading size field, so the whole block is blockSize + 8 bytes and
        // must fit before the central directory.
        if (blockSize < 24 || blockSize > MaxBlockSize || (long)blockSize > centralDirectoryOffset - 8)
            return null;

        // The leading copy of the size must equal the trailing one.
        byte[] block = ReadAt(apk, centralDirectoryOffset - (long)blockSize - 8, (int)blockSize + 8);
        if (BinaryPrimitives.ReadUInt64LittleEndian(block) != blockSize)
            return null;

        var pairs = new Dictionary<uint, ReadOnlyMemory<byte>>();
        int cursor = 8;
        // Pairs lie between the leading size and the trailing size and magic. A blockSize of 24
        // gives cursor 8 and end 8, so there are no pairs.
        int end = (int)blockSize - 16;
        while (cursor < end)
        {
            if (end - cursor < 8)
                return null;

            ulong pairSize = BinaryPrimitives.ReadUInt64LittleEndian(block.AsSpan(cursor));
            cursor += 8;
            // Each pair holds at least its 4-byte id and stays within the pair area. This also
            // keeps the int casts below in range.
            if (pairSize < 4 || pairSize > (ulong)(end - cursor))
                return null;

            uint id = BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(cursor));
            // TryAdd keeps the first pair with a given id; later duplicates are ignored.
            pairs.TryAdd(id, block.AsMemory(cursor + 4, (int)pairSize - 4));
            cursor += (int)pairSize;
        }
        return pairs;
    }

    /// <summary>
    /// Reads the first certificate of every signer in a v2 block.
    /// </summary>
    private static bool ReadV2Signers(ReadOnlySpan<byte> block, List<byte[]> certificates)
    {
        // The block is a single length-prefixed list of signers with nothing after it, and an
        // empty list is refused.
        if (!TakePrefixed(ref block, out var signers) || !block.IsEmpty || signers.IsEmpty)
            return false;

        while (!signers.IsEmpty)
        {
            // The layout is signer, signed data, digests (skipped), certificate list, first
            // certificate.
            if (!TakePrefixed(ref signers, out var signer) ||
                !TakePrefixed(ref signer, out var signedData) ||
                !TakePrefixed(ref signedData, out _) ||
                !TakePrefixed(ref signedData, out var chain) ||
                !TakePrefixed(ref chain, out var certificate) ||
                certificate.IsEmpty)
                return false;

            // Only the first certificate of each signer is taken.
            certificates.Add(certificate.ToArray());
        }
        return true;
    }

    /// <summary>
    /// Adds the certificates of the single signer whose SDK range covers sdkVersion, together with
    /// its proof-of-rotation lineage. Returns None when no signer covers it.
    /// </summary>
    private static Selection ReadV3Signer(ReadOnlySpan<byte> block, int sdkVersion,
        List<byte[]> certificates)
    {
        if (!TakePrefixed(ref block, out var signers) || !block.IsEmpty || signers.IsEmpty)
            return Selection.Invalid;

        //Exactly one signer may apply to the running SDK; a block that gives it more is refused.
        List<byte[]>? applied = null;
        while (!signers.IsEmpty)
        {
            if (!TakePrefixed(ref signers, out var entry) || !TakePrefixed(ref entry, out var signer))
                return Selection.Invalid;

            // After the signed data comes the signer's SDK range, as two 32-bit values.
            if (entry.Length < 8)
                return Selection.Invalid;

            int minSdk = BinaryPrimitives.ReadInt32LittleEndian(entry);
            int maxSdk = BinaryPrimitives.ReadInt32LittleEndian(entry[4..]);
            // Signers outside the running SDK's range are skipped without further parsing.
            if (sdkVersion < minSdk || sdkVersion > maxSdk)
                continue;

            // A second signer covering this SDK makes the block invalid.
            if (applied is not null)
                return Selection.Invalid;

            // The signed copy of the SDK range must equal the unsigned one used for selection.
            if (!TakePrefixed(ref signer, out _) ||
                !TakePrefixed(ref signer, out var chain) ||
                !TakePrefixed(ref chain, out var leaf) ||
                leaf.IsEmpty ||
                signer.Length < 8 ||
                BinaryPrimitives.ReadInt32LittleEndian(signer) != minSdk ||
                BinaryPrimitives.ReadInt32LittleEndian(signer[4..]) != maxSdk)
                return Selection.Invalid;

            //After the digests and certificates come the minimum and maximum SDK again, then the
            //additional attributes, of which only the proof-of-rotation attribute adds certificates.
            signer = signer[8..];
            if (!TakePrefixed(ref signer, out var signedAttributes))
                return Selection.Invalid;

            // The signer's own certificate comes first, then any lineage certificates in node
            // order.
            var lineage = new List<byte[]> { leaf.ToArray() };
            while (!signedAttributes.IsEmpty)
            {
                if (!TakePrefixed(ref signedAttributes, out var attribute) || attribute.Length < 4)
                    return Selection.Invalid;

                // Other attributes are skipped, but a malformed lineage invalidates the signer.
                if (BinaryPrimitives.ReadUInt32LittleEndian(attribute) == ProofOfRotationId &&
                    !ReadLineage(attribute[4..], lineage))
                    return Selection.Invalid;
            }
            applied = lineage;
        }

        if (applied is null)
            return Selection.None;

        // Nothing is added unless the whole block parsed, so a later malformed signer leaves the
        // list untouched.
        certificates.AddRange(applied);
        return Selection.Found;
    }

    private static bool ReadLineage(ReadOnlySpan<byte> lineage, List<byte[]> certificates)
    {
        // The lineage starts with a version, which must be 1.
        if (lineage.Length < 4 || BinaryPrimitives.ReadUInt32LittleEndian(lineage) != 1)
            return false;

        lineage = lineage[4..];
        //Each node is a prefixed blob whose signed data begins with the node's certificate.
        while (!lineage.IsEmpty)
        {
            if (!TakePrefixed(ref lineage, out var node) ||
                !TakePrefixed(ref node, out var signedData) ||
                !TakePrefixed(ref signedData, out var lineageCertificate) ||
                lineageCertificate.IsEmpty)
                return false;

            certificates.Add(lineageCertificate.ToArray());
        }
        return true;
    }

    /// <summary>
    /// Splits off a 4-byte little-endian length and that many bytes. On failure the span is left
    /// unchanged.
    /// </summary>
    private static bool TakePrefixed(ref ReadOnlySpan<byte> span, out ReadOnlySpan<byte> slice)
    {
        slice = default;
        if (span.Length < 4)
            return false;

        uint length = BinaryPrimitives.ReadUInt32LittleEndian(span);
        // The comparison widens both sides to long, so a length near uint.MaxValue cannot wrap.
        if (length > span.Length - 4)
            return false;

        slice = span.Slice(4, (int)length);
        span = span[(int)(4 + length)..];
        return true;
    }

    private static byte[] ReadAt(Stream stream, long offset, int count)
    {
        var buffer = new byte[count];
        // Needs a seekable stream. ReadExactly throws when the file ends before count bytes.
        stream.Position = offset;
        stream.ReadExactly(buffer);
        return buffer;
    }

    private enum Selection
    {
        Found,
        None,
        Invalid,
    }
}
