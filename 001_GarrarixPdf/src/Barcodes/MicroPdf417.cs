namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// Micro PDF417 (ISO/IEC 24728): a compact relative of PDF417 that uses the same
/// codeword symbol characters and error correction. Each row is framed by row address
/// patterns and closed by a single dark module, and the symbol comes in a fixed table of
/// sizes of one to four data columns. The encoder picks the smallest size that holds the
/// data, or the size the options fix, and rejects data that no allowed size can carry.
/// </summary>
internal sealed class MicroPdf417
{
    /// <summary>A quiet zone of one module.</summary>
    public const int QuietZone = 1;

    /// <summary>The default row height, in modules.</summary>
    public const int DefaultRowHeight = 2;

    /// <summary>The most data codewords a Micro PDF417 symbol holds.</summary>
    public const int MaxDataCodewords = 126;

    // Pad fills the unused data positions; LatchText opens data that does not already
    // begin with a mode codeword.
    private const int Pad = 900;
    private const int LatchText = 900;

    private MicroPdf417(ModuleMatrix modules, int[] codewords, int dataCodewords,
        MicroPdf417Variant variant, int rowHeight)
    {
        Modules = modules;
        // AsReadOnly wraps the array without copying, so the array must not change after this.
        // FromDataCodewords hands over an array it no longer writes.
        Codewords = Array.AsReadOnly(codewords);
        DataCodewords = dataCodewords;
        Rows = variant.Rows;
        Columns = variant.Columns;
        ErrorCorrectionCodewords = variant.ErrorCorrection;
        RowHeight = rowHeight;
    }

    /// <summary>The symbol, one module per cell.</summary>
    public ModuleMatrix Modules { get; }

    /// <summary>The whole symbol — data, padding and error correction — as codeword values.</summary>
    public IReadOnlyList<int> Codewords { get; }

    /// <summary>The number of data codewords, before padding.</summary>
    public int DataCodewords { get; }

    /// <summary>The number of error-correction codewords in <see cref="Codewords"/>.</summary>
    public int ErrorCorrectionCodewords { get; }

    /// <summary>The symbol's row count.</summary>
    public int Rows { get; }

    /// <summary>The number of data columns chosen for the content.</summary>
    public int Columns { get; }

    /// <summary>Each row's height, in modules.</summary>
    public int RowHeight { get; }

    /// <summary>
    /// Encodes text as a Micro PDF417 symbol, choosing the smallest symbol that holds it.
    /// Non-ASCII text travels as UTF-8, with an ECI so a reader decodes it as such.
    /// </summary>
    public static MicroPdf417 Encode(string text, MicroPdf417Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        foreach (var ch in text)
        {
            // A single character above 0x7F sends the whole text as UTF-8 with the ECI. Surrogate
            // halves are above 0x7F as well, so characters outside the BMP take this path.
            if (ch > 0x7F)
            {
                return FromBytes(System.Text.Encoding.UTF8.GetBytes(text),
                    26, options, nameof(text));
            }
        }

        // Every character is at most 0x7F here, so ASCII maps each one to a single byte with no
        // replacement.
        return FromBytes(System.Text.Encoding.ASCII.GetBytes(text), null, options, nameof(text));
    }

    /// <summary>
    /// Encodes bytes as a Micro PDF417 symbol. Pass <paramref name="options"/> to fix the
    /// column count, the row count or the row height.
    /// </summary>
    public static MicroPdf417 EncodeBytes(ReadOnlySpan<byte> data, MicroPdf417Options? options = null)
        => FromBytes(data, null, options, nameof(data));

    // Data that does not open with a mode codeword starts with the Text Compaction latch.
    internal static List<int> DataCodewordsOf(ReadOnlySpan<byte> data, int? eci)
    {
        var codewords = Pdf417Encoder.Encode(data, eci);
        // Pattern precedence reads this as "< 900 or (> 902 and not 924 and not 927)". So only 900
        // to 902, 924 and 927 count as an opening mode codeword. Empty data ends up as the lone
        // latch, which is one data codeword.
        if (codewords.Count == 0 || codewords[0] is < 900 or > 902 and not 924 and not 927)
        {
            codewords.Insert(0, LatchText);
        }

        return codewords;
    }

