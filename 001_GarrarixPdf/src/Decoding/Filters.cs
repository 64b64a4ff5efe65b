/*
 * Decodes PDF stream data. PredictorStream reverses PNG or TIFF row prediction. The filters handle
 * /ASCIIHexDecode, /ASCII85Decode and /RunLengthDecode, and a /DCTDecode filter hands back its
 * input as it is. Each of those filters' Decode wraps the encoded stream in a private stream built
 * on FilterDecodeStream. That stream's Produce override fills the requested span from bytes read
 * through ReadInputByte and keeps in fields whatever must carry over to the next call.
 * PredictorStream is built only through Wrap, which checks the decode parameters and then either
 * returns the source unchanged or layers the predictor over it. Reads then pull whole rows and
 * undo each one against the row above it.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Decoding;

/// <summary>The PNG and TIFF predictors applied to a decoded stream.</summary>
internal sealed class PredictorStream : Stream
{
    /// <summary>
    /// Hard cap on one row's size. Wrap clamps any caller limit to it, so row buffers rented from
    /// the pool stay within 16 MiB.
    /// </summary>
    public const int MaxRowBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Smallest buffer rented once a row needs one; FillRow then doubles it, but never past the row
    /// size.
    /// </summary>
    private const int InitialRowBytes = 4096;

    private readonly Stream _inner;
    private readonly bool _png;
    private readonly int _bytesPerPixel;
    private readonly int _bitsPerComponent;
    private readonly int _colors;
    /// <summary>
    /// Bytes in one full row of pixel data, not counting the PNG filter byte that precedes each
    /// row.
    /// </summary>
    private readonly int _rowBytes;

    /// <summary>
    /// _row holds the row being handed out and _previous the one above it. The two are swapped for
    /// each row, so neither is reallocated. Both start as empty arrays, which marks them as not
    /// rented from the pool.
    /// </summary>
    private byte[] _row = [];
    private byte[] _previous = [];
    /// <summary>
    /// How many bytes of _previous belong to the prior row. It is 0 before the first row, which
    /// makes the first row see no row above.
    /// </summary>
    private int _previousLength;
    private int _rowLength;
    /// <summary>
    /// Read position within _row; once it reaches _rowLength, the next row is decoded.
    /// </summary>
    private int _rowPosition;
    /// <summary>
    /// Set when the source runs out or a short row is read; every later NextRow call then returns
    /// false.
    /// </summary>
    private bool _done;

    private PredictorStream(Stream inner, bool png, int colors, int bitsPerComponent, int rowBytes)
    {
        // Rows are short, so the source is read ahead in blocks rather than a row at a time.
        _inner = new BufferedStream(inner, Math.Clamp(rowBytes + 1, InitialRowBytes, 64 * 1024));
        _png = png;
        _colors = colors;
        _bitsPerComponent = bitsPerComponent;
        // PNG filters compare a byte with the same byte one pixel back. Partial bytes round up,
        // so sub-byte pixels use the previous byte. Example: 3 colors × 16 bits
        // gives 6, and 1 color × 4 bits gives 1.
        _bytesPerPixel = Math.Max(1, (colors * bitsPerComponent + 7) / 8);
        _rowBytes = rowBytes;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    /// <summary>
    /// Forward-only stream: length and position are unknown without decoding everything, so they
    /// throw, and so does seeking.
    /// </summary>
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// Wraps <paramref name="inner"/> in a predictor when <paramref name="parameters"/> asks
    /// for one; otherwise returns it unchanged.
    /// </summary>
    public static Stream Wrap(Stream inner, PdfDictionary? parameters, long maxRowBytes = MaxRowBytes)
    {
        // A missing dictionary or Predictor entry counts as 1, meaning no prediction. A null
        // dictionary always returns here, so the GetInt calls below only ever see a real
        // dictionary.
        var predictor = parameters?.GetInt(PdfName.Predictor, 1) ?? 1;
        if (predictor < 2)
        {
            return inner;
        }
        var colors = parameters.GetInt(PdfName.Colors, 1);
        var bitsPerComponent = parameters.GetInt(PdfName.BitsPerComponent, 8);
        var columns = parameters.GetInt(PdfName.Columns, 1);

        // Colors is limited to 1–32 and BitsPerComponent to the five depths PDF allows, so bad
        // values are rejected before any row arithmetic.
        if (colors < 1 || colors > 32 || bitsPerComponent is not (1 or 2 or 4 or 8 or 16) || columns < 1)
        {
            throw new PdfParseException(
                $"Unsupported predictor parameters: Colors {colors}, BitsPerComponent {bitsPerComponent}, Columns {columns}.",
                PdfErrorCode.InvalidFilterData);
        }
        // Row size in whole bytes, computed in long so a large Columns cannot overflow. Example: 3
        // colors × 8 bits × 100 columns gives 300 bytes, and 1 color × 1 bit × 10 columns gives
        // (10 + 7) / 8 = 2.
        var rowBytes = ((long)colors * bitsPerComponent * columns + 7) / 8;
        // The caller's limit applies, but never above the built-in maximum.
        var limit = Math.Clamp(maxRowBytes, 1, MaxRowBytes);
        if (rowBytes > limit)
        {
            throw new PdfParseException(
                $"A predictor row of {rowBytes} bytes is larger than the {limit} bytes allowed.",
                PdfErrorCode.InvalidFilterData);
        }
        // Predictor 2 is the TIFF predictor, and only 8- and 16-bit components are accepted for
        // it.
        if (predictor == 2)
        {
            if (bitsPerComponent is not (8 or 16))
            {
                throw new PdfParseException(
                    $"The TIFF predictor with {bitsPerComponent} bits per component is not supported by Level 0.",
                    PdfErrorCode.UnsupportedFilter);
            }
            return new PredictorStream(inner, false, colors, bitsPerComponent, (int)rowBytes);
        }
        // Values 3 to 9 name no predictor. Any value of 10 or more selects PNG prediction, and the
        // exact number is not used again because each row's own filter byte picks the algorithm.
        if (predictor < 10)
        {
            throw new PdfParseException($"Unknown predictor {predictor}.", PdfErrorCode.InvalidFilterData);
        }
        return new PredictorStream(inner, true, colors, bitsPerComponent, (int)rowBytes);
    }

    public override int Read(byte[] buffer, int offset, int count) =>
        Read(buffer.AsSpan(offset, count));

    /// <summary>
    /// Copies from the current row and decodes a new one only when the current row is used up. A
    /// count below the buffer length therefore means the data has ended.
    /// </summary>
    public override int Read(Span<byte> buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            if (_rowPosition >= _rowLength && !NextRow())
            {
                break;
            }
            var take = Math.Min(buffer.Length - total, _rowLength - _rowPosition);
            _row.AsSpan(_rowPosition, take).CopyTo(buffer[total..]);
            _rowPosition += take;
            total += take;
        }
        return total;
    }

    public override void Flush() { }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // _inner is the BufferedStream built in the constructor, and disposing it also
            // disposes the stream that was passed to Wrap.
            _inner.Dispose();
            Return(ref _row);
            Return(ref _previous);
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Only non-empty arrays came from the pool, because both fields start as empty arrays.
    /// Resetting to empty makes a second call do nothing.
    /// </summary>
    private static void Return(ref byte[] buffer)
    {
        if (buffer.Length != 0)
        {
            ArrayPool<byte>.Shared.Return(buffer);
            buffer = [];
        }
    }

    private bool NextRow()
    {
        if (_done)
        {
            return false;
        }

        (_row, _previous) = (_previous, _row);
        // The swap above makes the row just handed out into the previous row, and its length
        // decides below whether the filters may look at it.
        _previousLength = _rowLength;

        var type = 0;
        if (_png)
        {
            // The filter byte is read before the row data, so running out of input here, between
            // rows, ends the data without an error.
            type = _inner.ReadByte();
            if (type < 0)
            {
                _done = true;
                return false; // PNG rows are each introduced by a filter byte.
            }
        }

        var length = FillRow();
        if (length == 0)
        {
            _done = true;
            return false;
        }
        _rowLength = length;
        _rowPosition = 0;
        // A short row is still decoded and handed out, but it must be the last one, because
        // FillRow stops short only when the source is exhausted.
        if (length < _rowBytes)
        {
            _done = true;
        }

        // The first row gets an empty span, since its _previousLength is 0. A short final row
        // still uses the start of the full row above it.
        var previous = _previousLength < length
            ? ReadOnlySpan<byte>.Empty
            : _previous.AsSpan(0, length);
        if (_png)
        {
            UndoPng(type, _row.AsSpan(0, length), previous);
        }
        else
        {
            UndoTiff(_row.AsSpan(0, length));
        }
        return true;
    }

    // Reads one complete row rather than one filter's worth of bytes, so the
    // predictor copes with a source stream's short reads.
    private int FillRow()
    {
        var filled = 0;
        while (filled < _rowBytes)
        {
            if (filled == _row.Length)
            {
                // The rented size doubles from 4096 but never exceeds the row size. Example: a
                // 10000-byte row asks for 4096, then 8192, then 10000. The pool may hand back a
                // larger array, which is why the read below stops at _rowBytes.
                var size = (int)Math.Min(_rowBytes, Math.Max(InitialRowBytes, _row.Length * 2L));
                var grown = ArrayPool<byte>.Shared.Rent(size);
                _row.AsSpan(0, filled).CopyTo(grown);
                Return(ref _row);
                _row = grown;
            }
            // Never reads past the row size, even when the rented array is larger, so the next
            // row's bytes stay in the source.
            var read = _inner.Read(_row.AsSpan(filled, Math.Min(_row.Length, _rowBytes) - filled));
            // At end of input, a partly filled row comes back as the final short row, and a row
            // with nothing read comes back as 0.
            if (read == 0)
            {
                break;
            }
            filled += read;
        }
        return filled;
    }

    private void UndoPng(int type, Span<byte> row, ReadOnlySpan<byte> previous)
    {
        var bpp = _bytesPerPixel;
        // The first row has no row above it, so "up" degenerates to None and
        // "Paeth" to Sub.
        if (previous.IsEmpty)
        {
            // Without this remap, Up and Paeth would index the empty previous span and throw.
            // Paeth with zeros above always picks the left byte, which is exactly Sub.
            type = type switch { 2 => 0, 4 => 1, _ => type };
        }
        switch (type)
        {
            case 1: // Sub
                // Sub starts at bpp because the first pixel has no left neighbour. Each later byte
                // adds the already restored byte bpp back, and byte addition wraps modulo 256,
                // which undoes the encoder's subtraction.
                for (var i = bpp; i < row.Length; i++)
                {
                    row[i] += row[i - bpp];
                }
                break;
            case 2: // Up
                for (var i = 0; i < row.Length; i++)
                {
                    row[i] += previous[i];
                }
                break;
            case 3: // Average
                if (previous.IsEmpty)
                {
                    // With no row above, the predictor is just half of the left byte.
                    for (var i = bpp; i < row.Length; i++)
                    {
                        row[i] += (byte)(row[i - bpp] >> 1);
                    }
                }
                else
                {
                    for (var i = 0; i < row.Length; i++)
                    {
                        // The sum is taken as int before halving, so it cannot wrap. Example: left
                        // 200 and above 100 add 150 to the filtered byte.
                        var left = i < bpp ? 0 : row[i - bpp];
                        row[i] += (byte)((left + previous[i]) >> 1);
                    }
                }
                break;
            case 4: // Paeth
                for (var i = 0; i < row.Length; i++)
                {
                    // Within the first pixel, the left and upper-left bytes count as 0.
                    var left = i < bpp ? 0 : row[i - bpp];
                    var up = previous[i];
                    var upLeft = i < bpp ? 0 : previous[i - bpp];
                    row[i] += Paeth(left, up, upLeft);
                }
                break;
            case 0:
                break;
            default:
                // PNG filter types run from 0 to 4, so any other value is treated as corrupt data.
                throw new PdfParseException($"Unknown PNG filter type {type}.", PdfErrorCode.InvalidFilterData);
        }
    }

    private void UndoTiff(Span<byte> row)
    {
        if (_bitsPerComponent == 8)
        {
            // The 8-bit case adds the same component of the previous pixel, _colors bytes back. It
            // works left to right, so each sum builds on values already restored.
            for (var i = _colors; i < row.Length; i++)
            {
                row[i] += row[i - _colors];
            }
        }
        else
        {
            // The 16-bit case, the only other one Level 0 supports.
            var step = _colors * 2;
            // Components are big-endian byte pairs, and the ushort cast wraps the sum at 65536.
            // Example: 0x01FF before and 0x0001 now give 0x0200. A trailing odd byte is left
            // unchanged.
            for (var i = step; i + 1 < row.Length; i += 2)
            {
                var value = (ushort)(((row[i] << 8) | row[i + 1]) + ((row[i - step] << 8) | row[i - step + 1]));
                row[i] = (byte)(value >> 8);
                row[i + 1] = (byte)value;
            }
        }
    }

    private static byte Paeth(int a, int b, int c)
    {
        // Picks whichever of left (a), above (b) and upper-left (c) is nearest to a + b - c,
        // preferring a and then b on ties. Example: a 10, b 20, c 15 gives p 15, so c is chosen.
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        return (byte)(pa <= pb && pa <= pc ? a : pb <= pc ? b : c);
    }
}

/// <summary>/ASCIIHexDecode: hexadecimal digit pairs ending at '&gt;'.</summary>
internal sealed class AsciiHexFilter : IPdfStreamFilter
{
    /// <summary>
    /// One shared instance serves every call; decoding state lives in the stream each Decode call
    /// returns.
    /// </summary>
    public static AsciiHexFilter Instance { get; } = new();

    public IReadOnlyList<PdfName> Names { get; } = [PdfName.ASCIIHexDecode, PdfName.AHx];

    public Stream Decode(Stream encoded, PdfDictionary? decodeParameters)
    {
        ArgumentNullException.ThrowIfNull(encoded);
        return new AsciiHexDecodeStream(encoded);
    }

    /// <summary>
    /// The six PDF white-space bytes: NUL, tab, line feed, form feed, carriage return and space.
    /// End of input (-1) is not among them, and the ASCII85 decoder uses this check too.
    /// </summary>
    internal static bool IsWhiteSpace(int b) =>
        b is 0 or 9 or 10 or 12 or 13 or 32;

    private sealed class AsciiHexDecodeStream : FilterDecodeStream
    {
        /// <summary>
        /// Set at '&gt;' or at end of input; every later call produces nothing.
        /// </summary>
        private bool _end;

        public AsciiHexDecodeStream(Stream inner) : base(inner) { }

        protected override int Produce(Span<byte> destination)
        {
            var produced = 0;
            // A half-built byte is kept only within one call. The loop can leave with a digit
            // pending only at end of data, because a full destination is always reached just after
            // a byte is completed.
            var high = -1;
            while (produced < destination.Length && !_end)
            {
                var b = ReadInputByte();
                // A missing '>' is tolerated, since end of input ends the data the same way.
                if (b < 0 || b == '>')
                {
                    _end = true;
                    break;
                }
                if (IsWhiteSpace(b))
                {
                    continue;
                }
                var digit = HexValue(b);
                if (digit < 0)
                {
                    throw Corrupt($"/ASCIIHexDecode data contains the byte 0x{b:X2}, which is not a hex digit.");
                }
                if (high < 0)
                {
                    high = digit;
                }
                else
                {
                    destination[produced++] = (byte)((high << 4) | digit);
                    high = -1;
                }
            }
            // A pending digit means the last step wrote nothing, so there is room for this byte.
            // Example: "4A 6>" gives 0x4A, then 0x60.
            if (high >= 0)
            {
                // An odd final digit acts as though a 0 followed it.
                destination[produced++] = (byte)(high << 4);
            }
            return produced;
        }

        private static int HexValue(int b) => b switch
        {
            >= '0' and <= '9' => b - '0',
            >= 'A' and <= 'F' => b - 'A' + 10,
            >= 'a' and <= 'f' => b - 'a' + 10,
            _ => -1,
        };
    }
}

/// <summary>/ASCII85Decode: base-85 groups of five printable characters.</summary>
internal sealed class Ascii85Filter : IPdfStreamFilter
{
    public static Ascii85Filter Instance { get; } = new();

    public IReadOnlyList<PdfName> Names { get; } = [PdfName.ASCII85Decode, PdfName.A85];

    public Stream Decode(Stream encoded, PdfDictionary? decodeParameters)
    {
        ArgumentNullException.ThrowIfNull(encoded);
        return new Ascii85DecodeStream(encoded);
    }

    private sealed class Ascii85DecodeStream : FilterDecodeStream
    {
        /// <summary>
        /// Holds one decoded group of up to four bytes, which is handed out across calls through
        /// _pendingPosition and _pendingLength.
        /// </summary>
        private readonly byte[] _pending = new byte[4];
        private int _pendingPosition;
        private int _pendingLength;
        private bool _end;
        /// <summary>
        /// Set at the first byte that is not white space, so a "&lt;~" intro is recognised only
        /// there.
        /// </summary>
        private bool _started;
        // A "<~" intro is looked for at the first byte that is not whitespace;
        // the byte after a '<' that does not begin one is read again.
        private int _pushback = -1;

        public Ascii85DecodeStream(Stream inner) : base(inner) { }

        protected override int Produce(Span<byte> destination)
        {
            // Each call returns at most the rest of one group, and 0 once the data has ended.
            if (_pendingPosition >= _pendingLength && !NextGroup())
            {
                return 0;
            }
            var take = Math.Min(destination.Length, _pendingLength - _pendingPosition);
            _pending.AsSpan(_pendingPosition, take).CopyTo(destination);
            _pendingPosition += take;
            return take;
        }

        private bool NextGroup()
        {
            if (_end)
            {
                return false;
            }

            uint tuple = 0;
            var length = 0;
            while (length < 5)
            {
                // A byte put back after a '<' is used before any new byte is read.
                var b = _pushback >= 0 ? _pushback : ReadInputByte();
                _pushback = -1;
                if (AsciiHexFilter.IsWhiteSpace(b))
                {
                    continue;
                }
                // '~' starts the "~>" end marker, and the '>' is left unread. End of input without
                // a marker is also accepted.
                if (b < 0 || b == '~')
                {
                    _end = true;
                    break;
                }
                if (!_started)
                {
                    _started = true;
                    if (b == '<')
                    {
                        var marker = ReadInputByte();
                        if (marker == '~')
                        {
                            continue;
                        }
                        // When the byte after '<' is not '~', it is put back, and the '<' goes on
                        // to be checked as a base-85 digit.
                        _pushback = marker;
                    }
                }
                if (b == 'z' && length == 0)
                {
                    // Shorthand for four zero bytes; legal only as a whole
                    // group, never in the middle of one.
                    Array.Clear(_pending);
                    _pendingPosition = 0;
                    _pendingLength = 4;
                    return true;
                }
                // Base-85 digits run from '!' (0) to 'u' (84), so a 'z' inside a group fails here
                // too.
                if (b is < '!' or > 'u')
                {
                    throw Corrupt($"/ASCII85Decode data contains the byte 0x{b:X2}, which is not a base-85 digit.");
                }
                tuple = Accumulate(tuple, b - '!', length);
                length++;
            }

            // The data ended with no digits in this group, so there is nothing more to hand out.
            if (length == 0)
            {
                return false;
            }
            if (length == 1)
            {
                throw Corrupt("/ASCII85Decode data ends with a single digit, which encodes no byte.");
            }
            // A final group of n digits decodes as though padded with "uuuuu"
            // and encodes n - 1 bytes.
            for (var i = length; i < 5; i++)
            {
                tuple = Accumulate(tuple, 'u' - '!', i);
            }
            // Bytes come out most significant first, and only the first length - 1 of them are
            // kept. Example: "!!" pads to the values 0, 0, 84, 84, 84, giving 0x00095EEC, of which
            // only the top byte 0x00 is kept.
            _pending[0] = (byte)(tuple >> 24);
            _pending[1] = (byte)(tuple >> 16);
            _pending[2] = (byte)(tuple >> 8);
            _pending[3] = (byte)tuple;
            _pendingPosition = 0;
            _pendingLength = length - 1;
            return true;
        }

        // A fifth digit that would overflow 2^32 - 1 is a malformed group rather
        // than one to wrap around silently.
        private static uint Accumulate(uint value, int digit, int index)
        {
            // Four digits stay below 85^4, so only the fifth can push the value past 32 bits. Five
            // 'u' digits, for instance, reach 85^5 - 1, which is above 2^32 - 1.
            var next = (ulong)value * 85 + (uint)digit;
            if (index == 4 && next > uint.MaxValue)
            {
                throw Corrupt("/ASCII85Decode data contains a group larger than 2^32 - 1.");
            }
            return (uint)next;
        }
    }
}

/// <summary>/RunLengthDecode: repeat runs and literal runs.</summary>
internal sealed class RunLengthFilter : IPdfStreamFilter
{
    public static RunLengthFilter Instance { get; } = new();

    public IReadOnlyList<PdfName> Names { get; } = [PdfName.RunLengthDecode, PdfName.RL];

    public Stream Decode(Stream encoded, PdfDictionary? decodeParameters)
    {
        ArgumentNullException.ThrowIfNull(encoded);
        return new RunLengthDecodeStream(encoded);
    }

    private sealed class RunLengthDecodeStream : FilterDecodeStream
    {
        /// <summary>
        /// _literal is the number of input bytes still to copy for the current literal run, and
        /// _repeat the number of copies of _repeated still to write. Both carry over between calls.
        /// </summary>
        private int _literal;
        private int _repeat;
        private byte _repeated;
        private bool _end;

        public RunLengthDecodeStream(Stream inner) : base(inner) { }

        protected override int Produce(Span<byte> destination)
        {
            var produced = 0;
            while (produced < destination.Length)
            {
                // A repeat run is written straight from _repeated without reading input, filling
                // as much of the destination as fits.
                if (_repeat > 0)
                {
                    var take = Math.Min(_repeat, destination.Length - produced);
                    destination.Slice(produced, take).Fill(_repeated);
                    produced += take;
                    _repeat -= take;
                }
                else if (_literal > 0)
                {
                    var b = ReadInputByte();
                    if (b < 0)
                    {
                        _end = true;
                        _literal = 0;
                        break; // A missing EOD is tolerated; the data simply ends there.
                    }
                    destination[produced++] = (byte)b;
                    _literal--;
                }
                else if (_end)
                {
                    break;
                }
                else
                {
                    // A length byte of 0 to 127 means copy the next b + 1 bytes, 129 to 255 means
                    // repeat the next byte 257 - b times, and 128 ends the data.
                    var b = ReadInputByte();
                    if (b < 0 || b == 128)
                    {
                        _end = true;
                        break;
                    }
                    if (b < 128)
                    {
                        _literal = b + 1;
                    }
                    else
                    {
                        // A repeat length with no byte after it ends the data without writing
                        // anything.
                        var value = ReadInputByte();
                        if (value < 0)
                        {
                            _end = true;
                            break;
                        }
                        _repeated = (byte)value;
                        // Example: 0xFE (254) followed by 'A' yields three 'A's; 129 gives the
                        // most, 128 copies.
                        _repeat = 257 - b;
                    }
                }
            }
            return produced;
        }
    }
}

/// <summary>
/// /DCTDecode and /DCT pass the JPEG bytes through unchanged.
/// </summary>
internal sealed class DctPassthroughFilter : IPdfStreamFilter
{
    public static DctPassthroughFilter Instance { get; } = new();

    public IReadOnlyList<PdfName> Names { get; } = [PdfName.DCTDecode, PdfName.DCT];

    public Stream Decode(Stream encoded, PdfDictionary? decodeParameters)
    {
        ArgumentNullException.ThrowIfNull(encoded);
        // The returned stream is the input itself, so the JPEG data stays encoded and the
        // parameters are not read.
        return encoded;
    }
}
