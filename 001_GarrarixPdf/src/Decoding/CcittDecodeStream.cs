/*
 * Turns CCITT fax-coded bytes into packed rows of one bit per pixel, decoding a row only when Read
 * has used up the previous one. DecodeRow handles end-of-line codes and the per-row choice between
 * one- and two-dimensional coding. DecodeOneDimensional or DecodeTwoDimensional then fills _coding
 * with the columns where the colour changes, reading codes through ReadRun and ReadCode against
 * the tables that Table builds. FillRow expands those changes into _row, and swapping the two
 * arrays makes the row's changes the reference for the next row. All state carries across Read
 * calls, so the stream can be read in pieces of any size.
 */
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Decoding;

/// <summary>
/// Decodes CCITT Group 3 (one- and two-dimensional, ITU-T T.4) and Group 4 (T.6) fax data into
/// rows of one bit per pixel, a row at a time as the reader asks for bytes.
/// </summary>
/// <remarks>
/// Each row is kept as its changing elements, the columns where the colour flips, starting
/// from white; the two-dimensional modes code a row against the changing elements of the row
/// above. Data that stops making sense ends the image with the rows decoded so far.
/// </remarks>
internal sealed class CcittDecodeStream : Stream
{
    /// <summary>
    /// The colours double as parities: even slots of a changes array end white spans and odd slots
    /// end black ones.
    /// </summary>
    private const int White = 0;
    private const int Black = 1;

    // Modes of the two-dimensional codes.
    private const int Pass = 100, Horizontal = 101, EndOfLineCode = 102, Invalid = 103;

    /// <summary>
    /// Terminating codes map in order to runs 0 to 63, and make-up codes to 64, 128 and on in steps
    /// of 64, as Table assigns them.
    /// </summary>
    private static readonly Dictionary<int, int> WhiteCodes = Table(
        "00110101 000111 0111 1000 1011 1100 1110 1111 10011 10100 00111 01000 001000 000011 110100 110101 " +
        "101010 101011 0100111 0001100 0001000 0010111 0000011 0000100 0101000 0101011 0010011 0100100 0011000 " +
        "00000010 00000011 00011010 00011011 00010010 00010011 00010100 00010101 00010110 00010111 00101000 " +
        "00101001 00101010 00101011 00101100 00101101 00000100 00000101 00001010 00001011 01010010 01010011 " +
        "01010100 01010101 00100100 00100101 01011000 01011001 01011010 01011011 01001010 01001011 00110010 " +
        "00110011 00110100",
        "11011 10010 010111 0110111 00110110 00110111 01100100 01100101 01101000 01100111 011001100 011001101 " +
        "011010010 011010011 011010100 011010101 011010110 011010111 011011000 011011001 011011010 011011011 " +
        "010011000 010011001 010011010 011000 010011011");

    private static readonly Dictionary<int, int> BlackCodes = Table(
        "0000110111 010 11 10 011 0011 0010 00011 000101 000100 0000100 0000101 0000111 00000100 00000111 " +
        "000011000 0000010111 0000011000 0000001000 00001100111 00001101000 00001101100 00000110111 00000101000 " +
        "00000010111 00000011000 000011001010 000011001011 000011001100 000011001101 000001101000 000001101001 " +
        "000001101010 000001101011 000011010010 000011010011 000011010100 000011010101 000011010110 000011010111 " +
        "000001101100 000001101101 000011011010 000011011011 000001010100 000001010101 000001010110 000001010111 " +
        "000001100100 000001100101 000001010010 000001010011 000000100100 000000110111 000000111000 000000100111 " +
        "000000101000 000001011000 000001011001 000000101011 000000101100 000001011010 000001100110 000001100111",
        "0000001111 000011001000 000011001001 000001011011 000000110011 000000110100 000000110101 0000001101100 " +
        "0000001101101 0000001001010 0000001001011 0000001001100 0000001001101 0000001110010 0000001110011 " +
        "0000001110100 0000001110101 0000001110110 0000001110111 0000001010010 0000001010011 0000001010100 " +
        "0000001010101 0000001011010 0000001011011 0000001100100 0000001100101");

    /// <summary>
    /// Keys pack each code's length with its bits, as Key does; values are either an offset of a1
    /// from b1 or one of the mode constants.
    /// </summary>
    private static readonly Dictionary<int, int> ModeCodes = new()
    {
        [Key("1")] = 0, [Key("011")] = 1, [Key("000011")] = 2, [Key("0000011")] = 3,
        [Key("010")] = -1, [Key("000010")] = -2, [Key("0000010")] = -3,
        [Key("001")] = Horizontal, [Key("0001")] = Pass, [Key("000000000001")] = EndOfLineCode,
    };