    /// <summary>
    /// rowHeight is used as given; only FromBytes checks its range.
    /// </summary>
    internal static MicroPdf417 FromDataCodewords(IReadOnlyList<int> data, int? columns, int? rows,
        int rowHeight, string parameter)
    {
        var variant = MicroPdf417Variant.Choose(data.Count, columns, rows, parameter);
        // The layout is row-major: rows × columns codewords, data first and the error correction
        // in the last positions. A 1×11 symbol with 7 error-correction codewords has four data
        // positions.
        var word = new int[variant.Rows * variant.Columns];
        var dataCapacity = word.Length - variant.ErrorCorrection;
        for (var i = 0; i < dataCapacity; i++)
        {
            // Choose guarantees data.Count ≤ dataCapacity, so no data is dropped and every
            // remaining position gets Pad.
            word[i] = i < data.Count ? data[i] : Pad;
        }

        // Every data position is final here, and the error-correction tail still holds zeros.
        Pdf417.AddErrorCorrection(word, dataCapacity, variant.ErrorCorrection);
        // DataCodewords records data.Count, which counts any latch inserted by DataCodewordsOf but
        // not the padding.
        return new MicroPdf417(Render(word, variant), word, data.Count, variant, rowHeight);
    }

    private static MicroPdf417 FromBytes(ReadOnlySpan<byte> data, int? eci,
        MicroPdf417Options? options, string parameter)
    {
        options ??= MicroPdf417Options.Default;
        // A null RowHeight matches neither bound, passes, and becomes DefaultRowHeight below.
        if (options.RowHeight is < 2 or > 10)
        {
            throw new ArgumentException(
                $"A MicroPDF417 row is 2 to 10 modules high, not {options.RowHeight}.", nameof(options));
        }

        var codewords = DataCodewordsOf(data, eci);
        return FromDataCodewords(codewords, options.Columns, options.Rows, options.RowHeight ?? DefaultRowHeight,
            parameter);
    }

    // Each row: the left row address pattern (when the symbol has one), the data
    // codewords, the right row address pattern, and a closing dark module.
    internal static ModuleMatrix Render(int[] codewords, MicroPdf417Variant variant)
    {
        // The width counts 10 modules per address pattern, 17 per codeword and one stop module.
        // One column gives 38 and four columns give 99, with no quiet zone in the matrix.
        var modules = new ModuleMatrix(variant.Width, variant.Rows);
        for (var row = 0; row < variant.Rows; row++)
        {
            // Put returns the next free column, so column tracks the draw position across the row.
            var column = variant.Left > 0 ? Pdf417.Put(modules, row, 0, MicroPdf417Variant.SidePattern(variant.Left + row), 10) : 0;

            // All codewords of a row use one cluster, taken from the row's address.
            var cluster = MicroPdf417Variant.Cluster((variant.Left > 0 ? variant.Left : variant.Right) + row);
            for (var c = 0; c < variant.Columns; c++)
            {
                // Symbols of three or more columns carry a centre row address pattern
                // before the second-to-last data column.
                if (c == variant.Columns - 2 && variant.Columns >= 3)
                {
                    column = Pdf417.Put(modules, row, column, MicroPdf417Variant.CentrePattern(variant.Centre + row), 10);
                }

                // Each codeword pattern is 17 modules wide and is read from the row-major layout.
                column = Pdf417.Put(modules, row, column,
                    Pdf417Patterns.Pattern(cluster, codewords[row * variant.Columns + c]), 17);
            }

            // In tall symbols the right address runs past 52, and SidePattern wraps it. A right
            // start of 49 in a 44-row symbol reaches 92, which maps to pattern index 39.
            column = Pdf417.Put(modules, row, column, MicroPdf417Variant.SidePattern(variant.Right + row), 10);

            // The stop pattern is one dark module, in every row.
            modules[column, row] = true;
        }

        return modules;
    }
}

