using System;
using System.Collections.Generic;
using System.Text;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
///   A PDF417 symbol (ISO/IEC 15438 / AIM ISS-X-24): stacked rows of codeword
///   clusters with start and stop patterns, followed by a Reed-Solomon error
///   correction block.
/// </summary>
internal sealed partial class Pdf417
{
    /// <summary>The quiet zone the specification calls for, in modules.</summary>
    public const int QuietZone = 2;

    /// <summary>The default module height of a row.</summary>
    public const int DefaultRowHeight = 3;

    /// <summary>The most codewords a symbol holds, data and error correction together.</summary>
    public const int MaxCodewords = 928;

    /// <summary>The prime the error correction polynomial is computed over.</summary>
    private const int Modulus = 929;

    /// <summary>The padding codeword, and the first of the values that address cluster 3.</summary>
    private const int Pad = 900;

    /// <summary>
    ///   The generator polynomial coefficients, indexed by the number of error
    ///   correction codewords.
    /// </summary>
    private static readonly int[][] Generators = new int[513][];

    private Pdf417(ModuleMatrix modules, int[] codewords, int dataCodewords, int level,
        int rows, int columns, bool compact, int rowHeight)
    {
        this.Modules = modules;
        this.Codewords = Array.AsReadOnly(codewords);
        this.DataCodewords = dataCodewords;
        this.ErrorCorrectionLevel = level;
        this.Rows = rows;
        this.Columns = columns;
        this.IsCompact = compact;
        this.RowHeight = rowHeight;
    }

    /// <summary>The dark modules of the symbol, excluding the quiet zone.</summary>
    public ModuleMatrix Modules { get; }

    /// <summary>The codewords, length descriptor, padding and error correction included.</summary>
    public IReadOnlyList<int> Codewords { get; }

    /// <summary>The codewords holding the data, length descriptor included.</summary>
    public int DataCodewords { get; }

    /// <summary>The error correction level used, 0 to 8.</summary>
    public int ErrorCorrectionLevel { get; }

    /// <summary>The rows in the symbol.</summary>
    public int Rows { get; }

    /// <summary>The data columns in the symbol, 1 to 30.</summary>
    public int Columns { get; }

    /// <summary>Gets a value indicating whether the right side indicator is omitted.</summary>
    public bool IsCompact { get; }

    /// <summary>The height of a row in modules.</summary>
    public int RowHeight { get; }

    /// <summary>
    ///   The error correction level ISO/IEC 15438 suggests for a number of data
    ///   codewords.
    /// </summary>
    /// <param name="dataCodewords">The data codewords, length descriptor included.</param>
    /// <returns>The level, 2 to 5.</returns>
    public static int RecommendedErrorCorrectionLevel(int dataCodewords)
    {
        // The thresholds count the length descriptor, so 40 encoded codewords plus the descriptor
        // make 41, which already gets level 3.
        return dataCodewords <= 40
            ? 2
            : dataCodewords <= 160
                ? 3
                : dataCodewords <= 320
                    ? 4
                    : 5;
    }

    /// <summary>Encodes text as a PDF417 symbol.</summary>
    /// <remarks>
    ///   Text in ASCII is encoded as it is; anything beyond is UTF-8 and is
    ///   signalled with the ECI code for it.
    /// </remarks>
    /// <param name="text">The text to encode.</param>
    /// <param name="options">How to format the symbol, or <see langword="null"/> for the defaults.</param>
    /// <returns>The symbol.</returns>
    public static Pdf417 Encode(string text, Pdf417Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);

        // A single character above 127 sends the whole text through UTF-8 with the ECI
        // announcement; otherwise each character becomes one ASCII byte.
        foreach (var c in text)
        {
            if (c > 127)
            {
                return FromBytes(Encoding.UTF8.GetBytes(text), Pdf417Encoder.Utf8Eci, options, nameof(text));
            }
        }

