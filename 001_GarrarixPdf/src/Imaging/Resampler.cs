/*
 * Resizes an ImageFrame by box filtering. Weights gives, for each target column and row, the
 * source indexes it overlaps and their share of coverage. Resample walks each target row and
 * unpacks every contributing source row through Unpack, which reads samples with SampleBits and
 * expands palette indexes to RGB. It multiplies the column weight, row weight and source alpha,
 * then accumulates per-channel sums and a total weight. Dividing by the total gives an
 * alpha-weighted mean colour, and the total becomes the output alpha, stored by Store at 8 or 16
 * bits.
 */
namespace Garrarix.Pdf.Imaging;

using System.Buffers.Binary;

/// <summary>
///     Scales a frame by averaging the source pixels under each target pixel.
///     <br />
///     Each source pixel is weighted by its opacity, so the colour of transparent pixels
///     does not bleed into the visible ones.
/// </summary>
internal static class Resampler
{
    /// <summary>
    ///     Resizes <paramref name="frame" /> to the target size.
    /// </summary>
    public static ImageFrame Resample(ImageFrame frame, int targetWidth, int targetHeight)
    {
        // Indexed frames come out with three channels, because Unpack writes palette colours as
        // RGB.
        int components = frame.Format == ImagePixelFormat.Indexed ? 3 : frame.ComponentCount;
        ImagePixelFormat format = frame.Format == ImagePixelFormat.Indexed
            ? ImagePixelFormat.Rgb : frame.Format;
        // Depths of 1, 2 or 4 bits are promoted to 8; 16 stays 16.
        int bits = frame.BitsPerComponent == 16 ? 16 : 8;
        double maximum = bits == 16 ? ushort.MaxValue : byte.MaxValue;
        // Normalises unpacked values to 0..1: palette entries are bytes, so 255; otherwise
        // 2^bits-1, so a 4-bit value of 15 becomes 1.0.
        double sourceMaximum = frame.Format == ImagePixelFormat.Indexed
            ? byte.MaxValue : (1 << frame.BitsPerComponent) - 1;
        bool hasAlpha = frame.HasAlpha;
        double alphaMaximum = frame.AlphaBitsPerComponent == 16 ? ushort.MaxValue : byte.MaxValue;

        (int Index, double Weight)[][] horizontal = Weights(frame.Width, targetWidth);
        (int Index, double Weight)[][] vertical = Weights(frame.Height, targetHeight);

        ReadOnlySpan<byte> source = frame.Samples.Span;
        ReadOnlySpan<byte> alphaSource = frame.Alpha.Span;
        ReadOnlySpan<byte> palette = frame.Palette.Span;

        // These scratch buffers are reused for every target row: decoded holds one unpacked source
        // row, and sums and totals hold one target row.
        int[] decoded = new int[frame.Width * components];
        double[] alphas = new double[frame.Width];
        double[] sums = new double[targetWidth * components];
        double[] totals = new double[targetWidth];
        int pixelBytes = bits / 8;
        byte[] samples = new byte[targetWidth * targetHeight * components * pixelBytes];
        byte[]? alpha = hasAlpha ? new byte[targetWidth * targetHeight * pixelBytes] : null;

        for (int ty = 0; ty < targetHeight; ty++)
        {
            // Reset per target row, since each target row sums over several source rows.
            Array.Clear(sums);
            Array.Clear(totals);
            foreach ((int Index, double Weight) row in vertical[ty])
            {
                Unpack(frame, source.Slice(row.Index * frame.RowBytes, frame.RowBytes), palette, decoded);
                for (int x = 0; x < frame.Width; x++)
                {
                    // Alpha is one sample per pixel, 16-bit big-endian or 8-bit, scaled to 0..1;
                    // frames without alpha weigh every pixel as 1.
                    alphas[x] = hasAlpha
                        ? frame.AlphaBitsPerComponent == 16
                            ? BinaryPrimitives.ReadUInt16BigEndian(
                                alphaSource.Slice((row.Index * frame.Width + x) * 2)) / alphaMaximum
                            : alphaSource[row.Index * frame.Width + x] / alphaMaximum
                        : 1;
                }

                for (int tx = 0; tx < targetWidth; tx++)
                {
                    foreach ((int Index, double Weight) column in horizontal[tx])
                    {
                        // Multiplying by alpha means a fully transparent pixel adds nothing to the
                        // colour sums.
                        double weight = column.Weight * row.Weight * alphas[column.Index];
                        totals[tx] += weight;
                        for (int c = 0; c < components; c++)
                        {
                            sums[tx * components + c] += weight * decoded[column.Index * components + c];
                        }
                    }
                }
            }

            for (int tx = 0; tx < targetWidth; tx++)
            {
                for (int c = 0; c < components; c++)
                {
                    // Example: an opaque red 255 and a transparent pixel, each with weight 0.5,
                    // give sum 127.5 and total 0.5, so the value is 127.5/0.5/255 = 1 and red
                    // stays 255 rather than 128. A zero total yields 0 instead of dividing by
                    // zero.
                    double value = totals[tx] > 0 ? sums[tx * components + c] / totals[tx] / sourceMaximum : 0;
                    Store(samples, (ty * targetWidth + tx) * components + c, bits,
                        (int)Math.Round(Math.Clamp(value, 0, 1) * maximum));
                }

                if (alpha is not null)
                {
                    // Tap weights sum to one in each direction, so totals is the coverage-weighted
                    // mean alpha. Alpha is written at the output colour depth.
                    Store(alpha, ty * targetWidth + tx, bits,
                        (int)Math.Round(Math.Clamp(totals[tx], 0, 1) * maximum));
                }
            }
        }

        // Resolution scales with pixel size, so halving the width halves the horizontal
        // resolution.
        return new(targetWidth, targetHeight, format, bits, samples)
        {
            Alpha = alpha,
            AlphaBitsPerComponent = bits,
            IccProfile = frame.IccProfile,
            HorizontalResolution = frame.HorizontalResolution * targetWidth / frame.Width,
            VerticalResolution = frame.VerticalResolution * targetHeight / frame.Height
        };
    }