/// <summary>
/// A Micro PDF417 (ISO/IEC 24728) symbol size — columns, rows, error correction — and
/// the starting addresses of its left, centre and right row address patterns.
/// </summary>
internal readonly record struct MicroPdf417Variant(int Columns, int Rows, int ErrorCorrection,
    int Left, int Centre, int Right)
{
    // The fifty-two side row address patterns, six element widths each, starting with a bar.
    private const string Side =
        "221311311311312211222211213211214111223111313111322111412111421111331111"
        + "241111232111231211321211411211411121411112321112312112311212311221311131311122311113221113"
        + "221122221131221221222121312121321121231121231112222112213112212212212221"
        + "212131212122212113211213211123211132211141211231211222211312211321211411212311";

    // The fifty-two centre row address patterns, six element widths each, starting with a bar.
    private const string CentreWidths =
        "112231121231122131131131131221132121141121141211142111133111132211131311"
        + "122311123211124111115111114211114121123121123112122212122221121321121411112411113311113221"
        + "113212113122122122131122131113122113113113112213112222112312112321111421"
        + "111331111322111232111223111133111124111214112114121114121123121132112132112141";

    private static int[] Patterns(string widths)
    {
        // The tables hold 52 patterns of six digits each, so each width string must be 312
        // characters long.
        var patterns = new int[52];
        for (var index = 0; index < 52; index++)
        {
            var value = 0;
            for (var element = 0; element < 6; element++)
            {
                // Each digit is one element's width in modules. Elements alternate, with a bar at
                // each even index, and a pattern's widths total 10 modules.
                for (var width = 0; width < widths[index * 6 + element] - '0'; width++)
                {
                    // Bars shift in ones and spaces zeros, with the first element in the highest
                    // bit. Widths 3,1,1,1,1,3 give 1110101000.
                    value = value << 1 | (element % 2 == 0 ? 1 : 0);
                }
            }

            patterns[index] = value;
        }

        return patterns;
    }

    // The symbol sizes as (columns, rows, error-correction codewords, left, centre and
    // right starting address), ordered by column count and then by row count.
    public static readonly MicroPdf417Variant[] All =
    [
        new(1, 11, 7, 1, 0, 9),
        new(1, 14, 7, 8, 0, 8),
        new(1, 17, 7, 36, 0, 36),
        new(1, 20, 8, 19, 0, 19),
        new(1, 24, 8, 9, 0, 17),
        new(1, 28, 8, 25, 0, 33),
        new(2, 8, 8, 1, 0, 1),
        new(2, 11, 9, 1, 0, 9),
        new(2, 14, 9, 8, 0, 8),
        new(2, 17, 10, 36, 0, 36),
        new(2, 20, 11, 19, 0, 19),
        new(2, 23, 13, 9, 0, 17),
        new(2, 26, 15, 27, 0, 35),
        new(3, 6, 12, 1, 1, 1),
        new(3, 8, 14, 7, 7, 7),
        new(3, 10, 16, 15, 15, 15),
        new(3, 12, 18, 25, 25, 25),
        new(3, 15, 21, 37, 37, 37),
        new(3, 20, 26, 1, 17, 33),
        new(3, 26, 32, 1, 9, 17),
        new(3, 32, 38, 21, 29, 37),
        new(3, 38, 44, 15, 31, 47),
        new(3, 44, 50, 1, 25, 49),
        new(4, 4, 8, 47, 19, 43),
        new(4, 6, 12, 1, 1, 1),
        new(4, 8, 14, 7, 7, 7),
        new(4, 10, 16, 15, 15, 15),
        new(4, 12, 18, 25, 25, 25),
        new(4, 15, 21, 37, 37, 37),
        new(4, 20, 26, 1, 17, 33),
        new(4, 26, 32, 1, 9, 17),
        new(4, 32, 38, 21, 29, 37),
        new(4, 38, 44, 15, 31, 47),
        new(4, 44, 50, 1, 25, 49),
    ];

    private static readonly int[] SidePatterns = Patterns(Side);
    private static readonly int[] CentrePatterns = Patterns(CentreWidths);

    /// <summary>The data codeword capacity — every codeword that is not error correction.</summary>
    public int DataCapacity => Rows * Columns - ErrorCorrection;

    /// <summary>
    /// The symbol's overall width in modules — left pattern, data, centre pattern, right
    /// pattern and stop module.
    /// </summary>
    public int Width => (Left > 0 ? 10 : 0) + 17 * Columns + (Columns >= 3 ? 10 : 0) + 10 + 1;

    /// <summary>The 10-module side row address pattern for a 1-based row address.</summary>
    public static int SidePattern(int address) => SidePatterns[(address - 1) % 52];

    /// <summary>The 10-module centre row address pattern for a 1-based row address.</summary>
    public static int CentrePattern(int address) => CentrePatterns[(address - 1) % 52];

    /// <summary>The codeword cluster, 0 to 2, of a 1-based row address.</summary>
    public static int Cluster(int address) => (address - 1) % 3;

    /// <summary>
    /// Chooses the smallest symbol that holds <paramref name="dataCount"/> codewords,
    /// optionally fixing the column count, the row count, or both.
    /// </summary>
    public static MicroPdf417Variant Choose(int dataCount, int? columns, int? rows, string parameter)
    {
        // A null column count matches neither bound and leaves the column count free.
        if (columns is < 1 or > 4)
        {
            throw new ArgumentException(
                $"A MicroPDF417 symbol has 1 to 4 data columns, not {columns}.", parameter);
        }

        // A fixed row count must appear in the table for the fixed column count, or for any column
        // count when columns is null. The message lists the heights that would be accepted.
        if (rows is { } fixedRows && !All.Any(v => v.Rows == fixedRows && (columns is null || v.Columns == columns)))
        {
            var heights = string.Join(", ", All.Where(v => columns is null || v.Columns == columns)
                .Select(v => v.Rows).Distinct());
            throw new ArgumentException(
                $"A MicroPDF417 symbol{(columns is null ? string.Empty : $" of {columns} columns")} has {heights} rows, not {fixedRows}.",
                parameter);
        }

        MicroPdf417Variant? best = null;
        foreach (var variant in All)
        {
            if (columns is { } c && variant.Columns != c)
            {
                continue;
            }

            if (rows is { } r && variant.Rows != r)
            {
                continue;
            }

            // The smallest area wins, and the strict less-than keeps the earlier table entry on a
            // tie, so fewer columns win. For 10 codewords, 1×17 (capacity 10, area 17) beats 2×11
            // (capacity 13, area 22) and 3×8 (capacity 10, area 24).
            if (variant.DataCapacity >= dataCount && (best is null || variant.Rows * variant.Columns < best.Value.Rows * best.Value.Columns))
            {
                best = variant;
            }
        }

        if (best is { } chosen)
        {
            return chosen;
        }

        // The checks above guarantee that at least one variant passes these filters, so Max never
        // sees an empty sequence.
        var maxCapacity = All.Where(v => (columns is null || v.Columns == columns)
            && (rows is null || v.Rows == rows)).Max(v => v.DataCapacity);
        throw new ArgumentException(
            $"The data takes {dataCount} codewords; a MicroPDF417 symbol{Describe(columns, rows)} holds {maxCapacity}. Shorten the data, allow more columns, or use PDF417.",
            parameter);
    }

    private static string Describe(int? columns, int? rows) => (columns, rows) switch
    {
        (null, null) => string.Empty,
        (int c, null) => $" of {c} columns",
        (null, int r) => $" of {r} rows",
        (int c, int r) => $" of {c} columns and {r} rows",
    };
}

/// <summary>How a <see cref="MicroPdf417"/> symbol may be dimensioned.</summary>
public sealed record MicroPdf417Options
{
    /// <summary>The shared options — the smallest symbol that fits the data.</summary>
    public static MicroPdf417Options Default { get; } = new();

    /// <summary>
    /// The number of data columns: 1 to 4. Null chooses it from the content.
    /// </summary>
    public int? Columns { get; init; }

    /// <summary>
    /// The number of rows, one of the heights the size table lists for the column
    /// count. Null leaves it free.
    /// </summary>
    public int? Rows { get; init; }

    /// <summary>
    /// Each row's height, 2 to 10 modules. Null uses the default of 2.
    /// </summary>
    public int? RowHeight { get; init; }
}
