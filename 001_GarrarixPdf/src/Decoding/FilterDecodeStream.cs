using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Decoding;

/// <summary>
/// The base of the decoding streams: a read-only, forward-only stream that asks
/// <see cref="Produce"/> for decoded bytes and reads its input a byte at a time through a buffer.
/// </summary>
internal abstract class FilterDecodeStream : Stream
{
    private readonly Stream _inner;
    private readonly byte[] _buffer = new byte[4096];
    private int _position;
    private int _length;

    protected FilterDecodeStream(Stream inner)
    {
        ArgumentNullException.ThrowIfNull(inner);
        _inner = inner;
    }

    /// <summary>Fills <paramref name="destination"/> with decoded bytes; the count, and 0 only at the end.</summary>
    protected abstract int Produce(Span<byte> destination);

    /// <summary>The next input byte, or -1 at the end of the input.</summary>
    protected int ReadInputByte()
    {
        if (_position == _length)
        {
            _length = _inner.Read(_buffer, 0, _buffer.Length);
            _position = 0;
            if (_length <= 0)
            {
                _length = 0;
                return -1;
            }
        }
        return _buffer[_position++];
    }

    /// <summary>The error for input the filter cannot decode.</summary>
    protected static PdfParseException Corrupt(string message) =>
        new(message, PdfErrorCode.InvalidFilterData, -1);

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

    public override int Read(Span<byte> buffer) => buffer.IsEmpty ? 0 : Produce(buffer);

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _inner.Dispose();
        base.Dispose(disposing);
    }
}
