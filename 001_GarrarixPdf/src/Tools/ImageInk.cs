/*
 * Estimates how much of an image is dark ink. Coverage walks a grid of pixels, turns each into a
 * lightness between 0 and 1 according to the frame's pixel format, and counts those below one
 * half. Read unpacks one component from a packed row, Luminance weights red, green and blue, and
 * PaletteLightness looks indexed pixels up in an RGB palette.
 */
using Garrarix.Pdf.Imaging;
using System;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// Tonal coverage of a raster image as ink evidence.
/// </summary>
internal static class ImageInk
{
    /// <summary>
    /// Fraction of the sampled pixels whose lightness is below one half,
    /// taking every <paramref name="step"/>-th pixel in each direction.
    /// </summary>
    public static double Coverage(ImageFrame frame, int step = 1)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(step, 1);
        var samples = frame.Samples.Span;
        var palette = frame.Palette.Span;
        var components = frame.ComponentCount;
        var bits = frame.BitsPerComponent;
        // Read never returns more than 8 significant bits, because 16-bit components come back as
        // their high byte, so the divisor for them is 255; 4-bit samples divide by 15.
        var maxComponent = (1 << Math.Min(bits, 8)) - 1;
        var rowBytes = frame.RowBytes;
        long ink = 0, total = 0;
        for (var y = 0; y < frame.Height; y += step)
        {
            // Each row starts on a byte boundary, so rows are addressed by RowBytes rather than by
            // width times bits.
            var row = samples.Slice(y * rowBytes, rowBytes);
            for (var x = 0; x < frame.Width; x += step)
            {
                var pixel = x * components;
                double lightness;
                switch (frame.Format)
                {
                    case ImagePixelFormat.Gray:
                        lightness = Read(row, pixel, bits) / (double)maxComponent;
                        break;
                    case ImagePixelFormat.Rgb:
                        lightness = Luminance(Read(row, pixel, bits),
                            Read(row, pixel + 1, bits), Read(row, pixel + 2, bits)) / maxComponent;
                        break;
                    case ImagePixelFormat.Cmyk:
                        // Ink is the strongest of cyan, magenta and yellow plus black, capped at
                        // full; with 8 bits, C=200 and K=100 give (200+100)/255, above 1, so
                        // lightness is 0.
                        lightness = 1 - Math.Min(1.0, (Math.Max(Math.Max(
                                Read(row, pixel, bits), Read(row, pixel + 1, bits)),
                                Read(row, pixel + 2, bits)) + Read(row, pixel + 3, bits)) / (double)maxComponent);
                        break;
                    default:
                        // Any other format is read as a single palette index.
                        lightness = PaletteLightness(palette, Read(row, pixel, bits));
                        break;
                }
                total++;
                if (lightness < 0.5)
                    ink++;
            }
        }
        // An empty frame takes no samples and reports zero coverage instead of dividing by zero.
        return total == 0 ? 0 : ink / (double)total;
    }

    /// <summary>
    /// One component of a packed sample row. 16-bit components read as
    /// their most significant byte.
    /// </summary>
    internal static int Read(System.ReadOnlySpan<byte> row, int index, int bits)
    {
        if (bits == 8)
            return row[index];
        if (bits == 16)
            return row[index * 2];
        // Components are packed from the high bit down: with 2 bits, index 5 starts at bit 10, so
        // the shift is 8-2-2=4 and the value is bits 5 and 4 of row[1].
        var first = index * bits;
        var shift = 8 - bits - first % 8;
        return (row[first / 8] >> shift) & ((1 << bits) - 1);
    }

    private static double Luminance(int red, int green, int blue) =>
        0.299 * red + 0.587 * green + 0.114 * blue;

    private static double PaletteLightness(System.ReadOnlySpan<byte> palette, int entry)
    {
        var offset = entry * 3;
        // An index past the end of the palette reads as white, so it never counts as ink.
        if (offset + 2 >= palette.Length)
            return 1;
        return Luminance(palette[offset], palette[offset + 1], palette[offset + 2]) / 255.0;
    }
}
