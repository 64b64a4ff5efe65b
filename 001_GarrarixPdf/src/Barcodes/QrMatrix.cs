using System;

namespace Garrarix.Pdf.Barcodes;

// The symbol under construction: the modules and which of them the finder, timing, alignment and format
// patterns own, so the data can be laid down without ever touching a function module, and so the eight
// masks can be scored the way the standard asks.

internal sealed class QrMatrix(int version)
{
    /// <summary>
    /// Weights of the four penalty rules: a run of five pays 3 and each module past five 1 more,
    /// each one-colour 2 × 2 block 3, each finder-like window 40, and each step of imbalance 10.
    /// </summary>
    private const int PenaltyRun = 3, PenaltyBlock = 3, PenaltyFinder = 40, PenaltyBalance = 10;

    private readonly int _version = version;
    /// <summary>
    /// Four modules per version plus 17: version 1 is 21 × 21 and version 40 is 177 × 177.
    /// </summary>
    private readonly int _size = version * 4 + 17;
    /// <summary>
    /// Row first; IsDark, IsFunction and Set take (x, y) and swap them, so every other method
    /// passes x before y.
    /// </summary>
    private readonly bool[,] _dark = new bool[version * 4 + 17, version * 4 + 17];       // [y, x]
    private readonly bool[,] _function = new bool[version * 4 + 17, version * 4 + 17];

    public bool IsDark(int x, int y) => _dark[y, x];
    public bool IsFunction(int x, int y) => _function[y, x];

    // The timing patterns, the finders, the alignment patterns and the two format entries — drawn before
    // any codeword, because the data is laid down by skipping exactly the modules these own.
    public void DrawFunctionPatterns()
    {
        // Drawn along the whole side first; the finders drawn next overwrite the ends that fall
        // inside them.
        for (int i = 0; i < _size; i++)
        {
            Set(6, i, i % 2 == 0);      // Timing pattern, along the sixth column.
            Set(i, 6, i % 2 == 0);      // ...and along the sixth row.
        }

        DrawFinder(3, 3);
        DrawFinder(_size - 4, 3);
        DrawFinder(3, _size - 4);

        // Every pairing of positions gets a pattern except the three that would sit on a finder:
        // first with first, first with last, and last with first.
        int[] alignment = AlignmentPositions(_version);
        for (int i = 0; i < alignment.Length; i++)
            for (int j = 0; j < alignment.Length; j++)
                if (!(i == 0 && j == 0) && !(i == 0 && j == alignment.Length - 1) && !(i == alignment.Length - 1 && j == 0))
                    DrawAlignment(alignment[i], alignment[j]);

        // The level and mask here are placeholders; what matters is that the format modules are
        // marked as function, so PlaceData passes over them.
        DrawFormat(QrErrorCorrection.Medium, 0);    // Reserve the format area before the data lands.
        DrawVersion();
    }

    // The centre of each alignment pattern, on a grid from the sixth row at even spacing; version 1 has none.
    internal static int[] AlignmentPositions(int version)
    {
        if (version == 1)
        {
            return [];
        }

        // Version 7 gives count 3 and step (28 + 6 + 1) / 4 * 2 = 16, so centres 6, 22, 38 on a
        // 45-module side. For version 32 the formula gives 28, so 26 is set directly.
        int count = version / 7 + 2;
        int step = version == 32 ? 26 : (version * 4 + count * 2 + 1) / (count * 2 - 2) * 2;

        int[] positions = new int[count];
        positions[0] = 6;
        // Filled from the far edge back towards 6, so any unevenness lands in the gap between the
        // first two centres.
        for (int i = count - 1, p = version * 4 + 17 - 7; i >= 1; i--, p -= step)
        {
            positions[i] = p;
        }

        return positions;
    }

    // Draws the format information — error correction level and mask, with its own BCH code — twice: around
    // the top-left finder, and split between the other two.
    public void DrawFormat(QrErrorCorrection level, int mask)
    {
        int indicator = level switch
        {
            QrErrorCorrection.Low => 0b01,
            QrErrorCorrection.Medium => 0b00,
            QrErrorCorrection.Quartile => 0b11,
            _ => 0b10,     // High = 2.
        };
        int data = indicator << 3 | mask, remainder = data;
        for (int i = 0; i < 10; i++)
        {
            // (remainder >> 9) is only ever 0 or 1: the XOR with 0x537, whose top bit is bit 10,
            // clears the bit the shift pushed up, so the remainder stays within ten bits.
            remainder = remainder << 1 ^ (remainder >> 9) * 0x537;       // G(x), ten check bits.
        }

        // Fifteen bits in all; the fixed XOR keeps a zero level-and-mask pair from giving an
        // all-light format area.
        int bits = (data << 10 | remainder) ^ 0b101_0100_0001_0010;      // Masked with 101010000010010.

        // Bits 0 to 5 go down column 8, bits 6 and 7 step over the timing row at rows 7 and 8, and
        // bits 9 to 14 run leftwards along row 8, stepping over column 6.
        for (int i = 0; i <= 5; i++)
        {
            Set(8, i, Bit(bits, i));                    // Beside the top-left finder...
        }

        Set(8, 7, Bit(bits, 6));
        Set(8, 8, Bit(bits, 7));
        Set(7, 8, Bit(bits, 8));
        for (int i = 9; i < 15; i++)
        {
            Set(14 - i, 8, Bit(bits, i));
        }

        // Second copy: bits 0 to 7 along row 8 in from the right edge, bits 8 to 14 down column 8
        // to the bottom edge.
        for (int i = 0; i < 8; i++)
        {
            Set(_size - 1 - i, 8, Bit(bits, i));        // ...and beside the other two.
        }

        for (int i = 8; i < 15; i++)
        {
            Set(8, _size - 15 + i, Bit(bits, i));
        }

        // Dark in every symbol whatever the level or mask, and marked as function like the rest.
        Set(8, _size - 8, true);                         // The always-dark module beside the bottom-left one.
    }

