using System.Text;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// A Data Matrix, ECC 200, symbol: its modules, and the encoders that make one.
/// </summary>
internal sealed class DataMatrix
{
    /// <summary>The quiet zone every symbol needs on each side, in modules.</summary>
    public const int QuietZone = 1;

    /// <summary>
    /// ECC 200 codeword values: 232 is FNC1, and 236 and 237 are the Macro 05 and Macro 06 headers.
    /// </summary>
    private const byte Fnc1 = 232;
    private const byte Macro05 = 236;
    private const byte Macro06 = 237;

    /// <summary>
    /// Every square size, the rectangles and the DMRE shapes, in the order the picker reads them.
    /// </summary>
    private static readonly SymbolSpec[] Specs =
    [
        // data, ecc and blocks: ISO/IEC 16022:2006 tables 7 and 8.
        new(10, 10, 8, 8, 3, 5, 1),
        new(12, 12, 10, 10, 5, 7, 1),
        new(14, 14, 12, 12, 8, 10, 1),
        new(16, 16, 14, 14, 12, 12, 1),
        new(18, 18, 16, 16, 18, 14, 1),
        new(20, 20, 18, 18, 22, 18, 1),
        new(22, 22, 20, 20, 30, 20, 1),
        new(24, 24, 22, 22, 36, 24, 1),
        new(26, 26, 24, 24, 44, 28, 1),
        new(32, 32, 14, 14, 62, 36, 1),
        new(36, 36, 16, 16, 86, 42, 1),
        new(40, 40, 18, 18, 114, 48, 1),
        new(44, 44, 20, 20, 144, 56, 1),
        new(48, 48, 22, 22, 174, 68, 1),
        new(52, 52, 24, 24, 204, 84, 2),
        new(64, 64, 14, 14, 280, 112, 2),
        new(72, 72, 16, 16, 368, 144, 4),
        new(80, 80, 18, 18, 456, 192, 4),
        new(88, 88, 20, 20, 576, 224, 4),
        new(96, 96, 22, 22, 696, 272, 4),
        new(104, 104, 24, 24, 816, 336, 6),
        new(120, 120, 18, 18, 1050, 408, 6),
        new(132, 132, 20, 20, 1304, 496, 8),
        new(144, 144, 22, 22, 1558, 620, 10),
        // The rectangles, then the DMRE shapes.
        new(8, 18, 6, 16, 5, 7, 1, Dmre: false),
        new(8, 32, 6, 14, 10, 11, 1, false),
        new(12, 26, 10, 24, 16, 14, 1, false),
        new(12, 36, 10, 16, 22, 18, 1, false),
        new(16, 36, 14, 16, 32, 24, 1, false),
        new(16, 48, 14, 22, 49, 28, 1, false),
        new(8, 48, 6, 22, 18, 15, 1, true),
        new(8, 64, 6, 14, 24, 18, 1, true),
        new(8, 80, 6, 18, 32, 22, 1, true),
        new(8, 96, 6, 22, 38, 28, 1, true),
        new(8, 120, 6, 18, 49, 32, 1, true),
        new(8, 144, 6, 22, 63, 36, 1, true),
        new(12, 64, 10, 14, 43, 27, 1, true),
        new(12, 88, 10, 20, 64, 36, 1, true),
        new(16, 64, 14, 14, 62, 36, 1, true),
        new(20, 36, 18, 16, 44, 28, 1, true),
        new(20, 44, 18, 20, 56, 34, 1, true),
        new(20, 64, 18, 14, 84, 42, 1, true),
        new(22, 48, 20, 22, 72, 38, 1, true),
        new(24, 48, 22, 22, 80, 41, 1, true),
        new(24, 64, 22, 14, 108, 46, 1, true),
        new(26, 40, 24, 18, 70, 38, 1, true),
        new(26, 48, 24, 22, 90, 42, 1, true),
        new(26, 64, 24, 14, 118, 50, 1, true),
    ];

    /// <summary>
    /// Each symbol's dimensions in modules.
    /// </summary>
    public static IReadOnlyList<DataMatrixSize> SymbolSizes { get; }
        = Array.AsReadOnly(Array.ConvertAll(Specs, s => new DataMatrixSize(s.Rows, s.Columns)));

