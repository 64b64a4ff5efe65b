/*
 * Turns a PNG byte span into a PDF image with an optional soft mask, or null. DecodeCore walks the
 * chunks, keeping the header fields, the palette and transparency slices and all IDAT payloads
 * joined into one zlib stream. It then checks the header and inflates into a buffer of rows, each
 * prefixed by its filter byte, either directly or pass by pass through Deinterlace. Unfilter and
 * Paeth undo the row filters in place. ToImage then reads samples with Sample and Scale into 8-bit
 * gray or RGB plus alpha, which CreateImage wraps.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using Garrarix.Pdf.Fonts.OpenType;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Fonts.Color;

/// <summary>
/// A tiny PNG decoder for color bitmap glyph payloads. It accepts every color depth and color
/// type, plain or Adam7-interlaced, returning null for invalid input so the caller can render
/// the outline instead.
/// </summary>
internal static class PngBitmap
{
    /// <summary>The largest width or height of a font strike sanely supportable.</summary>
    internal const int MaxSide = 4096;

    /// <summary>The eight bytes every PNG file starts with.</summary>
    private static ReadOnlySpan<byte> Signature => new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };

    /// <summary>Decodes a PNG image without trusting its declared dimensions or chunk lengths.</summary>
    /// <param name="png">The PNG file.</param>
    /// <param name="maxPixels">The largest accepted pixel count.</param>
    public static PdfImageXObject? Decode(ReadOnlySpan<byte> png, long maxPixels = long.MaxValue)
    {
        // A short inflated stream makes ReadExactly throw EndOfStreamException, which is an
        // IOException, and an unknown row filter throws InvalidDataException; both become null
        // here, while any other exception still propagates.
        try { return DecodeCore(png, maxPixels); }
        catch (Exception ex) when (ex is IOException or InvalidDataException) { return null; }
    }

    private static PdfImageXObject? DecodeCore(ReadOnlySpan<byte> png, long maxPixels)
    {
        // 33 bytes is the signature plus the smallest possible IHDR chunk: 12 bytes of framing and
        // 13 of data.
        if (png.Length < 33 || !png[..8].SequenceEqual(Signature)) return null;
        int width = 0, height = 0, depth = 0, colorType = -1;
        var interlaced = false;
        ReadOnlySpan<byte> palette = default, transparency = default;
        using var inflate = new MemoryStream();
        // Each chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, so i advances
        // by 12 + length; the CRC is stepped over.
        for (int i = 8; i + 8 <= png.Length;)
        {
            var length = BigEndian.Offset32(png, i);
            var type = BigEndian.Tag(png, i + 4);
            var data = BigEndian.Slice(png, i + 8, length);
            i += 12 + length;
            switch (type)
            {
                case "IHDR":
                    BigEndian.Check(data, 0, 13);
                    width = BigEndian.Offset32(data, 0);
                    height = BigEndian.Offset32(data, 4);
                    depth = data[8];
                    colorType = data[9];
                    if (data[12] > 1) return null;                   // an unknown interlace method
                    interlaced = data[12] == 1;
                    break;
                // Palette and transparency stay slices of the input span, and a later chunk of the
                // same type replaces an earlier one.
                case "PLTE": palette = data; break;
                case "tRNS": transparency = data; break;
                // IDAT payloads are appended in file order because together they form a single
                // zlib stream.
                case "IDAT": inflate.Write(data); break;
                case "IEND": i = png.Length; break;
            }
        }
        // Color type 0 is gray, 2 RGB, 3 palette indices, 4 gray plus alpha and 6 RGBA; any other
        // type yields 0 channels and is rejected below.
        int channels = colorType switch { 0 => 1, 3 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
        // Palette images need depth 8 or less and at least one three-byte entry, true-color and
        // alpha types need 8 or 16 bits, and only gray accepts every depth.
        if (channels == 0 || width is <= 0 or > MaxSide || height is <= 0 or > MaxSide
            || depth is not (1 or 2 or 4 or 8 or 16)
            || (colorType == 3 && (depth > 8 || palette.Length < 3))
            || colorType is 2 or 4 or 6 && depth < 8
            || (long)width * height > maxPixels)
            return null;
        // Example: a 5-pixel-wide 2-bit gray row has bits 2, stride (10 + 7) / 8 = 2 and bpp 1.
        // For 16-bit RGBA, bits is 64 and bpp is 8. bpp is the byte distance the filters use to
        // find the left neighbour.
        int bits = channels * depth, stride = (width * bits + 7) / 8, bpp = Math.Max(1, bits / 8);
        // The extra byte per row holds the filter type. For interlaced images these bytes stay
        // zero, and the sub-byte pixel copy relies on the zeroed buffer.
        var raw = new byte[(long)(stride + 1) * height];
        // Writing left the stream at its end, so it must be rewound before zlib reads it.
        inflate.Position = 0;
        using (var zlib = new ZLibStream(inflate, CompressionMode.Decompress))
        {
            if (interlaced) Deinterlace(zlib, raw, width, height, stride, bits, bpp);
            else { zlib.ReadExactly(raw); Unfilter(raw, 0, stride, height, bpp); }
        }
        // The palette and transparency slices still point into the input span, which outlives this
        // call.
        return ToImage(raw, width, height, stride, depth, colorType, palette, transparency);
    }

    /// <summary>The image origin and the step for each of the seven Adam7 passes.</summary>
    private static ReadOnlySpan<byte> Adam7 => new byte[]
    {
        0, 0, 8, 8,   // x, y, x step, y step for each pass
        4, 0, 8, 8, 0, 4, 4, 8, 2, 0, 4, 4, 0, 2, 2, 4, 1, 0, 2, 2, 0, 1, 1, 2,
    };

    /// <summary>Inflates the seven interlaced passes and scatters their pixels back together.</summary>
    private static void Deinterlace(Stream inflate, byte[] raw, int width, int height, int stride, int bits, int bpp)
    {
        ReadOnlySpan<byte> pass = Adam7;
        for (int p = 0; p < 7; p++)
        {
            var originX = pass[4 * p];
            var originY = pass[4 * p + 1];
            var stepX = pass[4 * p + 2];
            var stepY = pass[4 * p + 3];
            // This is a ceiling division. For width 5 and pass 2 (origin 4, step 8) it gives (5 -
            // 4 + 7) / 8 = 1 column. For width 3 it gives 0, and the pass is skipped because it
            // adds no bytes to the stream.
            var passWidth = (width - originX + stepX - 1) / stepX;
            var passHeight = (height - originY + stepY - 1) / stepY;
            if (passWidth <= 0 || passHeight <= 0) continue;
            var passStride = (passWidth * bits + 7) / 8;
            // Each pass is a separate small image with its own filter bytes, so it is unfiltered
            // before scattering and its up neighbour is the pass's previous row.
            var pixels = new byte[(long)(passStride + 1) * passHeight];
            inflate.ReadExactly(pixels);
            Unfilter(pixels, 0, passStride, passHeight, bpp);
            for (int y = 0; y < passHeight; y++)
            {
                var passRow = y * (passStride + 1) + 1;
                // Pass row y lands on image row originY + y * stepY, and the + 1 skips that row's
                // filter byte.
                var row = (originY + y * stepY) * (stride + 1) + 1;
                for (int x = 0; x < passWidth; x++)
                    CopyPixel(pixels, passRow, x, raw, row, originX + x * stepX, bits);
            }
        }
    }

    private static void CopyPixel(byte[] source, int sourceRow, int sourceX, byte[] target, int targetRow, int targetX, int bits)
    {
        if (bits >= 8)
        {
            var bytes = bits / 8;     // bit depths below 8 never span a byte boundary
            Array.Copy(source, sourceRow + sourceX * bytes, target, targetRow + targetX * bytes, bytes);
        }
        else
        {
            // Sub-byte pixels are packed from the most significant bit. For bits 2 and x 3, the
            // byte is 3 * 2 / 8 = 0 and the shift is 8 - 2 - 6 = 0, so the pixel is the lowest two
            // bits.
            int mask = (1 << bits) - 1;
            int value = (source[sourceRow + sourceX * bits / 8] >> (8 - bits - sourceX * bits % 8)) & mask;
            // OR only works because the target byte starts as zero and each pixel position is
            // written once.
            target[targetRow + targetX * bits / 8] |= (byte)(value << (8 - bits - targetX * bits % 8));
        }
    }

    private static void Unfilter(byte[] raw, int start, int stride, int height, int bpp)
    {
        for (int row = 0; row < height; row++)
        {
            // i is the first data byte of the row and above the matching byte one row up. above is
            // negative on row 0, but the row == 0 guards keep it from being read.
            var i = start + row * (stride + 1) + 1;
            var above = i - stride - 1;
            var filter = raw[i - 1];
            for (int x = 0; x < stride; x++)
            {
                // Filtering in place is correct because left and up bytes were already
                // reconstructed earlier in this loop.
                var left = x < bpp ? (byte)0 : raw[i + x - bpp];
                var up = row == 0 ? (byte)0 : raw[above + x];
                var upperLeft = row == 0 || x < bpp ? (byte)0 : raw[above + x - bpp];
                raw[i + x] = filter switch
                {
                    0 => raw[i + x],
                    1 => (byte)(raw[i + x] + left),
                    2 => (byte)(raw[i + x] + up),
                    3 => (byte)(raw[i + x] + ((left + up) / 2)),
                    4 => (byte)(raw[i + x] + Paeth(left, up, upperLeft)),
                    _ => throw new InvalidDataException($"A PNG row uses the unknown filter {filter}."),
                };
            }
        }
    }

    private static int Paeth(int a, int b, int c)
    {
        // The prediction picks whichever neighbour is nearest to a + b - c, with ties going to a,
        // then b. Example: a 10, b 20, c 15 gives p 15 and distances 5, 5, 0, so c wins.
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    private static PdfImageXObject ToImage(byte[] raw, int width, int height, int stride,
        int depth, int colorType, ReadOnlySpan<byte> palette, ReadOnlySpan<byte> transparency)
    {
        bool gray = colorType is 0 or 4;
        // Palette images are expanded to RGB, so only types 0 and 4 stay single-channel.
        var color = new byte[width * height * (gray ? 1 : 3)];
        var alpha = new byte[width * height];
        var hasAlpha = false;
        // maxInput is used only to stretch sub-byte samples. For example, at depth 2 the value 1
        // scales to 1 * 255 / 3 = 85.
        int maxInput = (1 << Math.Min(depth, 8)) - 1;
        // The gray key is compared with the unscaled sample, matching tRNS, which stores it at the
        // image's own depth. -1 can never match a sample.
        int keyGray = colorType == 0 && transparency.Length >= 2 ? BigEndian.U16(transparency, 0) : -1;
        var keyColor = colorType == 2 && transparency.Length >= 6
            ? (R: BigEndian.U16(transparency, 0), G: BigEndian.U16(transparency, 2), B: BigEndian.U16(transparency, 4))
            : (R: (ushort)0, G: (ushort)0, B: (ushort)0);
        // A separate flag keeps the zeroed default key from making every black pixel transparent.
        var hasKey = colorType == 2 && transparency.Length >= 6;
        for (int y = 0; y < height; y++)
        {
            int row = y * (stride + 1) + 1;
            for (int x = 0; x < width; x++)
            {
                int index = y * width + x;
                byte a = 255;
                switch (colorType)
                {
                    case 0:
                        int g = Sample(raw, row, x, depth);
                        color[index] = Scale(g, depth, maxInput);
                        if (g == keyGray) a = 0;
                        break;
                    case 3:
                        int entry = Sample(raw, row, x, depth);
                        int p = 3 * entry;
                        // An index past the palette leaves the pixel black, and palette indices
                        // without a tRNS entry are opaque.
                        if (p + 2 < palette.Length)
                        {
                            color[3 * index] = palette[p];
                            color[3 * index + 1] = palette[p + 1];
                            color[3 * index + 2] = palette[p + 2];
                        }
                        a = entry < transparency.Length ? transparency[entry] : (byte)255;
                        break;
                    case 4:
                        color[index] = Scale(Sample(raw, row, 2 * x, depth), depth, maxInput);
                        a = Scale(Sample(raw, row, 2 * x + 1, depth), depth, maxInput);
                        break;
                    default:
                        int pixel = colorType == 6 ? 4 : 3;
                        int r = Sample(raw, row, pixel * x, depth);
                        int gr = Sample(raw, row, pixel * x + 1, depth);
                        int b = Sample(raw, row, pixel * x + 2, depth);
                        color[3 * index] = Scale(r, depth, maxInput);
                        color[3 * index + 1] = Scale(gr, depth, maxInput);
                        color[3 * index + 2] = Scale(b, depth, maxInput);
                        if (colorType == 6) a = Scale(Sample(raw, row, pixel * x + 3, depth), depth, maxInput);
                        else if (hasKey && r == keyColor.R && gr == keyColor.G && b == keyColor.B) a = 0;
                        break;
                }
                alpha[index] = a;
                hasAlpha |= a != 255;
            }
        }
        // A soft mask is attached only when some pixel is not fully opaque.
        return CreateImage(width, height, gray, color, hasAlpha ? alpha : null);
    }

    /// <summary>Builds an XObject from decoded color and alpha samples.</summary>
    internal static PdfImageXObject CreateImage(int width, int height, bool gray, byte[] color, byte[]? alpha)
    {
        // This is also used by RawBitmap for BGRA glyphs, and it always stores 8-bit samples.
        var image = PdfImageXObject.FromSamples(width, height, gray ? DeviceColorSpace.Gray : DeviceColorSpace.Rgb, 8, color);
        // Color emoji are bitmaps scaled to the glyph size: interpolation keeps the rendering smooth.
        image.Interpolate = true;
        if (alpha is not null)
            image.SoftMask = PdfImageXObject.FromSamples(width, height, DeviceColorSpace.Gray, 8, alpha);
        return image;
    }

    /// <summary>
    /// 16-bit samples are big-endian. Depths below 8 use the same most-significant-bit-first
    /// packing as CopyPixel.
    /// </summary>
    private static int Sample(byte[] raw, int row, int index, int depth) => depth switch
    {
        8 => raw[row + index],
        16 => (raw[row + 2 * index] << 8) | raw[row + 2 * index + 1],
        _ => (raw[row + index * depth / 8] >> (8 - depth - index * depth % 8)) & ((1 << depth) - 1),
    };

    /// <summary>
    /// 16-bit values keep their high byte, so 0xABCD becomes 0xAB. 8-bit values pass through
    /// unchanged.
    /// </summary>
    private static byte Scale(int value, int depth, int max) => depth switch
    {
        8 => (byte)value,
        16 => (byte)(value >> 8),
        _ => (byte)(value * 255 / max),
    };
}
