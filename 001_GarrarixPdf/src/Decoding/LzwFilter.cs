using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Decoding;

/// <summary>
/// LZW decompression for /LZWDecode (PDF 32000 7.4.4): 9 to 12 bit codes packed
/// most-significant-bit first, code 256 clearing the table, 257 ending the data.
/// </summary>
internal sealed class LzwFilter : IPdfStreamFilter {
    internal const int ClearTable = 256;
    internal const int EndOfData = 257;
    internal const int FirstCode = 258;
    internal const int MaxCodes = 4096;

    /// <summary>The shared instance.</summary>
    public static LzwFilter Instance { get; } = new();

    /// <inheritdoc />
    public IReadOnlyList<PdfName> Names { get; } = [PdfName.LZWDecode, PdfName.LZW];

    /// <inheritdoc />
    public Stream Decode(Stream encoded, PdfDictionary decodeParameters)
        => Decode(encoded, decodeParameters, 16L * 1024 * 1024);

    /// <summary>
    /// Decodes with an explicit predictor row cap. The chain decoder derives it from the
    /// stream limit, capped at 16 MB.
    /// </summary>
    public static Stream Decode(Stream encoded, PdfDictionary decodeParameters, long maxRowBytes) {
        ArgumentNullException.ThrowIfNull(encoded);
        // Any nonzero /EarlyChange is treated as 1.
        int earlyChange = decodeParameters?.GetInt(PdfName.EarlyChange, 1) ?? 1;
        return PredictorStream.Wrap(new LzwDecodeStream(encoded, earlyChange != 0 ? 1 : 0),
            decodeParameters, maxRowBytes);
    }

    private sealed class LzwDecodeStream : FilterDecodeStream {
        private readonly int _earlyChange;
        // Each table entry is its last byte plus a link to the earlier entry it extends;
        // output is the chain of one entry unwound into a scratch buffer.
        private readonly ushort[] _prefix = new ushort[MaxCodes];
        private readonly byte[] _suffix = new byte[MaxCodes];
        private readonly ushort[] _length = new ushort[MaxCodes];
        /// <summary>
        /// The longest entry has 3839 bytes, the literal plus one byte for each of codes 258 to
        /// 4095. With the one extra byte of the cScSc case, MaxCodes bytes always suffice.
        /// </summary>
        private readonly byte[] _pending = new byte[MaxCodes];
        private int _pendingPosition;
        private int _pendingLength;

        private uint _bits;
        private int _bitCount;
        private bool _end;

        private int _nextCode = FirstCode;
        private int _codeWidth = 9;
        private int _previous = -1;

        public LzwDecodeStream(Stream inner, int earlyChange) : base(inner) {
            _earlyChange = earlyChange;
            for (int code = 0; code < ClearTable; code++) {
                _suffix[code] = (byte)code;
                _length[code] = 1;
            }
        }

        protected override int Produce(Span<byte> destination) {
            // A loop, because a ClearTable code yields an empty string and the next code must be
            // read.
            while (_pendingPosition >= _pendingLength) {
                if (!NextString()) {
                    return 0;
                }
            }
            int count = Math.Min(destination.Length, _pendingLength - _pendingPosition);
            _pending.AsSpan(_pendingPosition, count).CopyTo(destination);
            _pendingPosition += count;
            return count;
        }

        /// <summary>Reads the next code and, for a real code, produces its string.</summary>
        private bool NextString() {
            if (_end) {
                return false;
            }
            int code = ReadCode();
            // Input that runs out without an EndOfData code ends the data without an error.
            if (code < 0 || code == EndOfData) {
                _end = true;
                return false;
            }
            if (code == ClearTable) {
                _nextCode = FirstCode;
                _codeWidth = 9;
                _previous = -1;
                _pendingLength = 0;
                _pendingPosition = 0;
                return true;
            }
            byte first;
            if (_previous < 0) {
                // After a clear, or at the very start, there is no previous string to extend, so
                // only a literal byte is valid.
                if (code > 255) {
                    throw Corrupt($"/LZWDecode data starts with code {code}, which is not a literal byte.");
                }
                _pending[0] = (byte)code;
                _pendingPosition = 0;
                _pendingLength = 1;
                _previous = code;
                return true;
            }
            if (code < _nextCode) {
                first = Emit(code);
            } else if (code == _nextCode && _nextCode < MaxCodes) {
                // The cScSc case: the code being added right now, repeating its previous string.
                int previousLength = _length[_previous];
                Write(_previous, previousLength);
                first = _pending[0];
                _pending[previousLength] = first;
                _pendingLength = previousLength + 1;
            } else {
                throw Corrupt($"/LZWDecode data contains code {code}, which is not in the table yet.");
            }
            _pendingPosition = 0;
            // Once the table holds 4096 entries nothing more is added, and codes stay 12 bits wide
            // until a ClearTable.
            if (_nextCode < MaxCodes) {
                _prefix[_nextCode] = (ushort)_previous;
                _suffix[_nextCode] = first;
                _length[_nextCode] = (ushort)(_length[_previous] + 1);
                _nextCode++;
                // The early change bumps the width a code early (7.4.4.2).
                if (_nextCode + _earlyChange >= 1 << _codeWidth && _codeWidth < 12) {
                    _codeWidth++;
                }
            }
            _previous = code;
            return true;
        }

        /// <summary>Emits the already-known string of <paramref name="code"/> and returns its first byte.</summary>
        private byte Emit(int code) {
            ushort length = _length[code];
            Write(code, length);
            _pendingLength = length;
            return _pending[0];
        }

        /// <summary>Unwinds a code's chain of links into <see cref="_pending"/>, last byte first.</summary>
        private void Write(int code, int length) {
            for (int position = length - 1; position >= 0; position--) {
                _pending[position] = _suffix[code];
                code = _prefix[code];
            }
        }

        /// <summary>Reads the next code of the current width, or -1 at the end of the data.</summary>
        private int ReadCode() {
            while (_bitCount < _codeWidth) {
                int next = ReadInputByte();
                if (next < 0) {
                    return -1;
                }
                // At most 19 bits are ever held, 12 of them plus 7 left over. Higher bits that
                // shift out of the uint are masked off below.
                _bits = (_bits << 8) | (uint)next;
                _bitCount += 8;
            }
            _bitCount -= _codeWidth;
            // The oldest _codeWidth bits of the buffer form the code, since codes are packed most
            // significant bit first.
            return (int)(_bits >>> _bitCount) & ((1 << _codeWidth) - 1);
        }
    }
}
