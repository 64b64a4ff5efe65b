namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// Encodes an <strong>AIM DotCode</strong> symbol — a two-dimensional barcode
/// of dots on a checkerboard grid.
/// </summary>
/// <remarks>
/// <para>
/// Each codeword is a pattern of nine dots. The message is encoded by switching
/// between three character sets and a binary mode, and the size of the symbol
/// follows from the number of codewords unless the options fix it.
/// </para>
/// <para>
/// Of the masking patterns allowed, the one whose symbol scores best is used.
/// </para>
/// </remarks>
internal sealed partial class DotCode
{
    /// <summary>The quiet zone a DotCode symbol needs — three dot pitches.</summary>
    public const int QuietZone = 3;

    // Control values. They lie below zero, so they never collide with a character.
    private const int Laa = -1, Lab = -2, Lac = -3, Bin = -4, Sfa = -5, Sfb = -6,
        Sb2 = -7, Sb3 = -8, Sb4 = -9, Sb5 = -10, Sb6 = -11, Sfc = -12, Sc2 = -13,
        Sc3 = -14, Sc4 = -15, Sc5 = -16, Sc6 = -17, Sc7 = -18, Bsa = -19, Bsb = -20,
        Tma = -21, Tmb = -22, Tmc = -23, Tms = -24, Fn1 = -25, Fn2 = -26, Fn3 = -27,
        Crl = -28, Aim = -29, M05 = -30, M06 = -31, M12 = -32, Mac = -33;

    private DotCode(ModuleMatrix modules, int mask, int dataCodewords, double dotSize)
    {
        DotSize = dotSize;
        Modules = modules;
        Mask = mask;
        DataCodewords = dataCodewords;
    }

    /// <summary>The dot pattern — <c>true</c> for a dark dot.</summary>
    public ModuleMatrix Modules { get; }

    /// <summary>The masking pattern used, 0 to 3, plus 4 where the corner dots were all made dark.</summary>
    public int Mask { get; }

    /// <summary>The number of data codewords in the symbol.</summary>
    public int DataCodewords { get; }

    /// <summary>The diameter of each dot, in dot pitches.</summary>
    public double DotSize { get; }

