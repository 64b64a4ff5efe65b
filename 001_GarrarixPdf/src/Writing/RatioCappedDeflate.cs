using System.Buffers.Binary;
using System.IO.Compression;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Writing;

/// <summary>
/// Deflates stream data without producing output whose decompression ratio the limits refuse.
/// </summary>
/// <remarks>
/// <para>
/// The ratio allowed is the lesser of the given limits' and <see cref="PdfLimits.Default"/>'s
/// <c>MaxDecompressionRatio</c>, and at least 1. Output that would exceed it is padded with
/// empty stored blocks, or partly left uncompressed, plus a margin.
/// </para>
/// </remarks>
internal static partial class RatioCappedDeflate
{
    /// <summary>
    /// The most bytes one stored block holds.
    /// </summary>
    private const int StoredBlockBytes = 65_535;
    /// <summary>
    /// Bytes added above the bare minimum, so the padded output stays clear of the ratio limit.
    /// </summary>
    private const int Margin = 1024;

    /// <summary>
    /// Tries plain zlib first and falls back only when the limits refuse the result.
    /// </summary>
    public static byte[] Compress(ReadOnlySpan<byte> data, CompressionLevel level, PdfLimits limits)
    {
        var compressed = Zlib(data, level);
        if (limits.AllowsCompression(data.Length, compressed.Length))
        {
            return compressed;
        }

        // For example, limits of 100 and a default of 200 give 100. A limit of 0 or less gives 1.
        var ratio = Math.Max(1, Math.Min(limits.MaxDecompressionRatio, PdfLimits.Default.MaxDecompressionRatio));
        // For example, 1 000 000 bytes at ratio 100 give 11 024, so 988 976 is passed on. For 500
        // bytes, padding is capped at 500, so 0 is passed on.
        var padding = (int)Math.Min(data.Length, (long)data.Length / ratio + Margin);
        return Capped(data, data.Length - padding, level);
    }

    private static byte[] Zlib(ReadOnlySpan<byte> data, CompressionLevel level)
    {
        // This is only a capacity hint.
        using var compressed = new MemoryStream(data.Length / 2 + 16);
        // Disposing the ZLibStream before ToArray writes the final block and checksum. leaveOpen
        // keeps the MemoryStream readable.
        using (var zlib = new ZLibStream(compressed, level, leaveOpen: true))
        {
            zlib.Write(data);
        }

        return compressed.ToArray();
    }

    /// <summary>
    /// Returns a write-only zlib stream over <paramref name="output"/>. On dispose, if the
    /// compressed output would exceed the ratio the limits allow, it is padded with empty
    /// stored blocks before the final block and the checksum.
    /// </summary>
    public static Stream CreateStream(Stream output, CompressionLevel level, PdfLimits limits) =>
        new CappedStream(output, level, limits);

    private sealed class CappedStream : Stream
    {
        private readonly Stream _output;
        private readonly PdfLimits _limits;
        private readonly CutSink _sink;
        private readonly DeflateStream _deflate;
        private long _decoded;
        private bool _finished;
        private uint _adler = 1; // zlib checks the decompressed bytes, not the deflate's

        /// <summary>
        /// Writes the zlib header itself and uses a raw DeflateStream, so the padding and trailer
        /// can be written here.
        /// </summary>
        public CappedStream(Stream output, CompressionLevel level, PdfLimits limits)
        {
            _output = output;
            _limits = limits;
            // The header value 0x789C (30876) is a multiple of 31, which the zlib header check
            // requires.
            output.WriteByte(0x78); _output.WriteByte(0x9C); // zlib, default window, "no preset dictionary"
            _sink = new CutSink(output);
            _deflate = new DeflateStream(_sink, level, leaveOpen: true);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        /// <summary>
        /// After disposal, Write throws ObjectDisposedException.
        /// </summary>
        public override bool CanWrite => !_finished;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            ObjectDisposedException.ThrowIf(_finished, this);
            // The checksum runs over the uncompressed input and carries across writes.
            _adler = RatioCappedDeflate.Adler32(_adler, buffer);
            _decoded += buffer.Length;
            _deflate.Write(buffer);
        }

