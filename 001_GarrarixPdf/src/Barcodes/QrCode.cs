using System.Text;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// A QR Code symbol (ISO/IEC 18004): the data split into segments, the smallest version that holds them
/// at the asked error correction, the codewords in Reed-Solomon blocks, and the mask that scores best.
/// </summary>
public sealed class QrCode
{
    private QrCode(int version, QrErrorCorrection errorCorrection, int mask, ModuleMatrix modules, int sequenceIndex, int sequenceCount)
    {
        Version = version;
        ErrorCorrection = errorCorrection;
        Mask = mask;
        Modules = modules;
        SequenceIndex = sequenceIndex;
        SequenceCount = sequenceCount;
    }

    /// <summary>The version, 1 to 40.</summary>
    public int Version { get; }

    /// <summary>The error correction level.</summary>
    public QrErrorCorrection ErrorCorrection { get; }

    /// <summary>The mask the modules were drawn with, 0 to 7.</summary>
    public int Mask { get; }

    /// <summary>The modules, without the quiet zone.</summary>
    public ModuleMatrix Modules { get; }

    /// <summary>The side in modules, without the quiet zone: 21 for version 1.</summary>
    public int Size => Modules.Width;

    /// <summary>This symbol's position in a Structured Append set, from 0; −1 for a lone symbol.</summary>
    public int SequenceIndex { get; }

    /// <summary>The number of symbols in its Structured Append set; 0 for a lone symbol.</summary>
    public int SequenceCount { get; }

    // ----------------------- Encoding -----------------------

    /// <summary>Encodes text, split into the modes that give the shortest stream.</summary>
    public static QrCode Encode(string text, QrErrorCorrection errorCorrection = QrErrorCorrection.Medium,
        int minVersion = 1, int maxVersion = 40, int? mask = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        CheckRange(minVersion, maxVersion, mask);
        // The split depends on the count widths, which change at versions 10 and 27; each band is tried in turn.
        for (int version = minVersion; version <= maxVersion; version++)
        {
            List<QrSegment> segments = QrSegment.FromText(text, version);
            if (Bits(segments, version) is { } bits && bits <= DataCodewords(version, errorCorrection) * 8)
                return Build(segments, errorCorrection, version, mask, null);
        }
        throw TooLong(errorCorrection, maxVersion);
    }

    /// <summary>Encodes the text of a ready-made QR format at the level and within the version its standard sets.</summary>
    public static QrCode Encode(IQrPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        return Encode(payload.ToPayload(), payload.ErrorCorrection, 1, payload.MaxVersion);
    }

    /// <summary>Encodes bytes in byte mode, as given.</summary>
    public static QrCode EncodeBytes(ReadOnlySpan<byte> data, QrErrorCorrection errorCorrection = QrErrorCorrection.Medium,
        int minVersion = 1, int maxVersion = 40, int? mask = null)
        => Encode([QrSegment.Bytes(data)], errorCorrection, minVersion, maxVersion, mask);

    /// <summary>Encodes segments as given, in the smallest version that holds them.</summary>
    public static QrCode Encode(IEnumerable<QrSegment> segments, QrErrorCorrection errorCorrection = QrErrorCorrection.Medium,
        int minVersion = 1, int maxVersion = 40, int? mask = null)
    {
        ArgumentNullException.ThrowIfNull(segments);
        CheckRange(minVersion, maxVersion, mask);
        List<QrSegment> list = [.. segments];
        for (int version = minVersion; version <= maxVersion; version++)
            if (Bits(list, version) is { } bits && bits <= DataCodewords(version, errorCorrection) * 8)
                return Build(list, errorCorrection, version, mask, null);
        throw TooLong(errorCorrection, maxVersion);
    }

    /// <summary>
    /// Encodes a GS1 element string behind FNC1 in the first position. The group separator goes as a byte
    /// 0x1D, or as % in alphanumeric mode, where a literal % is doubled.
    /// </summary>
    public static QrCode EncodeGs1(Gs1ElementString data, QrErrorCorrection errorCorrection = QrErrorCorrection.Medium,
        int minVersion = 1, int maxVersion = 40)
    {
        ArgumentNullException.ThrowIfNull(data);
        CheckRange(minVersion, maxVersion, null);
        string encoded = data.ToEncoded('\u001D');
        for (int version = minVersion; version <= maxVersion; version++)
        {
            List<QrSegment> segments = [];
            foreach (QrSegment segment in QrSegment.FromText(encoded, version))
                segments.Add(segment.Mode == QrMode.Alphanumeric && Array.IndexOf(segment.Data, (byte)'%') >= 0
                    ? QrSegment.Alphanumeric(Encoding.ASCII.GetString(segment.Data).Replace("%", "%%", StringComparison.Ordinal))
                    : segment);
            if (Bits(segments, version) is { } bits && bits + 4 <= DataCodewords(version, errorCorrection) * 8)
                return Build(segments, errorCorrection, version, null, null, fnc1: true);
        }
        throw TooLong(errorCorrection, maxVersion);
    }

