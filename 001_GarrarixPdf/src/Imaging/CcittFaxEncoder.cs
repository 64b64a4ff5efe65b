using Garrarix.Pdf.Decoding;

namespace Garrarix.Pdf.Imaging;

/// <summary>
/// Encodes bilevel rows as CCITT Group 4 (ITU-T T.6), the two-dimensional coding
/// <c>/CCITTFaxDecode</c> with <c>/K -1</c> reads: each row is coded against the one above it,
/// the first against a white row.
/// </summary>
internal static class CcittFaxEncoder
{
    private static readonly string[] WhiteTerminating = (
        "00110101 000111 0111 1000 1011 1100 1110 1111 10011 10100 00111 01000 001000 000011 110100 110101 " +
        "101010 101011 0100111 0001100 0001000 0010111 0000011 0000100 0101000 0101011 0010011 0100100 0011000 " +
        "00000010 00000011 00011010 00011011 00010010 00010011 00010100 00010101 00010110 00010111 00101000 " +
        "00101001 00101010 00101011 00101100 00101101 00000100 00000101 00001010 00001011 01010010 01010011 " +
        "01010100 01010101 00100100 00100101 01011000 01011001 01011010 01011011 01001010 01001011 00110010 " +
        "00110011 00110100").Split(' ');

    private static readonly string[] WhiteMakeUp = (
        "11011 10010 010111 0110111 00110110 00110111 01100100 01100101 01101000 01100111 011001100 011001101 " +
        "011010010 011010011 011010100 011010101 011010110 011010111 011011000 011011001 011011010 011011011 " +
        "010011000 010011001 010011010 011000 010011011").Split(' ');

    private static readonly string[] BlackTerminating = (
        "0000110111 010 11 10 011 0011 0010 00011 000101 000100 0000100 0000101 0000111 00000100 00000111 " +
        "000011000 0000010111 0000011000 0000001000 00001100111 00001101000 00001101100 00000110111 00000101000 " +
        "00000010111 00000011000 000011001010 000011001011 000011001100 000011001101 000001101000 000001101001 " +
        "000001101010 000001101011 000011010010 000011010011 000011010100 000011010101 000011010110 000011010111 " +
        "000001101100 000001101101 000011011010 000011011011 000001010100 000001010101 000001010110 000001010111 " +
        "000001100100 000001100101 000001010010 000001010011 000000100100 000000110111 000000111000 000000100111 " +
        "000000101000 000001011000 000001011001 000000101011 000000101100 000001011010 000001100110 000001100111").Split(' ');

    private static readonly string[] BlackMakeUp = (
        "0000001111 000011001000 000011001001 000001011011 000000110011 000000110100 000000110101 0000001101100 " +
        "0000001101101 0000001001010 0000001001011 0000001001100 0000001001101 0000001110010 0000001110011 " +
        "0000001110100 0000001110101 0000001110110 0000001110111 0000001010010 0000001010011 0000001010100 " +
        "0000001010101 0000001011010 0000001011011 0000001100100 0000001100101").Split(' ');

    /// <summary>The make-up codes from 1792 to 2560, shared by both colours.</summary>
    private static readonly string[] ExtendedMakeUp =
        "00000001000 00000001100 00000001101 000000010010 000000010011 000000010100 000000010101 000000010110 000000010111 000000011100 000000011101 000000011110 000000011111".Split(' ');

    private static readonly string[] Vertical = ["0000011", "000011", "011", "1", "010", "000010", "0000010"];