    private readonly CcittOptions _options;
    private CcittBitReader _reader;
    private int[] _reference;
    /// <summary>
    /// _reference holds the changes of the row above; once a row is finished, its changes end with
    /// two entries equal to Columns, which stop the b1 and b2 search.
    /// </summary>
    private int _referenceCount;
    private int[] _coding;
    private int _codingCount;
    private readonly byte[] _row;
    /// <summary>
    /// How much of _row Read has already handed out; when it equals _rowLength, the next row is
    /// decoded.
    /// </summary>
    private int _rowPosition;
    private int _rowLength;
    private int _rows;
    /// <summary>
    /// Sticky: once set, Read returns only what is left and then 0.
    /// </summary>
    private bool _end;

    public CcittDecodeStream(byte[] source, CcittOptions options)
    {
        _options = options;
        _reader = new CcittBitReader(source);
        _row = new byte[options.RowBytes];
        // Columns + 3 slots, because AddChange keeps the last two free for the Columns sentinels.
        _reference = new int[options.Columns + 3];
        _coding = new int[options.Columns + 3];
        // The row above the first is all white.
        _reference[0] = options.Columns;
        _reference[1] = options.Columns;
        _referenceCount = 2;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        var produced = 0;
        // Fills the buffer across row boundaries and decodes a new row only when the current one
        // is used up; it returns fewer bytes than asked only at the end.
        while (produced < buffer.Length)
        {
            if (_rowPosition == _rowLength)
            {
                if (_end || !DecodeRow())
                {
                    _end = true;
                    break;
                }
            }
            var take = Math.Min(buffer.Length - produced, _rowLength - _rowPosition);
            _row.AsSpan(_rowPosition, take).CopyTo(buffer[produced..]);
            _rowPosition += take;
            produced += take;
        }
        return produced;
    }

    /// <summary>Decodes the next row into <see cref="_row"/>; false when the image has ended.</summary>
    private bool DecodeRow()
    {
        // A /Rows count above 0 caps the output; 0 or less lets the data decide where the image
        // ends.
        if (_options.Rows > 0 && _rows >= _options.Rows)
            return false;
        // Byte alignment is applied here only when K is negative.
        if (_options.EncodedByteAlign && _options.K < 0)
            _reader.Align();

        // K < 0 codes every row two-dimensionally and K = 0 every row one-dimensionally. K > 0
        // reads a tag bit after each end-of-line, where 0 means two-dimensional.
        var twoDimensional = _options.K < 0;
        var endOfLines = 0;
        while (_reader.TrySkipEol())
        {
            endOfLines++;
            if (_options.K > 0)
                twoDimensional = _reader.ReadBit() == 0;
            // Two end-of-line codes in a row end the block (EOFB, or the start of RTC).
            if (endOfLines >= 2)
                return false;
            if (_options.EncodedByteAlign && _options.K < 0)
                _reader.Align();
        }
        // With no end-of-line before the row, K > 0 still reads the tag bit at once.
        if (endOfLines == 0 && _options.K > 0)
            twoDimensional = _reader.ReadBit() == 0;
        // Zero bits that the reader reports near its end are treated as trailing padding and end
        // the image, rather than being decoded as a row.
        if (_reader.AtEnd || (_reader.NearEnd && _reader.RestIsZero()))
            return false;

        _codingCount = 0;
        var ok = twoDimensional ? DecodeTwoDimensional() : DecodeOneDimensional();
        if (!ok)
            return false;

        FillRow();
        (_reference, _coding) = (_coding, _reference);
        _referenceCount = _codingCount;
        _reference[_referenceCount++] = _options.Columns;
        _reference[_referenceCount++] = _options.Columns;
        _rows++;
        _rowPosition = 0;
        // The whole row, RowBytes bytes, is now available to Read.
        _rowLength = _row.Length;
        return true;
    }

    private bool DecodeOneDimensional()
    {
        // Runs alternate white then black, starting white, and each run's end is one change; a
        // first white run of 0 puts a change at column 0, so the row begins black.
        var position = 0;
        var color = White;
        while (position < _options.Columns)
        {
            var run = ReadRun(color);
            if (run < 0)
                return false;
            // A run that would pass the row's end is cut at Columns, and the loop stops once a
            // change reaches it.
            position = Math.Min(_options.Columns, position + run);
            AddChange(position);
            color ^= 1;
        }
        return true;
    }

