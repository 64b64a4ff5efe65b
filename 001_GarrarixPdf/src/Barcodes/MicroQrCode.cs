namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// A Micro QR Code symbol (ISO/IEC 18004): one finder pattern, timing along the top and the left edge,
/// versions M1 (11 × 11) to M4 (17 × 17), and four masks scored on the two outer edges.
/// </summary>
public sealed class MicroQrCode
{
    private MicroQrCode(int version, QrErrorCorrection errorCorrection, int mask, ModuleMatrix modules)
    {
        Version = version;
        ErrorCorrection = errorCorrection;
        Mask = mask;
        Modules = modules;
    }

    /// <summary>The version, 1 (M1) to 4 (M4).</summary>
    public int Version { get; }

    /// <summary>The error correction level; M1 detects errors only and reports <see cref="QrErrorCorrection.Low"/>.</summary>
    public QrErrorCorrection ErrorCorrection { get; }

    /// <summary>The mask the modules were drawn with, 0 to 3.</summary>
    public int Mask { get; }

    /// <summary>The modules, without the quiet zone.</summary>
    public ModuleMatrix Modules { get; }

    /// <summary>The side in modules: 11 for M1 to 17 for M4.</summary>
    public int Size => Modules.Width;

    /// <summary>Encodes text in Latin-1 byte runs, or Kanji where that is shorter, in the smallest version that holds it.</summary>
    public static MicroQrCode Encode(string text, QrErrorCorrection errorCorrection = QrErrorCorrection.Low,
        int minVersion = 1, int maxVersion = 4, int? mask = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        CheckRange(minVersion, maxVersion, mask);
        for (int version = minVersion; version <= maxVersion; version++)
        {
            if (Capacity(version, errorCorrection) is not { } capacity) continue;
            if (QrSegment.FromMicroText(text, version) is { } segments && Bits(segments, version) is { } bits && bits <= capacity)
                return Build(segments, version, errorCorrection, mask);
        }
        throw new ArgumentException($"The text does not fit in a Micro QR Code of version M{maxVersion} or below at level {errorCorrection}.", nameof(text));
    }

    /// <summary>Encodes segments as given, in the smallest version that holds them.</summary>
    public static MicroQrCode Encode(IEnumerable<QrSegment> segments, QrErrorCorrection errorCorrection = QrErrorCorrection.Low,
        int minVersion = 1, int maxVersion = 4, int? mask = null)
    {
        ArgumentNullException.ThrowIfNull(segments);
        CheckRange(minVersion, maxVersion, mask);
        List<QrSegment> list = [.. segments];
        for (int version = minVersion; version <= maxVersion; version++)
            if (Capacity(version, errorCorrection) is { } capacity && Bits(list, version) is { } bits && bits <= capacity)
                return Build(list, version, errorCorrection, mask);
        throw new ArgumentException($"The segments do not fit in a Micro QR Code of version M{maxVersion} or below at level {errorCorrection}.", nameof(segments));
    }

    // ----------------------- Capacity -----------------------

    /// <summary>The mode indicator and count field of a mode in a version; −1 where the version has no such mode.</summary>
    internal static int HeaderBits(QrMode mode, int version)
    {
        int count = CountBits(mode, version);
        return count < 0 ? -1 : version - 1 + count;
    }

    private static int CountBits(QrMode mode, int version) => mode switch
    {
        QrMode.Numeric => version + 2,
        QrMode.Alphanumeric when version >= 2 => version + 1,
        QrMode.Byte when version >= 3 => version + 1,
        QrMode.Kanji when version >= 3 => version,
        _ => -1,
    };

    /// <summary>The bits the segments take in a version; null where a mode is missing or a count overflows.</summary>
    internal static int? Bits(IReadOnlyList<QrSegment> segments, int version)
    {
        int total = 0;
        foreach (QrSegment segment in segments)
        {
            int header = HeaderBits(segment.Mode, version);
            if (header < 0 || segment.Characters >= 1 << CountBits(segment.Mode, version)) return null;
            total += header + segment.DataBits;
        }
        return total;
    }

