/*
 * Encodes a sequence of byte values and FNC1 markers into an Aztec bit stream, choosing the
 * shortest mix of character modes, shifts, latches, punctuation pairs and binary runs. Encode runs
 * a forward shortest-path search over input positions. Each position has one state per character
 * mode plus per-mode states that count the length of an open binary run, and every improvement
 * records the step taken and the previous state. Trace then walks those records back from the
 * cheapest final mode into an ordered list of steps. Emit replays that list, writing latch
 * sequences and codes into an AztecBits, with bit counts that match the costs the search assumed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Garrarix.Pdf.Barcodes;

internal static class AztecEncoder
{
    /// <summary>
    /// Marker a caller places in the input to request an FNC1; every other input value indexes
    /// 256-entry code tables, so it must lie in 0..255 or the lookup throws.
    /// </summary>
    public const int Fnc1 = -1;

    private const int Upper = 0, Lower = 1, Mixed = 2, Punct = 3, Digit = 4, Modes = 5;
    /// <summary>
    /// Most bytes one binary-shift chunk can carry (31 + 2047, the largest 11-bit extended length);
    /// Emit splits longer runs into several chunks.
    /// </summary>
    private const int MaxBinaryRun = 2078;
    /// <summary>
    /// Binary-run states per mode; count 32 stands for 32 or more bytes, since from 32 on the
    /// length field no longer grows.
    /// </summary>
    private const int RunStates = 32;
    /// <summary>
    /// 5 mode states plus 32 run states for each of Upper, Lower and Mixed, 101 in all, which is
    /// why the short "from" array can hold any state.
    /// </summary>
    private const int States = Modes + RunStates * 3;
    /// <summary>
    /// Kept at 2^29 - 1 so that adding two Infinite widths in the latch closure, or a width to a
    /// cost, stays far below int overflow.
    /// </summary>
    private const int Infinite = (1 << 29) - 1;

    /// <summary>
    /// Bit width of a code in each mode: Digit uses 4 bits, the others 5.
    /// </summary>
    private static readonly int[] Widths = { 5, 5, 5, 5, 4 };
    private static readonly int[][] Codes = BuildCodes();
    /// <summary>
    /// For each (from, to) mode pair, the total latch width in bits and the (value, bit count)
    /// codes to write; a width of Infinite means unreachable.
    /// </summary>
    private static readonly (int Width, (int Mode, int Bits)[] Shift)[,] Latches = BuildLatches();

    /// <summary>
    /// How a state was reached, stored per state so Trace can rebuild the path; Pair and PairShift
    /// must stay adjacent because Trace tests that byte range to step back two positions.
    /// </summary>
    private enum Step : byte
    {
        None,
        Start,
        Direct,
        PunctShift,
        UpperShift,
        Pair,
        PairShift,
        Flag,
        FlagShift,
        BinaryStart,
        BinaryNext,
        BinaryExit,
    }

    public static AztecBits Encode(ReadOnlySpan<int> input, int? eci)
    {
        var bits = new AztecBits();

        if (eci.HasValue)
        {
            // The ECI prefix is two 5-bit zero codes, a 3-bit digit count and each decimal digit
            // as its value plus 2 in 4 bits; for 26 that is count 2, then 4 and 8.
            var text = eci.Value.ToString(CultureInfo.InvariantCulture);
            bits.Append(0, 5);
            bits.Append(0, 5);
            bits.Append(text.Length, 3);
            foreach (var digit in text)
            {
                bits.Append(digit - '0' + 2, 4);
            }
        }

        int length = input.Length;
        // Cheapest bit cost found so far for each (position, state), indexed as position * States
        // + state.
        var arrival = new int[(length + 1) * States];
        var steps = new Step[(length + 1) * States];
        var from = new short[(length + 1) * States];
        // For each position and target mode, the mode the cheapest latch came from, so Trace can
        // recover the latch taken before each step.
        var closedFrom = new byte[(length + 1) * Modes];
        var exitCost = new int[Modes];
        Array.Fill(arrival, Infinite);
        // Only Upper at position 0 is reachable, marked Start so Trace knows where to stop.
        arrival[0] = 0;
        steps[0] = Step.Start;

        // Strict < keeps the first relaxation tried on a tie, so the order of the checks below
        // decides between equal-cost encodings.
        void Relax(int pos, int state, int cost, Step step, int previous)
        {
            int target = pos * States + state;
            if (cost < arrival[target])
            {
                arrival[target] = cost;
                steps[target] = step;
                from[target] = (short)previous;
            }
        }

        for (int pos = 0; pos <= length; pos++)
        {
            int start = pos * States;

            // Close any binary run back into the mode it was started from.
            for (int mode = 0; mode < Punct; mode++)
            {
                for (int count = 1; count <= RunStates; count++)
                {
                    int state = Binary(mode, count);
                    // No bits are added here because a run returns to its mode by itself; the run
                    // state hands its cost to the mode state, if cheaper, before latches or the
                    // final choice read it.
                    if (arrival[start + state] < arrival[start + mode])
                    {
                        arrival[start + mode] = arrival[start + state];
                        steps[start + mode] = Step.BinaryExit;
                        from[start + mode] = (short)state;
                    }
                }
            }

            // At the end only the run folding above is needed; the latch and character steps would
            // read past the input.
            if (pos == length)
            {
                break;
            }

            // exitCost[t] is the cheapest cost of being in mode t at pos after any latch chain;
            // from Digit at cost 20 into Lower it is 20 + 9, through Upper.
            for (int target = 0; target < Modes; target++)
            {
                exitCost[target] = Infinite;
                for (int source = 0; source < Modes; source++)
                {
                    if (arrival[start + source] < Infinite
                        && arrival[start + source] + Latches[source, target].Width < exitCost[target])
                    {
                        exitCost[target] = arrival[start + source] + Latches[source, target].Width;
                        closedFrom[pos * Modes + target] = (byte)source;
                    }
                }
            }

            int character = input[pos];
            // A pair code is tried only when a next character exists, and it consumes two
            // positions.
            int pair = pos + 1 < length ? PairCode(character, input[pos + 1]) : -1;

            for (int mode = 0; mode < Modes; mode++)
            {
                int cost = exitCost[mode];
                if (cost >= Infinite)
                {
                    continue;
                }

                // FNC1 is written as a 5-bit zero then a 3-bit zero, preceded by the mode's zero
                // shift code outside Punct; it never starts or continues a binary run.
                if (character == Fnc1)
                {
                    if (mode == Punct)
                    {
                        Relax(pos + 1, mode, cost + 5 + 3, Step.Flag, mode);
                    }
                    else
                    {
                        Relax(pos + 1, mode, cost + Widths[mode] + 5 + 3, Step.FlagShift, mode);
                    }

                    continue;
                }

                if (Codes[mode][character] >= 0)
                {
                    Relax(pos + 1, mode, cost + Widths[mode], Step.Direct, mode);
                }

                if (mode != Punct && Codes[Punct][character] >= 0)
                {
                    Relax(pos + 1, mode, cost + Widths[mode] + 5, Step.PunctShift, mode);
                }

                // Only Lower and Digit can shift into Upper; Emit writes 28 in Lower and 15 in
                // Digit.
                if (mode == Lower || mode == Digit)
                {
                    if (Codes[Upper][character] >= 0)
                    {
                        Relax(pos + 1, mode, cost + Widths[mode] + 5, Step.UpperShift, mode);
                    }
                }

                if (pair >= 0)
                {
                    if (mode == Punct)
                    {
                        Relax(pos + 2, mode, cost + 5, Step.Pair, mode);
                    }
                    else
                    {
                        Relax(pos + 2, mode, cost + Widths[mode] + 5, Step.PairShift, mode);
                    }
                }

                // Binary shift exists from Upper, Lower and Mixed only: 5 bits for the shift code,
                // 5 for the length and 8 for the first byte.
                if (mode <= Mixed)
                {
                    Relax(pos + 1, Binary(mode, 1), cost + 5 + 5 + 8, Step.BinaryStart, mode);
                }
            }

            // A binary run may always continue one byte further; passing 31 bytes
            // costs the longer length field.
            if (character != Fnc1)
            {
                for (int mode = 0; mode < Punct; mode++)
                {
                    for (int count = 1; count <= RunStates; count++)
                    {
                        int state = Binary(mode, count);
                        int cost = arrival[start + state];
                        if (cost < Infinite)
                        {
                            // A 40-byte run costs 18 + 39 * 8 + 11 = 341 bits here, the same as
                            // Emit's 5 + 5 + 11 + 40 * 8.
                            int next = Math.Min(count + 1, RunStates);
                            Relax(pos + 1, Binary(mode, next), cost + 8 + (count == RunStates - 1 ? 11 : 0), Step.BinaryNext, state);
                        }
                    }
                }
            }
        }

        // Ties go to the lowest mode index; run states were already folded into their modes when
        // pos reached length.
        int state0 = Upper;
        for (int mode = Lower; mode < Modes; mode++)
        {
            if (arrival[length * States + mode] < arrival[length * States + state0])
            {
                state0 = mode;
            }
        }

        Emit(bits, input, Trace(length, state0, steps, from, closedFrom));

        return bits;
    }

    /// <summary>
    /// Binary(Lower, 3) is 5 + 32 + 2 = 39.
    /// </summary>
    private static int Binary(int mode, int length) => Modes + mode * RunStates + (length - 1);

    /// <summary>
    /// Returns the steps in forward order; each entry holds the step, the input position it starts
    /// at, the mode latched from and the mode it is written in, with -1 and the run's mode for
    /// BinaryNext.
    /// </summary>
    private static List<(Step Step, int Position, int Mode, int Value)> Trace(
        int length,
        int state,
        Step[] steps,
        short[] from,
        byte[] closedFrom)
    {
        var trace = new List<(Step, int, int, int)>();
        int position = length;

        while (true)
        {
            int index = position * States + state;
            var step = steps[index];
            switch (step)
            {
                case Step.Start:
                    trace.Reverse();
                    return trace;
                // A BinaryExit adds no bits, so it is only a hop to the run state at the same
                // position.
                case Step.BinaryExit:
                    state = from[index];
                    continue;
                case Step.BinaryNext:
                    trace.Add((step, position - 1, -1, (state - Modes) / RunStates));
                    state = from[index];
                    position--;
                    continue;
            }

            int mode = from[index];
            // Every step handled here, BinaryStart included, was relaxed with its mode as previous
            // state, and its latch origin is the closedFrom entry at the position where the step
            // began.
            int previous = position - ((byte)step >= (byte)Step.Pair && (byte)step <= (byte)Step.PairShift ? 2 : 1);
            int source = closedFrom[previous * Modes + mode];
            trace.Add((step, previous, source, mode));
            state = source;
            position = previous;
        }
    }

    private static void Emit(AztecBits bits, ReadOnlySpan<int> input, List<(Step Step, int Position, int Mode, int Value)> trace)
    {
        for (int i = 0; i < trace.Count; i++)
        {
            var (step, position, fromMode, mode) = trace[i];

            // BinaryNext entries carry no latch; their bytes are written by the BinaryStart case.
            if (step != Step.BinaryNext)
            {
                foreach (var (value, count) in Latches[fromMode, mode].Shift)
                {
                    bits.Append(value, count);
                }
            }

            // For Flag steps this value is Fnc1 and is read but never used as a table index.
            int character = input[position];
            switch (step)
            {
                case Step.Direct:
                    bits.Append(Codes[mode][character], Widths[mode]);
                    break;
                case Step.PunctShift:
                    bits.Append(0, Widths[mode]);
                    bits.Append(Codes[Punct][character], 5);
                    break;
                case Step.UpperShift:
                    bits.Append(mode == Lower ? 28 : 15, Widths[mode]);
                    bits.Append(Codes[Upper][character], 5);
                    break;
                case Step.Pair:
                    bits.Append(PairCode(character, input[position + 1]), 5);
                    break;
                case Step.PairShift:
                    bits.Append(0, Widths[mode]);
                    bits.Append(PairCode(character, input[position + 1]), 5);
                    break;
                case Step.Flag:
                    bits.Append(0, 5);
                    bits.Append(0, 3);
                    break;
                case Step.FlagShift:
                    bits.Append(0, Widths[mode]);
                    bits.Append(0, 5);
                    bits.Append(0, 3);
                    break;
                case Step.BinaryStart:
                {
                    // The BinaryStart entry and the BinaryNext entries after it together give the
                    // run's byte count.
                    int end = i + 1;
                    while (end < trace.Count && trace[end].Step == Step.BinaryNext)
                    {
                        end++;
                    }

                    int total = end - i;
                    int o = position;
                    while (o < position + total)
                    {
                        // Each chunk begins with code 31; lengths up to 31 fit in 5 bits, longer
                        // ones write a 5-bit zero and then the length minus 31 in 11 bits.
                        int run = Math.Min(MaxBinaryRun, position + total - o);
                        bits.Append(RunStates - 1, 5);
                        if (run <= RunStates - 1)
                        {
                            bits.Append(run, 5);
                        }
                        else
                        {
                            bits.Append(0, 5);
                            bits.Append(run - (RunStates - 1), 11);
                        }

                        for (int k = o; k < o + run; k++)
                        {
                            bits.Append(input[k], 8);
                        }

                        o += run;
                    }

                    // Skips the BinaryNext entries whose bytes were just written.
                    i = end - 1;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Two-character codes valid in Punct; -1 when the two characters form no pair.
    /// </summary>
    private static int PairCode(int first, int second) => (first, second) switch
    {
        ('\r', '\n') => 2,
        ('.', ' ') => 3,
        (',', ' ') => 4,
        (':', ' ') => 5,
        _ => -1,
    };

    // Direct member codes for each mode; -1 means the character is not a member
    // of that mode.
    private static int[][] BuildCodes()
    {
        var codes = new int[5][];
        for (int i = 0; i < 5; i++)
        {
            codes[i] = new int[256];
            Array.Fill(codes[i], -1);
        }

        // Space is code 1 in every mode except Punct.
        codes[Upper][' '] = 1;
        codes[Lower][' '] = 1;
        codes[Mixed][' '] = 1;
        codes[Digit][' '] = 1;

        for (int i = 0; i < 26; i++)
        {
            codes[Upper]['A' + i] = 2 + i;
            codes[Lower]['a' + i] = 2 + i;
        }

        for (int i = 1; i <= 13; i++)
        {
            // Control codes 1..13 map to 2..14, 27..31 to 15..19, the listed symbols to 20..26 and
            // 127 to 27.
            codes[Mixed][i] = 1 + i;
        }

        for (int i = 27; i <= 31; i++)
        {
            codes[Mixed][i] = i - 12;
        }

        const string mixed = "@\\^_`|~";
        for (int i = 0; i < mixed.Length; i++)
        {
            codes[Mixed][mixed[i]] = 20 + i;
        }

        codes[Mixed][127] = 27;

        codes[Punct]['\r'] = 1;
        const string punct = "!\"#$%&'()*+,-./:;<=>?[]{}";
        for (int i = 0; i < punct.Length; i++)
        {
            codes[Punct][punct[i]] = 6 + i;
        }

        for (int i = 0; i < 10; i++)
        {
            // Digits take codes 2..11, after space at 1.
            codes[Digit]['0' + i] = 2 + i;
        }

        codes[Digit][','] = 12;
        codes[Digit]['.'] = 13;

        return codes;
    }

    private static (int, (int, int)[])[,] BuildLatches()
    {
        // Each mode reaches itself at no cost; every other pair stays unreachable until a latch is
        // added.
        var direct = new (int Width, (int, int)[] Shift)[Modes, Modes];
        for (int from = 0; from < Modes; from++)
        {
            for (int to = 0; to < Modes; to++)
            {
                direct[from, to] = from == to
                    ? (0, Array.Empty<(int, int)>())
                    : (Infinite, Array.Empty<(int, int)>());
            }
        }

        // (from, to, latch code); the latch takes the width of the source mode.
        var latches = new List<(int From, int To, int Code)>
        {
            (Upper, Lower, 28), (Upper, Mixed, 29), (Upper, Digit, 30),
            (Lower, Mixed, 29), (Lower, Digit, 30),
            (Mixed, Lower, 28), (Mixed, Upper, 29), (Mixed, Punct, 30),
            (Digit, Upper, 14),
            (Punct, Upper, 31),
        };

        foreach (var (from, to, code) in latches)
        {
            // A single latch costs the source mode's width, so Digit to Upper is 4 bits and the
            // others 5.
            direct[from, to] = (Widths[from], new[] { (code, Widths[from]) });
        }

        // Close over the graph so a latch may pass through intermediate modes.
        for (int via = 0; via < Modes; via++)
        {
            for (int from = 0; from < Modes; from++)
            {
                for (int to = 0; to < Modes; to++)
                {
                    // Floyd–Warshall closure: Digit to Punct goes through Upper and Mixed for 4 +
                    // 5 + 5 = 14 bits, its three codes joined in order.
                    if (direct[from, via].Width + direct[via, to].Width < direct[from, to].Width)
                    {
                        direct[from, to] = (
                            direct[from, via].Width + direct[via, to].Width,
                            [.. direct[from, via].Shift, .. direct[via, to].Shift]);
                    }
                }
            }
        }

        return direct;
    }
}

/// <summary>
/// Growable bit list that Emit fills and callers read by index.
/// </summary>
internal sealed class AztecBits
{
    private readonly List<bool> _bits = [];

    public int Count => _bits.Count;

    public bool this[int index] => _bits[index];

    /// <summary>
    /// Writes the low width bits of value, most significant first; Append(5, 4) adds 0101, and
    /// width 0 adds nothing.
    /// </summary>
    public void Append(int value, int width)
    {
        for (int i = width - 1; i >= 0; i--)
        {
            _bits.Add(((value >> i) & 1) != 0);
        }
    }
}
