using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Fonts.Color;

/// <summary>
/// A decoded font bitmap. Raw glyph rasters may be in any of the one-, two-, four- or eight-bit
/// grayscale depths or 32-bit premultiplied BGRA; <c>IsCoverage</c> flags the grayscale ones,
/// which are anti-aliasing coverage masks to be filled with the text color.
/// </summary>
internal sealed record DecodedBitmap(PdfImageXObject Image, bool IsCoverage);

/// <summary>Decodes raw glyph rasters and rejects structures whose declared size exceeds their data.</summary>
internal static class RawBitmap
{
    /// <summary>
    /// Decodes a raw glyph bitmap whose rows are either packed bit by bit or padded to whole bytes.
    /// </summary>
    public static DecodedBitmap? Decode(ReadOnlySpan<byte> data, int width, int height, int depth, bool bitAligned, long maxPixels = long.MaxValue)
    {
        if (width <= 0 || height <= 0 || depth is not (1 or 2 or 4 or 8 or 32)
            || (long)width * height > maxPixels)
            return null;
        var rowBits = (long)width * depth;
        // stride is measured in bits. Packed rows follow each other directly, and other rows round
        // up to a whole byte. For example, width 3 at depth 2 gives rowBits 6 and a stride of 6 or
        // 8.
        var stride = bitAligned ? rowBits : ((rowBits + 7) / 8) * 8;
        // The last row needs only rowBits. For that example with height 2 and padding, (8 + 6 + 7)
        // / 8 = 2 bytes.
        if ((stride * (height - 1) + rowBits + 7) / 8 > data.Length) return null;
        var pixels = width * height;
        if (depth == 32)
        {
            var color = new byte[pixels * 3];
            var alpha = new byte[pixels];
            var hasAlpha = false;
            for (int y = 0; y < height; y++)
            {
                int row = (int)(stride * y / 8);
                for (int x = 0; x < width; x++)
                {
                    // Each pixel's bytes are B, G, R, A.
                    int p = row + 4 * x, i = y * width + x;
                    byte a = data[p + 3];
                    color[3 * i] = Unpremultiply(data[p + 2], a);
                    color[3 * i + 1] = Unpremultiply(data[p + 1], a);
                    color[3 * i + 2] = Unpremultiply(data[p], a);
                    alpha[i] = a;
                    hasAlpha |= a != 255;
                }
            }
            return new(PngBitmap.CreateImage(width, height, false, color, hasAlpha ? alpha : null), false);
        }
        var gray = new byte[pixels];
        int max = (1 << depth) - 1;
        for (int y = 0; y < height; y++)
        {
            long bit = stride * y;
            for (int x = 0; x < width; x++, bit += depth)
            {
                // Bits are read most significant first, and these depths divide 8, so a sample
                // never spans two bytes.
                int v = (data[(int)(bit >> 3)] >> (8 - depth - (int)(bit & 7))) & max;
                gray[y * width + x] = (byte)(v * 255 / max);
            }
        }
        var image = PdfImageXObject.FromSamples(width, height, DeviceColorSpace.Gray, 8, gray);
        image.Interpolate = depth > 1;
        return new(image, true);
    }

    /// <summary>Removes the premultiplication with which BGRA color bitmaps are stored.</summary>
    private static byte Unpremultiply(byte value, byte alpha)
        => alpha == 255 ? value : alpha == 0 ? (byte)0 : (byte)Math.Min(255, (value * 255 + alpha / 2) / alpha);
}