    /// <summary>
    /// Splits text over a Structured Append set of 2 to 16 symbols, each with the set's header: its index,
    /// the count and the parity of the whole text's bytes.
    /// </summary>
    public static IReadOnlyList<QrCode> EncodeSequence(string text, QrErrorCorrection errorCorrection = QrErrorCorrection.Medium,
        int maxVersion = 40, int? count = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        CheckRange(1, maxVersion, null);
        if (count is < 2 or > 16)
            throw new ArgumentOutOfRangeException(nameof(count), count, "A Structured Append set holds 2 to 16 symbols.");
        int parity = 0;
        foreach (byte b in Encoding.UTF8.GetBytes(text)) parity ^= b;
        Rune[] runes = [.. text.EnumerateRunes()];
        for (int n = count ?? 2; n <= (count ?? 16); n++)
        {
            if (runes.Length < n) break;
            var symbols = new List<QrCode>(n);
            for (int i = 0; i < n; i++)
            {
                // Even shares of the characters, the remainder going to the first parts.
                int start = i * runes.Length / n, end = (i + 1) * runes.Length / n;
                string part = string.Concat(runes[start..end].Select(r => r.ToString()));
                QrCode? symbol = null;
                for (int version = 1; version <= maxVersion && symbol is null; version++)
                {
                    List<QrSegment> segments = QrSegment.FromText(part, version);
                    if (Bits(segments, version) is { } bits && bits + 20 <= DataCodewords(version, errorCorrection) * 8)
                        symbol = Build(segments, errorCorrection, version, null, (i, n, parity));
                }
                if (symbol is null) break;
                symbols.Add(symbol);
            }
            if (symbols.Count == n) return symbols.AsReadOnly();
        }
        throw new ArgumentException(count is { } c
            ? $"The text does not fit in {c} QR symbols of version {maxVersion} or below at level {errorCorrection}."
            : $"The text does not fit in 16 QR symbols of version {maxVersion} or below at level {errorCorrection}.", nameof(text));
    }

    private static QrCode Build(List<QrSegment> segments, QrErrorCorrection level, int version, int? mask,
        (int Index, int Count, int Parity)? sequence, bool fnc1 = false)
    {
        var bits = new QrBitWriter();
        if (sequence is { } s)
        {
            bits.Append((int)QrMode.StructuredAppend, 4);
            bits.Append(s.Index, 4);
            bits.Append(s.Count - 1, 4);
            bits.Append(s.Parity, 8);
        }
        if (fnc1) bits.Append((int)QrMode.FnC1First, 4);
        foreach (QrSegment segment in segments)
            segment.AppendTo(bits, (int)segment.Mode, 4, CountBits(segment.Mode, version));

        int capacity = DataCodewords(version, level) * 8;
        // The terminator, as much of it as fits; then to a byte boundary and the alternating pad bytes.
        bits.Append(0, Math.Min(4, capacity - bits.Length));
        bits.Append(0, (8 - bits.Length % 8) % 8);
        for (int pad = 0xEC; bits.Length < capacity; pad ^= 0xEC ^ 0x11) bits.Append(pad, 8);

        byte[] codewords = AddErrorCorrection(bits.ToBytes(), Blocks(version, level), EccPerBlock(version, level), RawDataModules(version) / 8);
        var matrix = new QrMatrix(version);
        matrix.DrawFunctionPatterns();
        matrix.PlaceData(codewords);
        int chosen = mask ?? matrix.BestMask(level);
        matrix.ApplyMask(chosen);
        matrix.DrawFormat(level, chosen);
        return new QrCode(version, level, chosen, matrix.ToModules(),
            sequence?.Index ?? -1, sequence?.Count ?? 0);
    }

    /// <summary>Splits the data into <paramref name="blocks"/> blocks of <paramref name="raw"/> codewords in all, adds each block's check codewords and interleaves them.</summary>
    internal static byte[] AddErrorCorrection(byte[] data, int blocks, int eccLength, int raw)
    {
        int shortBlocks = blocks - raw % blocks, shortLength = raw / blocks;
        var all = new List<byte[]>(blocks);
        for (int i = 0, k = 0; i < blocks; i++)
        {
            int dataLength = shortLength - eccLength + (i < shortBlocks ? 0 : 1);
            var block = new byte[shortLength + 1];
            data.AsSpan(k, dataLength).CopyTo(block);
            k += dataLength;
            ReedSolomon.Qr.Encode(block.AsSpan(0, dataLength), block.AsSpan(shortLength + 1 - eccLength));
            all.Add(block);
        }
        var result = new byte[raw];
        int at = 0;
        for (int i = 0; i <= shortLength; i++)
            for (int j = 0; j < blocks; j++)
                // The short blocks have no codeword at the last data position.
                if (i != shortLength - eccLength || j >= shortBlocks)
                    result[at++] = all[j][i];
        return result;
    }

    // ----------------------- Capacity -----------------------

    /// <summary>The width of a mode's character count field in a version.</summary>
    internal static int CountBits(QrMode mode, int version)
    {
        int band = version <= 9 ? 0 : version <= 26 ? 1 : 2;
        return mode switch
        {
            QrMode.Numeric => (ReadOnlySpan<int>)[10, 12, 14],
            QrMode.Alphanumeric => [9, 11, 13],
            QrMode.Byte => [8, 16, 16],
            QrMode.Kanji => [8, 10, 12],
            _ => [0, 0, 0],
        } is var widths ? widths[band] : 0;
    }

