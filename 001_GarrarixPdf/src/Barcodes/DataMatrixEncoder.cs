namespace Garrarix.Pdf.Barcodes;

/// <summary>Data Matrix data encodation per ISO/IEC 16022: ASCII, C40/Text, X12, EDIFACT and Base256, with mode switching chosen by a shortest-path search.</summary>
internal static partial class DataMatrixEncoder
{
    private enum Step : byte
    {
        None,
        AsciiOne,
        AsciiPair,
        Latch,
        Unlatch,
        Triplets,
        PaddedEnd,
        EdifactGroup,
        EdifactEnd,
        Base256,
    }

    public readonly record struct ShortEnd(List<byte> Codewords, int MaxData);

    /// <summary>
    /// Lies above every byte value, so it cannot clash with a character.
    /// </summary>
    public const int Fnc1 = 256;

    private const int Ascii = 0, C40 = 1, Text = 2, X12 = 3, Edifact = 4, Modes = 5;

    private const byte LatchC40 = 230, LatchBase256 = 231, AsciiFnc1 = 232, UpperShift = 235;
    private const byte LatchX12 = 238, LatchText = 239, LatchEdifact = 240, Unlatch = 254;

    /// <summary>
    /// Encodes <paramref name="input"/> (characters, 128–255 upper-shifted, 256 FNC1) into
    /// <paramref name="codewords"/> along the cheapest path, and returns the cheaper endings
    /// that leave out the closing codewords, for use when they fill the symbol exactly.
    /// </summary>
    public static List<ShortEnd> Encode(ReadOnlySpan<int> input, List<byte> codewords)
    {
        var n = input.Length;
        var states = (n + 1) * Modes;
        var cost = new int[states];
        var from = new int[states];
        var step = new Step[states];
        var len = new int[states];
        Array.Fill(cost, int.MaxValue);
        cost[Ascii] = 0; // started in ASCII at the beginning
        // Up to four values: an upper shift pair followed by a shifted basic character.
        Span<int> values = stackalloc int[4];
        var window = new LinkedList<int>(); // Base256 run starts within reach of a one-byte length, cheapest first
        var far = -1; // cheapest start that was dropped from the window
        for (var end = 0; end <= n; end++)
        {
            var e = end * Modes;
            // Base256 arrivals land in ASCII first, so the latches below can start from them at
            // the same position.
            if (end > 0)
                Base256Arrival(input, cost, from, step, len, window, ref far, end);
            // Unlatches run before latches, so switching from one triplet mode to another at one
            // position goes through ASCII for two codewords.
            for (var mode = C40; mode <= X12; mode++) // unlatch from a triplet mode
                Relax(cost, from, step, len, e + mode, e, 1, Step.Unlatch, 0);
            for (var mode = C40; mode < Modes; mode++) // latch into a mode from ascii
                Relax(cost, from, step, len, e, e + mode, 1, Step.Latch, 0);
            if (end == n)
                break;
            if (cost[e] != int.MaxValue)
            {
                var c = input[end];
                if (IsDigit(c) && end + 1 < n && IsDigit(input[end + 1]))
                    Relax(cost, from, step, len, e, (end + 2) * Modes, 1, Step.AsciiPair, 2);
                else
                    Relax(cost, from, step, len, e, (end + 1) * Modes, c is >= 128 and < Fnc1 ? 2 : 1, Step.AsciiOne, 1);
            }
            if (cost[e + Edifact] != int.MaxValue)
            {
                if (end + 4 <= n && IsEdifact(input.Slice(end, 4)))
                    Relax(cost, from, step, len, e + Edifact, (end + 4) * Modes + Edifact, 3, Step.EdifactGroup, 4);
                if (end + 3 <= n && IsEdifact(input.Slice(end, 3)))
                    Relax(cost, from, step, len, e + Edifact, (end + 3) * Modes, 3, Step.EdifactEnd, 3);
            }
            for (var mode = C40; mode <= Text; mode++) // triplet modes; the alphabets differ in the case of letters
            {
                if (cost[e + mode] == int.MaxValue) continue;
                var total = 0;
                for (var pos = end; pos < n; pos++)
                {
                    total += C40Values(input[pos], mode == Text, values);
                    // A chunk ends at the first point where the values fill whole triplets. Each
                    // triplet of values takes two codewords, so "AB1" in C40 costs 2. Longer runs
                    // are built by chaining chunks.
                    if (total % 3 == 0)
                    {
                        Relax(cost, from, step, len, e + mode, (pos + 1) * Modes + mode, 2 * total / 3, Step.Triplets, pos + 1 - end);
                        break;
                    }
                    // At the input end, two spare values are padded with one more value. A single
                    // spare value is never offered here.
                    if (pos == n - 1 && total % 3 == 2)
                        Relax(cost, from, step, len, e + mode, n * Modes + mode, 2 * (total + 1) / 3, Step.PaddedEnd, n - end);
                }
            }
            if (cost[e + X12] != int.MaxValue && end + 3 <= n && X12Value(input[end]) >= 0 && X12Value(input[end + 1]) >= 0 && X12Value(input[end + 2]) >= 0)
                Relax(cost, from, step, len, e + X12, (end + 3) * Modes + X12, 2, Step.Triplets, 3);
        }
        var result = new List<ShortEnd>(2);
        var full = cost[n * Modes];
        var entered = n * Modes;
        // A triplet ending is taken only if it is strictly cheaper than the full ASCII end, which
        // includes the unlatch.
        for (var mode = C40; mode <= X12; mode++)
            if (cost[n * Modes + mode] < cost[entered])
                entered = n * Modes + mode;
        if (entered != n * Modes)
        {
            // ends inside a triplet mode, without the closing unlatch
            var body = new List<byte>(codewords);
            Emit(input, body, from, step, len, entered);
            result.Add(new ShortEnd(body, body.Count));
        }
        var best = -1;
        var bestCost = full;
        for (var pos = 0; pos <= n; pos++)
        {
            var state = pos * Modes + Edifact;
            var tail = AsciiTail(input, pos);
            if (cost[state] != int.MaxValue && tail >= 0 && cost[state] + tail < bestCost)
            {
                best = state;
                bestCost = cost[state] + tail;
            }
        }
        if (best >= 0)
        {
            // ends in EDIFACT followed by at most two ascii codewords, without an unlatch
            var body = new List<byte>(codewords);
            Emit(input, body, from, step, len, best);
            var count = body.Count;
            var m = best / Modes;
            while (m < n)
                m += AddAscii(input, m, body);
            // The capacity is taken as the EDIFACT part plus two, the most codewords the ASCII
            // tail may use.
            result.Add(new ShortEnd(body, count + 2));
        }
        Emit(input, codewords, from, step, len, n * Modes);
        return result;
    }