    // The six-by-three version field, twice over, from version seven up; nothing below it.
    private void DrawVersion()
    {
        if (_version < 7)
        {
            return;
        }

        int bits = _version;
        for (int i = 0; i < 12; i++)
        {
            // The same remainder scheme as the format bits, with twelve check bits and generator
            // 0x1F25.
            bits = bits << 1 ^ (bits >> 11) * 0x1F25;        // E1(x).
        }

        // Six version bits over twelve check bits.
        bits = _version << 12 | bits;                        // 18 bits, little-endian from bit zero.
        for (int i = 0; i < 18; i++)
        {
            bool dark = Bit(bits, i);
            // Bit i goes to offset i / 3 along the edge and i % 3 across the three-wide strip that
            // starts 11 modules in from the far edge.
            int a = _size - 11 + i % 3, b = i / 3;
            Set(a, b, dark);                                 // Bit zero lands below the bottom-left finder...
            Set(b, a, dark);                                 // ...and its mirror beside the top-right one.
        }
    }

    // The 7 × 7 finder: a dark ring, a light ring, and a 3 × 3 dark core, with the light separator it wants
    // kept around it where the code lets one fit.
    private void DrawFinder(int cx, int cy)
    {
        for (int dy = -4; dy <= 4; dy++)
            for (int dx = -4; dx <= 4; dx++)
            {
                // Distance 0 and 1 are the dark core, 2 the light ring, 3 the dark ring, and 4 the
                // light separator.
                int dist = Math.Max(Math.Abs(dx), Math.Abs(dy));     // Distance from the finder's centre.
                int x = cx + dx, y = cy + dy;
                // Clipped at the symbol's edge, so the separator only appears on the sides facing
                // inwards.
                if (x >= 0 && x < _size && y >= 0 && y < _size)
                    Set(x, y, dist != 2 && dist != 4);
            }
    }

    // The 5 × 5 alignment: dark edge, light ring, dark centre.
    private void DrawAlignment(int cx, int cy)
    {
        // Centres from AlignmentPositions lie between 6 and size − 7, so the 5 × 5 never leaves
        // the symbol.
        for (int dy = -2; dy <= 2; dy++)
            for (int dx = -2; dx <= 2; dx++)
                Set(cx + dx, cy + dy, Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1);
    }

    // ----------------------- Placing the data -----------------------

    // The codewords down the symbol in the standard's order: pairs of columns from the right, rising up the
    // rightmost pair and falling down the next, the sixth column skipped over wholesale, every module the
    // function patterns own passed by. Remainder bits are simply the modules still light when the data runs out.
    public void PlaceData(byte[] codewords)
    {
        int bit = 0, total = codewords.Length * 8;
        for (int right = _size - 1; right >= 1; right -= 2)
        {
            if (right == 6)
            {
                // The loop's next step then takes 3 and then 1, so the pairs left of the timing
                // column are 5–4, 3–2 and 1–0.
                right = 5;       // The whole column is skipped.
            }

            for (int vertical = 0; vertical < _size; vertical++)
                for (int j = 0; j < 2; j++)
                {
                    int x = right - j;
                    // (right + 1) & 2 alternates from pair to pair. The side is 4 × version + 17,
                    // so the first pair, at size − 1, has it clear and runs upwards; the jump to 5
                    // keeps the alternation.
                    int y = ((right + 1) & 2) == 0 ? _size - 1 - vertical : vertical;
                    if (!_function[y, x] && bit < total)
                    {
                        // Most significant bit of each codeword first.
                        _dark[y, x] = (codewords[bit >> 3] >> (7 - (bit & 7)) & 1) != 0;
                        bit++;
                    }
                }
        }
    }

    // Masks the body modules — the function patterns are never touched, because the standard's masks do not
    // cover them and the format string has to stay readable whatever the data does to score well.
    public void ApplyMask(int mask)
    {
        for (int y = 0; y < _size; y++)
            for (int x = 0; x < _size; x++)
                if (!_function[y, x] && Masked(mask, x, y))
                {
                    _dark[y, x] = !_dark[y, x];
                }
    }

