using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Imaging.Codecs;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Tools;

public static partial class PdfOptimize
{
    private static readonly PdfName Indexed = PdfName.Of("Indexed"), ColorTransform = PdfName.Of("ColorTransform"), Matte = PdfName.Of("Matte");

    /// <summary>
    /// Decodes an image XObject into a frame the encoders take: a device, ICC-based or RGB-indexed colour
    /// space at a depth a frame holds, with a same-sized 8-bit soft mask as its alpha. False for what a frame
    /// cannot carry (a stencil or colour-key mask, a /Decode other than the default or the inverted one, a
    /// /Matte, other colour spaces, JPEG 2000, JBIG2) and for data that does not decode.
    /// </summary>
    static bool TryDecode(PdfStream stream, out ImageFrame frame)
    {
        frame = null!;
        PdfDictionary dictionary = stream.Dictionary;
        if (dictionary.Get(ImageMask) is PdfBoolean { Value: true } || dictionary.ContainsKey(Mask))
        {
            return false;
        }
        int width = dictionary.GetInt(Width, 0), height = dictionary.GetInt(Height, 0);
        if (width <= 0 || height <= 0 || (long)width * height > ImageDecodeOptions.Default.MaxPixels)
        {
            return false;
        }
        PdfObject? space = dictionary.Get(ColorSpace);
        ReadOnlyMemory<byte> palette = default;
        ImagePixelFormat? format = ColorFormat(space);
        if (format is null)
        {
            if (!TryPalette(space, out palette))
            {
                return false;
            }
            format = ImagePixelFormat.Indexed;
        }
        // The profile of an ICC-based space, or of an indexed space's ICC-based base.
        PdfArray? iccSpace = space is PdfArray array && array.Count > 1 && Indexed.Equals(array[0].Resolve()) ? array[1].Resolve() as PdfArray : space as PdfArray;
        ReadOnlyMemory<byte> profile = iccSpace is { Count: 2 } && iccSpace[1].Resolve() is PdfStream icc ? icc.ReadDecoded() : default;
        PdfObject? decode = dictionary.Get(Decode);

        try
        {
            ImageFrame decoded;
            if (IsJpeg(dictionary))
            {
                // Only a JPEG under no other filter is read as it is.
                if (dictionary.Get(PdfName.Filter) is PdfArray { Count: > 1 } || format == ImagePixelFormat.Indexed)
                {
                    return false;
                }
                int? transform = dictionary.GetDictionary(PdfName.DecodeParms)?.Get(ColorTransform) is PdfInteger value ? (int)value.Value : null;
                decoded = JpegCodec.CreateFrame(stream.RawData, JpegHeader.Read(stream.RawData.Span), ImageDecodeOptions.Default, transform);
                // An Adobe CMYK JPEG reads the same only under the inverting /Decode, and any other JPEG only
                // under none.
                bool sameReading = decode is null ? decoded.Passthrough?.Decode is null : IsInvertedAdobeCmyk(decoded, decode);
                if (decoded.Width != width || decoded.Height != height || decoded.Format != format || !sameReading)
                {
                    return false;
                }
                if (!profile.IsEmpty && decoded.Passthrough is { } passthrough)
                {
                    ImageFrame jpeg = decoded;
                    decoded = new ImageFrame(width, height, jpeg.Format, jpeg.BitsPerComponent, passthrough, () => jpeg.Samples) { IccProfile = profile };
                }
            }
            else
            {
                if (LastFilter(dictionary) is "JPXDecode" or "JBIG2Decode")
                {
                    return false;
                }
                int bits = dictionary.GetInt(PdfName.Of("BitsPerComponent"), 8);
                int components = format switch { ImagePixelFormat.Rgb => 3, ImagePixelFormat.Cmyk => 4, _ => 1 };
                long rowBytes = ((long)width * components * bits + 7) / 8;
                byte[] samples = stream.ReadDecoded();
                // Short data cannot make a whole frame; data past the last row is dropped.
                if (samples.LongLength < rowBytes * height)
                {
                    return false;
                }
                if (samples.LongLength > rowBytes * height)
                {
                    Array.Resize(ref samples, (int)(rowBytes * height));
                }
                bool inverted = false;
                if (decode is not null && !IsDefaultDecode(decode, components, bits, format.Value, out inverted))
                {
                    return false;
                }
                if (inverted)
                {
                    // max − v is every bit of v flipped, at any depth.
                    for (int i = 0; i < samples.Length; i++)
                    {
                        samples[i] = (byte)~samples[i];
                    }
                }
                decoded = new ImageFrame(width, height, format.Value, bits, samples) { Palette = palette, IccProfile = profile };
            }

            if (dictionary.Get(SMask) is PdfStream soft)
            {
                // Premultiplied colour would need un-matting first.
                if (soft.Dictionary.ContainsKey(Matte) || !TryDecode(soft, out ImageFrame alpha)
                    || alpha.Format != ImagePixelFormat.Gray || alpha.BitsPerComponent != 8 || alpha.Width != width || alpha.Height != height)
                {
                    return false;
                }
                ImageFrame colour = decoded;
                decoded = colour.Passthrough is { } passthrough
                    ? new ImageFrame(width, height, colour.Format, colour.BitsPerComponent, passthrough, () => colour.Samples)
                        { IccProfile = colour.IccProfile, Alpha = alpha.Samples }
                    : new ImageFrame(width, height, colour.Format, colour.BitsPerComponent, colour.Samples)
                        { Palette = colour.Palette, IccProfile = colour.IccProfile, Alpha = alpha.Samples };
            }
            frame = decoded;
            return true;
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or NotSupportedException
            or FormatException or IndexOutOfRangeException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>The last filter of an image's data, or null.</summary>
    private static string? LastFilter(PdfDictionary dictionary) => dictionary.Get(PdfName.Filter) switch
    {
        PdfName name => name.Value,
        PdfArray { Count: > 0 } filters => (filters[^1].Resolve() as PdfName)?.Value,
        _ => null,
    };

    /// <summary>
    /// Whether a /Decode array reads the samples as they are (<paramref name="inverted"/> false) or flipped end for
    /// end (true); false for any other mapping. An indexed image only reads as it is.
    /// </summary>
    private static bool IsDefaultDecode(PdfObject decode, int components, int bits, ImagePixelFormat format, out bool inverted)
    {
        inverted = false;
        if (decode is not PdfArray array || array.Count < 2 * components)
        {
            // A short or malformed /Decode is ignored by readers, so the samples read as they are.
            return true;
        }
        double high = format == ImagePixelFormat.Indexed ? (1 << bits) - 1 : 1;
        bool plain = true, flipped = format != ImagePixelFormat.Indexed;
        for (int component = 0; component < components; component++)
        {
            double low = array[2 * component].AsNumber(), top = array[2 * component + 1].AsNumber();
            plain &= low == 0 && top == high;
            flipped &= low == high && top == 0;
        }
        inverted = !plain && flipped;
        return plain || flipped;
    }

    /// <summary>
    /// The palette of an indexed colour space over RGB (device or a three-component ICC profile): three bytes an
    /// entry, <c>hival + 1</c> entries.
    /// </summary>
    private static bool TryPalette(PdfObject? space, out ReadOnlyMemory<byte> palette)
    {
        palette = default;
        if (space?.Resolve() is not PdfArray { Count: 4 } array || !Indexed.Equals(array[0].Resolve())
            || ColorFormat(array[1].Resolve()) != ImagePixelFormat.Rgb || array[2].Resolve() is not PdfInteger { Value: >= 0 and <= 255 } high)
        {
            return false;
        }
        byte[] lookup = array[3].Resolve() switch
        {
            PdfString text => text.Bytes.ToArray(),
            PdfStream data => data.ReadDecoded(),
            _ => [],
        };
        int length = ((int)high.Value + 1) * 3;
        if (lookup.Length < length)
        {
            return false;
        }
        palette = lookup.AsMemory(0, length);
        return true;
    }
}