    // Rows and columns, the size of a region, how many data and error correction codewords it holds
    // in how many blocks, and whether it is a DMRE shape.
    private sealed record SymbolSpec(
        int Rows, int Columns, int RegionRows, int RegionColumns, int Data, int Ecc, int Blocks,
        bool Dmre = false)
    {
        public int Area => Rows * Columns;
    }

    private DataMatrix(ModuleMatrix modules, int dataCodewords)
    {
        Modules = modules;
        DataCodewords = dataCodewords;
    }

    /// <summary>The symbol itself: the shape it falls in, and which cells are dark.</summary>
    public ModuleMatrix Modules { get; }

    /// <summary>The symbol's width in modules, not counting its quiet zone.</summary>
    public int Size => Modules.Width;

    /// <summary>Its dimensions as a <see cref="DataMatrixSize"/>.</summary>
    public DataMatrixSize SymbolSize => new(Modules.Height, Modules.Width);

    /// <summary>How many data codewords the symbol carries, not counting the padding.</summary>
    public int DataCodewords { get; }

    /// <summary>Encodes the text, one byte per character.</summary>
    /// <remarks>
    /// The text is taken as ISO 8859-1, so a character above U+00FF is refused rather than substituted.
    /// </remarks>
    public static DataMatrix Encode(string text, DataMatrixOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Encoding.Latin1 replaces an unmappable character with '?', so the range is checked
        // before converting.
        foreach (char c in text)
            if (c > 0xFF) throw new ArgumentException(
                $"DataMatrix text is written as ISO 8859-1; '{c}' (U+{(int)c:X4}) is not in it. Encode the bytes yourself with EncodeBytes.", nameof(text));
        return EncodeBytes(Encoding.Latin1.GetBytes(text), options);
    }

    /// <summary>Encodes the bytes as themselves, which is all binary data is.</summary>
    public static DataMatrix EncodeBytes(ReadOnlySpan<byte> data, DataMatrixOptions? options = null)
    {
        // Widened to int because the encoder's input uses values above 255, such as 256 for a GS1
        // separator.
        int[] input = new int[data.Length];
        for (int i = 0; i < data.Length; i++) input[i] = data[i];
        return FromInput([], input, options, nameof(data));
    }

    /// <summary>
    /// Encodes the value with GS1 DataMatrix's application indicator and element-string separators.
    /// </summary>
    public static DataMatrix EncodeGs1(Gs1ElementString data, DataMatrixOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        string encoded = data.ToEncoded('\u001D');
        int[] input = new int[encoded.Length];
        // 256 lies outside the byte range, so a separator cannot be confused with a data byte 29.
        for (int i = 0; i < encoded.Length; i++) input[i] = encoded[i] == '\u001D' ? 256 : encoded[i];
        List<byte> codewords = new(1);
        // FNC1 in the first position is the GS1 application indicator.
        codewords.Add(Fnc1);
        return FromInput(codewords, input, options, nameof(data));
    }

    /// <summary>
    /// Encodes an ISO/IEC 15434 message. A message of one format 05 or 06 is written as that format's
    /// data behind the codeword that stands for its envelope; any other message is written as its bytes.
    /// </summary>
    public static DataMatrix EncodeIso15434(Iso15434Message message, DataMatrixOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Encoding.Latin1 replaces an unmappable character with '?', so the range is checked
        // before converting.
        foreach (char c in message.ToString())
            if (c > 0xFF) throw new ArgumentException(
                $"DataMatrix text is written as ISO 8859-1; '{c}' (U+{(int)c:X4}) is not in it.", nameof(message));
        // Only a message with exactly one format, and that format 05 or 06, gets a macro codeword
        // followed by just the format's data.
        if (message.Formats.Count == 1 && message.Formats[0].Header is "05" or "06")
        {
            var f = message.Formats[0];
            byte[] body = Encoding.Latin1.GetBytes(f.Data);
            int[] input = new int[body.Length];
            for (int i = 0; i < body.Length; i++) input[i] = body[i];
            List<byte> codewords = new(1) { f.Header == "05" ? Macro05 : Macro06 };
            return FromInput(codewords, input, options, nameof(message));
        }
        return EncodeBytes(Encoding.Latin1.GetBytes(message.ToString()), options);
    }