        return FromBytes(Encoding.ASCII.GetBytes(text), null, options, nameof(text));
    }

    /// <summary>Encodes bytes as a PDF417 symbol in byte compaction mode.</summary>
    /// <param name="data">The data to encode.</param>
    /// <param name="options">How to format the symbol, or <see langword="null"/> for the defaults.</param>
    /// <returns>The symbol.</returns>
    public static Pdf417 EncodeBytes(ReadOnlySpan<byte> data, Pdf417Options? options = null)
    {
        return FromBytes(data, null, options, nameof(data));
    }

    /// <summary>Encodes an ISO/IEC 15434 message, the syntax vehicle barcodes use.</summary>
    /// <param name="message">The message to encode.</param>
    /// <param name="options">How to format the symbol, or <see langword="null"/> for the defaults.</param>
    /// <returns>The symbol.</returns>
    public static Pdf417 EncodeIso15434(Iso15434Message message, Pdf417Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Latin-1 turns each character of the message into exactly one byte, and replaces one
        // above U+00FF with '?', so such a character is refused first.
        string text = message.ToString();
        foreach (char c in text)
            if (c > 0xFF) throw new ArgumentException(
                $"An ISO/IEC 15434 message is written as ISO 8859-1; '{c}' (U+{(int)c:X4}) is not in it.", nameof(message));
        return FromBytes(Encoding.Latin1.GetBytes(text), null, options, nameof(message));
    }

    /// <summary>
    /// This is the shared path for every public encoder. The order is compaction, level, shape,
    /// padding, then error correction, because each step needs a size the one before fixes.
    /// </summary>
    private static Pdf417 FromBytes(ReadOnlySpan<byte> data, int? eci, Pdf417Options? options, string parameter)
    {
        options ??= Pdf417Options.Default;
        Validate(options);

        var encoded = Pdf417Encoder.Encode(data, eci);
        // One more for the length descriptor that heads the data.
        var length = encoded.Count + 1;
        // The recommended level comes from the unpadded length, before the shape is known.
        var level = options.ErrorCorrectionLevel ?? RecommendedErrorCorrectionLevel(length);
        // Level n adds 2^(n+1) codewords: level 0 adds 2, level 2 adds 8, level 8 adds 512.
        var errorCount = 2 << level;

        // This is checked before the shape search so the message can name the level; the shape
        // search can still fail afterwards.
        if (length + errorCount > MaxCodewords)
        {
            throw new ArgumentException($"The data takes {length} codewords and error correction level {level} adds {errorCount}; a PDF417 symbol holds {MaxCodewords}. Shorten the data or choose a lower level.", parameter);
        }

        var (rows, columns) = Dimensions(length + errorCount, options, parameter);
        var all = new int[rows * columns];

        // The length descriptor covers itself, every data codeword and the padding.
        var padding = all.Length - length - errorCount;
        // Example: 10 encoded codewords make length 11, and level 2 adds 8 for a total of 19.
        // Three columns then give 7 rows and 21 slots, so padding is 2 and the descriptor holds
        // 13.
        all[0] = length + padding;
        encoded.CopyTo(all, 1);
        // Padding sits between the data and the error correction, which takes the last errorCount
        // slots.
        for (var i = length; i < length + padding; i++)
        {
            all[i] = Pad;
        }

        // Error correction runs after the padding is written, because it covers the padded data.
        AddErrorCorrection(all, length + padding, errorCount);

        var rowHeight = options.RowHeight ?? DefaultRowHeight;
        return new Pdf417(Render(all, rows, columns, level, options.Compact),
            all, length, level, rows, columns, options.Compact, rowHeight);
    }

    /// <summary>Builds a symbol from codewords that are already encoded.</summary>
    /// <param name="data">The data codewords, length descriptor excluded.</param>
    /// <param name="level">The error correction level.</param>
    /// <param name="columns">The data columns.</param>
    /// <param name="rows">The rows.</param>
    /// <param name="rowHeight">The height of a row in modules.</param>
    /// <returns>The symbol.</returns>
    internal static Pdf417 FromDataCodewords(IReadOnlyList<int> data, int level, int columns, int rows, int rowHeight)
    {
        // The caller fixes level and shape here; only whether everything fits is checked.
        var errorCount = 2 << level;
        var all = new int[rows * columns];

        var length = data.Count + 1;
        var padding = all.Length - length - errorCount;

        if (padding < 0)
        {
            throw new ArgumentException($"{length} data and {errorCount} error correction codewords do not fit {rows} rows of {columns} columns.", nameof(data));
        }

        all[0] = length + padding;
        for (var i = 0; i < data.Count; i++)
        {
            all[i + 1] = data[i];
        }

        for (var i = length; i < length + padding; i++)
        {
            all[i] = Pad;
        }

        AddErrorCorrection(all, length + padding, errorCount);
        // This path always builds the full form, with right indicator and stop pattern.
        return new Pdf417(Render(all, rows, columns, level, false), all, length, level, rows, columns, false, rowHeight);
    }

    /// <summary>
    /// A null member means the value is chosen later, and the range patterns below never match
    /// null.
    /// </summary>
    private static void Validate(Pdf417Options options)
    {
        if (options.ErrorCorrectionLevel is < 0 or > 8)
        {
            throw new ArgumentException($"The PDF417 error correction level is 0 to 8, not {options.ErrorCorrectionLevel}.", nameof(options));
        }

        if (options.Columns is < 1 or > 30)
        {
            throw new ArgumentException($"A PDF417 symbol has 1 to 30 data columns, not {options.Columns}.", nameof(options));
        }

        if (options.Rows is < 3 or > 90)
        {
            throw new ArgumentException($"A PDF417 symbol has 3 to 90 rows, not {options.Rows}.", nameof(options));
        }

        if (options.RowHeight is < 2 or > 10)
        {
            throw new ArgumentException($"A PDF417 row is 2 to 10 modules high, not {options.RowHeight}.", nameof(options));
        }

        if (!double.IsFinite(options.AspectRatio) || options.AspectRatio <= 0.0)
        {
            throw new ArgumentException($"The PDF417 aspect ratio must be a positive number, not {options.AspectRatio}.", nameof(options));
        }
    }

    /// <summary>
    /// Fixed columns take precedence over fixed rows; with neither set, the shape is searched by
    /// aspect ratio.
    /// </summary>
    private static (int Rows, int Columns) Dimensions(int total, Pdf417Options options, string parameter)
    {
        if (options.Columns is { } columnCount)
        {
            // Open rows become the fewest that hold the total, but never fewer than 3; 19
            // codewords in 3 columns take 7 rows.
            var rows = options.Rows ?? Math.Max(3, Ceiling(total, columnCount));
            if (rows * columnCount < total || rows > 90 || rows * columnCount > MaxCodewords)
            {
                throw new ArgumentException($"The data and error correction take {total} codewords; {(options.Rows is null ? "90 rows" : (rows + " rows"))} of {columnCount} columns hold {Math.Min(MaxCodewords, (options.Rows ?? 90) * columnCount)}.", parameter);
            }

            return (rows, columnCount);
        }

        if (options.Rows is { } rowCount)
        {
            // Columns become the fewest that fit the fixed rows; 19 codewords in 4 rows take 5
            // columns.
            var columns = Ceiling(total, rowCount);
            if (columns > 30 || rowCount * columns > MaxCodewords)
            {
                throw new ArgumentException($"The data and error correction take {total} codewords; {rowCount} rows of 30 columns hold {Math.Min(MaxCodewords, rowCount * 30)}.", parameter);
            }

            return (rowCount, columns);
        }

        // Otherwise pick the shape closest to the recommended aspect ratio.
        var rowHeight = options.RowHeight ?? DefaultRowHeight;
        // Ratios are compared as logarithms, so a shape twice too wide scores the same as one
        // twice too tall.
        var targetRatio = Math.Log(options.AspectRatio);
        (int Rows, int Columns)? best = null;
        var bestError = double.MaxValue;

        for (var columns = 1; columns <= 30; columns++)
        {
            var rows = Math.Max(3, Ceiling(total, columns));
            if (rows <= 90 && rows * columns <= MaxCodewords)
            {
                // Both dimensions add the quiet zone of 2 modules on each side, and a row counts
                // as rowHeight modules high.
                var width = Width(columns, options.Compact) + 4;
                var height = rows * rowHeight + 4;
                var error = Math.Abs(Math.Log(width / (double)height) - targetRatio);

                // Scores within 1e-9 count as a tie, broken towards fewer slots and so less
                // padding. Among equal slot counts, the fewer columns, found first, stay.
                if (!best.HasValue || error < bestError - 1e-9 ||
                    (Math.Abs(error - bestError) <= 1e-9 && rows * columns < best.Value.Rows * best.Value.Columns))
                {
                    best = (rows, columns);
                    bestError = error;
                }
            }
        }

        // This stays empty only when no column count from 1 to 30 fits within 90 rows and 928
        // codewords.
        return best ?? throw new ArgumentException($"The data and error correction take {total} codewords; a PDF417 symbol holds {MaxCodewords}.", parameter);
    }

    private static int Ceiling(int value, int divisor) => (value + divisor - 1) / divisor;

    /// <summary>
    /// Start pattern, indicators and each codeword take 17 modules. The full form ends with the
    /// 18-module stop pattern, counted as 17 plus the trailing 1, while the compact form ends in
    /// one bar module instead. With 5 columns that is 154 modules full and 120 compact.
    /// </summary>
    private static int Width(int columns, bool compact) => 17 * (compact ? columns + 2 : columns + 4) + 1;

    /// <summary>
    /// Reed-Solomon over the integers modulo 929: the first data codewords are divided by the
    /// generator for count check codewords, and the result goes into the count slots after them.
    /// </summary>
    internal static void AddErrorCorrection(int[] all, int data, int count)
    {
        var generator = Generator(count);
        var errors = new int[count];

        for (var i = 0; i < data; i++)
        {
            var t1 = (all[i] + errors[count - 1]) % Modulus;
            for (var j = count - 1; j > 0; j--)
            {
                // errors works as a shift register with its highest term at count - 1. Adding
                // Modulus before subtracting keeps every value from going negative.
                errors[j] = (errors[j - 1] + Modulus - ((t1 * generator[j]) % Modulus)) % Modulus;
            }

            errors[0] = (Modulus - ((t1 * generator[0]) % Modulus)) % Modulus;
        }

        for (var i = 0; i < count; i++)
        {
            // Check codewords are the negated remainder, highest term first; the outer % Modulus
            // turns 929 back into 0.
            all[data + i] = (Modulus - errors[count - 1 - i]) % Modulus;
        }
    }

    private static ModuleMatrix Render(int[] codewords, int rows, int columns, int level, bool compact)
    {
        var width = Width(columns, compact);
        var modules = new ModuleMatrix(width, rows);

        for (var row = 0; row < rows; row++)
        {
            // Rows cycle through clusters 0, 1 and 2, and every codeword in a row is drawn from
            // that row's cluster.
            var cluster = row % 3;
            // Indicators carry (rows-1)/3, level*3 + (rows-1)%3 and columns-1, rotated by cluster
            // and raised by 30 for each finished group of three rows. Example with 10 rows, 5
            // columns and level 2: row 0 has left 3 and right 4, row 1 left 6 and right 3, row 2
            // left 4 and right 6, and row 3 adds 30.
            var group = 30 * (row / 3);
            var rowParity = group + (rows - 1) / 3;
            var levelParity = group + (level * 3) + ((rows - 1) % 3);
            var rowCount = group + (columns - 1);

            var (left, right) = cluster switch
            {
                0 => (rowParity, rowCount),
                1 => (levelParity, rowParity),
                _ => (rowCount, levelParity),
            };

            // Start pattern.
            var x = Put(modules, row, 0, 130728, 17);
            x = Put(modules, row, x, Pdf417Patterns.Pattern(cluster, left), 17);

            for (var column = 0; column < columns; column++)
            {
                x = Put(modules, row, x, Pdf417Patterns.Pattern(cluster, codewords[row * columns + column]), 17);
            }

            if (compact)
            {
                // A single dark module closes the compact row where the right indicator and stop
                // pattern would go; this is the +1 in Width.
                modules[x, row] = true;
            }
            else
            {
                x = Put(modules, row, x, Pdf417Patterns.Pattern(cluster, right), 17);

                // Stop pattern.
                Put(modules, row, x, 260649, 18);
            }
        }

        return modules;
    }

    internal static int Put(ModuleMatrix modules, int row, int x, int pattern, int length)
    {
        for (var i = 0; i < length; i++)
        {
            // Bits are read from the most significant end, so the top bit is the leftmost module;
            // the shift binds tighter than the &.
            modules[x + i, row] = (pattern >> (length - 1 - i) & 1) != 0;
        }

        return x + length;
    }

}
