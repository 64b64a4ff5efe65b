namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// A rectangular Micro QR Code symbol (rMQR, ISO/IEC 23941): a finder at the top left, a sub-finder at the bottom right,
/// timing along the edges and down the alignment columns, 32 sizes from R7x43 to R17x139, levels M and H, and one mask.
/// </summary>
internal sealed class RectangularMicroQrCode
{
    private RectangularMicroQrCode(ModuleMatrix modules) => Modules = modules;

    /// <summary>The modules, without the quiet zone.</summary>
    public ModuleMatrix Modules { get; }

    /// <summary>Encodes text in the smallest size, or the size given.</summary>
    public static RectangularMicroQrCode Encode(string text, QrErrorCorrection errorCorrection = QrErrorCorrection.Medium, int? height = null, int? width = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        foreach (int size in Candidates(errorCorrection, height, width))
        {
            List<QrSegment> segments = QrSegment.FromRectangularText(text, size);
            if (Bits(segments, size) is { } bits && bits <= Capacity(size, errorCorrection))
                return Build(segments, size, errorCorrection);
        }
        throw TooLong(errorCorrection, height, width, nameof(text));
    }

    /// <summary>Encodes segments as given.</summary>
    public static RectangularMicroQrCode Encode(IEnumerable<QrSegment> segments, QrErrorCorrection errorCorrection = QrErrorCorrection.Medium, int? height = null, int? width = null)
    {
        ArgumentNullException.ThrowIfNull(segments);
        List<QrSegment> list = [.. segments];
        foreach (int size in Candidates(errorCorrection, height, width))
            if (Bits(list, size) is { } bits && bits <= Capacity(size, errorCorrection))
                return Build(list, size, errorCorrection);
        throw TooLong(errorCorrection, height, width, nameof(segments));
    }

    // ----------------------- Capacity -----------------------

    /// <summary>The mode indicator and count field of a mode in a size, 0 (R7x43) to 31 (R17x139).</summary>
    internal static int HeaderBits(QrMode mode, int size) => 3 + CountBits(mode, size);

    private static int CountBits(QrMode mode, int size) => mode switch
    {
        QrMode.Numeric => Sizes[size].Numeric,
        QrMode.Alphanumeric => Sizes[size].Alphanumeric,
        QrMode.Byte => Sizes[size].Byte,
        QrMode.Kanji => Sizes[size].Kanji,
        _ => 0,
    };

    /// <summary>The bits the segments take in a size; null where a count overflows its field.</summary>
    internal static int? Bits(IReadOnlyList<QrSegment> segments, int size)
    {
        int total = 0;
        foreach (QrSegment segment in segments)
        {
            if (!segment.IsEci && segment.Characters >= 1 << CountBits(segment.Mode, size)) return null;
            total += HeaderBits(segment.Mode, size) + segment.DataBits;
        }
        return total;
    }

    /// <summary>The data bits of a size at a level.</summary>
    private static int Capacity(int size, QrErrorCorrection level)
    {
        var s = Sizes[size];
        return (s.Codewords - (level == QrErrorCorrection.High ? s.EccH * s.BlocksH : s.EccM * s.BlocksM)) * 8;
    }

    /// <summary>The sizes of the height and width given, the smallest area first.</summary>
    private static int[] Candidates(QrErrorCorrection level, int? height, int? width)
    {
        if (level is not (QrErrorCorrection.Medium or QrErrorCorrection.High))
            throw new ArgumentOutOfRangeException(nameof(level), level, "A rectangular Micro QR Code has the levels M and H only.");
        int[] sizes = [.. Enumerable.Range(0, Sizes.Length)
            .Where(i => (height ?? Sizes[i].Rows) == Sizes[i].Rows && (width ?? Sizes[i].Columns) == Sizes[i].Columns)
            .OrderBy(i => Sizes[i].Rows * Sizes[i].Columns)];
        if (sizes.Length == 0)
            throw new ArgumentOutOfRangeException(height is null ? nameof(width) : nameof(height),
                $"No rectangular Micro QR size is {height?.ToString() ?? "any"} modules high and {width?.ToString() ?? "any"} wide.");
        return sizes;
    }

