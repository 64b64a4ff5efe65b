/*
 * Builds complete PNG byte arrays from raw interleaved samples, and also exposes the chunk-level
 * pieces so callers can assemble PNGs themselves. Encode validates its input, then writes the
 * signature, an IHDR header, an optional zlib-compressed iCCP colour profile, a single IDAT
 * holding every scanline, and IEND, in that order. Every chunk passes through WriteChunk, which
 * appends a CRC32 computed from a lookup table built once at class load.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace Garrarix.Pdf.Imaging.Codecs;

/// <summary>Writes PNG files without third-party image dependencies.</summary>
internal static class PngWriter
{
    /// <summary>
    /// Filled once during static initialisation, so every CRC call shares the same 256-entry table.
    /// </summary>
    private static readonly uint[] CrcTable = BuildCrcTable();
    /// <summary>
    /// These are the PNG IHDR colour-type codes for the supported layouts.
    /// </summary>
    internal const byte Gray = 0;
    internal const byte Rgb = 2;
    internal const byte GrayAlpha = 4;
    internal const byte Rgba = 6;

    /// <summary>Writes 8-bit or 16-bit grayscale, grayscale-alpha, RGB, or RGBA pixels in big-endian row-major order.</summary>
    public static byte[] Encode(ReadOnlySpan<byte> pixels, int width, int height, int channels, int bitDepth = 8, ReadOnlySpan<byte> iccProfile = default, CompressionLevel compression = CompressionLevel.Fastest)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(channels, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(channels, 4);
        if (bitDepth != 8 && bitDepth != 16) throw new ArgumentOutOfRangeException(nameof(bitDepth), bitDepth, "The bit depth must be 8 or 16.");
        ArgumentOutOfRangeException.ThrowIfNegative(width);
        ArgumentOutOfRangeException.ThrowIfNegative(height);
        // The product is computed in long so large dimensions cannot overflow int; for example,
        // 2×3 pixels × 3 channels × 2 bytes requires at least 36 bytes.
        ArgumentOutOfRangeException.ThrowIfLessThan((long)pixels.Length, (long)width * height * channels * (bitDepth / 8), nameof(pixels));
        using var stream = new MemoryStream();
        WriteSignature(stream);
        // Maps channels 1, 2, 3 and 4 to colour types 0, 4, 2 and 6; the range checks above
        // guarantee the default arm is only reached for 4.
        WriteHeader(stream, width, height, bitDepth, channels switch { 1 => Gray, 2 => GrayAlpha, 3 => Rgb, _ => Rgba });
        if (!iccProfile.IsEmpty)
        {
            using var profile = new MemoryStream();
            // Keyword, its null terminator, then compression method 0, followed by the deflated
            // profile.
            profile.Write("ICC profile\0\0"u8);
            // Disposing the zlib stream flushes its trailer, and leaveOpen keeps the profile
            // buffer readable afterwards.
            using (var z = new ZLibStream(profile, CompressionLevel.Fastest, leaveOpen: true)) z.Write(iccProfile);
            // The buffer is bounded by Length because GetBuffer can return spare capacity beyond
            // the written bytes.
            WriteChunk(stream, "iCCP"u8, profile.GetBuffer().AsSpan(0, (int)profile.Length));
        }
        using var data = new MemoryStream();
        using (var z = new ZLibStream(data, compression, leaveOpen: true))
        {
            int row = width * channels * (bitDepth / 8);
            // Each scanline gets a leading filter byte 0 (no filtering); a 4-pixel RGB 8-bit row
            // is therefore 12 sample bytes plus 1.
            for (var y = 0; y < height; y++) { z.WriteByte(0); z.Write(pixels.Slice(y * row, row)); }
        }
        // The compressor has been disposed by this point, so the IDAT holds the full zlib stream.
        WriteChunk(stream, "IDAT"u8, data.GetBuffer().AsSpan(0, (int)data.Length));
        WriteEnd(stream);
        return stream.ToArray();
    }

    /// <summary>Writes the PNG signature bytes.</summary>
    internal static void WriteSignature(Stream output) => output.Write([137, 80, 78, 71, 13, 10, 26, 10]);
    /// <summary>Writes an IHDR chunk with the given sample depth and colour type.</summary>
    internal static void WriteHeader(Stream output, int width, int height, int bitDepth, byte colourType)
    {
        Span<byte> header = stackalloc byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header[4..], height);
        header[8] = (byte)bitDepth;
        header[9] = colourType;
        WriteChunk(output, "IHDR"u8, header);
    }
    /// <summary>Writes already-filtered scanlines as a zlib-wrapped IDAT chunk.</summary>
    internal static void WriteImageData(Stream output, ReadOnlySpan<byte> filteredRows, CompressionLevel compression)
    {
        using var data = new MemoryStream();
        // Input rows must already carry their own filter-type bytes, because nothing is inserted
        // here.
        using (var z = new ZLibStream(data, compression, leaveOpen: true)) z.Write(filteredRows);
        WriteChunk(output, "IDAT"u8, data.GetBuffer().AsSpan(0, (int)data.Length));
    }
    /// <summary>Writes the final empty IEND chunk.</summary>
    internal static void WriteEnd(Stream output) => WriteChunk(output, "IEND"u8, default);
    /// <summary>Writes a big-endian length, chunk type, payload, and final CRC32.</summary>
    internal static void WriteChunk(Stream output, ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        output.Write(length);
        output.Write(type);
        output.Write(data);
        // The CRC covers the type and payload but not the length field, and starts from and ends
        // with an all-ones XOR.
        var crc = UpdateCrc(UpdateCrc(0xFFFFFFFF, type), data) ^ 0xFFFFFFFF;
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, unchecked((uint)crc));
        output.Write(bytes);
    }
    /// <summary>Computes the CRC32 value required at the end of each PNG chunk.</summary>
    internal static uint Crc32(ReadOnlySpan<byte> data) => UpdateCrc(0xFFFFFFFF, data) ^ 0xFFFFFFFF;

    /// <summary>Updates a pre-conditioned CRC32 accumulator using one lookup per byte.</summary>
    internal static uint UpdateCrc(uint crc, ReadOnlySpan<byte> data)
    {
        // Uses the reflected form: the low byte of the accumulator, mixed with the input byte,
        // indexes the table.
        foreach (var value in data) crc = CrcTable[(crc ^ value) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    /// <summary>Builds the PNG-polynomial CRC32 lookup table.</summary>
    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var value = i;
            // Eight shift-and-conditional-XOR steps with the reflected CRC-32 polynomial give each
            // byte value's table entry.
            for (var bit = 0; bit < 8; bit++) value = (value & 1) != 0 ? 0xEDB88320u ^ (value >> 1) : value >> 1;
            table[i] = value;
        }
        return table;
    }
}