    /// <summary>
    /// Encodes <paramref name="text"/> as AIM DotCode. Text with characters above
    /// 255 goes through as UTF-8 under ECI 26.
    /// </summary>
    public static DotCode Encode(string text, DotCodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length == 0) throw new ArgumentException("A DotCode symbol needs at least one character.", nameof(text));
        // Up to 255, each character is one value as it stands.
        if (!text.All(c => c <= 0xFF)) // characters above 255
        {
            // Characters above 255 go through as UTF-8, announced by an FNC2
            // and the ECI number as six digits.
            var utf8 = System.Text.Encoding.UTF8.GetBytes(text);
            // The encoder reads an FNC2 followed by six digits as an ECI, here ECI 26.
            var message = new List<int> { Fn2, '0', '0', '0', '0', '2', '6' };
            message.AddRange(utf8.Select(b => (int)b));
            return Build(message.ToArray(), options);
        }
        return Build(text.Select(c => (int)c).ToArray(), options);
    }

    /// <summary>
    /// Encodes <paramref name="data"/> as AIM DotCode, one character for every
    /// byte. Every byte, including control characters such as embedded NULs, is
    /// preserved.
    /// </summary>
    public static DotCode EncodeBytes(ReadOnlySpan<byte> data, DotCodeOptions? options = null)
    {
        if (data.IsEmpty) throw new ArgumentException("A DotCode symbol needs at least one byte.", nameof(data));
        var message = new int[data.Length];
        for (var i = 0; i < data.Length; i++) message[i] = data[i];
        return Build(message, options);
    }

    /// <summary>
    /// Encodes an <see cref="Gs1ElementString"/> as the body of a GS1 DotCode
    /// symbol: an FNC1 in the first position — which tells a reader to treat the
    /// data as element strings rather than plain text — followed by the text.
    /// </summary>
    public static DotCode EncodeGs1(Gs1ElementString data, DotCodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        var message = new List<int> { Fn1 };
        // Each GS separator becomes an FNC1, so a GS in the element strings never reaches the
        // symbol as a literal.
        message.AddRange(data.ToEncoded('\u001D')
            .Select(c => c == '\u001D' ? Fn1 : (int)c));
        return Build(message.ToArray(), options);
    }

    /// <summary>The size, the placement and the split of the data — encoding and placement in one.</summary>
    private static DotCode Build(int[] message, DotCodeOptions? options)
    {
        options ??= DotCodeOptions.Default;
        // A null Rows or Columns passes these checks and is derived by Size.
        if (options.Rows is < 5 or > 200)
            throw new ArgumentOutOfRangeException(nameof(options), options.Rows, "DotCode has 5 to 200 rows.");
        if (options.Columns is < 5 or > 200)
            throw new ArgumentOutOfRangeException(nameof(options), options.Columns, "DotCode has 5 to 200 columns.");
        // With an odd sum one side is even, so rows × columns halves exactly into dot positions,
        // and the six corners fall on them.
        if (options.Rows is { } symbolRows && options.Columns is { } symbolColumns
            && (symbolRows + symbolColumns) % 2 != 1)
            throw new ArgumentOutOfRangeException(nameof(options),
                $"{symbolRows} rows and {symbolColumns} columns",
                "The rows and columns of a DotCode symbol must add up to an odd number.");
        // The negated range rejects a NaN dot size too.
        if (options.DotSize is { } dotSize && !(dotSize >= 0.25 && dotSize <= 1.0))
            throw new ArgumentOutOfRangeException(nameof(options), dotSize,
                "The dot size of a DotCode symbol is 0.25 to 1 of the dot pitch.");
        // A null mask tries all four.
        if (options.Mask is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(options), options.Mask, "A DotCode mask is 0 to 3.");

        // The encoder decides how the data will be carried, and so how many
        // codewords it takes; this is what chooses the size of the symbol.
        var (codewords, binaryAtEnd) = new Encoder(message).Run();
        // Size sees the codeword count before Place pads it.
        var (rows, columns) = Size(codewords.Count, options.Rows, options.Columns);
        return Place(codewords, binaryAtEnd, rows, columns, options.Mask, options.DotSize ?? 1.0);
    }

    /// <summary>The rows and columns a message of this many codewords needs.</summary>
    private static (int Rows, int Columns) Size(int dataCodewords, int? rows, int? columns)
    {
        // The dots for the data, its error-correction codewords and the two mask
        // dots, doubled because only every other grid position holds a dot.
        var minimum = ((dataCodewords + 3 + dataCodewords / 2) * 9 + 2) * 2;
        // With neither side fixed, columns aim at 1.5 times rows with an area of at least minimum.
        // For 10 codewords minimum is ((10 + 3 + 5) × 9 + 2) × 2 = 328, so the ideal is 14.79 by
        // 22.18.
        if (rows is null && columns is null)
        {
            var idealRows = Math.Sqrt(minimum / 1.5);
            var idealColumns = Math.Sqrt(minimum * 1.5);
            // The sides are rounded down, then raised until the sum is odd and the area reaches
            // minimum: 14 by 22 has an even sum, and 15 × 22 = 330 fits.
            int r = (int)idealRows, c = (int)idealColumns;
            if ((r + c) % 2 == 1)
            {
                // Growing both sides keeps the sum odd.
                if (r * c < minimum) { r++; c++; }
            }
            else if (idealRows * c < idealColumns * r) // rows first
            {
                c++;
                // Each fallback keeps the sum odd: first r + 1 with c, then r + 1 with c + 2.
                if (r * c < minimum) { c--; r++; if (r * c < minimum) c += 2; }
            }
            else // columns first
            {
                r++;
                // Each fallback keeps the sum odd: first c + 1 with r, then c + 1 with r + 2.
                if (r * c < minimum) { r--; c++; if (r * c < minimum) r += 2; }
            }
            return (r, c);
        }
        if (columns is null)
        {
            // This is ceiling division.
            var fit = (minimum + rows!.Value - 1) / rows.Value;
            if ((fit + rows.Value) % 2 == 0) fit++;
            // The side becomes 5 or 6, whichever keeps the sum odd.
            if (fit < 5) fit = 5 + rows.Value % 2;
            return (rows.Value, fit);
        }
        if (rows is null)
        {
            var fit = (minimum + columns.Value - 1) / columns.Value;
            if ((fit + columns.Value) % 2 == 0) fit++;
            if (fit < 5) fit = 5 + columns.Value % 2;
            return (fit, columns.Value);
        }
        return (rows.Value, columns.Value);
    }

    /// <summary>
    /// Pads the data codewords to fill the grid, places them with their
    /// error-correction codewords and picks the masking pattern that scores best.
    /// </summary>
    private static DotCode Place(List<int> codewords, bool binaryAtEnd, int rows, int columns, int? fixedMask, double dotSize)
    {
        // One side is even, so the product halves without remainder: 15 × 22 gives 165 dot
        // positions.
        var dots = rows * columns / 2;
        // Take as many data codewords as still fit together with their
        // error-correction codewords.
        var nd = codewords.Count;
        while ((nd + 1 + ((nd + 1) / 2) + 3) * 9 + 2 <= dots) nd++;
        var ne = nd / 2 + 3; // error-correction codewords
        var nw = nd + ne;    // total codewords
        // When Size derives a side, the grid always reaches the minimum, so only fixed rows and
        // columns can reach this throw.
        if (nw * 9 > dots - 2)
            throw new ArgumentException($"The data does not fit in a DotCode symbol of {rows} rows and {columns} columns. " +
                "Allow more rows or columns.");
        if (nd > codewords.Count)
        {
            // Value 109 if there is a trailing binary segment, else 106.
            codewords.Add(binaryAtEnd ? 109 : 106);
            while (codewords.Count < nd) codewords.Add(106);
        }
        var corners = SixCorners(rows, columns);

        // The template: -1 marks a free dot position, 0 a position that holds no
        // dot, and the six corners are dark.
        var template = new sbyte[rows * columns]; // -1 free, 0/1 light/dark
        for (var y = 0; y < rows; y++)
            for (var x = 0; x < columns; x++)
                template[y * columns + x] = (sbyte)((x + y) % 2 - 1);
        // Marking the corners as not free makes the walk in Layout skip them; they receive the
        // last six dots afterwards.
        foreach (var (x, y) in corners) template[y * columns + x] = 1;

        var masks = fixedMask is { } fm ? new[] { fm } : [0, 1, 2, 3];
        var dual = new sbyte[4][];
        sbyte[]? best = null;
        var bestMask = 0;
        var bestScore = int.MinValue;
        foreach (var mask in masks)
        {
            var symbol = Layout(codewords, mask, nd, ne, nw, dots, rows, columns, template, corners);
            var score = Score(symbol, rows, columns);
            // The strict comparison keeps the lower mask number on a tie.
            if (score > bestScore) { best = symbol; bestScore = score; bestMask = mask; }
            // The same symbol with all six corner dots dark.
            var inverted = (sbyte[])symbol.Clone();
            foreach (var (x, y) in corners) inverted[y * columns + x] = 1;
            // Indexed by mask number; with a fixed mask only that slot is filled, and only that
            // slot is read below.
            dual[mask] = inverted;
        }
        // If no mask scored above half the grid positions, try each with its corners dark.
        if (bestScore <= rows * columns / 2)
        {
            // The reset makes the corner-dark candidates compete only among themselves, so one of
            // them replaces the plain result even if it scores lower.
            bestScore = int.MinValue;
            foreach (var mask in masks)
            {
                var score = Score(dual[mask], rows, columns);
                // Adding 4 records in Mask that the corners were darkened; the two mask dots still
                // carry only 0 to 3.
                if (score > bestScore) { best = dual[mask]; bestScore = score; bestMask = mask + 4; }
            }
        }

        var matrix = new ModuleMatrix(columns, rows);
        for (var y = 0; y < rows; y++)
            for (var x = 0; x < columns; x++)
                matrix[x, y] = best![y * columns + x] == 1;
        return new DotCode(matrix, bestMask, nd, dotSize);
    }

    /// <summary>
    /// The six corner positions, which take the last six dots.
    /// </summary>
    internal static (int X, int Y)[] SixCorners(int rows, int columns) => rows % 2 == 0
        ? [(columns - 1, rows - 2), (0, rows - 2), (columns - 2, rows - 1), (1, rows - 1),
           (columns - 1, 0), (0, 0)]
        : [(columns - 2, 0), (columns - 2, rows - 1), (columns - 1, 1), (columns - 1, rows - 2),
           (0, 0), (0, rows - 1)];

    /// <summary>Places the codewords in the grid under one masking pattern.</summary>
    private static sbyte[] Layout(List<int> codewords, int mask, int nd, int nc, int nw,
        int dots, int rows, int columns, sbyte[] template, (int X, int Y)[] corners)
    {
        // Value 0 is the mask; values 1 to nd the data codewords, shifted by the
        // mask's step; the rest the error-correction codewords, interleaved in
        // blocks.
        var value = new int[nw + 1]; // 1-based
        // The mask value is the first message codeword of block 0 for error correction. In the
        // dots it appears only as the two bits below, not as a nine-dot pattern.
        value[0] = mask;
        // Under mask 2 the step is 7, so a value of 50 at index 3 becomes (50 + 21) % 113 = 71.
        // Mask 0 leaves the data as it is.
        for (var i = 0; i < nd; i++) value[i + 1] = (codewords[i] + i * MaskSteps[mask]) % 113;
        // Codeword k, counting the mask value as 0, belongs to block k % blocks. One block per 112
        // codewords keeps every block at 112 codewords or fewer.
        int blocks = nw / 112 + 1;
        for (var b = 0; b < blocks; b++)
        {
            // When the count does not divide, earlier blocks take one extra: 101 message codewords
            // in 2 blocks split 51 and 50.
            var numberIn = (nd + 1 - b + blocks - 1) / blocks;      // message codewords in this block
            var blockLength = (nw + 1 - b + blocks - 1) / blocks;   // codewords in this block
            var numberOut = blockLength - numberIn;                 // error-correction codewords
            var generator = Generator(numberOut);
            var errors = new int[numberOut];
            for (var i = 0; i < numberIn; i++)
            {
                // This is Reed–Solomon division modulo 113, a prime. Adding 113 keeps the
                // difference non-negative before %, since C# % keeps the sign of the left side.
                var e = (value[i * blocks + b] - errors[0] + 113) % 113;
                for (var j = 0; j < numberOut - 1; j++) errors[j] = (errors[j + 1] + generator[numberOut - 1 - j] * e) % 113;
                errors[numberOut - 1] = generator[0] * e % 113;
            }
            // The remainder fills the block's slots after its message codewords, still interleaved
            // by block.
            for (var j = 0; j < numberOut; j++) value[(numberIn + j) * blocks + b] = errors[j];
        }

        // The dots: two for the mask, then the nine-dot pattern of every codeword
        // (most significant bit first), then the remaining dots — all dark.
        var bits = new bool[dots];
        // The high bit of the mask goes first.
        bits[0] = (mask & 2) != 0;
        bits[1] = (mask & 1) != 0;
        for (var k = 1; k <= nw; k++)
        {
            var pattern = Patterns[value[k]];
            // Codeword k starts after the two mask dots and the k − 1 codewords before it.
            for (var i = 0; i < 9; i++) bits[(k - 1) * 9 + 2 + i] = ((pattern >> (8 - i)) & 1) != 0;
        }
        for (var k = nw * 9 + 2; k < dots; k++) bits[k] = true;

        // The dots fill the free positions column by column for an even number
        // of rows, else row by row from the bottom.
        var symbol = (sbyte[])template.Clone();
        var x = 0;
        // With even rows the walk starts top left and goes down each column. With odd rows it
        // starts bottom left and goes along each row, moving up.
        var y = rows % 2 == 0 ? 0 : rows - 1;
        // Because rows plus columns is odd, the six corners lie on dot positions. That leaves
        // exactly dots − 6 free positions, so the walk never leaves the grid.
        for (var k = 0; k < dots - 6; k++)
        {
            while (symbol[y * columns + x] != -1)
            {
                if (rows % 2 == 0) { if (++y == rows) { y = 0; x++; } }
                else { if (++x == columns) { x = 0; y--; } }
            }
            symbol[y * columns + x] = (sbyte)(bits[k] ? 1 : 0);
        }
        // The last six dots go to the corners.
        for (var k = 0; k < 6; k++)
        {
            var (cx, cy) = corners[k];
            symbol[cy * columns + cx] = (sbyte)(bits[dots - 6 + k] ? 1 : 0);
        }
        return symbol;
    }

    /// <summary>The score of a masked symbol — higher is better.</summary>
    private static int Score(sbyte[] symbol, int rows, int columns)
    {
        bool IsDark(int x, int y) => symbol[y * columns + x] == 1;

        // The dark dots along each of the four edges; the weakest edge counts.
        var extent = int.MaxValue;
        foreach (var (byColumn, far) in new[] { (true, false), (true, true), (false, false), (false, true) })
        {
            int min = -1, max = -1, length = 0;
            for (int i = 0, count = byColumn ? columns : rows; i < count; i++)
            {
                if (byColumn ? IsDark(i, far ? rows - 1 : 0) : IsDark(far ? columns - 1 : 0, i))
                {
                    if (min == -1) min = i;
                    max = i;
                    length++;
                }
            }
            // The count of dark dots plus the span from first to last is scaled by the other side.
            // Dark dots at columns 2, 5 and 9 of the top row of a 15-row symbol give (3 + 7) × 15
            // = 150. An edge with no dark dot gives 0.
            extent = Math.Min(extent, (length + max - min) * (byColumn ? rows : columns));
        }
        // Runs of columns and rows without a dark dot.
        var blanks = 0;
        // Only the dot positions of each column are tested, and the first and last columns are
        // left out. Blank columns count when rows are odd or at most 12, blank rows when rows are
        // even or columns are at most 12.
        if (rows % 2 == 1 || rows <= 12)
            blanks += BlankRuns(columns - 2, rows, x => { for (var y = x & 1; y < rows; y += 2) if (IsDark(x, y)) return false; return true; });
        if (rows % 2 == 0 || columns <= 12)
            blanks += BlankRuns(rows - 2, columns, y => { for (var x = y & 1; x < columns; x += 2) if (IsDark(x, y)) return false; return true; });
        // Positions with no dark diagonal neighbour.
        var points = 0;
        // Coordinates are shifted by two, so neighbours outside the grid read as light instead of
        // out of range.
        bool IsDarkInMargin(int x, int y) => x >= 2 && y >= 2 && x < columns + 2 && y < rows + 2 && IsDark(x - 2, y - 2);
        // This counts dot positions whose four diagonal neighbours are light and that are either
        // light themselves or have all four neighbours two steps away light. The count is squared
        // in the score.
        for (var y = 2; y < rows + 2; y++)
            for (var x = (y & 1) + 2; x < columns + 2; x += 2)
                if (!IsDarkInMargin(x - 1, y - 1) && !IsDarkInMargin(x + 1, y - 1) && !IsDarkInMargin(x - 1, y + 1) && !IsDarkInMargin(x + 1, y + 1)
                    && (!IsDarkInMargin(x, y) || !IsDarkInMargin(x - 2, y) && !IsDarkInMargin(x, y - 2) && !IsDarkInMargin(x + 2, y) && !IsDarkInMargin(x, y + 2)))
                    points++;
        // A symbol with an empty edge gets the fixed score −99999.
        return extent != 0 ? extent - points * points - blanks : -99999;
    }

    /// <summary>The penalty for runs of blank columns or rows.</summary>
    private static int BlankRuns(int last, int weight, Func<int, bool> blank)
    {
        // A run of n blank lines costs weight to the power n, added when the run ends; two blank
        // columns in a 15-row symbol cost 225.
        int score = 0, run = 0, weightTotal = 0;
        for (var i = 1; i <= last; i++)
        {
            if (blank(i))
            {
                run++;
                weightTotal = run == 1 ? weight : weightTotal * weight;
            }
            else { run = 0; score += weightTotal; weightTotal = 0; }
        }
        return score + weightTotal;
    }

    /// <summary>
    /// The generator polynomial of degree <paramref name="count"/> — the product
    /// of (x − 3ⁱ) for i = 1 to count, coefficients lowest degree first and
    /// without the leading one.
    /// </summary>
    private static int[] Generator(int count)
    {
        var poly = new int[count + 1];
        poly[0] = 1;
        for (var i = 1; i <= count; i++)
        {
            // Each pass multiplies by (x − 3ⁱ). Working from the top keeps poly[j − 1] at its old
            // value when it is read.
            for (var j = count; j >= 1; j--)
                poly[j] = (poly[j] + 113 - Powers[i] * poly[j - 1] % 113) % 113;
        }
        var reversed = new int[count];
        for (var i = 0; i < count; i++) reversed[i] = poly[count - i];
        return reversed;
    }

    private static int[] BuildPowers()
    {
        var powers = new int[113];
        powers[0] = 1;
        // These are 3ⁱ modulo 113 for i from 0 to 112.
        for (var i = 1; i < 113; i++) powers[i] = powers[i - 1] * 3 % 113;
        return powers;
    }

    private static short[] BuildPatterns(string text)
    {
        var parts = text.Split(' ');
        var patterns = new short[parts.Length];
        // Each group is read as base 2, and its place in the list is the codeword value.
        for (var i = 0; i < parts.Length; i++) patterns[i] = Convert.ToInt16(parts[i], 2);
        return patterns;
    }

    // The values of each code set's characters and switch codewords.
    private static Dictionary<int, int> CodeSetA()
    {
        var map = new Dictionary<int, int>();
        // Characters 32 to 95 take 0 to 63, and control characters 0 to 31 take 64 to 95.
        for (var i = 32; i <= 95; i++) map[i] = i - 32;
        for (var i = 0; i <= 31; i++) map[i] = i + 64;
        int[] switches = [Sfb, Sb2, Sb3, Sb4, Sb5, Sb6, Lab, Sc2, Sc3, Sc4,
                          Lac, Fn1, Fn2, Fn3, Bsa, Bsb, Bin];
        // The list order fixes the values: Sfb is 96, Lab 102 and Bin 112.
        for (var i = 0; i < switches.Length; i++) map[switches[i]] = 96 + i;
        return map;
    }

    private static Dictionary<int, int> CodeSetB()
    {
        var map = new Dictionary<int, int>();
        for (var i = 32; i <= 127; i++) map[i] = i - 32;
        map[Crl] = 96; map[9] = 97; map[28] = 98; map[29] = 99; map[30] = 100;
        int[] switches = [Sfa, Laa, Sc2, Sc3, Sc4, Lac, Fn1, Fn2, Fn3, Bsa, Bsb, Bin];
        // The list order fixes the values: Sfa is 101 and Bin 112.
        for (var i = 0; i < switches.Length; i++) map[switches[i]] = 101 + i;
        map[M05] = 97; map[M06] = 98; map[M12] = 99; map[Mac] = 100;
        return map;
    }

    private static Dictionary<int, int> CodeSetC()
    {
        var map = new Dictionary<int, int>();
        int[] switches = [Aim, Laa, Sfb, Sb2, Sb3, Sb4, Lab, Fn1, Fn2, Fn3, Bsa, Bsb, Bin];
        // In set C the values 0 to 99 are digit pairs (see Pair), so switches start at 100: Aim is
        // 100 and Bin 112.
        for (var i = 0; i < switches.Length; i++) map[switches[i]] = 100 + i;
        return map;
    }

    // The nine-dot pattern of every codeword value.
    internal static readonly short[] Patterns = BuildPatterns("101010101 010101011 010101101 010110101 011010101 101010110 101011010 101101010 110101010 010101110 010110110 010111010 011010110 011011010 011101010 100101011 100101101 100110101 101001011 101001101 101010011 101011001 101100101 101101001 110010101 110100101 110101001 001010111 001011011 001011101 001101011 001101101 001110101 010010111 010011011 010011101 010100111 010110011 010111001 011001011 011001101 011010011 011011001 011100101 011101001 100101110 100110110 100111010 101001110 101011100 101100110 101101100 101110010 101110100 110010110 110011010 110100110 110101100 110110010 110110100 111001010 111010010 111010100 001011110 001101110 001110110 001111010 010011110 010111100 011001110 011011100 011100110 011101100 011110010 011110100 100010111 100011011 100011101 100100111 100110011 100111001 101000111 101100011 101110001 110001011 110001101 110010011 110011001 110100011 110110001 111000101 111001001 111010001 000101111 000110111 000111011 000111101 001001111 001100111 001110011 001111001 010001111 011000111 011100011 011110001 100011110 100111100 101111000 110001110 110011100 110111000 111000110 111001100");

    // The step added to each data codeword under each mask.
    internal static readonly int[] MaskSteps = [0, 3, 7, 17];

    private static readonly Dictionary<int, int> AValues = CodeSetA();
    private static readonly Dictionary<int, int> BValues = CodeSetB();
    private static readonly Dictionary<int, int> CValues = CodeSetC();

    // The values of the switch codewords in binary mode.
    private static readonly Dictionary<int, int> BinaryValues = new()
    {
        [Sc2] = 103, [Sc3] = 104, [Sc4] = 105, [Sc5] = 106, [Sc6] = 107, [Sc7] = 108,
        [Tma] = 109, [Tmb] = 110, [Tmc] = 111, [Tms] = 112,
    };

    private static readonly int[] Powers = BuildPowers();

    /// <summary>
    /// The encoder. It reads the message once, working out for every character
    /// two things used throughout: how long the run of digits is that starts at a
    /// point (<c>_digits</c>), and how far the character sets could encode
    /// the next characters from that point (<c>_aheadA</c> and so
    /// on) — the basis of the decision of at which point to change set.
    /// </summary>
    private sealed partial class Encoder
    {
        private const int A = 0, B = 1, C = 2, Binary = 3;
        private const int SegmentStart = 0;

        private readonly int[] _msg;
        private readonly int _length;
        private readonly int[] _digits;       // digits in the run that begins here
        private readonly bool[] _seventeenTen; // begins a 17-10 date
        private readonly bool[] _eci;          // begins an ECI in the message
        private readonly bool[] _datumA;       // representable in set A
        private readonly bool[] _datumB;       // representable in set B
        private readonly bool[] _datumC;       // representable in pairs of digits
        private readonly bool[] _binary;       // above 127, so only in binary
        private readonly int[] _aheadC;        // as far as can go in pairs of digits
        private readonly int[] _tryC;          // how many to switch to set C for, if at all
        private readonly int[] _aheadA;        // as far as can go in set A
        private readonly int[] _aheadB;        // as far as can go in set B
        private readonly List<int> _codewords = new();
        private readonly int[] _binaryValues = new int[5];

        private int _mode = C;
        private int _binaryCount;
        private int _macro;
        private int _i;

        public Encoder(int[] message)
        {
            _msg = message;
            _length = message.Length;
            var n = _length;
            _digits = new int[n + 1];
            _seventeenTen = new bool[n + 1];
            _eci = new bool[n + 1];
            _datumA = new bool[n + 1];
            _datumB = new bool[n + 1];
            _datumC = new bool[n + 1];
            // The padding lets the look-ahead in EncodeBinary, up to three places past the
            // position, read false past the end.
            _binary = new bool[n + 8];
            // This is two longer because each entry reads the one two places on.
            _aheadC = new int[n + 2];
            _tryC = new int[n + 1];
            _aheadA = new int[n + 1];
            _aheadB = new int[n + 2];

            // The scan runs back to front, since every entry depends on entries after it.
            for (var i = n - 1; i >= 0; i--)
            {
                var c = message[i];
                if (c is >= 48 and <= 57) _digits[i] = _digits[i + 1] + 1;
                _datumA[i] = AValues.ContainsKey(c);
                _datumB[i] = BValues.ContainsKey(c);
                // CRLF has a value in set B, but only ever reaches it as a pair.
                var crlf = c == 13 && i < n - 1 && message[i + 1] == 10;
                _datumB[i] |= crlf;
                // This is true where at least two digits begin, or for any control value, which
                // set C also carries.
                _datumC[i] = _digits[i] >= 2 || c < 0;
                _binary[i] = c >= 128;
                // Ten or more digits guarantee that i + 9 is in range. The form is "17", six
                // digits, then "10".
                if (_digits[i] >= 10)
                    _seventeenTen[i] = message[i] == 49 && message[i + 1] == 55
                        && message[i + 8] == 49 && message[i + 9] == 48;
                _eci[i] = _digits[i + 1] >= 6 && c == Fn2;
                // How far each set could go from this point.
                _aheadC[i] = c < 0 ? _aheadC[i + 1] + 1
                    : _digits[i] <= 1 ? 0 : _aheadC[i + 2] + 1;
                // This is set only where starting set C here, rather than one place later, gains a
                // codeword. For "1234" tryC is 2 at the first digit. For "123" it is 0 at the
                // first digit and 1 at the second. Callers switch only for 2 or more.
                if (_digits[i] > 0 && _aheadC[i] > _aheadC[i + 1])
                    _tryC[i] = _aheadC[i];
                // The A and B runs stop where set C would take at least two codewords.
                if (_datumA[i] && _tryC[i] < 2) _aheadA[i] = _aheadA[i + 1] + 1;
                // CRLF counts as one character but moves two positions.
                if (_datumB[i] && _tryC[i] < 2) _aheadB[i] = _aheadB[i + 1 + (crlf ? 1 : 0)] + 1;
            }
        }

        public (List<int> Codewords, bool BinaryAtEnd) Run()
        {
            while (_i < _length)
            {
                // Once a macro is under way, its trailer is implied: the last two
                // characters for 05, 06 and 12, the last one otherwise.
                if (_macro != 0 && _macro != Mac && _i == _length - 2)
                {
                    // MacroAt has checked that these are an RS and an EOT.
                    _i += 2;
                    if (_i >= _length) break;
                }
                if (_macro == Mac && _i == _length - 1)
                {
                    _i++;
                    if (_i >= _length) break;
                }

                switch (_mode)
                {
                    case A: EncodeA(); break;
                    case B: EncodeB(); break;
                    case C: EncodeC(); break;
                    default: EncodeBinary(); break;
                }
            }
            // A message that ends in binary mode makes Place pad with 109 first.
            return (_codewords, _mode == Binary);
        }

        private int Msg(int i) => _msg[i];

        private void Add(int value) => _codewords.Add(value);

        /// <summary>Two characters read as a decimal number.</summary>
        private int Pair(int i) => (_msg[i] - 48) * 10 + (_msg[i + 1] - 48);

        private static bool IsFnc(int c) => c is Fn1 or Fn2 or Fn3;

        /// <summary>The six characters after an ECI's FNC2, read as six digits.</summary>
        private void EciCodewords()
        {
            var value = 0;
            // ECI 26 from Encode arrives as "000026" and becomes the single codeword 26.
            for (var j = 1; j <= 6; j++) value = value * 10 + (_msg[_i + j] - 48);
            Add(value);
        }

        /// <summary>Set C — digits in pairs, macros and the 17-10 date form.</summary>
        private void EncodeC()
        {
            // This happens only at the very start of the message.
            if (_i == 0)
            {
                var macro = MacroAt();
                if (macro != 0)
                {
                    _macro = macro;
                    // A macro latches to set B at once, where the macro codeword has its value.
                    Add(CValues[Lab]); _mode = B;
                    Add(BValues[macro]);
                    // A generic macro keeps its two digits as set B characters and skips the six
                    // header characters; 05, 06 and 12 also skip the GS at position 6.
                    if (macro == Mac) { Add(BValues[_msg[4]]); Add(BValues[_msg[5]]); _i += 6; }
                    else _i += 7;
                    return;
                }
                // Because a leading FNC1 before digits is left implicit, a message that opens with
                // two or more digits of its own gets an explicit FNC1 codeword first.
                if (_digits[_i] >= 2) Add(CValues[Fn1]);
                if (Msg(_i) == Fn1 && _digits[_i + 1] >= 2) _i++; // a leading FNC1 is implicit
            }

            if (_seventeenTen[_i])
            {
                // Aim is followed by the six digits between "17" and "10" as three pairs; both of
                // those are left implied.
                Add(CValues[Aim]);
                Add(Pair(_i + 2)); Add(Pair(_i + 4)); Add(Pair(_i + 6));
                _i += 10;
            }
            else if (_datumC[_i])
            {
                if (IsFnc(Msg(_i))) Fnc(CValues);
                else { Add(Pair(_i)); _i += 2; }
            }
            else if (_binary[_i])
            {
                // A single byte is shifted when digits follow; otherwise binary mode is latched.
                if (_digits[_i + 1] > 0) BinaryShift(CValues);
                else { Add(CValues[Bin]); _mode = Binary; }
            }
            else if (_aheadA[_i] > _aheadB[_i])
            {
                Add(CValues[Laa]);
                _mode = A;
            }
            else if (_i == 0 && (Msg(_i) == 9 || Msg(_i) is >= 28 and <= 30))
            {
                // A message that opens with one of these control characters
                // switches to set A.
                Add(CValues[Laa]);
                _mode = A;
            }
            else if (_aheadB[_i] <= 4)
            {
                // An aheadB of 1 to 4 picks Sfb, Sb2, Sb3 or Sb4, and ShiftedB takes that many
                // characters.
                Add(CValues[new[] { Sfb, Sb2, Sb3, Sb4 }[_aheadB[_i] - 1]]);
                ShiftedB(_aheadB[_i]);
            }
            else
            {
                Add(CValues[Lab]);
                _mode = B;
            }
        }

        /// <summary>The macro the message opens with, if any.</summary>
        private int MacroAt()
        {
            const int a = SegmentStart;
            var length = _length;
            var isHeader =
                _i <= length - 7 && _msg[a] == 91 && _msg[a + 1] == 41 && _msg[a + 2] == 62
                && _msg[a + 3] == 30 && _msg[a + 4] is >= 48 and <= 57
                && _msg[a + 5] is >= 48 and <= 57 && _msg[length - 1] == 4;
            if (!isHeader) return 0;
            var number = (_msg[a + 4] - 48) * 10 + (_msg[a + 5] - 48);
            // Any other two-digit number is a generic macro, with no GS or RS check.
            if (number is not (5 or 6 or 12)) return Mac;
            // 05, 06 and 12 macros need a GS after the header and an RS before the EOT.
            if (_msg[a + 6] != 29 || _msg[length - 2] != 30) return 0;
            return number == 5 ? M05 : number == 6 ? M06 : M12;
        }

        /// <summary>FNC in any character set — an FNC2 can begin an ECI.</summary>
        private void Fnc(Dictionary<int, int> set)
        {
            Add(set[Msg(_i)]);
            // The ECI takes the FNC2 and its six digits, seven positions.
            if (_eci[_i]) { EciCodewords(); _i += 7; }
            else _i++;
        }

        /// <summary>Shifts to binary for the character at the encoder's position.</summary>
        private void BinaryShift(Dictionary<int, int> set)
        {
            // Bytes 128 to 159 go as set A values of byte − 128, and 160 to 255 as set B values.
            // Byte 130 becomes Bsa then 66; byte 200 becomes Bsb then 40.
            if (Msg(_i) < 160) { Add(set[Bsa]); Add(AValues[Msg(_i) - 128]); }
            else { Add(set[Bsb]); Add(BValues[Msg(_i) - 128]); }
            _i++;
        }

        /// <summary>Characters in set B, with CRLF as a single codeword.</summary>
        private void ShiftedB(int n)
        {
            for (var j = 0; j < n; j++)
            {
                if (Msg(_i) == 13) { Add(BValues[Crl]); _i += 2; }
                else { Add(BValues[Msg(_i)]); _i++; }
            }
        }

        /// <summary>Characters, switches and FNCs in set C.</summary>
        private void ShiftedC(int n)
        {
            for (var j = 0; j < n; j++)
            {
                if (Msg(_i) < 0) { Add(CValues[Msg(_i)]); _i++; }
                else { Add(Pair(_i)); _i += 2; }
            }
        }

        /// <summary>Set B, switching out only for what is better left in a run of letters.</summary>
        private void EncodeB()
        {
            var tryC = _tryC[_i];
            if (tryC >= 2)
            {
                // More than four pairs latch to set C; two to four are shifted.
                if (tryC > 4) { Add(BValues[Lac]); _mode = C; }
                else { Add(BValues[new[] { Sfc, Sc2, Sc3, Sc4 }[tryC - 1]]); ShiftedC(tryC); }
            }
            else if (_datumB[_i])
            {
                if (IsFnc(Msg(_i))) Fnc(BValues);
                else if (Msg(_i) == 13 && _i < _length - 1 && Msg(_i + 1) == 10)
                {
                    Add(BValues[Crl]); _i += 2;
                }
                else { Add(BValues[Msg(_i)]); _i++; }
            }
            else if (_binary[_i])
            {
                // One byte is shifted when the next character fits set B; otherwise binary mode is
                // latched.
                if (_datumB[_i + 1]) BinaryShift(BValues);
                else { Add(BValues[Bin]); _mode = Binary; }
            }
            else if (_aheadA[_i] == 1)
            {
                // A single character from set A is cheaper than a switch to it.
                Add(BValues[Sfa]);
                Add(AValues[Msg(_i)]);
                _i++;
            }
            else
            {
                Add(BValues[Laa]);
                _mode = A;
            }
        }

        /// <summary>Set A — upper case, digits, punctuation and control characters.</summary>
        private void EncodeA()
        {
            var tryC = _tryC[_i];
            if (tryC >= 2)
            {
                if (tryC > 4) { Add(AValues[Lac]); _mode = C; }
                else { Add(AValues[new[] { Sfc, Sc2, Sc3, Sc4 }[tryC - 1]]); ShiftedC(tryC); }
            }
            else if (_datumA[_i])
            {
                if (IsFnc(Msg(_i))) Fnc(AValues);
                else { Add(AValues[Msg(_i)]); _i++; }
            }
            else if (_binary[_i])
            {
                if (_datumA[_i + 1]) BinaryShift(AValues);
                else { Add(AValues[Bin]); _mode = Binary; }
            }
            else if ((tryC = _aheadB[_i]) <= 6)
            {
                Add(AValues[new[] { Sfb, Sb2, Sb3, Sb4, Sb5, Sb6 }[tryC - 1]]);
                ShiftedB(tryC);
            }
            else
            {
                Add(AValues[Lab]);
                _mode = B;
            }
        }

        /// <summary>Binary mode, the bytes gathered in groups of five.</summary>
        private void EncodeBinary()
        {
            var tryC = _tryC[_i];
            if (tryC >= 2)
            {
                // The gathered bytes are finished before any switch codeword.
                FinishBinary();
                // Sc2 to Sc7 cover two to seven pairs; more latch to set C.
                if (tryC > 7) { Add(BinaryValues[Tmc]); _mode = C; }
                else { Add(BinaryValues[new[] { Sc2, Sc3, Sc4, Sc5, Sc6, Sc7 }[tryC - 2]]); ShiftedC(tryC); }
                return;
            }
            // A character stays in binary when it or one of the next three is above 127. Control
            // values, being below zero, always leave.
            if (Msg(_i) >= 0
                && (_binary[_i] || _binary[_i + 1] || _binary[_i + 2] || _binary[_i + 3]))
            {
                AddBinary(Msg(_i));
                _i++;
                // At the end of the message the last, short group is finished.
                if (_i == _length) FinishBinary();
                return;
            }
            FinishBinary();
            if (_aheadA[_i] > _aheadB[_i])
            {
                Add(BinaryValues[Tma]);
                _mode = A;
            }
            else
            {
                Add(BinaryValues[Tmb]);
                _mode = B;
            }
        }

        private void AddBinary(int value)
        {
            _binaryValues[_binaryCount++] = value;
            if (_binaryCount == 5) FinishBinary();
        }
    }
}
