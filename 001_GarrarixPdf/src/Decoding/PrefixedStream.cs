/*
 * Serves a byte array first, then reads on from the wrapped stream. InflateStream uses it to put
 * header bytes or a recorded replay back in front of live data. A single read never mixes the two
 * sources.
 */
namespace Garrarix.Pdf.Decoding;

/// <summary>Serves a few already-read bytes before reading further from another stream.</summary>
internal sealed class PrefixedStream : Stream {
    private readonly byte[] _prefix;
    private Stream _inner;
    private int _prefixPosition;

    public PrefixedStream(byte[] prefix, Stream inner) {
        _prefix = prefix;
        _inner = inner;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count)
        => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer) {
        // A read that starts in the prefix returns only prefix bytes, even if the buffer has more
        // room. With a 2-byte prefix and a 10-byte buffer, the first read returns 2, and the next
        // goes to the inner stream.
        if (_prefixPosition < _prefix.Length) {
            int fromPrefix = Math.Min(buffer.Length, _prefix.Length - _prefixPosition);
            _prefix.AsSpan(_prefixPosition, fromPrefix).CopyTo(buffer);
            _prefixPosition += fromPrefix;
            return fromPrefix;
        }
        // Once the prefix is used up, reads pass straight through, including the 0 that marks the
        // end of the inner stream.
        return _inner.Read(buffer);
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    /// <summary>
    /// Disposing disposes the wrapped stream as well.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) {
            _inner.Dispose();
        }
        base.Dispose(disposing);
    }
}