    /// <summary>The data bits of a version at a level; null where the version has no such level.</summary>
    private static int? Capacity(int version, QrErrorCorrection level) => (version, level) switch
    {
        (1, QrErrorCorrection.Low) => 20,
        (2, QrErrorCorrection.Low) => 40,
        (2, QrErrorCorrection.Medium) => 32,
        (3, QrErrorCorrection.Low) => 84,
        (3, QrErrorCorrection.Medium) => 68,
        (4, QrErrorCorrection.Low) => 128,
        (4, QrErrorCorrection.Medium) => 112,
        (4, QrErrorCorrection.Quartile) => 80,
        _ => null,
    };

    /// <summary>The check codewords: each version has one block.</summary>
    private static int EccCodewords(int version, QrErrorCorrection level) => (version, level) switch
    {
        (1, _) => 2,
        (2, QrErrorCorrection.Low) => 5,
        (2, _) => 6,
        (3, QrErrorCorrection.Low) => 6,
        (3, _) => 8,
        (4, QrErrorCorrection.Low) => 8,
        (4, QrErrorCorrection.Medium) => 10,
        _ => 14,
    };

    /// <summary>The symbol number of the format information.</summary>
    private static int SymbolNumber(int version, QrErrorCorrection level) => (version, level) switch
    {
        (1, _) => 0,
        (2, QrErrorCorrection.Low) => 1,
        (2, _) => 2,
        (3, QrErrorCorrection.Low) => 3,
        (3, _) => 4,
        (4, QrErrorCorrection.Low) => 5,
        (4, QrErrorCorrection.Medium) => 6,
        _ => 7,
    };

    // ----------------------- Building -----------------------

    private static MicroQrCode Build(List<QrSegment> segments, int version, QrErrorCorrection level, int? mask)
    {
        int capacity = Capacity(version, level)!.Value;
        var bits = new QrBitWriter();
        foreach (QrSegment segment in segments)
        {
            int indicator = segment.Mode switch { QrMode.Numeric => 0, QrMode.Alphanumeric => 1, QrMode.Byte => 2, _ => 3 };
            segment.AppendTo(bits, indicator, version - 1, CountBits(segment.Mode, version));
        }
        // The terminator is 3, 5, 7 or 9 zeros, as much as fits; then zeros to the codeword boundary.
        bits.Append(0, Math.Min(2 * version + 1, capacity - bits.Length));
        bits.Append(0, Math.Min((8 - bits.Length % 8) % 8, capacity - bits.Length));
        // Pad codewords alternate; the short last codeword of M1 and M3 is padded with zeros.
        for (int pad = 0xEC; bits.Length < capacity; pad ^= 0xEC ^ 0x11)
        {
            if (capacity - bits.Length >= 8) bits.Append(pad, 8);
            else bits.Append(0, capacity - bits.Length);
        }

        // The short codeword counts as a byte whose low four bits are zero.
        byte[] data = bits.ToBytes();
        var ecc = new byte[EccCodewords(version, level)];
        ReedSolomon.Qr.Encode(data, ecc);
        var stream = new QrBitWriter();
        for (int i = 0; i < capacity; i++) stream.Append(data[i >> 3] >> (7 - (i & 7)) & 1, 1);
        foreach (byte b in ecc) stream.Append(b, 8);
        byte[] all = stream.ToBytes();
        int total = stream.Length;

        int size = 2 * version + 9;
        var dark = new bool[size, size];
        var function = new bool[size, size];
        DrawFunctionPatterns(dark, function, size);

        // The zigzag from the bottom right, column pairs right to left, the first upward; column 0 holds the timing pattern.
        int bit = 0;
        for (int right = size - 1; right >= 1; right -= 2)
            for (int vertical = 0; vertical < size; vertical++)
                for (int j = 0; j < 2; j++)
                {
                    int x = right - j;
                    int y = ((size - 1 - right) & 2) == 0 ? size - 1 - vertical : vertical;
                    if (function[y, x] || bit >= total) continue;
                    dark[y, x] = (all[bit >> 3] >> (7 - (bit & 7)) & 1) != 0;
                    bit++;
                }

        int chosen = mask ?? BestMask(dark, function, size);
        ApplyMask(dark, function, size, chosen);
        DrawFormat(dark, SymbolNumber(version, level), chosen);

        var modules = new ModuleMatrix(size, size);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                modules[x, y] = dark[y, x];
        return new MicroQrCode(version, version == 1 ? QrErrorCorrection.Low : level, chosen, modules);
    }

