using System.IO.Compression;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Decoding;

/// <summary>
/// Inflates /FlateDecode data without copying it and without trusting its framing.
/// <para>
/// The first two bytes decide whether the data is read as zlib or as raw deflate. In
/// lenient mode, while nothing has been produced yet, a framing that fails is replaced by
/// the other one over the recording of what was read. A body whose header names deflate
/// may finally be inflated without its two header bytes and without checking its
/// checksum. Damage found after data has been produced keeps what decoded cleanly and is
/// reported. Data that ends early is reported as truncated, or rejected in strict mode.
/// </para>
/// </summary>
internal sealed class InflateStream : Stream {
    /// <summary>
    /// How much of the data is kept for a retry. Longer data stops being recorded and
    /// cannot be replayed.
    /// </summary>
    private const int MaxReplayBytes = 1024 * 1024;

    private readonly FilterContext _context;
    private EndProbeStream _probe;
    private Stream _inflater;
    private readonly bool _headerLooksZlib;
    private readonly bool _headerNamesDeflate;
    private readonly bool _retries;
    private bool _zlib;
    private bool _bodyRetried;
    private bool _produced;
    private bool _retried;
    private bool _retriedAfterTruncation;
    private bool _ended;
    private string _retryNote;

    public InflateStream(Stream encoded, FilterContext context) {
        _context = context;
        _retries = context.Lenient && !FlateRetries.Suppressed;
        _probe = new EndProbeStream(encoded, _retries);
        Span<byte> head = stackalloc byte[2];
        int read = _probe.ReadAtLeast(head, 2, throwOnEndOfStream: false);
        // A zlib header needs compression method 8 in the low nibble of its first byte, and both
        // bytes read as one big-endian number must divide by 31. For example, 0x78 0x9C gives
        // 30876, which is 31 × 996.
        _zlib = read == 2 && (head[0] & 0x0F) == 8 && (((head[0] << 8) | head[1]) % 31) == 0;
        _headerLooksZlib = _zlib;
        // This test skips the divisibility check, so a header whose check bits are damaged still
        // allows the body-only fallback.
        _headerNamesDeflate = read == 2 && (head[0] & 0x0F) == 8;
        // The two header bytes were taken from the probe and are served again in front of it, so
        // the probe's recording holds each byte only once.
        Stream source = read == 0 ? _probe : new PrefixedStream(head.Slice(0, read).ToArray(), _probe);
        _inflater = Open(source, _zlib);
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    /// <summary>
    /// Output already handed to the caller cannot be taken back, so a framing switch is allowed
    /// only before the first byte is produced.
    /// </summary>
    private bool CanRetry => _retries && !_produced && !_retried && _probe.CanReplay;

    /// <summary>
    /// Whether a deflate body behind a container header may be inflated without the
    /// header, once the other framing has failed as well before producing any output.
    /// </summary>
    private bool CanRetryBody => _retries && !_produced && _retried && !_retriedAfterTruncation && !_bodyRetried
        && _headerNamesDeflate && _probe.CanReplay;

    public override int Read(byte[] buffer, int offset, int count)
        => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer) {
        while (!buffer.IsEmpty && !_ended) {
            int read;
            try {
                // The catches below are tried in order and the first whose condition holds wins.
                // The truncation fallback must come before the body retry so that a failed retry
                // after an early end is reported as truncated.
                read = _inflater.Read(buffer);
            } catch (InvalidDataException invalid) when (CanRetry) {
                Retry(invalid.Message, truncated: false);
                continue;
            } catch (InvalidDataException) when (_retriedAfterTruncation && !_produced) {
                // The retry after an early end failed as well: the original framing is
                // restored and reported as truncated.
                _zlib = !_zlib;
                // Dropping the note keeps the report from announcing a framing that was abandoned.
                _retryNote = null;
                Truncated();
                _ended = true;
                return 0;
            } catch (InvalidDataException) when (CanRetryBody) {
                RetryBody();
                continue;
            } catch (InvalidDataException) when (_context.Lenient && _produced) {
                // Keep the data that decoded cleanly.
                Corrupt();
                _ended = true;
                return 0;
            }
            if (read > 0) {
                if (!_produced) {
                    _produced = true;
                    // From here on no retry is possible, so the recording is released and no
                    // longer grows.
                    _probe.StopRecording();
                    ReportRetry();
                }
                return read;
            }
            // A zero read once the input has run out counts as an early end. Empty input
            // (TotalRead zero) ends quietly with no output.
            if (_probe.HitEnd && _probe.TotalRead > 0) {
                // The data ended before its final block; the other framing may still
                // read it in full.
                if (CanRetry) {
                    Retry("the data ended before its final block", truncated: true);
                    continue;
                }
                // The framing note is reported before the truncation, which in strict mode throws.
                ReportRetry();
                Truncated();
            }
            ReportRetry();
            _ended = true;
        }
        return 0;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing) {
        if (disposing) {
            _inflater.Dispose();
            _probe.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Both inflaters leave their source open, so disposing one on a retry keeps the probe's
    /// wrapped stream usable.
    /// </summary>
    private static Stream Open(Stream source, bool zlib)
        => zlib ? new ZLibStream(source, CompressionMode.Decompress, leaveOpen: true)
            : new DeflateStream(source, CompressionMode.Decompress, leaveOpen: true);

    private void ReportRetry() {
        string note = _retryNote;
        if (note is not null) {
            _retryNote = null;
            _context.Report?.Invoke(PdfErrorCode.InvalidFilterData, note);
        }
    }

    /// <summary>
    /// Inflates the recording again with the other framing, followed by the rest of the
    /// live stream. No output has been produced yet, so nothing has to be skipped.
    /// </summary>
    private void Retry(string reason, bool truncated) {
        _retried = true;
        _retriedAfterTruncation = truncated;
        // The recording and the live stream must be taken out before the old probe is disposed, or
        // its Dispose would close the live stream.
        byte[] recorded = _probe.TakeRecorded();
        Stream live = _probe.DetachInner();
        _inflater.Dispose();
        _probe.Dispose();
        _zlib = !_zlib;
        Stream source = recorded.Length == 0 ? live : new PrefixedStream(recorded, live);
        // Recording continues only while a body-only retry could still follow, which needs a
        // deflate header and no early end.
        _probe = new EndProbeStream(source, record: _headerNamesDeflate && !truncated);
        _inflater = Open(_probe, _zlib);
        _retryNote = $"Flate data could not be inflated with the framing its first bytes suggest "
            + $"({reason}); decoded as {(_zlib ? "zlib" : "raw deflate")} instead.";
    }

    /// <summary>
    /// The body-only fallback: the two header bytes are dropped and the rest is inflated
    /// as raw deflate, without checking a checksum.
    /// </summary>
    private void RetryBody() {
        _bodyRetried = true;
        byte[] recorded = _probe.TakeRecorded();
        Stream live = _probe.DetachInner();
        _inflater.Dispose();
        _probe.Dispose();
        // This is set so that later notes mention the checksum, although the body below is
        // inflated as raw deflate.
        _zlib = true;
        // The recording starts with the two header bytes, which are dropped here. With nothing
        // recorded past them, only the live remainder is read.
        Stream source = recorded.Length > 2
            ? new PrefixedStream(recorded[2..], live) : live;
        // No recording is kept: this is the last fallback.
        _probe = new EndProbeStream(source, record: false);
        _inflater = new DeflateStream(_probe, CompressionMode.Decompress, leaveOpen: true);
        _retryNote = _headerLooksZlib
            ? "The Flate data does not match its zlib Adler-32 checksum or is damaged near its end; decoded without checking the checksum."
            : "The zlib header is damaged; decoded the data after it as raw deflate, without checking the checksum.";
    }

    private void Truncated() {
        string problem = _zlib
            ? "The Flate data ends before its final block or its Adler-32 checksum."
            : "The Flate data ends before its final block.";
        if (!_context.Lenient) {
            throw new PdfParseException(problem, PdfErrorCode.InvalidFilterData, -1L);
        }
        _context.Report?.Invoke(PdfErrorCode.InvalidFilterData, problem + " The decoded data may be incomplete.");
    }

    private void Corrupt() {
        string problem = _zlib
            ? "The Flate data is corrupt or its Adler-32 checksum does not match."
            : "The Flate data is corrupt.";
        _context.Report?.Invoke(PdfErrorCode.InvalidFilterData, problem + " The decoded data may be incomplete.");
    }

    /// <summary>Notices when the wrapped stream has been read to its end, so truncation is visible.</summary>
    internal sealed class EndProbeStream : Stream {
        private Stream _inner;
        private MemoryStream _recorded;

        public EndProbeStream(Stream inner, bool record) {
            _inner = inner;
            _recorded = record ? new MemoryStream() : null;
        }

        public bool HitEnd { get; private set; }
        public long TotalRead { get; private set; }
        /// <summary>Whether what was read so far is still recorded and the wrapped stream is still attached.</summary>
        public bool CanReplay => _recorded is not null && _inner is not null;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        /// <summary>
        /// Stops keeping the data, so every byte a long stream reads does not stay
        /// resident.
        /// </summary>
        public void StopRecording() => _recorded = null;

        /// <summary>Gives up the recording and returns what it holds; empty when it was disabled.</summary>
        public byte[] TakeRecorded() {
            byte[] bytes = _recorded?.ToArray() ?? [];
            _recorded = null;
            return bytes;
        }

        /// <summary>Releases the wrapped stream to a retry and stops reading it.</summary>
        public Stream DetachInner() {
            // Stream.Null stands in when the stream was already detached, so a second call reads
            // nothing.
            Stream inner = _inner ?? Null;
            _inner = null;
            return inner;
        }

        public override int Read(byte[] buffer, int offset, int count)
            => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> buffer) {
            // After detaching, this stream only reports its end and never touches the stream it
            // gave away.
            if (_inner is not { } inner) {
                return 0;
            }
            int read = inner.Read(buffer);
            if (read == 0) {
                // A zero read into an empty buffer does not signal the end.
                HitEnd |= !buffer.IsEmpty;
                return 0;
            }
            TotalRead += read;
            if (_recorded is not null) {
                // Past MaxReplayBytes (1,048,576 bytes) the whole recording is dropped, not cut
                // short, so CanReplay turns false.
                if (_recorded.Length + read > MaxReplayBytes) {
                    _recorded = null;
                } else {
                    _recorded.Write(buffer[..read]);
                }
            }
            return read;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing) {
            if (disposing) {
                _inner?.Dispose();
                _inner = null;
            }
            base.Dispose(disposing);
        }
    }
}