    private static DataMatrix FromInput(
        List<byte> codewords, int[] input, DataMatrixOptions? options, string parameter)
    {
        options ??= DataMatrixOptions.Default;
        var shortened = DataMatrixEncoder.Encode(input, codewords);
        var candidates = Candidates(options, parameter);
        SymbolSpec? spec = null;
        List<byte>? chosen = null;
        foreach (var c in candidates)
        {
            // A shortened form is tried only when the full codewords do not fit. It fits when the
            // capacity lies between its length and its MaxData, and the last such form wins.
            bool whole = c.Data >= codewords.Count;
            List<byte>? trailer = null;
            foreach (var s in shortened)
                if (!whole && c.Data >= s.Codewords.Count && c.Data <= s.MaxData) trailer = s.Codewords;
            if (!(whole || trailer is not null)) continue;
            // Smallest area wins, and on equal area the one with more rows: 12 × 12 beats 8 × 18
            // (both 144), and 24 × 24 beats 16 × 36 (both 576).
            if (spec is null || c.Area < spec.Area ||
                (c.Area == spec.Area && c.Rows > spec.Rows))
            { spec = c; chosen = trailer; }
        }
        if (spec is null)
        {
            int max = candidates.Max(candidate => candidate.Data);
            string size = options.Size is { } s
                ? $"a {s.Rows} × {s.Columns} DataMatrix symbol holds {max}"
                : $"the largest DataMatrix symbol of this shape holds {max}";
            throw new ArgumentException($"The data takes {codewords.Count} codewords; {size}.", parameter);
        }
        if (chosen is not null) codewords = chosen;
        // Counted after any switch to the shortened form and before padding.
        int dataCodewords = codewords.Count;
        Pad(codewords, spec.Data);
        byte[] all = new byte[spec.Data + spec.Ecc];
        codewords.CopyTo(all);
        // Only 144 × 144 rotates its error correction slots; its 1558 data codewords split
        // unevenly over 10 blocks, 156 in blocks 0 to 7 and 155 in blocks 8 and 9.
        AddErrorCorrection(all, spec.Data, spec.Ecc, spec.Blocks, rotated: spec.Rows == 144);
        return new DataMatrix(Render(all, spec), dataCodewords);
    }

    /// <summary>
    /// The regions and data capacity of the symbol with the given dimensions, if there is one.
    /// </summary>
    internal static bool TryLayout(int rows, int columns, out int regionRows, out int regionColumns, out int dataCodewords)
    {
        var spec = Array.Find(Specs, s => s.Rows == rows && s.Columns == columns);
        regionRows = spec?.RegionRows ?? 0;
        regionColumns = spec?.RegionColumns ?? 0;
        dataCodewords = spec?.Data ?? 0;
        return spec is not null;
    }

    /// <summary>
    /// The symbols the options allow: the one size asked for, or every size of the shape asked for.
    /// </summary>
    private static List<SymbolSpec> Candidates(DataMatrixOptions options, string parameter)
    {
        if (options.Size is { } size)
        {
            // An explicit size bypasses Shape and AllowDmre, so a DMRE size can be asked for
            // without AllowDmre.
            var spec = Array.Find(Specs, s => s.Rows == size.Rows && s.Columns == size.Columns)
                ?? throw new ArgumentException(
                    $"{size.Rows} × {size.Columns} is not a DataMatrix symbol size; DataMatrix.SymbolSizes lists them.", parameter);
            return [spec];
        }
        var candidates = new List<SymbolSpec>();
        foreach (var spec in Specs)
        {
            bool square = spec.Rows == spec.Columns;
            // No square is DMRE, so Square needs no DMRE test. Any other shape value allows
            // squares and rectangles alike.
            bool allowed = options.Shape switch
            {
                DataMatrixShape.Square => square,
                DataMatrixShape.Rectangle => !square && (!spec.Dmre || options.AllowDmre),
                _ => !spec.Dmre || options.AllowDmre,
            };
            if (allowed) candidates.Add(spec);
        }
        return candidates;
    }