    /// <summary>
    ///     Computes, for each target index, the source indexes it covers and how much of the
    ///     target each covers, as weights summing to one.
    /// </summary>
    internal static (int Index, double Weight)[][] Weights(int source, int target)
    {
        // Example Weights(3, 2): scale 1.5; target 0 spans 0..1.5, covering source 0 (2/3) and
        // source 1 (1/3). Target 1 spans 1.5..3, covering source 1 (1/3) and source 2 (2/3).
        double scale = (double)source / target;
        (int Index, double Weight)[][] weights = new (int, double)[target][];
        for (int t = 0; t < target; t++)
        {
            double start = t * scale;
            double end = Math.Min(source, (t + 1) * scale);
            int first = (int)Math.Floor(start);
            // Ceiling(end) - 1 drops a source pixel that the span only touches at its edge. When
            // upscaling Weights(2, 4), target 1 spans 0.5..1 and gets the single tap 0 with weight
            // 1.
            int last = Math.Min(source - 1, (int)Math.Ceiling(end) - 1);
            (int Index, double Weight)[] taps = new (int, double)[last - first + 1];
            for (int s = first; s <= last; s++)
            {
                double overlap = Math.Min(end, s + 1) - Math.Max(start, s);
                taps[s - first] = (s, overlap / (end - start));
            }

            weights[t] = taps;
        }

        return weights;
    }

    /// <summary>
    ///     Unpacks one row into a value per channel, expanding palette indexes to RGB.
    /// </summary>
    internal static void Unpack(
        ImageFrame frame, ReadOnlySpan<byte> source, ReadOnlySpan<byte> palette, Span<int> destination)
    {
        int bits = frame.BitsPerComponent;
        if (frame.Format == ImagePixelFormat.Indexed)
        {
            // A palette index past the last entry unpacks as black.
            int entries = palette.Length / 3;
            for (int x = 0; x < frame.Width; x++)
            {
                int index = SampleBits.Read(source, x, bits);
                if (index < entries)
                {
                    destination[x * 3] = palette[index * 3];
                    destination[x * 3 + 1] = palette[index * 3 + 1];
                    destination[x * 3 + 2] = palette[index * 3 + 2];
                }
                else
                {
                    destination.Slice(x * 3, 3).Clear();
                }
            }

            return;
        }

        // Channels are interleaved, so the row is read as width times channel count consecutive
        // samples.
        int count = frame.Width * frame.ComponentCount;
        for (int i = 0; i < count; i++)
        {
            destination[i] = SampleBits.Read(source, i, bits);
        }
    }

    /// <summary>
    ///     Writes one channel sample -- 16-bit channels are big-endian, the PDF convention.
    /// </summary>
    private static void Store(byte[] target, int index, int bits, int value)
    {
        // A 16-bit sample takes two bytes, so the byte offset is twice the sample index.
        if (bits == 16)
        {
            BinaryPrimitives.WriteUInt16BigEndian(target.AsSpan(index * 2), (ushort)value);
            return;
        }

        target[index] = (byte)value;
    }
}
