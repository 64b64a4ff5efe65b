using Garrarix.Pdf.Licensing;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// GS1 DataBar Expanded (ISO/IEC 24724): a linear barcode that carries GS1 element strings in up
/// to twenty-one data characters, and its stacked form in rows of an even number of segments.
///
/// <para>
/// A leading AI (01) with indicator 9 followed by a weight (AI 310x or 320x, optionally with a
/// date in AI 11, 13, 15 or 17) or by an amount (AI 392x or 393x) is compressed; every other
/// element string is encoded by the general method, latching between numeric, alphanumeric and
/// ISO/IEC 646 modes.
/// </para>
/// </summary>
internal static class Gs1DataBarExpanded
{
    public const int MaxDataCharacters = 21;
    public const int DefaultSegmentsPerRow = 4;

    /// <summary>Height in modules of a main-track row of the stacked symbol.</summary>
    public const int RowHeight = 34;

    internal const char Fnc1 = '\u001D';

    #region Tables

    internal enum Mode { Numeric, Alphanumeric, Iso646 }

    private static readonly int[] GroupSum = [0, 348, 1388, 2948, 3988];
    private static readonly int[] EvenCombinations = [4, 20, 52, 104, 204];
    /// <summary>
    /// In each group the odd and even modules add up to 17, the width of every data character.
    /// </summary>
    private static readonly int[] ModulesOdd = [12, 10, 8, 6, 4];
    private static readonly int[] ModulesEven = [5, 7, 9, 11, 13];
    private static readonly int[] WidestOdd = [7, 5, 4, 3, 1];
    private static readonly int[] WidestEven = [2, 4, 5, 6, 8];

    internal static readonly int[][] FinderPatterns =
    [
        [1, 8, 4, 1, 1], [3, 6, 4, 1, 1], [3, 4, 6, 1, 1],
        [3, 2, 8, 1, 1], [2, 6, 5, 1, 1], [2, 2, 9, 1, 1]
    ];

    internal static readonly int[][] FinderSequences =
    [
        new int[2],
        [0, 1, 1],
        [0, 2, 1, 3],
        [0, 4, 1, 3, 2],
        [0, 4, 1, 3, 3, 5],
        [0, 4, 1, 3, 4, 5, 5],
        [0, 0, 1, 1, 2, 2, 3, 3],
        [0, 0, 1, 1, 2, 2, 3, 4, 4],
        [0, 0, 1, 1, 2, 2, 3, 4, 5, 5],
        [0, 0, 1, 1, 2, 3, 3, 4, 4, 5, 5],
    ];

    #endregion

    #region Construction

    /// <summary>The linear symbol for an element string (at most 21 data characters).</summary>
    /// <exception cref="LicenseException">
    /// Premium barcode generation (<see cref="LicensedFeature.BarcodesPremium"/>) is not included in
    /// the active license.
    /// </exception>
    public static LinearBarcode Of(Gs1ElementString data)
    {
        if (!PremiumBarcodesFeature.IsSupported) throw PremiumBarcodesFeature.Unavailable();
        License.Require(LicensedFeature.BarcodesPremium);
        return Encode(data);
    }

    /// <summary>The stacked symbol for an element string, in rows of <paramref name="segmentsPerRow"/> segments.</summary>
    public static StackedBarcode Stacked(Gs1ElementString data, int segmentsPerRow = DefaultSegmentsPerRow)
    {
        if (!PremiumBarcodesFeature.IsSupported) throw PremiumBarcodesFeature.Unavailable();
        License.Require(LicensedFeature.BarcodesPremium);
        return EncodeStacked(data, segmentsPerRow);
    }

    /// <summary>
    /// The linear modules (true = bar), built from the element widths of every data character
    /// between one-module guards.
    /// </summary>
    internal static LinearBarcode Encode(Gs1ElementString data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var characters = Characters(Values(data, 0));
        var widths = new List<int> { 1, 1 };
        foreach (var character in characters) widths.AddRange(character);
        widths.Add(1);
        widths.Add(1);
        var modules = new List<bool>();
        var bar = false;
        foreach (var width in widths)
        {
            for (var i = 0; i < width; i++) modules.Add(bar);
            bar = !bar;
        }
        return new LinearBarcode("GS1 DataBar Expanded", [.. modules], data.HumanReadable, 0);
    }