    /// <summary>Fills the data codewords up to the capacity: one 129, then the 253-state randomised pads.</summary>
    private static void Pad(List<byte> codewords, int capacity)
    {
        // The first pad is always 129. It is skipped when the data already fills the capacity.
        if (codewords.Count < capacity) codewords.Add(129);
        while (codewords.Count < capacity)
        {
            // Precedence makes this 130 + (149 × k mod 253), k being the 1-based position, less
            // 254 when above 254. With two data codewords and a capacity of 5, position 3 gets
            // 129, position 4 gets 220 and position 5 gets 115.
            int pad = 129 + 149 * (codewords.Count + 1) % 253 + 1;
            codewords.Add((byte)(pad > 254 ? pad - 254 : pad));
        }
    }

    /// <summary>
    /// Computes each block's error correction and interleaves it after the data, in block order or,
    /// when rotated, each block's moved two blocks on.
    /// </summary>
    private static void AddErrorCorrection(byte[] all, int data, int ecc, int blocks, bool rotated)
    {
        // Every listed ecc divides evenly by its blocks, for example 620 / 10 = 62, so no error
        // correction codeword is lost.
        int eccLength = ecc / blocks;
        var block = new List<byte>();
        var generated = new byte[eccLength];
        for (int b = 0; b < blocks; b++)
        {
            block.Clear();
            // Codeword i belongs to block i mod blocks, and the block's error correction is
            // written back in the same interleave, starting at data plus its slot.
            for (int i = b; i < data; i += blocks) block.Add(all[i]);
            ReedSolomon.DataMatrix.Encode([.. block], generated);
            // With rotation and 10 blocks, block 0's error correction goes to slot 2 and block 9's
            // to slot 1.
            int slot = (rotated ? (b + 2) % blocks : b), i2 = 0;
            for (int i = data + slot; i2 < eccLength; i += blocks, i2++) all[i] = generated[i2];
        }
    }

    /// <summary>Lays the codewords out region by region, each with its finder and clock pattern.</summary>
    private static ModuleMatrix Render(byte[] codewords, SymbolSpec spec)
    {
        // Each region is framed by two extra modules each way. A 32 × 32 symbol with 14 × 14
        // regions has 32 / 16 = 2 regions per side and a 28 × 28 placement grid.
        int regionCols = spec.Columns / (spec.RegionColumns + 2);
        int regionRows = spec.Rows / (spec.RegionRows + 2);
        var plan = new DataMatrixPlacement(regionRows * spec.RegionRows, regionCols * spec.RegionColumns);
        plan.Place();
        var modules = new ModuleMatrix(spec.Columns, spec.Rows);
        int regionStrideX = spec.RegionColumns + 2, regionStrideY = spec.RegionRows + 2;
        for (int yRegion = 0; yRegion < regionRows; yRegion++)
            for (int xRegion = 0; xRegion < regionCols; xRegion++)
            {
                int left = xRegion * regionStrideX, bottom = yRegion * regionStrideY;
                // A solid column and row, and an alternating column and row opposite them.
                for (int py = 0; py < regionStrideY; py++)
                {
                    modules[left, bottom + py] = true;
                    modules[left + (regionStrideX - 1), bottom + py] = py % 2 == 1 || py == regionStrideY - 1;
                }
                // The row loop runs second and so sets the corners. Region sizes are even, so both
                // loops agree there: dark at the left end of row bottom, light at its right end.
                for (int px = 0; px < regionStrideX; px++)
                {
                    modules[left + px, bottom + regionStrideY - 1] = true;
                    modules[left + px, bottom] = px % 2 == 0;
                }
                for (int py = 0; py < spec.RegionRows; py++)
                    for (int px = 0; px < spec.RegionColumns; px++)
                        modules[left + 1 + px, bottom + 1 + py] = plan.IsDark(
                            yRegion * spec.RegionRows + py, xRegion * spec.RegionColumns + px, codewords);
            }
        return modules;
    }
}
