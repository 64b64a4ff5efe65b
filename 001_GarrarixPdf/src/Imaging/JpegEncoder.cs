using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging.Jpeg;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Imaging;

/// <summary>Encodes an <see cref="ImageFrame"/> as baseline JFIF, for PDF images.</summary>
/// <remarks>
/// Alpha is not representable in DCTDecode; the encoder takes only the colour samples.
/// </remarks>
public static class JpegEncoder
{
    /// <summary>The default encode quality, 75.</summary>
    public const int DefaultQuality = 75;

    /// <summary>
    /// Encodes the frame as a JFIF byte array. Indexed source (a paletted PNG) comes out as RGB;
    /// CMYK stays CMYK. 16-bit components contribute their high byte.
    /// </summary>
    public static byte[] Encode(ImageFrame frame, int quality = DefaultQuality, bool subsampleChroma = true)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentOutOfRangeException.ThrowIfLessThan(quality, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(quality, 100);
        // A JPEG frame header stores each dimension in 16 bits.
        if (frame.Width > 0xFFFF || frame.Height > 0xFFFF)
        {
            throw new ArgumentException($"A JPEG file holds at most 65,535 × 65,535 pixels; the frame is {frame.Width} × {frame.Height}.", nameof(frame));
        }

        var (samples, components) = ToEightBit(frame);
        return JpegWriter.Write(samples.Span, frame.Width, frame.Height, components, quality, subsampleChroma);
    }

    /// <summary>
    /// The same encode, returned as a DCT-filtered PDF image object — a convenience over
    /// <see cref="Encode"/>.
    /// </summary>
    public static PdfImageXObject ToXObject(ImageFrame frame, int quality = DefaultQuality)
    {
        var data = Encode(frame, quality);
        // Indexed frames leave ToEightBit as RGB, so their own colour space does not describe the
        // encoded data.
        var colorSpace = frame.Format == ImagePixelFormat.Indexed ? DeviceColorSpace.Rgb : ImageConverter.ColorSpaceOf(frame);
        // The depth is always 8 because ToEightBit reduces every source to one byte per component.
        var xObject = PdfImageXObject.FromEncoded(frame.Width, frame.Height, colorSpace, 8, data, PdfName.DCTDecode);
        if (frame.Format == ImagePixelFormat.Cmyk)
        {
            // CMYK images get a Decode array that inverts each component.
            xObject.Decode = InvertedCmyk;
        }

        return xObject;
    }

    // The inverted 1..0 ranges of the four components, shared by every CMYK image.
    private static readonly IReadOnlyList<double> InvertedCmyk = [1d, 0d, 1d, 0d, 1d, 0d, 1d, 0d];

    /// <summary>
    /// Unpacks the frame to one byte per component, keeping the component count — 1, 3 (indexed
    /// looked up) or 4 — which the JPEG codec turns into its channel model.
    /// </summary>
    internal static (ReadOnlyMemory<byte> Samples, int Components) ToEightBit(ImageFrame frame)
    {
        // Indexed looks up to RGB here: DCT has no palette mechanism.
        var source = frame.Samples;
        var span = source.Span;
        var width = frame.Width;
        var height = frame.Height;
        var rowBytes = frame.RowBytes;
        if (frame.Format == ImagePixelFormat.Indexed)
        {
            var palette = frame.Palette.Span;
            var entryCount = palette.Length / 3;
            var rgb = new byte[width * height * 3];
            // With an empty palette every row is skipped, and the output stays all zero bytes.
            for (var row = 0; entryCount > 0 && row < height; row++)
            {
                var rowSpan = span.Slice(row * rowBytes, rowBytes);
                for (var x = 0; x < width; x++)
                {
                    // Indices past the palette are clamped to its last entry. Example: 10 entries
                    // and a stored index of 12 read entry 9.
                    var index = Math.Min(SampleBits.Read(rowSpan, x, frame.BitsPerComponent), entryCount - 1);
                    palette.Slice(index * 3, 3).CopyTo(rgb.AsSpan((row * width + x) * 3, 3));
                }
            }

            return (rgb, 3);
        }

        var components = frame.ComponentCount;
        var depth = frame.BitsPerComponent;
        // At 8 bits, rows carry no padding (RowBytes = width × components), so the source already
        // has the layout the writer expects.
        if (depth == 8)
        {
            // Gray, RGB and CMYK are 8-bit frames' native layout already — hand the buffer over.
            return (source, components);
        }

        // Only gray reaches the sub-byte path here, since RGB and CMYK allow only 8 or 16 bits.
        var eightBit = new byte[width * height * components];
        var stride = width * components;
        var max = (1 << depth) - 1;
        for (var row = 0; row < height; row++)
        {
            var rowSpan = span.Slice(row * rowBytes, rowBytes);
            var target = eightBit.AsSpan(row * stride, stride);
            for (var i = 0; i < stride; i++)
            {
                // 16-bit: the high byte — JPEG's own depth.
                target[i] = depth == 16 ? rowSpan[2 * i] : (byte)(SampleBits.Read(rowSpan, i, depth) * 255 / max);
            }
        }

        return (eightBit, components);
    }
}