    /// <summary>
    /// The 32 sizes in the order of their number: rows, columns, codewords, then at M and at H the check codewords of
    /// each block and the blocks, then the count field widths of the numeric, alphanumeric, byte and Kanji modes.
    /// </summary>
    private static readonly (int Rows, int Columns, int Codewords, int EccM, int BlocksM, int EccH, int BlocksH, int Numeric, int Alphanumeric, int Byte, int Kanji)[] Sizes =
    [
        (7, 43, 13, 7, 1, 10, 1, 4, 3, 3, 2),
        (7, 59, 21, 9, 1, 14, 1, 5, 5, 4, 3),
        (7, 77, 32, 12, 1, 22, 1, 6, 5, 5, 4),
        (7, 99, 44, 16, 1, 30, 1, 7, 6, 5, 5),
        (7, 139, 68, 24, 1, 22, 2, 7, 6, 6, 5),
        (9, 43, 21, 9, 1, 14, 1, 5, 5, 4, 3),
        (9, 59, 33, 12, 1, 22, 1, 6, 5, 5, 4),
        (9, 77, 49, 18, 1, 16, 2, 7, 6, 5, 5),
        (9, 99, 66, 24, 1, 22, 2, 7, 6, 6, 5),
        (9, 139, 99, 18, 2, 22, 3, 8, 7, 6, 6),
        (11, 27, 15, 8, 1, 10, 1, 4, 4, 3, 2),
        (11, 43, 31, 12, 1, 20, 1, 6, 5, 5, 4),
        (11, 59, 47, 16, 1, 16, 2, 7, 6, 5, 5),
        (11, 77, 67, 24, 1, 22, 2, 7, 6, 6, 5),
        (11, 99, 89, 16, 2, 30, 2, 8, 7, 6, 6),
        (11, 139, 132, 24, 2, 30, 3, 8, 7, 7, 6),
        (13, 27, 21, 9, 1, 14, 1, 5, 5, 4, 3),
        (13, 43, 41, 14, 1, 28, 1, 6, 6, 5, 5),
        (13, 59, 60, 22, 1, 20, 2, 7, 6, 6, 5),
        (13, 77, 85, 16, 2, 28, 2, 7, 7, 6, 6),
        (13, 99, 113, 20, 2, 26, 3, 8, 7, 7, 6),
        (13, 139, 166, 20, 3, 28, 4, 8, 8, 7, 7),
        (15, 43, 51, 18, 1, 18, 2, 7, 6, 6, 5),
        (15, 59, 74, 26, 1, 24, 2, 7, 7, 6, 5),
        (15, 77, 103, 18, 2, 24, 3, 8, 7, 7, 6),
        (15, 99, 136, 24, 2, 22, 4, 8, 7, 7, 6),
        (15, 139, 199, 24, 3, 26, 5, 9, 8, 7, 7),
        (17, 43, 61, 22, 1, 20, 2, 7, 6, 6, 5),
        (17, 59, 88, 16, 2, 30, 2, 8, 7, 6, 6),
        (17, 77, 122, 22, 2, 28, 3, 8, 7, 7, 6),
        (17, 99, 160, 20, 3, 26, 4, 8, 8, 7, 6),
        (17, 139, 232, 20, 4, 26, 6, 9, 8, 8, 7),
    ];

    /// <summary>The centre columns of the alignment patterns, by the width.</summary>
    private static int[] AlignmentColumns(int columns) => columns switch
    {
        43 => [21],
        59 => [19, 39],
        77 => [25, 51],
        99 => [23, 49, 75],
        139 => [27, 55, 83, 111],
        _ => [],
    };

    // ----------------------- Building -----------------------

