using System.Text;
using System.Text.Json;

namespace Garrarix.Pdf.Merge;

/// <summary>Yields one record per item of the top-level JSON array a merge's data is, so a run's full set of records is never
/// held at once. The length of the array is not knowable before reading, so nothing here may ask for it.</summary>
/// <remarks>A <see cref="JsonDocument"/> parses a whole JSON value at once, so the array is read through a buffer that drops
/// what has been read and grows only as far as one item needs.</remarks>
internal static class JsonItems
{
    /// <summary>The largest a single element may be before the enumeration gives up on the file.</summary>
    internal const int MaxItemBytes = 256 * 1024 * 1024;

    /// <summary>
    /// This is the starting size of the read buffer. The constructor caps it at the item limit, and
    /// Refill doubles it only when one unread stretch fills it: 64 KiB, 128 KiB and so on, up to
    /// 256 MiB.
    /// </summary>
    private const int InitialBuffer = 64 * 1024;

    public static IEnumerable<MergeRecord> Read(
        Stream stream, JsonDocumentOptions options, int maxItemBytes = MaxItemBytes)
    {
        var items = new ItemReader(stream, options, maxItemBytes);

        // Start consumes at most a UTF-8 byte order mark and leading whitespace, so the text path
        // still sees every other byte.
        if (items.Start() is Kind.Text)
        {
            // Not an array of UTF-8 items: the whole data goes to its own parser.
            using var text = new StreamReader(items.Rest(), Encoding.UTF8,
                detectEncodingFromByteOrderMarks: true, leaveOpen: true);

            foreach (var record in MergeData.FromJson(text))
            {
                yield return record;
            }

            yield break;
        }

        var position = 0;

        while (items.Next() is { } bytes)
        {
            // Parsing from memory reads the bytes in place, and those bytes are the read buffer
            // that Refill overwrites. The document is disposed when the consumer resumes, before
            // Next runs again, so it must not outlive the loop body.
            using var element = JsonDocument.Parse(bytes, options);

            // Positions count from 1, in array order.
            yield return MergeData.Object(element.RootElement, ++position);
        }
    }

    private enum Kind { Array, Text }

    /// <summary>Reads the array's elements one at a time from a stream, dropping the bytes already read.</summary>
    /// <remarks><see cref="Utf8JsonReader"/> takes its bytes as a span and its bookkeeping as a value it exposes and is
    /// handed back, so <see cref="_state"/> carries it from one refill to the next and <see cref="Refill"/> is the only
    /// thing that erases bytes already read.</remarks>
    private sealed class ItemReader
    {
        private readonly Stream _stream;
        private readonly int _max;
        private byte[] _buffer;
        private int _offset;
        private int _length;
        private bool _final;
        private JsonReaderState _state;
        private bool _started;

        public ItemReader(Stream stream, JsonDocumentOptions options, int maxItemBytes)
        {
            _stream = stream;
            _max = maxItemBytes;
            _buffer = new byte[Math.Min(InitialBuffer, _max)];
            // The splitting reader takes the same comment, trailing comma and depth rules as the
            // per-item parse, so both accept the same input.
            _state = new JsonReaderState(new JsonReaderOptions
            {
                AllowTrailingCommas = options.AllowTrailingCommas,
                CommentHandling = options.CommentHandling,
                MaxDepth = options.MaxDepth
            });
        }

        private static ReadOnlySpan<byte> Preamble => [0xEF, 0xBB, 0xBF];
        private static ReadOnlySpan<byte> Utf16LittleEndian => [0xFF, 0xFE];
        private static ReadOnlySpan<byte> Utf16BigEndian => [0xFE, 0xFF];
        private static ReadOnlySpan<byte> Utf32BigEndian => [0x00, 0x00, 0xFE, 0xFF];

        /// <summary>Reads far enough to say what the file is, and no further.</summary>
        public Kind Start()
        {
            // Four bytes cover the longest byte order mark checked for. A shorter file only sets
            // _final.
            Fill(4);

            var at = _buffer.AsSpan(0, _length);

            if (at.StartsWith(Preamble))
            {
                // Only the UTF-8 mark is skipped. The marks tested next stay at offset 0, so the
                // StreamReader can detect them.
                _offset = Preamble.Length;
            }
            else if (at.StartsWith(Utf16LittleEndian) || at.StartsWith(Utf16BigEndian) || at.StartsWith(Utf32BigEndian))
            {
                // The element reader below counts UTF-8 bytes; other encodings go to the whole-document parser.
                return Kind.Text;
            }

            while (true)
            {
                while (_offset < _length && _buffer[_offset] is (byte) ' ' or (byte) '\t' or (byte) '\n' or (byte) '\r')
                {
                    _offset++;
                }

                // The first non-whitespace byte decides, and only '[' takes the element path. An
                // empty or blank file, a lone object, or a comment before the array all go to the
                // text parser.
                if (_offset < _length || _final)
                {
                    return _offset < _length && _buffer[_offset] is (byte) '[' ? Kind.Array : Kind.Text;
                }

                Refill();
            }
        }

        /// <summary>The rest of the data, from where reading stopped, for handing to its own parser.</summary>
        public PrefixedStream Rest()
        {
            // The prefix is memory over the read buffer, so nothing may refill that buffer once
            // this is handed out.
            return new PrefixedStream(_buffer.AsMemory(_offset, _length - _offset), _stream);
        }