    /// <summary>
    /// Counts the ascii codewords needed from <paramref name="start"/> to the end of the input,
    /// or returns -1 when more than two are needed.
    /// </summary>
    private static int AsciiTail(ReadOnlySpan<int> input, int start)
    {
        var n = 0;
        var i = start;
        // Counting stops as soon as the count passes two.
        while (i < input.Length && n <= 2)
        {
            if (IsDigit(input[i]) && i + 1 < input.Length && IsDigit(input[i + 1]))
            {
                n++;
                i += 2;
            }
            else
            {
                // An extended character needs an upper shift, so it counts as two.
                n += input[i] is >= 128 and < Fnc1 ? 2 : 1;
                i++;
            }
        }
        return n > 2 ? -1 : n;
    }

    /// <summary>Adds the ascii codeword(s) for one character, or one pair of digits, using the codeword values for meanings of the standard.</summary>
    private static int AddAscii(ReadOnlySpan<int> input, int i, List<byte> codewords)
    {
        var c = input[i];
        if (IsDigit(c) && i + 1 < input.Length && IsDigit(input[i + 1]))
        {
            // A digit pair is one codeword, so "45" becomes 175.
            codewords.Add((byte)(130 + (c - '0') * 10 + (input[i + 1] - '0')));
            return 2;
        }
        if (c == Fnc1)
            codewords.Add(AsciiFnc1);
        else if (c >= 128)
        {
            codewords.Add(UpperShift);
            // Equals the ASCII value of c - 128.
            codewords.Add((byte)(c - 127));
        }
        else codewords.Add((byte)(c + 1));
        return 1;
    }