    /// <summary>
    /// The stacked modules in rows of <paramref name="segmentsPerRow"/> segments: between two
    /// main-track rows sit the separator of the row above, a row of alternating modules and the
    /// separator of the row below.
    /// </summary>
    internal static StackedBarcode EncodeStacked(Gs1ElementString data, int segmentsPerRow)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (segmentsPerRow is < 2 or > 20 || segmentsPerRow % 2 != 0)
            throw new ArgumentOutOfRangeException(nameof(segmentsPerRow), segmentsPerRow,
                "A row of GS1 DataBar Expanded Stacked holds an even number of 2 to 20 segments.");
        var (tracks, finderSets, reversed, width) = Layout(data, segmentsPerRow, linked: false);
        var rows = tracks.Length;
        var bitmap = new List<bool[]>();
        var heights = new List<int>();
        for (var row = 0; row < rows; row++)
        {
            if (row > 0)
            {
                bitmap.Add(Separator(tracks[row - 1], finderSets[row - 1], reversed[row - 1], width));
                var extra = new bool[width];
                // Bars fall on odd modules from 5 to width − 5, leaving both ends as spaces.
                for (var i = 5; i < width - 4; i += 2) extra[i] = true;
                bitmap.Add(extra);
                bitmap.Add(Separator(tracks[row], finderSets[row], reversed[row], width));
                heights.AddRange([1, 1, 1]);
            }
            // Rows narrower than the widest are padded with spaces on the right.
            var rowModules = new bool[width];
            tracks[row].CopyTo(rowModules, 0);
            bitmap.Add(rowModules);
            heights.Add(RowHeight);
        }
        return new StackedBarcode("GS1 DataBar Expanded Stacked", bitmap, heights, data.HumanReadable);
    }

    /// <summary>
    /// The main-track rows of the symbol (true = bar), each with the start and direction of its
    /// finder patterns and whether the row runs right to left, plus the width of the widest row.
    /// A <paramref name="segmentsPerRow"/> of zero puts every character in one row.
    /// </summary>
    internal static (bool[][] Tracks, List<(int Position, bool Reversed)>[] Finders, bool[] Reversed, int Width) Layout(
        Gs1ElementString data, int segmentsPerRow, bool linked)
    {
        var values = Values(data, segmentsPerRow, linked);
        var characters = Characters(values);
        // Each character entry holds two segments, so a row holds half the segments.
        var width = segmentsPerRow == 0 ? characters.Count : segmentsPerRow / 2;
        var rows = (characters.Count + width - 1) / width;
        var finderSets = new List<(int Position, bool Reversed)>[rows];
        var reversed = new bool[rows];
        var widest = 0;
        var tracks = new bool[rows][];
        for (var row = 0; row < rows; row++)
        {
            var first = row * width;
            var count = Math.Min(width, characters.Count - first);
            var number = row + 1;
            // The shorter last row of an even-numbered row keeps its left-to-right order. It gets
            // a two-module left guard instead of one.
            var rest = number == rows && count < width && number % 2 == 0 && width % 2 == 0 && count % 2 == 1;
            // Only even-numbered rows in layouts with an even number of characters per row run
            // right to left.
            var pack = width % 2 == 1 || number % 2 == 1 || rest;
            var patterns = new List<int>();
            var finders = new List<(int Position, bool Reversed)>();
            for (var i = 0; i < count; i++)
            {
                var widths = characters[first + i];
                // The finder follows the eight widths of the first character. Every second pair
                // carries its finder reversed, as Characters writes it.
                finders.Add((patterns.Count + 8, (first + i) % 2 == 1));
                patterns.AddRange(widths);
            }
            bool flip;
            if (pack)
            {
                // A row that starts at an odd character begins with a bar.
                flip = first % 2 == 1;
            }
            else
            {
                patterns.Reverse(); // this row's segments run right to left
                var last = first + count - 1;
                // Both 21 and 13 are odd, so this comes to starting with a bar when the last
                // character index is odd.
                flip = (characters[last].Length + last + 1) % 2 == 1;
                for (var i = 0; i < finders.Count; i++)
                    finders[i] = (patterns.Count - finders[i].Position - 5, finders[i].Reversed);
            }
            var guards = new List<int> { rest ? 2 : 1, 1 };
            guards.AddRange(patterns);
            guards.Add(1);
            guards.Add(1);
            var track = new List<bool>();
            var bar = flip;
            var starts = new List<int>();
            foreach (var w in guards)
            {
                starts.Add(track.Count);
                for (var i = 0; i < w; i++) track.Add(bar);
                bar = !bar;
            }
            tracks[row] = [.. track];
            reversed[row] = !pack;
            // The two leading guard widths are skipped to turn an element index into a module
            // index.
            finderSets[row] = [.. finders.Select(f => (Position: starts[f.Position + 2], f.Reversed))];
            widest = Math.Max(widest, track.Count);
        }
        return (tracks, finderSets, reversed, widest);
    }

    /// <summary>
    /// The separator row beside a main-track row: the complement of the row between its guards,
    /// and across each finder pattern's fifteen modules a space under every bar and alternating
    /// modules under the spaces, counted from the far end when <paramref name="reversed"/>.
    /// </summary>
    internal static bool[] Separator(
        bool[] row, List<(int Position, bool Reversed)> finders, bool reversed, int width)
    {
        var module = new bool[width];
        // The first and last four modules stay spaces.
        for (var i = 4; i < row.Length - 4; i++) module[i] = !row[i];
        foreach (var finder in finders)
        {
            var position = finder.Position;
            var bar = true;
            // Every finder pattern spans fifteen modules; each row of FinderPatterns sums to 15.
            for (var e = 0; e < 15; e++)
            {
                var m = reversed ? position + 14 - e : position + e;
                // Under a bar the separator is a space, and the alternation restarts with a bar.
                if (row[m]) { module[m] = false; bar = true; continue; }
                module[m] = bar;
                bar = !bar;
            }
        }
        return module;
    }

    /// <summary>
    /// The element widths of every pair of data characters with the finder pattern between them,
    /// in the order of the finder sequence: eight widths of the first character, five of the
    /// finder (reversed in every second pair) and eight of the second character, reversed. A last
    /// pair without its second character ends with the finder.
    /// </summary>
    internal static IReadOnlyList<int[]> Characters(IReadOnlyList<int> values)
    {
        var count = (values.Count + 1) / 2;
        // Values always holds at least four values, so count runs from 2 to 11, matching the ten
        // rows of FinderSequences.
        var sequence = FinderSequences[count - 2];
        var characters = new List<int[]>(count);
        for (var c = 0; c < count; c++)
        {
            var pair = 2 * c + 1 < values.Count;
            // Twenty-one widths are 8 + 5 + 8; thirteen without the second character.
            var target = new int[pair ? MaxDataCharacters : MaxDataCharacters - 8];
            var odd = CharacterWidths(values[2 * c]);
            for (var i = 0; i < 8; i++) target[i] = odd[i];
            var finder = FinderPatterns[sequence[c]];
            for (var i = 0; i < 5; i++) target[8 + i] = c % 2 == 0 ? finder[i] : finder[4 - i];
            if (pair)
            {
                var even = CharacterWidths(values[2 * c + 1]);
                for (var i = 0; i < 8; i++) target[13 + i] = even[7 - i];
            }
            characters.Add(target);
        }
        return characters;
    }

    /// <summary>The 12-bit values of the data characters of an unlinked symbol.</summary>
    internal static IReadOnlyList<int> Values(Gs1ElementString data, int segmentsPerRow) => Values(data, segmentsPerRow, false);

    /// <summary>The 12-bit values of the data characters: the check value first, then the stream in twelve-bit steps.</summary>
    internal static IReadOnlyList<int> Values(Gs1ElementString data, int segmentsPerRow, bool linked)
    {
        var bits = BitStream(data, segmentsPerRow, linked);
        var count = bits.Length / 12;
        var values = new int[count + 1];
        for (var c = 0; c < count; c++) values[c + 1] = Convert.ToInt32(bits.Substring(c * 12, 12), 2);
        // values[0] stays 0 until here; CheckValue starts at index 1, so the placeholder does not
        // count.
        values[0] = CheckValue(values);
        return values;
    }

    /// <summary>
    /// The value of the check character: the weighted sum of the element widths of every other
    /// data character modulo 211, plus 211 times the number of values less four.
    /// </summary>
    internal static int CheckValue(IReadOnlyList<int> values)
    {
        var count = (values.Count + 1) / 2;
        var sequence = FinderSequences[count - 2];
        var sum = 0;
        for (var character = 1; character < values.Count; character++)
        {
            var group = character / 2;
            var odd = character % 2 == 0;
            // The weight row for this character. Every finder sequence starts with 0, so character
            // 1 gets row 0 and weights 1, 3, 9, 27, 81, 32, 96, 77. Index 0 is never reached,
            // since the check value is not weighted.
            var first = 4 * sequence[group] + (group % 2 == 0 ? 0 : 2) + (!odd ? 1 : 0) - 1;
            var widths = CharacterWidths(values[character]);
            var weight = Weight(8 * first);
            for (var i = 0; i < 8; i++)
            {
                sum += widths[i] * weight;
                weight = weight * 3 % 211;
            }
        }
        // With the most values, 22, this is at most 211 × 18 + 210 = 4008, which still fits twelve
        // bits.
        return 211 * (values.Count - 4) + sum % 211;
    }

    // 3 to the power of exponent, modulo 211
    private static int Weight(int exponent)
    {
        var result = 1;
        for (var i = 0; i < exponent; i++) result = result * 3 % 211;
        return result;
    }

    /// <summary>
    /// The eight element widths of a twelve-bit value: its group by value, then the odd and even
    /// widths from the value's rank within the group.
    /// </summary>
    internal static int[] CharacterWidths(int value)
    {
        var group = GroupSum.Length - 1;
        while (value < GroupSum[group]) group--;
        // Example: 400 falls in group 1 (348 to 1387), index 52. With 20 even combinations this is
        // odd rank 2 and even rank 12.
        var index = value - GroupSum[group];
        var odd = Gs1DataBar.RssWidths(index / EvenCombinations[group], ModulesOdd[group], 4, WidestOdd[group], false);
        var even = Gs1DataBar.RssWidths(index % EvenCombinations[group], ModulesEven[group], 4, WidestEven[group], true);
        return [odd[0], even[0], odd[1], even[1], odd[2], even[2], odd[3], even[3]];
    }

    /// <summary>
    /// The twelve-bit value whose element widths are <paramref name="widths"/>, the inverse of
    /// <see cref="CharacterWidths"/>.
    /// </summary>
    /// <returns>The value, or -1 when the widths are not those of a data character.</returns>
    internal static int CharacterValue(ReadOnlySpan<int> widths)
    {
        if (widths.Length != 8) return -1;
        Span<int> odd = stackalloc int[4] { widths[0], widths[2], widths[4], widths[6] };
        Span<int> even = stackalloc int[4] { widths[1], widths[3], widths[5], widths[7] };
        var oddModules = odd[0] + odd[1] + odd[2] + odd[3];
        var evenModules = even[0] + even[1] + even[2] + even[3];
        // The odd module counts are all different, so they identify the group.
        var group = Array.IndexOf(ModulesOdd, oddModules);
        if (group < 0 || ModulesEven[group] != evenModules) return -1;
        foreach (var width in odd) if (width < 1 || width > WidestOdd[group]) return -1;
        foreach (var width in even) if (width < 1 || width > WidestEven[group]) return -1;
        var oddValue = Gs1DataBar.RssValue(odd, WidestOdd[group], false);
        var evenValue = Gs1DataBar.RssValue(even, WidestEven[group], true);
        var value = GroupSum[group] + oddValue * EvenCombinations[group] + evenValue;
        // A rank beyond the group's range belongs to no character; 4192 closes the last group.
        if (value >= (group + 1 < GroupSum.Length ? GroupSum[group + 1] : 4192)) return -1;
        // The round trip rejects any widths that the forward mapping would not produce.
        var check = CharacterWidths(value);
        return check.AsSpan().SequenceEqual(widths) ? value : -1;
    }

    #endregion

    #region Data characters

    /// <summary>
    /// The binary stream of the element string: the linkage bit, then a compressed AI (01) with
    /// indicator 9 where one applies, else AI (01) as indicator and twelve digits or no GTIN at
    /// all, with the rest encoded by the general method and padded to the symbol's size.
    /// </summary>
    internal static string BitStream(Gs1ElementString data, int segmentsPerRow, bool linked = false)
    {
        ArgumentNullException.ThrowIfNull(data);
        var bits = new StringBuilder(linked ? "1" : "0");
        var gtinAt = -1;
        string text;
        // Compressed appends nothing when it returns null, so the other branches start from the
        // linkage bit alone.
        if (data[0].Ai == "01" && Compressed(data, bits) is { } pack)
        {
            (gtinAt, text) = pack;
        }
        else if (data[0].Ai == "01")
        {
            bits.Append('1');
            gtinAt = bits.Length;
            bits.Append("00"); // length bits, set once the size is known
            Append(bits, data[0].Value[0] - '0', 4);
            // Only the indicator and the next twelve digits of the value are carried.
            AppendGtin12(bits, data[0].Value.AsSpan(1, 12));
            var rest = new List<Gs1Element>();
            rest.AddRange(data.Skip(1));
            text = Gs1ElementString.Encode(rest, Fnc1);
        }
        else
        {
            bits.Append("00"); // no GTIN
            gtinAt = bits.Length;
            bits.Append("00"); // length bits, likewise
            text = data.ToEncoded(Fnc1);
        }
        // The size callback lets a last digit see the padded stream length.
        var mode = General(bits, text, length => Size(length, segmentsPerRow));
        var stream = Size(bits.Length, segmentsPerRow);
        if (stream / 12 > MaxDataCharacters) throw new Gs1Exception(null, $"The element string {data.HumanReadable} needs {stream / 12} data characters; GS1 DataBar Expanded holds {MaxDataCharacters}.");
        // In numeric mode the padding first latches to alphanumeric, then repeats 00100, and is
        // cut to the exact number of bits left. It may end part way through a repeat.
        var latched = new StringBuilder(mode == Mode.Numeric ? "0000" : string.Empty);
        while (latched.Length < stream - bits.Length) latched.Append("00100");
        bits.Append(latched.ToString(0, stream - bits.Length));
        // the length bits: whether the number of characters is odd, and whether it exceeds fourteen
        if (gtinAt >= 0)
        {
            // The count includes the check character. Three values give four characters, so both
            // length bits are 0.
            var characters = stream / 12 + 1;
            bits[gtinAt] = characters % 2 == 1 ? '1' : '0';
            bits[gtinAt + 1] = characters > 14 ? '1' : '0';
        }
        return bits.ToString();
    }

    // The stream length for a message of the given bits: whole twelve-bit values, at least three,
    // one more when the values plus the check value leave one over a multiple of the segments per row.
    private static int Size(int length, int segmentsPerRow)
    {
        // 21 / 7 gives the minimum of three twelve-bit values, four characters with the check
        // value, the fewest that FinderSequences has an entry for.
        var characters = Math.Max(MaxDataCharacters / 7, (length + 11) / 12);
        // One more value is added when the values plus the check value would leave a single
        // segment in the last row. With four segments per row, 8 values plus the check make 9, and
        // 9 % 4 = 1, so the stream grows to 9 values. A segmentsPerRow of 0 never adds one.
        if (segmentsPerRow > 0 && (characters + 1) % segmentsPerRow == 1) characters++;
        return characters * 12;
    }

    /// <summary>The compressed encodings of AI (01) with indicator 9 and a weight or amount, or null to encode generally.</summary>
    private static (int GtinAt, string Text)? Compressed(Gs1ElementString data, StringBuilder bits)
    {
        var first = data[0].Value;
        if (first[0] != '9' || data.Count < 2) return null;
        var second = data[1];
        var gtin = first.AsSpan(1, 12);
        if (data.Count <= 3 && second.Ai.Length == 4 && second.Ai[..3] is "310" or "320")
        {
            var limitFromDate = data.Count == 3 ? data[2] : default(Gs1Element?);
            var pounds = int.Parse(second.Value, CultureInfo.InvariantCulture);
            var closeOut = second.Ai[..3] == "310";
            var decimals = second.Ai[3] - '0';
            if (limitFromDate is null && second.Ai == "3103" && pounds <= 32767)
            {
                bits.Append("0100"); AppendGtin12(bits, gtin); Append(bits, pounds, 15);
                return (-1, string.Empty);
            }
            if (limitFromDate is null && (second.Ai == "3202" && pounds <= 9999
                || second.Ai == "3203" && pounds <= 22767))
            {
                bits.Append("0101"); AppendGtin12(bits, gtin);
                // 3202 takes 0 to 9999 and 3203 is moved up by 10000, so 22767 becomes 32767, the
                // largest fifteen-bit value. The two AIs never share a value.
                Append(bits, second.Ai == "3202" ? pounds : pounds + 10000, 15);
                return (-1, string.Empty);
            }
            // A third element that is none of these AIs gives -1 and falls back to the general
            // method.
            var date = limitFromDate?.Ai switch { null or "11" => 0, "13" => 1, "15" => 2, "17" => 3, _ => -1 };
            if (date >= 0 && pounds <= 99999)
            {
                // Three bits: the date AI's code times two, plus one for 320x. For example, AI 17
                // with 320x gives 7.
                bits.Append("0111"); Append(bits, date * 2 + (closeOut ? 0 : 1), 3); AppendGtin12(bits, gtin);
                // The decimal digit sits above the weight: 9 × 100000 + 99999 = 999999, below
                // 2^20, so it fits twenty bits. This is why the weight is limited to 99999.
                Append(bits, decimals * 100000 + pounds, 20);
                if (limitFromDate is { } date2)
                {
                    var dated = date2.Value; // YYMMDD
                    var year = int.Parse(dated.AsSpan(0, 2), CultureInfo.InvariantCulture);
                    var month = int.Parse(dated.AsSpan(2, 2), CultureInfo.InvariantCulture);
                    var day = int.Parse(dated.AsSpan(4, 2), CultureInfo.InvariantCulture);
                    // With year 99, month 12 and day 31 this gives (99 × 12 + 11) × 32 + 31 =
                    // 38399, so every date stays below the 38400 written when there is none, and
                    // within sixteen bits.
                    Append(bits, (year * 12 + month - 1) * 32 + day, 16);
                }
                else Append(bits, 38400, 16); // no date
                return (-1, string.Empty);
            }
        }
        // AI 392x or 393x as the only further element: the decimal position, for 393x the
        // three-digit currency code, then the amount encoded generally
        if (data.Count == 2 && second.Ai.Length == 4 && second.Ai[..3] is "392" or "393" && second.Ai[3] is >= '0' and <= '3')
        {
            var wide = second.Ai[..3] == "393";
            // 393x needs a three-digit code and at least one digit of the amount; otherwise it
            // goes to the general method.
            if (wide && (second.Value.Length < 4 || second.Value.AsSpan(0, 3).ContainsAnyExceptInRange('0', '9')))
                return null;
            bits.Append(wide ? "01101" : "01100");
            var gtinAt = bits.Length;
            bits.Append("00");
            AppendGtin12(bits, gtin);
            Append(bits, second.Ai[3] - '0', 2);
            var digits = second.Value;
            if (wide)
            {
                // Three digits are at most 999, below 1024, so they fit ten bits.
                Append(bits, int.Parse(digits.AsSpan(0, 3), CultureInfo.InvariantCulture), 10);
                digits = digits[3..];
            }
            return (gtinAt, digits);
        }
        return null;
    }

    /// <summary>
    /// Appends the general-purpose encoding of <paramref name="text"/>, starting in
    /// <paramref name="start"/>: digit pairs in seven bits, a last digit in four or seven bits,
    /// alphanumeric and ISO/IEC 646 characters, and the latches between the modes. Returns the
    /// mode the encoding ends in.
    /// </summary>
    internal static Mode General(StringBuilder bits, string text, Func<int, int> size, Mode start = Mode.Numeric)
    {
        var mode = start;
        var index = 0;
        while (index < text.Length)
        {
            var character = text[index];
            switch (mode)
            {
                // A pair is 11 × first + second + 8, with FNC1 as digit ten. The smallest pair, 8,
                // is 0001000, so a pair never begins with the latch 0000. Two FNC1 would make 11 ×
                // 10 + 10 + 8 = 128, which needs eight bits, so that pair is excluded.
                case Mode.Numeric when index + 1 < text.Length && IsNumeric(character) && IsNumeric(text[index + 1])
                    && (character != Fnc1 || text[index + 1] != Fnc1):
                    Append(bits, 11 * Digit(character) + Digit(text[index + 1]) + 8, 7);
                    index += 2;
                    break;
                case Mode.Numeric when index + 1 == text.Length && char.IsAsciiDigit(character):
                    // a last single digit takes four bits when seven no longer fit the size
                    if (bits.Length + 7 > size(bits.Length + 4)) Append(bits, character - '0' + 1, 4);
                    else Append(bits, 11 * (character - '0') + 10 + 8, 7);
                    index++;
                    break;
                case Mode.Numeric:
                    bits.Append("0000"); // latch to alphanumeric
                    mode = Mode.Alphanumeric;
                    break;
                case Mode.Alphanumeric:
                    if (character == Fnc1) { bits.Append("01111"); mode = Mode.Numeric; index++; break; }
                    var numeric = NumericRun(text, index);
                    // Back to numeric for six numeric characters, or four that end the text. FNC1
                    // counts among them.
                    if (numeric >= 6 || (numeric >= 4 && index + numeric == text.Length))
                    {
                        bits.Append("000");
                        mode = Mode.Numeric;
                        break;
                    }
                    var (value, width) = AlphanumericValue(character);
                    if (width > 0) { Append(bits, value, width); index++; }
                    else { bits.Append("00100"); mode = Mode.Iso646; }
                    break;
                default:
                    if (character == Fnc1) { bits.Append("01111"); mode = Mode.Numeric; index++; break; }
                    var digits = NumericRun(text, index);
                    if (digits >= 4 && (digits >= 6 || index + digits == text.Length)) { bits.Append("000"); mode = Mode.Numeric; break; }
                    // Latch to alphanumeric when the next ten characters, or all that remain, are
                    // alphanumeric and the current one is not a digit.
                    if (AlphanumericRun(text, index) >= Math.Min(10, text.Length - index) && AlphanumericValue(character).Width > 0 && !char.IsAsciiDigit(character))
                    { bits.Append("00100"); mode = Mode.Alphanumeric; break; }
                    var (iso, isoWidth) = IsoValue(character);
                    // A character in neither set stops the encoding.
                    if (isoWidth == 0) throw new Gs1Exception(null, $"GS1 DataBar Expanded cannot carry the character '{character}' (U+{(int)character:X4}).");
                    Append(bits, iso, isoWidth);
                    index++;
                    break;
            }
        }
        return mode;
    }

    // FNC 1 counts as a digit of value ten in numeric pairs
    private static bool IsNumeric(char c) => char.IsAsciiDigit(c) || c == Fnc1;
    private static int Digit(char c) => c == Fnc1 ? 10 : c - '0';
    private static int NumericRun(string text, int from) => text[from..].TakeWhile(IsNumeric).Count();
    private static int AlphanumericRun(string text, int from) => text[from..].TakeWhile(c => AlphanumericValue(c).Width > 0).Count();

    /// <summary>
    /// The five- and six-bit values of the alphanumeric mode: a digit is five bits of five plus
    /// the digit, a capital letter six bits from 32, and the five marks * , - . / six bits from 58;
    /// any other character gives (0, 0).
    /// </summary>
    private static (int Value, int Width) AlphanumericValue(char c) => c switch
    {
        >= '0' and <= '9' => (c - '0' + 5, 5),
        '*' => (58, 6),
        ',' => (59, 6),
        '-' => (60, 6),
        '.' => (61, 6),
        '/' => (62, 6),
        >= 'A' and <= 'Z' => (c - 'A' + 32, 6),
        _ => (0, 0),
    };

    /// <summary>
    /// The values of the ISO/IEC 646 mode: digits in five bits, capital and small letters in seven
    /// bits, the punctuation marks and the space in eight bits; any other character gives (0, 0).
    /// </summary>
    private static (int Value, int Width) IsoValue(char c) => c switch
    {
        >= '0' and <= '9' => (c - '0' + 5, 5),
        >= 'A' and <= 'Z' => (c - 'A' + 64, 7),
        >= 'a' and <= 'z' => (c - 'a' + 90, 7),
        ':' => (245, 8), ';' => (246, 8), '<' => (247, 8), '=' => (248, 8),
        '>' => (249, 8), '?' => (250, 8), '_' => (251, 8), ' ' => (252, 8),
        '!' => (232, 8), '"' => (233, 8), '%' => (234, 8), '&' => (235, 8),
        '\'' => (236, 8), '(' => (237, 8), ')' => (238, 8), '*' => (239, 8),
        '+' => (240, 8), ',' => (241, 8), '-' => (242, 8), '.' => (243, 8),
        '/' => (244, 8),
        _ => (0, 0),
    };

    /// <summary>Twelve GTIN digits as four ten-bit groups of three digits.</summary>
    private static void AppendGtin12(StringBuilder bits, ReadOnlySpan<char> digits)
    {
        for (var i = 0; i < 4; i++) Append(bits, int.Parse(digits.Slice(i * 3, 3), CultureInfo.InvariantCulture), 10);
    }

    private static void Append(StringBuilder bits, int value, int length)
    {
        // Most significant bit first; only the low length bits are written.
        for (var i = length - 1; i >= 0; i--) bits.Append(((value >> i) & 1) == 1 ? '1' : '0');
    }

    #endregion
}