    private static void DrawFunctionPatterns(bool[,] dark, bool[,] function, int size)
    {
        // The finder, its separator, and the format area beside it.
        for (int y = 0; y <= 8; y++)
            for (int x = 0; x <= 8; x++)
            {
                function[y, x] = true;
                int d = Math.Max(Math.Abs(x - 3), Math.Abs(y - 3));
                dark[y, x] = d != 2 && d <= 3;
            }
        // The timing patterns along the top row and the left column.
        for (int i = 8; i < size; i++)
        {
            function[0, i] = function[i, 0] = true;
            dark[0, i] = dark[i, 0] = i % 2 == 0;
        }
    }

    private static bool Masked(int mask, int x, int y) => mask switch
    {
        0 => y % 2 == 0,
        1 => (y / 2 + x / 3) % 2 == 0,
        2 => (x * y % 2 + x * y % 3) % 2 == 0,
        _ => ((x + y) % 2 + x * y % 3) % 2 == 0,
    };

    private static void ApplyMask(bool[,] dark, bool[,] function, int size, int mask)
    {
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                if (!function[y, x] && Masked(mask, x, y)) dark[y, x] = !dark[y, x];
    }

    /// <summary>The mask with the most dark modules along the right and bottom edges, the smaller edge weighted sixteen times.</summary>
    private static int BestMask(bool[,] dark, bool[,] function, int size)
    {
        int best = 0, bestScore = -1;
        for (int mask = 0; mask < 4; mask++)
        {
            ApplyMask(dark, function, size, mask);
            int right = 0, bottom = 0;
            for (int i = 1; i < size; i++)
            {
                if (dark[i, size - 1]) right++;
                if (dark[size - 1, i]) bottom++;
            }
            int score = right <= bottom ? right * 16 + bottom : bottom * 16 + right;
            if (score > bestScore)
            {
                bestScore = score;
                best = mask;
            }
            ApplyMask(dark, function, size, mask);
        }
        return best;
    }

    /// <summary>The fifteen format bits: bits 0 to 7 down column 8 from row 1, bits 14 to 8 along row 8 from column 1.</summary>
    private static void DrawFormat(bool[,] dark, int symbolNumber, int mask)
    {
        int data = symbolNumber << 2 | mask, remainder = data;
        for (int i = 0; i < 10; i++) remainder = remainder << 1 ^ (remainder >> 9) * 0x537;
        int format = (data << 10 | remainder) ^ 0x4445;
        for (int i = 0; i < 8; i++) dark[i + 1, 8] = (format >> i & 1) != 0;
        for (int i = 0; i < 7; i++) dark[8, i + 1] = (format >> (14 - i) & 1) != 0;
    }

    private static void CheckRange(int minVersion, int maxVersion, int? mask)
    {
        if (minVersion < 1 || maxVersion > 4 || minVersion > maxVersion)
            throw new ArgumentOutOfRangeException(nameof(minVersion), $"The Micro QR versions run from M1 to M4, the smallest first; {minVersion} to {maxVersion} is no range.");
        if (mask is < 0 or > 3)
            throw new ArgumentOutOfRangeException(nameof(mask), mask, "A Micro QR mask is 0 to 3.");
    }
}