    /// <summary>
    /// Offers the Base256 runs that end at <paramref name="end"/>: from the cheapest start still
    /// within reach of a one-byte length, and from the cheapest start beyond it.
    /// </summary>
    private static void Base256Arrival(ReadOnlySpan<int> input, int[] cost, int[] from, Step[] step, int[] length, LinkedList<int> window, ref int far, int end)
    {
        var c = input[end - 1];
        // Both start kinds are cleared, so no Base256 run can reach back across an FNC1.
        if (c == Fnc1) // FNC1 cannot be part of a Base256 run
        {
            window.Clear();
            far = -1;
            return;
        }
        var s = (end - 1) * Modes;
        if (cost[s] != int.MaxValue)
        {
            // The ASCII cost at end-1 minus its position ranks Base256 starts. A run from s to end
            // costs cost[s] + 2 + (end - s), so the smallest cost[s] - s wins. For example, cost 5
            // at start 3 and end 10 gives 5 + 2 + 7 = 14.
            var off = cost[s] - (end - 1);
            // The window keeps offsets strictly rising from first to last. A newer start with an
            // equal or lower offset makes older ones useless for every later end.
            while (window.Last is { Value: var last } && cost[last * Modes] - last >= off)
                window.RemoveLast();
            window.AddLast(end - 1);
        }
        // Starts more than 249 bytes back need a two-byte length. The best of them is kept in far,
        // and the window loses them.
        while (window.First is { Value: var first } v && first < end - 249) // a one-byte length covers up to 249 bytes
        {
            if (far < 0 || cost[first * Modes] - first < cost[far * Modes] - far)
                far = first;
            window.RemoveFirst();
        }
        if (window.First is { Value: var keep })
            Relax(cost, from, step, length, keep * Modes, end * Modes, 2 + end - keep, Step.Base256, end - keep); // latch and a one-byte length
        if (far >= 0)
            Relax(cost, from, step, length, far * Modes, end * Modes, 3 + end - far, Step.Base256, end - far); // latch and a two-byte length
    }

    private static void Relax(int[] cost, int[] from, Step[] step, int[] length, int source, int target, int add, Step kind, int count)
    {
        // A tie keeps the path found first.
        if (cost[source] == int.MaxValue || cost[source] + add >= cost[target])
            return;
        cost[target] = cost[source] + add;
        from[target] = source;
        step[target] = kind;
        length[target] = count;
    }

    private static void AddRandomised(List<byte> codewords, int value)
    {
        var id = codewords.Count + 1; // position of the codeword, counting from 1
        // The multiply and modulo bind before the additions. Value 10 at position 2 gives 10 + 298
        // % 255 + 1 = 54.
        var candidate = value + 149 * id % 255 + 1; // 255-state randomising algorithm
        codewords.Add((byte)(candidate <= 255 ? candidate : candidate - Fnc1));
    }

    private static bool IsDigit(int c) => c is >= '0' and <= '9';

    private static bool IsEdifact(ReadOnlySpan<int> input)
    {
        // Allows 32 to 94.
        foreach (var c in input) if (c is < 32 or > 94) return false; // includes lower case, extended and fnc1
        return true;
    }

    /// <summary>X12 values for the characters the encodation allows, or -1.</summary>
    private static int X12Value(int c) => c switch
    {
        13 => 0,
        '*' => 1,
        '>' => 2,
        ' ' => 3,
        >= '0' and <= '9' => c - '0' + 4,
        >= 'A' and <= 'Z' => c - 'A' + 14,
        _ => -1,
    };

    /// <summary>
    /// C40 values for one character under the requested mode: two values for the characters
    /// only reachable with shifts. <c>text</c> chooses the Text alphabet, otherwise C40.
    /// </summary>
    private static int C40Values(int c, bool text, Span<int> values)
    {
        if (c == Fnc1) // shift 2, fnc1
        {
            values[0] = 1;
            values[1] = 27;
            return 2;
        }
        if (c >= 128) // upper shift, then the basic character
        {
            values[0] = 1;
            values[1] = 30;
            return 2 + C40Values(c - 128, text, values[2..]);
        }
        switch (c)
        {
            case ' ': values[0] = 3; return 1;
            case >= '0' and <= '9':
                values[0] = c - '0' + 4; return 1;
            case >= 'A' and <= 'Z' when !text:
                values[0] = c - 'A' + 14; return 1;
            case >= 'a' and <= 'z' when text:
                values[0] = c - 'a' + 14; return 1;
            case < ' ':
                values[0] = 0;
                values[1] = c;
                return 2;
            case <= '/':
                values[0] = 1;
                // Maps '!'..'/' to 0..14.
                values[1] = c - '!';
                return 2;
            case <= '@':
                values[0] = 1;
                // Maps ':'..'@' to 15..21.
                values[1] = c - 58 + 15;
                return 2;
            case >= '[' and <= '_':
                values[0] = 1;
                // Maps '['..'_' to 22..26.
                values[1] = c - 91 + 22;
                return 2;
            default:
                values[0] = 2;
                if (!text)
                    values[1] = c - 96;
                else values[1] = c switch
                {
                    '`' => 0,
                    >= 'A' and <= 'Z' => c - 'A' + 1,
                    _ => c - '{' + 27,
                };
                return 2;
        }
    }
}