    /// <summary>
    /// Encodes packed rows of one bit per pixel, most significant bit first, each row padded to
    /// a whole byte; a 0 bit is black, as with <c>/BlackIs1 false</c>. The rows end with the
    /// end-of-facsimile-block code.
    /// </summary>
    /// <param name="bits">The packed rows.</param>
    /// <param name="options">The columns and rows; K must be negative (Group 4).</param>
    public static byte[] Encode(ReadOnlySpan<byte> bits, CcittOptions options)
    {
        if (options.K >= 0)
        {
            throw new ArgumentException("Only Group 4 (K < 0) is encoded.", nameof(options));
        }
        int columns = options.Columns, rows = options.Rows, rowBytes = options.RowBytes;
        if (bits.Length < (long)rowBytes * rows)
        {
            throw new ArgumentException($"{rows} rows of {columns} pixels need {(long)rowBytes * rows} bytes.", nameof(bits));
        }
        var writer = new BitWriter();
        // Changing elements: the columns where the colour differs from the pixel before, starting
        // from an imaginary white pixel; the list ends with two at the row's end.
        var reference = new List<int> { columns, columns };
        var coding = new List<int>();
        for (int row = 0; row < rows; row++)
        {
            var line = bits.Slice(row * rowBytes, rowBytes);
            coding.Clear();
            bool black = false;
            for (int x = 0; x < columns; x++)
            {
                bool pixel = (line[x >> 3] & (0x80 >> (x & 7))) == 0;
                if (pixel != black)
                {
                    coding.Add(x);
                    black = pixel;
                }
            }
            coding.Add(columns);
            coding.Add(columns);
            EncodeRow(writer, coding, reference, columns);
            (reference, coding) = (coding, reference);
        }
        // EOFB: two end-of-line codes.
        writer.Write("000000000001");
        writer.Write("000000000001");
        return writer.ToArray();
    }

    private static void EncodeRow(BitWriter writer, List<int> coding, List<int> reference, int columns)
    {
        int a0 = -1;
        bool colour = false; // white
        int ai = 0;
        while (a0 < columns)
        {
            // a1: the next changing element on the coding line after a0.
            while (ai < coding.Count && coding[ai] <= a0) ai++;
            int a1 = coding[Math.Min(ai, coding.Count - 1)];
            // b1: the first changing element on the reference line after a0 of the other colour
            // than a0's; the reference's elements alternate colour, starting with white to black.
            int bi = 0;
            while (bi < reference.Count && (reference[bi] <= a0 || (bi & 1) != (colour ? 1 : 0))) bi++;
            int b1 = reference[Math.Min(bi, reference.Count - 1)];
            int b2 = reference[Math.Min(bi + 1, reference.Count - 1)];
            if (b2 < a1)
            {
                writer.Write("0001"); // pass
                a0 = b2;
                continue;
            }
            int delta = a1 - b1;
            if (delta is >= -3 and <= 3)
            {
                writer.Write(Vertical[delta + 3]);
                a0 = a1;
                colour = !colour;
                continue;
            }
            // Horizontal: the run from a0 to a1 and the one from a1 to a2.
            int a2 = coding[Math.Min(ai + 1, coding.Count - 1)];
            writer.Write("001");
            int start = Math.Max(a0, 0);
            Run(writer, a1 - start, colour);
            Run(writer, a2 - a1, !colour);
            a0 = a2;
        }
    }

    private static void Run(BitWriter writer, int length, bool black)
    {
        while (length >= 2560 + 64)
        {
            writer.Write(ExtendedMakeUp[^1]);
            length -= 2560;
        }
        if (length >= 64)
        {
            int makeUp = length / 64 * 64;
            writer.Write(makeUp >= 1792 ? ExtendedMakeUp[(makeUp - 1792) / 64] : (black ? BlackMakeUp : WhiteMakeUp)[makeUp / 64 - 1]);
            length -= makeUp;
        }
        writer.Write((black ? BlackTerminating : WhiteTerminating)[length]);
    }

    /// <summary>Collects bits most significant first.</summary>
    private sealed class BitWriter
    {
        private readonly List<byte> _bytes = [];
        private int _current, _count;

        public void Write(string code)
        {
            foreach (var c in code)
            {
                _current = (_current << 1) | (c - '0');
                if (++_count == 8)
                {
                    _bytes.Add((byte)_current);
                    _current = _count = 0;
                }
            }
        }

        public byte[] ToArray()
        {
            if (_count > 0)
            {
                _bytes.Add((byte)(_current << (8 - _count)));
                _current = _count = 0;
            }
            return [.. _bytes];
        }
    }
}
