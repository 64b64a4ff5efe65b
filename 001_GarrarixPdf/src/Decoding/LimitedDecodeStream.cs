/*
 * Wraps the last stage of a filter chain and counts every byte it yields. Once the running count
 * passes the decoder's per-stream cap, or exceeds the decompression ratio against the encoded
 * length, it throws PdfLimitExceededException. Otherwise the bytes are charged to the decoder's
 * per-file budget. InvalidDataException or IOException from the wrapped filters is rethrown as
 * PdfParseException that carries the source offset.
 */
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Decoding;

/// <summary>Enforces per-stream and decompression-ratio limits while a filter pipeline is read.</summary>
internal sealed class LimitedDecodeStream : Stream {
    private readonly Stream _inner;
    private readonly long _encodedLength;
    private readonly PdfStreamDecoder _decoder;
    private readonly long _sourceOffset;
    /// <summary>
    /// When false, the limits still apply but nothing is charged to the file budget.
    /// PdfStreamDecoder.Open passes false for the wrappers between filters, so only the outermost
    /// wrapper charges the file.
    /// </summary>
    private readonly bool _accountToFile;
    private long _produced;

    public LimitedDecodeStream(Stream inner, long encodedLength, PdfStreamDecoder decoder, long sourceOffset, bool accountToFile = true) {
        _inner = inner;
        _encodedLength = encodedLength;
        _decoder = decoder;
        _sourceOffset = sourceOffset;
        _accountToFile = accountToFile;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count)
        => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer) {
        int read;
        try {
            read = _inner.Read(buffer);
        } catch (Exception ex) when (ex is InvalidDataException or IOException) {
            throw new PdfParseException("The encoded stream data is corrupt: " + ex.Message,
                PdfErrorCode.InvalidFilterData, _sourceOffset, ex);
        }
        // End of data returns at once and is never checked against the limits.
        if (read == 0) {
            return 0;
        }
        _produced += read;
        PdfLimits limits = _decoder.Limits;
        // The check runs after the read is added. With a cap of 100, 90 bytes already produced and
        // a read of 20, the total is 110, so that read throws instead of returning.
        if (_produced > limits.MaxStreamBytes) {
            throw new PdfLimitExceededException(
                $"A decoded stream exceeds {limits.MaxStreamBytes} bytes.",
                nameof(PdfLimits.MaxStreamBytes), limits.MaxStreamBytes, _sourceOffset);
        }
        if (limits.ExceedsDecompressionRatio(_produced, _encodedLength)) {
            throw new PdfLimitExceededException(
                $"A stream decodes to more than {limits.MaxDecompressionRatio} times its encoded size.",
                nameof(PdfLimits.MaxDecompressionRatio), limits.MaxDecompressionRatio, _sourceOffset);
        }
        // The file is charged only after both checks pass.
        if (_accountToFile) {
            _decoder.Account(read, _sourceOffset);
        }
        return read;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    /// <summary>
    /// The wrapped stream is disposed with this one.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) {
            _inner.Dispose();
        }
        base.Dispose(disposing);
    }
}