    /// <summary>The bits the segments take in a version, headers included; null when a count overflows its field.</summary>
    internal static int? Bits(IReadOnlyList<QrSegment> segments, int version)
    {
        long total = 0;
        foreach (QrSegment segment in segments)
        {
            int countBits = CountBits(segment.Mode, version);
            if (!segment.IsEci && segment.Characters >= 1 << countBits) return null;
            total += 4 + (segment.IsEci ? 0 : countBits) + segment.DataBits;
            if (total > int.MaxValue) return null;
        }
        return (int)total;
    }

    /// <summary>The modules of a version left for codewords once the function patterns are drawn, remainder bits included.</summary>
    internal static int RawDataModules(int version)
    {
        int result = (16 * version + 128) * version + 64;
        if (version >= 2)
        {
            int alignments = version / 7 + 2;
            result -= (25 * alignments - 10) * alignments - 55;
            if (version >= 7) result -= 36;
        }
        return result;
    }

    /// <summary>The data codewords a version holds at a level.</summary>
    internal static int DataCodewords(int version, QrErrorCorrection level)
        => RawDataModules(version) / 8 - EccPerBlock(version, level) * Blocks(version, level);

    private static int Level(QrErrorCorrection level) => level switch
    {
        QrErrorCorrection.Low => 0,
        QrErrorCorrection.Medium => 1,
        QrErrorCorrection.Quartile => 2,
        QrErrorCorrection.High => 3,
        _ => throw new ArgumentOutOfRangeException(nameof(level), level, "Unknown error correction level."),
    };

    internal static int EccPerBlock(int version, QrErrorCorrection level) => EccCodewordsPerBlock[Level(level)][version];

    internal static int Blocks(int version, QrErrorCorrection level) => ErrorCorrectionBlocks[Level(level)][version];

    /// <summary>The check codewords of each block, by level and version (ISO/IEC 18004, table 9).</summary>
    private static readonly int[][] EccCodewordsPerBlock =
    [
        [-1, 7, 10, 15, 20, 26, 18, 20, 24, 30, 18, 20, 24, 26, 30, 22, 24, 28, 30, 28, 28, 28, 28, 30, 30, 26, 28, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30],
        [-1, 10, 16, 26, 18, 24, 16, 18, 22, 22, 26, 30, 22, 22, 24, 24, 28, 28, 26, 26, 26, 26, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28],
        [-1, 13, 22, 18, 26, 18, 24, 18, 22, 20, 24, 28, 26, 24, 20, 30, 24, 28, 28, 26, 30, 28, 30, 30, 30, 30, 28, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30],
        [-1, 17, 28, 22, 16, 22, 28, 26, 26, 24, 28, 24, 28, 22, 24, 24, 30, 28, 28, 26, 28, 30, 24, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30],
    ];

    /// <summary>The number of blocks, by level and version (ISO/IEC 18004, table 9).</summary>
    private static readonly int[][] ErrorCorrectionBlocks =
    [
        [-1, 1, 1, 1, 1, 1, 2, 2, 2, 2, 4, 4, 4, 4, 4, 6, 6, 6, 6, 7, 8, 8, 9, 9, 10, 12, 12, 12, 13, 14, 15, 16, 17, 18, 19, 19, 20, 21, 22, 24, 25],
        [-1, 1, 1, 1, 2, 2, 4, 4, 4, 5, 5, 5, 8, 9, 9, 10, 10, 11, 13, 14, 16, 17, 17, 18, 20, 21, 23, 25, 26, 28, 29, 31, 33, 35, 37, 38, 40, 43, 45, 47, 49],
        [-1, 1, 1, 2, 2, 4, 4, 6, 6, 8, 8, 8, 10, 12, 16, 12, 17, 16, 18, 21, 20, 23, 23, 25, 27, 29, 34, 34, 35, 38, 40, 43, 45, 48, 51, 53, 56, 59, 62, 65, 68],
        [-1, 1, 1, 2, 4, 4, 4, 5, 6, 8, 8, 11, 11, 16, 16, 18, 16, 19, 21, 25, 25, 25, 34, 30, 32, 35, 37, 40, 42, 45, 48, 51, 54, 57, 60, 63, 66, 70, 74, 77, 81],
    ];

    private static void CheckRange(int minVersion, int maxVersion, int? mask)
    {
        if (minVersion < 1 || maxVersion > 40 || minVersion > maxVersion)
            throw new ArgumentOutOfRangeException(nameof(minVersion), $"The versions run from 1 to 40, the smallest first; {minVersion} to {maxVersion} is no range.");
        if (mask is < 0 or > 7)
            throw new ArgumentOutOfRangeException(nameof(mask), mask, "A QR mask is 0 to 7.");
    }

    private static ArgumentException TooLong(QrErrorCorrection level, int maxVersion)
        => new($"The data does not fit in a QR Code of version {maxVersion} or below at level {level}.", "text");
}