        /// <remarks>
        /// A no-op: the deflate is flushed only when the stream is disposed.
        /// </remarks>
        public override void Flush() { }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>One empty, non-final stored block.</summary>
        private static ReadOnlySpan<byte> EmptyBlock => [0, 0, 0, 0xFF, 0xFF];

        protected override void Dispose(bool disposing)
        {
            // A second Dispose, or a call without disposing, writes nothing more.
            if (!disposing || _finished)
            {
                base.Dispose(disposing);
                return;
            }

            _finished = true;
            // Flush pushes out all pending data without ending the deflate data with a final
            // block.
            _deflate.Flush();
            // Cut comes first, so the final block written by Dispose never reaches the output.
            // This stream writes its own final block.
            _sink.Cut();
            _deflate.Dispose();

            // The final block counted here is the same 5 bytes as EmptyBlock.
            var outputLength = 2 + _sink.Written + EmptyBlock.Length + 4; // header, blocks, adler
            if (!_limits.AllowsCompression(_decoded, outputLength))
            {
                // Pad with empty stored blocks until the output is long enough for the allowed
                // ratio, plus the margin.
                var ratio = Math.Max(1, Math.Min(_limits.MaxDecompressionRatio, PdfLimits.Default.MaxDecompressionRatio));
                // For example, 10 000 000 decoded bytes at ratio 100 need 101 024 bytes, minus
                // outputLength.
                var missing = _decoded / ratio + Margin - outputLength;
                // Rounds up to whole 5-byte blocks, so 12 missing bytes give 3 blocks. If nothing
                // is missing, no block is written.
                for (var blocks = (missing + EmptyBlock.Length - 1) / EmptyBlock.Length; blocks > 0; blocks--)
                {
                    _output.Write(EmptyBlock);
                }
            }

            // BFINAL is set, LEN is 0 and NLEN is 0xFFFF. This block ends the deflate data.
            _output.Write(new byte[] { 1, 0, 0, 0xFF, 0xFF }); // final stored block, len 0
            Span<byte> adler = stackalloc byte[4];
            // zlib stores the Adler-32 big-endian.
            BinaryPrimitives.WriteUInt32BigEndian(adler, _adler);
            _output.Write(adler);

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Passes through until <see cref="Cut"/>, then discards everything.
    /// <see cref="Written"/> counts the bytes passed through.
    /// </summary>
    private sealed class CutSink(Stream output) : Stream
    {
        private readonly Stream _output = output;
        private bool _cut;

        public long Written { get; private set; }

        public void Cut() => _cut = true;

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => Written;
        public override long Position { get => Written; set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // After Cut, writes are dropped and not counted.
            if (_cut)
            {
                return;
            }

            Written += buffer.Length;
            _output.Write(buffer);
        }

        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>
    /// Empty data gives 1.
    /// </summary>
    internal static uint Adler32(ReadOnlySpan<byte> data) => Adler32(1, data);

    /// <summary>
    /// Continues an Adler-32 from a previous value; 1 starts a fresh checksum, so hashing
    /// [A] then [B] equals hashing A+B at once.
    /// </summary>
    internal static uint Adler32(uint adler, ReadOnlySpan<byte> data)
    {
        // The largest prime below 65536.
        const uint Modulus = 65521;

        // 5552 bytes is the most that fit before the sums must be reduced (zlib's own chunk).
        var a = adler & 0xFFFF;
        // The previous value holds a in its low half and b in its high half.
        var b = adler >> 16;
        while (!data.IsEmpty)
        {
            var chunk = data[..Math.Min(5552, data.Length)];
            foreach (var @byte in chunk)
            {
                a += @byte;
                b += a;
            }

            // Reducing after every chunk keeps both sums below 2^32.
            a %= Modulus;
            b %= Modulus;
            data = data[chunk.Length..];
        }

        // For example, "a" (0x61) gives a = 98 and b = 98, so the result is 0x00620062.
        return (b << 16) | a;
    }
}