    private static RectangularMicroQrCode Build(List<QrSegment> segments, int size, QrErrorCorrection level)
    {
        var s = Sizes[size];
        bool high = level == QrErrorCorrection.High;
        int capacity = Capacity(size, level);
        var bits = new QrBitWriter();
        foreach (QrSegment segment in segments)
        {
            int indicator = segment.Mode switch { QrMode.Numeric => 1, QrMode.Alphanumeric => 2, QrMode.Byte => 3, QrMode.Kanji => 4, _ => 7 };
            segment.AppendTo(bits, indicator, 3, CountBits(segment.Mode, size));
        }
        // The terminator is three zeros, as much as fits; then zeros to the codeword boundary and the alternating pad bytes.
        bits.Append(0, Math.Min(3, capacity - bits.Length));
        bits.Append(0, (8 - bits.Length % 8) % 8);
        for (int pad = 0xEC; bits.Length < capacity; pad ^= 0xEC ^ 0x11) bits.Append(pad, 8);
        byte[] all = QrCode.AddErrorCorrection(bits.ToBytes(), high ? s.BlocksH : s.BlocksM, high ? s.EccH : s.EccM, s.Codewords);

        int rows = s.Rows, columns = s.Columns;
        var dark = new bool[rows, columns];
        var function = new bool[rows, columns];
        void Set(int x, int y, bool value)
        {
            function[y, x] = true;
            dark[y, x] = value;
        }

        // Timing along the four edges, then over it the two corner patterns, the finder with its separator (over the corner
        // at the bottom left where the symbol is nine rows high) and the sub-finder.
        for (int x = 0; x < columns; x++)
        {
            Set(x, 0, x % 2 == 0);
            Set(x, rows - 1, x % 2 == 0);
        }
        for (int y = 0; y < rows; y++)
        {
            Set(0, y, y % 2 == 0);
            Set(columns - 1, y, y % 2 == 0);
        }
        for (int i = 0; i < 3; i++)
            for (int j = 0; i + j < 3; j++)
            {
                Set(columns - 1 - i, j, i != 1 || j != 1);
                Set(i, rows - 1 - j, i != 1 || j != 1);
            }
        for (int y = 0; y < Math.Min(rows, 8); y++)
            for (int x = 0; x < 8; x++)
            {
                int d = Math.Max(Math.Abs(x - 3), Math.Abs(y - 3));
                Set(x, y, d != 2 && d <= 3);
            }
        for (int y = rows - 5; y < rows; y++)
            for (int x = columns - 5; x < columns; x++)
                Set(x, y, Math.Max(Math.Abs(x - columns + 3), Math.Abs(y - rows + 3)) != 1);
        // Each alignment column: a three by three ring at the top and at the bottom, timing down between them.
        foreach (int c in AlignmentColumns(columns))
            for (int y = 0; y < rows; y++)
                for (int x = c - 1; x <= c + 1; x++)
                    if (y < 3 || y >= rows - 3) Set(x, y, x != c || (y != 1 && y != rows - 2));
                    else if (x == c) Set(x, y, y % 2 == 0);

        // The format: the level and the size number, twelve BCH check bits, masked one way beside the finder and another
        // beside the sub-finder; bit 17 first.
        int data = (high ? 32 : 0) | size, remainder = data;
        for (int i = 0; i < 12; i++) remainder = remainder << 1 ^ (remainder >> 11) * 0x1F25;
        int format = data << 12 | remainder;
        for (int i = 0, k = -3; i < 18; i++, k++)
        {
            Set(i < 3 ? 11 : 10 - k / 5, i < 3 ? 3 - i : 5 - k % 5, ((format ^ 0x1FAB2) >> (17 - i) & 1) != 0);
            Set(i < 3 ? columns - 3 - i : columns - 6 - k / 5, i < 3 ? rows - 6 : rows - 2 - k % 5, ((format ^ 0x20A7B) >> (17 - i) & 1) != 0);
        }

        // The zigzag from the bottom right, column pairs right to left from beside the right edge, the first upward;
        // the one mask darkens where y / 2 + x / 3 is even.
        int bit = 0, total = all.Length * 8;
        for (int right = columns - 2; right >= 1; right -= 2)
            for (int vertical = 0; vertical < rows; vertical++)
                for (int j = 0; j < 2; j++)
                {
                    int x = right - j;
                    int y = ((columns - 2 - right) & 2) == 0 ? rows - 1 - vertical : vertical;
                    if (function[y, x]) continue;
                    bool on = bit < total && (all[bit >> 3] >> (7 - (bit & 7)) & 1) != 0;
                    dark[y, x] = on ^ ((y / 2 + x / 3) % 2 == 0);
                    bit++;
                }

        var modules = new ModuleMatrix(columns, rows);
        for (int y = 0; y < rows; y++)
            for (int x = 0; x < columns; x++)
                modules[x, y] = dark[y, x];
        return new RectangularMicroQrCode(modules);
    }

    private static ArgumentException TooLong(QrErrorCorrection level, int? height, int? width, string paramName)
        => new($"The data does not fit in a rectangular Micro QR Code {(height is null && width is null ? "of any size" : "of the size asked for")} at level {level}.", paramName);
}