    // Tries all eight, scores each with the penalty sums the standard itself gives, and returns the winner;
    // each candidate is undone again, so the body modules are left unmasked.
    public int BestMask(QrErrorCorrection level)
    {
        // The comparison is strict, so a tie keeps the lower mask number.
        int best = 0, bestPenalty = int.MaxValue;
        for (int m = 0; m < 8; m++)
        {
            ApplyMask(m);
            DrawFormat(level, m);
            int penalty = Penalty();
            if (penalty < bestPenalty)
            {
                bestPenalty = penalty;
                best = m;
            }

            // Masking is its own inverse: flipping the same modules twice restores them.
            ApplyMask(m);            // And back, for the next candidate.
        }

        // The format modules still hold mask 7's entry here; the chosen mask's format has to be
        // drawn again.
        return best;
    }

    // The eight mask conditions of the standard, numbered 0 to 7.
    internal static bool Masked(int mask, int x, int y)
        => mask switch
        {
            0 => (x + y) % 2 == 0,
            1 => y % 2 == 0,
            2 => x % 3 == 0,
            3 => (x + y) % 3 == 0,
            4 => (x / 3 + y / 2) % 2 == 0,
            5 => x * y % 2 + x * y % 3 == 0,
            6 => (x * y % 2 + x * y % 3) % 2 == 0,
            _ => ((x + y) % 2 + x * y % 3) % 2 == 0,    // 7.
        };

    // The standard's four penalty sums, over runs, blocks, finder-like sequences, and the dark/light imbalance.
    internal int Penalty()
    {
        int penalty = 0;

        for (int axis = 0; axis < 2; axis++)             // Along every row, then along every column.
            for (int i = 0; i < _size; i++)
            {
                penalty += LinePenalty(i, horizontal: axis == 0);
            }

        // Overlapping blocks each count: a 3 × 3 square of one colour holds four blocks, 12
        // points.
        for (int y = 0; y < _size - 1; y++)             // Blocks: every 2 × 2 of one colour.
            for (int x = 0; x < _size - 1; x++)
            {
                bool colour = _dark[y, x];
                if (colour == _dark[y, x + 1] && colour == _dark[y + 1, x] && colour == _dark[y + 1, x + 1])
                {
                    penalty += PenaltyBlock;
                }
            }

        int dark = 0;
        foreach (bool d in _dark)
            if (d)
            {
                dark++;
            }

        int total = _size * _size;
        // k is the number of whole 5% steps past the first by which the dark share strays from
        // half. A 21 × 21 symbol, 441 modules, with 265 dark gives (890 + 440) / 441 − 1 = 2,
        // which adds 20.
        int k = (Math.Abs(dark * 20 - total * 10) + total - 1) / total - 1;
        penalty += k * PenaltyBalance;

        return penalty;
    }

    // One row or one column, run by run, then the finder-like 1011101 with four light modules either side.
    private int LinePenalty(int index, bool horizontal)
    {
        int score = 0, run = 0, history = 0;
        bool prev = false;
        for (int n = -4; n < _size + 4; n++)                // Four virtual light modules either side, for the windows.
        {
            bool inRange = n >= 0 && n < _size;
            bool d = inRange && (horizontal ? _dark[index, n] : _dark[n, index]);
            if (inRange)
            {
                // n > 0 makes every line's first module start a new run, so a run never carries
                // over from the previous line.
                if (n > 0 && d == prev)
                {
                    run++;
                    // A run of five scores 3, six scores 4, seven scores 5.
                    if (run == 5)
                    {
                        score += PenaltyRun;
                    }
                    else if (run > 5)
                    {
                        score++;
                    }
                }
                else
                {
                    run = 1;
                }

                prev = d;
            }

            // The last eleven modules, newest in bit zero. Modules past the edge count as light,
            // so a 1011101 touching the edge still matches.
            history = ((history << 1) | (d ? 1 : 0)) & 0b111_1111_1111;
            if (n >= 6)        // Eleven modules in, with the four virtual ones, the first window is complete.
            {
                if (history == 0b1011_1010_000 || history == 0b000_0101_1101)
                {
                    score += PenaltyFinder;
                }
            }
        }

        return score;
    }

    // ----------------------- Output -----------------------

    public ModuleMatrix ToModules()
    {
        ModuleMatrix matrix = new(_size, _size);
        for (int y = 0; y < _size; y++)
            for (int x = 0; x < _size; x++)
            {
                // ModuleMatrix is indexed column first, unlike _dark.
                matrix[x, y] = _dark[y, x];
            }

        return matrix;
    }

    private void Set(int x, int y, bool dark) { _dark[y, x] = dark; _function[y, x] = true; }
    private static bool Bit(int value, int index) => (value >> index & 1) != 0;
}
