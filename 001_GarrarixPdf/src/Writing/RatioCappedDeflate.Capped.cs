using System.Buffers.Binary;
using System.IO.Compression;

namespace Garrarix.Pdf.Writing;

internal static partial class RatioCappedDeflate
{
    /// <summary>
    /// Deflates the first <paramref name="compressed"/> bytes of <paramref name="data"/> and keeps
    /// the rest in stored blocks, so the output is long enough for the ratio the limits allow.
    /// </summary>
    private static byte[] Capped(ReadOnlySpan<byte> data, int compressed, CompressionLevel level)
    {
        compressed = Math.Clamp(compressed, 0, data.Length);
        using var output = new MemoryStream(data.Length - compressed + compressed / 2 + 64);
        output.WriteByte(0x78);
        output.WriteByte(0x9C);
        if (compressed > 0)
        {
            // The deflated part ends on a flush, not a final block, so stored blocks can follow it.
            var sink = new CutSink(output);
            using (var deflate = new DeflateStream(sink, level, leaveOpen: true))
            {
                deflate.Write(data[..compressed]);
                deflate.Flush();
                sink.Cut();
            }
        }

        var rest = data[compressed..];
        Span<byte> header = stackalloc byte[5];
        while (!rest.IsEmpty)
        {
            var length = Math.Min(StoredBlockBytes, rest.Length);
            // BFINAL 0, BTYPE 00 (stored), then LEN and its complement, little-endian.
            header[0] = 0;
            BinaryPrimitives.WriteUInt16LittleEndian(header[1..], (ushort)length);
            BinaryPrimitives.WriteUInt16LittleEndian(header[3..], (ushort)~length);
            output.Write(header);
            output.Write(rest[..length]);
            rest = rest[length..];
        }

        // The final, empty stored block, then the Adler-32 of all the data.
        output.Write([1, 0, 0, 0xFF, 0xFF]);
        Span<byte> adler = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(adler, Adler32(data));
        output.Write(adler);
        return output.ToArray();
    }
}
