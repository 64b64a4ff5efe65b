/*
 * Builds tiny PNG, TIFF and GIF files by hand and decodes each through its codec. The frames are
 * then converted to image XObjects and drawn on one canvas. A JPEG is also encoded and decoded
 * back. The helpers write the container bytes directly: PNG chunks with their CRC-32, a
 * single-strip little-endian TIFF directory, and a fixed GIF byte array. Damaged or oversized
 * input must throw rather than decode.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Imaging.Codecs;
using Garrarix.Pdf.Objects;

namespace GarrarixPdf.Tests.Graphics;

/// <summary>
/// Job 4: PNG, JPEG, TIFF and GIF files decoded into image XObjects and drawn, and a JPEG
/// encoded. The images are made here, each a few pixels.
/// </summary>
public class ImageTests
{
    /// <summary>
    /// RGB triples that serve both as expected samples and as pixel data; CopyTo only reads them.
    /// </summary>
    private static readonly byte[] Red = [255, 0, 0], Blue = [0, 0, 255];

    [Fact]
    public void ImagesOfEachFormatBecomeXObjectsAndAreDrawn()
    {
        var png = PngCodec.Instance.Decode(Png(), ImageDecodeOptions.Default)[0];
        var tiff = TiffCodec.Instance.Decode(Tiff(), ImageDecodeOptions.Default)[0];
        var gif = GifCodec.Instance.Decode(Gif(), ImageDecodeOptions.Default)[0];

        // PNG and TIFF keep their two pixels, red then blue.
        Assert.Equal([.. Red, .. Blue], png.Samples.ToArray());
        Assert.Equal([.. Red, .. Blue], tiff.Samples.ToArray());
        // The GIF's second pixel is its transparent index: the frame gets an alpha channel.
        Assert.Equal(Red, gif.Samples[..3].ToArray());
        // Alpha 255 keeps the red pixel opaque, and 0 marks the transparent one.
        Assert.Equal([255, 0], gif.Alpha.ToArray());

        var canvas = new PdfCanvas();
        foreach (var frame in new[] { png, tiff, gif })
        {
            var image = ImageConverter.Convert(frame, PdfImageOptions.Default);
            Assert.Equal(2, image.Width);
            canvas.DrawImage(image, 0, 0, 20, 10);
        }
        var content = System.Text.Encoding.ASCII.GetString(canvas.Content.Span);
        // Splitting on " Do" gives one more piece than there are occurrences, so this counts the
        // three draws; each image also adds its own resource.
        Assert.Equal(3, content.Split(" Do").Length - 1);
        Assert.Equal(3, canvas.Resources.Count);
    }

    [Fact]
    public void JpegIsEncodedAndReadBack()
    {
        // A 16 × 16 frame, left half red and right half blue.
        var samples = new byte[16 * 16 * 3];
        // Pixel i sits in column i % 16; columns below 8 get red and the rest blue, three bytes
        // per pixel starting at i * 3.
        for (var i = 0; i < 256; i++) (i % 16 < 8 ? Red : Blue).CopyTo(samples, i * 3);
        var frame = new ImageFrame(16, 16, ImagePixelFormat.Rgb, 8, samples);

        var jpeg = JpegEncoder.Encode(frame, 90);
        var read = JpegCodec.Instance.Decode(jpeg, ImageDecodeOptions.Default)[0];

        // Baseline JPEG passes through as DCTDecode, and decodes close to what was encoded.
        Assert.True(JpegCodec.Instance.CanDecode(jpeg));
        Assert.Equal(PdfName.DCTDecode, read.Passthrough!.Filter);
        var decoded = read.Samples.Span;
        // JPEG is lossy, so the test checks ranges. Pixel 0 must be mostly red with little blue,
        // and pixel 15, the last in the first row, mostly blue at byte 15 * 3 + 2.
        Assert.InRange(decoded[0], 200, 255);
        Assert.InRange(decoded[2], 0, 60);
        Assert.InRange(decoded[15 * 3 + 2], 200, 255);
        Assert.Equal(PdfName.DCTDecode, JpegEncoder.ToXObject(frame).Filter);
    }

    [Fact]
    public void DamagedImagesAreRefused()
    {
        var png = Png();
        Assert.Throws<InvalidDataException>(() => GifCodec.Instance.Decode(Gif()[..20], ImageDecodeOptions.Default));
        // The signature and IHDR chunk take 8 + 25 = 33 bytes, so a cut at 40 ends inside the IDAT
        // chunk.
        Assert.ThrowsAny<Exception>(() => PngCodec.Instance.Decode(png[..40], ImageDecodeOptions.Default));
        // A size past the pixel limit is refused before anything is decoded.
        Assert.ThrowsAny<Exception>(() => PngCodec.Instance.Decode(png, ImageDecodeOptions.Default with { MaxPixels = 1 }));
    }

    private static byte[] Png()
    {
        var stream = new MemoryStream();
        stream.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, 2);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), 1);
        header[8] = 8; // bit depth
        header[9] = 2; // RGB
        Chunk(stream, "IHDR", header);
        var raw = new MemoryStream();
        // The zlib stream must be disposed before raw is read so its compressed data is complete;
        // leaveOpen keeps raw usable after that.
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
        {
            // The leading 0 is the scanline's filter type (none), followed by the two RGB pixels.
            z.Write([0, .. Red, .. Blue]);
        }
        Chunk(stream, "IDAT", raw.ToArray());
        Chunk(stream, "IEND", []);
        return stream.ToArray();
    }

    private static void Chunk(Stream stream, string type, byte[] data)
    {
        Span<byte> length = stackalloc byte[4];
        // The length field counts only the data. The CRC that follows covers the type and the
        // data, and it reuses the same four-byte buffer.
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        stream.Write(length);
        byte[] typed = [.. System.Text.Encoding.ASCII.GetBytes(type), .. data];
        stream.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(length, Crc32(typed));
        stream.Write(length);
    }

    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            // Bitwise CRC-32 with the reflected polynomial, started at all ones and inverted at
            // the end, as PNG chunks require.
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }

    /// <summary>A 2 × 1 uncompressed RGB TIFF, little-endian.</summary>
    private static byte[] Tiff()
    {
        var data = new byte[256];
        "II*\0"u8.CopyTo(data);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4), 8);
        (ushort Tag, ushort Type, uint Count, uint Value)[] entries =
        [
            (256, 3, 1, 2), (257, 3, 1, 1), (258, 3, 3, 200), (259, 3, 1, 1), (262, 3, 1, 2),
            (273, 4, 1, 220), (277, 3, 1, 3), (278, 3, 1, 1), (279, 4, 1, 6),
        ];
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(8), (ushort)entries.Length);
        for (var i = 0; i < entries.Length; i++)
        {
            // Entries are 12 bytes each and start after the 8-byte header and the 2-byte entry
            // count.
            var at = 10 + i * 12;
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(at), entries[i].Tag);
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(at + 2), entries[i].Type);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(at + 4), entries[i].Count);
            // A single 16-bit value goes in the first two bytes of the value field. Anything else
            // is written as 32 bits, such as offset 200 for the three bits-per-sample values and
            // 220 for the six pixel bytes.
            if (entries[i].Type == 3 && entries[i].Count == 1)
                BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(at + 8), (ushort)entries[i].Value);
            else
                BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(at + 8), entries[i].Value);
        }
        // The next-directory offset after the entries stays 0. Bits per sample: 8, 8, 8.
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(200), 8);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(202), 8);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(204), 8);
        // The single strip holds red then blue at offset 220, six bytes, as the entries pointing
        // there state.
        Red.CopyTo(data, 220);
        Blue.CopyTo(data, 223);
        return data;
    }

    /// <summary>A 2 × 1 GIF: a red pixel and one of the transparent index, LZW-coded by hand.</summary>
    private static byte[] Gif() =>
    [
        .. "GIF89a"u8, 2, 0, 1, 0, 0x80, 0, 0, 255, 0, 0, 0, 0, 255,
        0x21, 0xF9, 4, 1, 0, 0, 1, 0,
        0x2C, 0, 0, 0, 0, 2, 0, 1, 0, 0,
        2, 2, 0x44, 0x0A, 0,
        0x3B,
    ];
}