    private bool DecodeTwoDimensional()
    {
        var columns = _options.Columns;
        // a0 starts at -1, the imaginary pixel before column 0, so the first b1 search accepts a
        // change at column 0; Math.Max(a0, 0) clamps it wherever a column is computed.
        var a0 = -1;
        var color = White;
        while (a0 < columns)
        {
            // b1: the first change on the row above past a0 to the colour opposite a0's; b2 the next.
            var i = 0;
            // Skips changes at or before a0 and those of the wrong parity; with color white, only
            // even slots, where black spans start, can be b1.
            while (i < _referenceCount && (_reference[i] <= a0 || (i & 1) != color))
                i++;
            // If the search runs past the changes, columns stands in for b1 and b2.
            var b1 = i < _referenceCount ? _reference[i] : columns;
            var b2 = i + 1 < _referenceCount ? _reference[i + 1] : columns;

            var mode = ReadCode(ModeCodes, 12);
            switch (mode)
            {
                case Pass:
                    // Pass mode moves a0 to b2 without adding a change or flipping the colour.
                    a0 = b2;
                    break;
                case Horizontal:
                {
                    var first = ReadRun(color);
                    var second = first < 0 ? -1 : ReadRun(color ^ 1);
                    if (second < 0)
                        return false;
                    // Two runs counted from a0: a0 = 10 with runs of 5 and 3 gives changes at 15
                    // and 18 and a0 = 18. The colour ends where it began, so it is not flipped.
                    var a1 = Math.Min(columns, Math.Max(a0, 0) + first);
                    var a2 = Math.Min(columns, a1 + second);
                    AddChange(a1);
                    AddChange(a2);
                    a0 = a2;
                    break;
                }
                case >= -3 and <= 3:
                {
                    // Vertical mode puts a1 at b1 shifted by the offset, kept between a0 and
                    // Columns: b1 = 20 with offset -2 gives 18.
                    var a1 = Math.Clamp(b1 + mode, Math.Max(a0, 0), columns);
                    AddChange(a1);
                    a0 = a1;
                    color ^= 1;
                    break;
                }
                default:
                    // Invalid, or an end-of-line inside a row, ends the image.
                    return false;
            }
        }
        return true;
    }

    private void AddChange(int position)
    {
        // Changes past capacity are dropped, which keeps two slots free for the sentinels
        // DecodeRow adds.
        if (_codingCount < _coding.Length - 2)
            _coding[_codingCount++] = position;
    }

    /// <summary>Writes the row's pixels: white is 1 unless /BlackIs1 says black is.</summary>
    private void FillRow()
    {
        var whiteBit = _options.BlackIs1 ? 0 : 1;
        // The row starts all zero, and only pixels whose output bit is 1 are set.
        Array.Clear(_row);
        var start = 0;
        var color = White;
        // The loop runs one past the last change, so the span from it to Columns is drawn too;
        // spans alternate colour starting white.
        for (var i = 0; i <= _codingCount; i++)
        {
            var end = i < _codingCount ? _coding[i] : _options.Columns;
            if ((color == White ? whiteBit : whiteBit ^ 1) == 1)
                for (var x = start; x < end && x < _options.Columns; x++)
                    _row[x >> 3] |= (byte)(0x80 >> (x & 7));
            // start never moves backwards, so changes out of order only shorten spans.
            start = Math.Max(start, end);
            color ^= 1;
        }
    }

    /// <summary>A run of one colour: make-up codes then a terminating code; -1 for an invalid code.</summary>
    private int ReadRun(int color)
    {
        var table = color == White ? WhiteCodes : BlackCodes;
        // Make-up codes add multiples of 64, and a terminating code below 64 ends the run; 1792
        // followed by 8 gives a run of 1800.
        var total = 0;
        while (true)
        {
            var run = ReadCode(table, 13);
            if (run < 0 || run >= Pass && table == ModeCodes)
                return -1;
            total += run;
            if (run < 64)
                return total;
        }
    }

    /// <summary>Reads the shortest code of <paramref name="table"/> that the next bits spell.</summary>
    private int ReadCode(Dictionary<int, int> table, int maxBits)
    {
        for (var length = 1; length <= maxBits; length++)
        {
            // The key pairs the length with the bits, so "1" and "01" stay distinct; the shortest
            // matching code is taken, and only its bits are consumed.
            if (table.TryGetValue((length << 13) | _reader.Peek(length), out var value))
            {
                _reader.Skip(length);
                return value;
            }
        }
        // A failed mode read gives Invalid, which the switch's default turns into the end of the
        // image; a failed run read gives -1.
        return table == ModeCodes ? Invalid : -1;
    }

    /// <summary>
    /// The length sits from bit 13 up, so codes of up to 13 bits keep distinct keys.
    /// </summary>
    private static int Key(string bits) => (bits.Length << 13) | Convert.ToInt32(bits, 2);

    private static Dictionary<int, int> Table(string terminating, string makeUp)
    {
        var table = new Dictionary<int, int>();
        var run = 0;
        // Terminating codes get runs 0, 1, 2 and so on in the order given; make-up codes then
        // start at 64.
        foreach (var code in terminating.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            table[Key(code)] = run++;
        run = 64;
        foreach (var code in makeUp.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            table[Key(code)] = run;
            run += 64;
        }
        // The extended make-up codes, shared by both colours.
        run = 1792;
        // Assigned 1792, 1856 and on up to 2560, added to each colour's table.
        foreach (var code in "00000001000 00000001100 00000001101 000000010010 000000010011 000000010100 000000010101 000000010110 000000010111 000000011100 000000011101 000000011110 000000011111".Split(' '))
        {
            table[Key(code)] = run;
            run += 64;
        }
        return table;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