        /// <summary>The next element's bytes, or <see langword="null"/> where the array ends: each element between the
        /// tokens that begin and end it, which is what <see cref="JsonDocument.Parse(ReadOnlyMemory{byte},
        /// JsonDocumentOptions)"/> is handed.</summary>
        public ReadOnlyMemory<byte>? Next()
        {
            while (true)
            {
                // Each pass restarts from the saved state over the unread bytes. While the data is
                // not final, an incomplete token makes Read return false instead of throwing.
                var reader = new Utf8JsonReader(_buffer.AsSpan(_offset, _length - _offset), _final, _state);

                switch (Read(ref reader, out var start, out var end))
                {
                    case Step.Item:
                        var item = _buffer.AsMemory(_offset + start, end - start);
                        // State and offset advance only on a whole element or on the array's end.
                        // After a More, the next pass reads the unfinished element again from its
                        // first byte.
                        _state = reader.CurrentState;
                        _offset += end;

                        return item;

                    case Step.End:
                        _state = reader.CurrentState;
                        _offset += (int)reader.BytesConsumed;
                        Finish();

                        return null;

                    default:
                        // A More with the stream exhausted means the data stops before the closing
                        // bracket.
                        if (_final)
                        {
                            throw new JsonException("The JSON data ends inside the array.");
                        }

                        Refill();

                        break;
                }
            }
        }

        /// <summary>Advances to the next element's tokens. An element may be several tokens long: what is returned is where
        /// its first token starts in the buffer and where the last one ends.</summary>
        private Step Read(ref Utf8JsonReader reader, out int start, out int end)
        {
            start = end = 0;

            // The opening bracket is consumed once and its state saved at once, so a later refill
            // never reads it again as an element.
            if (!_started)
            {
                if (!reader.Read())
                {
                    return Step.More;
                }

                _started = true;
                _state = reader.CurrentState;
                _offset += (int)reader.BytesConsumed;
                // A fresh reader from the new offset makes TokenStartIndex and BytesConsumed
                // relative to the _offset that Next slices from.
                reader = new Utf8JsonReader(_buffer.AsSpan(_offset, _length - _offset), _final, _state);
            }

            if (!reader.Read())
            {
                return Step.More;
            }

            if (reader.TokenType is JsonTokenType.EndArray)
            {
                return Step.End;
            }

            // The start excludes the comma and whitespace before the element.
            start = (int)reader.TokenStartIndex;

            // An object or array is complete only when TrySkip reaches its closing token within
            // the buffer. Otherwise the whole element is read again after a refill, and that is
            // what grows the buffer.
            if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray && !reader.TrySkip())
            {
                return Step.More;
            }

            end = (int)reader.BytesConsumed;

            return Step.Item;
        }

        /// <summary>Reads what follows the array to the end of the data, discarding it as it goes.</summary>
        private void Finish()
        {
            while (true)
            {
                var reader = new Utf8JsonReader(_buffer.AsSpan(_offset, _length - _offset), _final, _state);

                // Running the reader to the end makes it check what follows the closing bracket. A
                // further value there throws from the reader.
                while (reader.Read())
                {
                }

                _state = reader.CurrentState;
                _offset += (int)reader.BytesConsumed;

                if (_final)
                {
                    return;
                }

                Refill();
            }
        }

        private void Fill(int count)
        {
            while (_length < count && !_final)
            {
                Refill();
            }
        }

        private void Refill()
        {
            // Unread bytes move to the front over those of items already handed out, so the size
            // limit only ever counts one unfinished element.
            if (_offset > 0)
            {
                _buffer.AsSpan(_offset, _length - _offset).CopyTo(_buffer);

                _length -= _offset;
                _offset = 0;
            }

            if (_length == _buffer.Length)
            {
                if (_buffer.Length >= _max)
                {
                    throw new InvalidDataException($"An item of the JSON array takes more than {_max} bytes.");
                }

                // Doubling is done in long so it cannot overflow before the cap is applied.
                Array.Resize(ref _buffer, (int)Math.Min((long)_buffer.Length * 2, _max));
            }

            var read = _stream.Read(_buffer, _length, _buffer.Length - _length);

            // A read of 0 is the only end-of-stream signal. Shorter reads just loop again through
            // Fill or Next.
            if (read == 0)
            {
                _final = true;
            }

            _length += read;
        }

        private enum Step { Item, End, More }
    }

    /// <summary>The bytes already read, then the rest of the stream - so whatever opened the file sees all of it again,
    /// without the enumeration having had to seek.</summary>
    private sealed class PrefixedStream : Stream
    {
        private readonly Stream _rest;
        private ReadOnlyMemory<byte> _prefix;

        public PrefixedStream(ReadOnlyMemory<byte> prefix, Stream rest)
        {
            _prefix = prefix;
            _rest = rest;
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

        public override int Read(byte[] buffer, int offset, int count)
        {
            return Read(buffer.AsSpan(offset, count));
        }

        public override int Read(Span<byte> buffer)
        {
            if (_prefix.IsEmpty)
            {
                return _rest.Read(buffer);
            }

            // At most the remaining prefix is handed out per call, even when the caller's buffer
            // is larger. A short read is allowed for a Stream, and later calls go to the wrapped
            // stream.
            var count = Math.Min(buffer.Length, _prefix.Length);
            _prefix.Span[..count].CopyTo(buffer);
            _prefix = _prefix[count..];

            return count;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
