using Garrarix.Pdf.Decoding;
using Garrarix.Pdf.Extract.ContentStreams;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Imaging.Codecs;
using Garrarix.Pdf.Imaging.Jpeg;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Extract.Images;

internal static partial class ImageConverter
{
    /// <summary>
    /// The image as a file: the codec data as it is for a JPEG, JPEG 2000 or JBIG2 image a reader can open alone,
    /// else a PNG, for every other image and for a codec image whose mask has to be applied.
    /// </summary>
    public static byte[] ToFile(PdfDictionary dictionary, ReadOnlyMemory<byte> encoded, ColorSpaceInfo? colorSpace,
        int width, int height, int bits, bool isMask, IReadOnlyList<string> filters, PdfStreamDecoder decoder)
    {
        switch (Passthrough(filters))
        {
            case "DCTDecode":
                return MaskedJpeg(dictionary, encoded, colorSpace, width, height, isMask, filters, decoder) is null
                    ? JpegData(dictionary, encoded, filters, decoder).ToArray()
                    : ToPng(dictionary, encoded, colorSpace, width, height, 8, false, filters, decoder,
                        livePlane: true, null, null);
            case "JPXDecode" or "JBIG2Decode" when MaskedCodec(dictionary, isMask, filters, decoder) is { } codec:
                return CodecToPng(dictionary, encoded, colorSpace, width, height, filters, decoder, codec);
            case "JPXDecode" or "JBIG2Decode":
                // Only the filters before the codec are undone.
                return filters.Count == 1 ? encoded.ToArray() : Decode(dictionary, encoded, filters.Count - 1, decoder);
            default:
                return ToPng(dictionary, encoded, colorSpace, width, height, bits, isMask, filters, decoder,
                    livePlane: true, null, null);
        }
    }

    /// <summary>
    /// The passthrough filter of a JPEG image that has a soft mask, a stencil mask or a colour key to apply, so
    /// it is realised as a PNG; null when the JPEG goes out as it is.
    /// </summary>
    public static string? MaskedJpeg(PdfDictionary dictionary, ReadOnlyMemory<byte> encoded, ColorSpaceInfo? colorSpace,
        int width, int height, bool isMask, IReadOnlyList<string> filters, PdfStreamDecoder decoder)
    {
        if (isMask || Passthrough(filters) != "DCTDecode" || width <= 0 || height <= 0)
        {
            return null;
        }
        return dictionary.Get(PdfName.Of("SMask")) is PdfStream
            || dictionary.Get(PdfName.Of("Mask")) is PdfStream or PdfArray ? "DCTDecode" : null;
    }

    /// <summary>
    /// The samples of a JPEG image (with the filters before DCTDecode undone) and their bit depth, decoded by the
    /// graphics library under this converter's bounds; the JPEG must have the image's size and component count.
    /// </summary>
    private static (byte[] Samples, int Bits) JpegSamples(PdfDictionary dictionary, ReadOnlyMemory<byte> encoded,
        IReadOnlyList<string> filters, int components, int width, int height, PdfStreamDecoder decoder)
    {
        ReadOnlyMemory<byte> jpeg = JpegData(dictionary, encoded, filters, decoder);
        // /ColorTransform sits in the DCTDecode filter's own parameters, the last of an array.
        PdfObject? parameters = dictionary.Get(PdfName.DecodeParms) is PdfArray { Count: > 0 } list
            ? list.Get(list.Count - 1) : dictionary.Get(PdfName.DecodeParms);
        int? transform = (parameters as PdfDictionary)?.Get(PdfName.Of("ColorTransform")) is PdfInteger value
            ? (int)value.Value : null;
        var (samples, count, jpegWidth, jpegHeight, bits) = JpegDecoder.Decode(jpeg,
            new ImageDecodeOptions { MaxPixels = MaxPixels, MaxDecodedBytes = MaxSampleBytes }, transform);
        if (jpegWidth != width || jpegHeight != height || count != components)
        {
            throw new FormatException(
                $"The JPEG data is {jpegWidth}×{jpegHeight} with {count} components; the image is {width}×{height} with {components}.");
        }
        return (samples, bits);
    }

    /// <summary>
    /// Realises an image as a PNG: its samples through /Decode into display colour, gray or RGB at 8 or 16 bits,
    /// and its alpha as a PNG alpha channel: the one given, or its /SMask or /Mask plane with /Matte removed,
    /// together with its colour key. A gray or RGB ICC profile is kept.
    /// </summary>
    /// <param name="livePlane">The samples are decoded here from the stream's data; otherwise <paramref name="decoded"/> holds them.</param>
    private static byte[] ToPng(PdfDictionary dictionary, ReadOnlyMemory<byte> encoded, ColorSpaceInfo? colorSpace,
        int width, int height, int bits, bool isMask, IReadOnlyList<string> filters, PdfStreamDecoder decoder,
        bool livePlane, byte[]? decoded, (ushort[] Alpha, double[]? Matte)? alpha)
    {
        if (width <= 0 || height <= 0 || (long)width * height > MaxPixels)
        {
            throw new FormatException($"The image size {width}×{height} is not supported.");
        }
        ColorSpaceInfo space = isMask ? ColorSpaceInfo.DeviceGray : colorSpace ?? ColorSpaceInfo.DeviceGray;
        int components = isMask ? 1 : Math.Max(1, space.Components);
        if (isMask)
        {
            bits = 1;
        }
        byte[] samples;
        if (livePlane || decoded is null)
        {
            if (Passthrough(filters) == "DCTDecode")
            {
                (samples, bits) = JpegSamples(dictionary, encoded, filters, components, width, height, decoder);
            }
            else
            {
                samples = Decode(dictionary, encoded, filters.Count, decoder);
            }
        }
        else
        {
            samples = decoded;
        }
        if (bits is not (1 or 2 or 4 or 8 or 16))
        {
            throw new FormatException($"{bits} bits per component are not supported.");
        }
        long stride = ((long)width * components * bits + 7) / 8;
        long needed = stride * height;
        if (needed > MaxSampleBytes)
        {
            throw new FormatException($"The image needs {needed} bytes of samples, more than the {MaxSampleBytes} supported.");
        }
        if (samples.LongLength < needed)
        {
            // Data cut a little short reads as zero samples past its end.
            if (needed - samples.LongLength > ShortDataAllowance)
            {
                throw new FormatException($"The image data has {samples.LongLength} bytes, not the {needed} its size needs.");
            }
            Array.Resize(ref samples, (int)needed);
        }

        bool indexed = space.Family == ColorFamily.Indexed;
        bool gray = isMask || space.Family is ColorFamily.Gray or ColorFamily.Tint or ColorFamily.Other;
        int colorChannels = gray ? 1 : 3;
        bool deep = bits == 16 && !indexed && !isMask;
        int max = (1 << bits) - 1;
        var (plane, matte) = alpha ?? (isMask ? (null, null) : MaskAlpha(dictionary, width, height, components, indexed));
        int[]? key = isMask ? null : ColorKey(dictionary, components, max);
        bool hasAlpha = plane is not null || key is not null;
        int channels = colorChannels + (hasAlpha ? 1 : 0);
        int sampleBytes = deep ? 2 : 1;
        long pixelBytes = (long)width * height * channels * sampleBytes;
        if (pixelBytes > MaxPixelBytes)
        {
            throw new FormatException($"The image needs {pixelBytes} bytes of pixels, more than the {MaxPixelBytes} supported.");
        }

        byte[] pixels = new byte[pixelBytes];
        double[] decode = ReadDecode(dictionary, components, bits, isMask, space);
        IccToSrgb? icc = isMask ? null : CmykProfile(space, dictionary);
        Span<double> values = stackalloc double[components];
        Span<int> raws = stackalloc int[components];
        for (int row = 0; row < height; row++)
        {
            ReadOnlySpan<byte> line = samples.AsSpan((int)(row * stride), (int)stride);
            for (int column = 0; column < width; column++)
            {
                for (int component = 0; component < components; component++)
                {
                    raws[component] = ReadSample(line, (long)column * components + component, bits);
                    values[component] = decode[2 * component] + raws[component] * (decode[2 * component + 1] - decode[2 * component]) / max;
                }
                long index = (long)row * width + column;
                ushort coverage = plane?[index] ?? ushort.MaxValue;
                if (key is not null && KeyedOut(raws, key))
                {
                    coverage = 0;
                }
                if (matte is not null && plane is not null)
                {
                    Unmatte(values, matte, coverage, decode);
                }
                Span<byte> pixel = pixels.AsSpan((int)(index * channels * sampleBytes), channels * sampleBytes);
                WritePixel(pixel, values, space, isMask, colorChannels, deep, icc);
                if (hasAlpha)
                {
                    // 16-bit alpha is narrowed to 8 bits by rounding: 32896 becomes 128.
                    if (deep)
                    {
                        pixel[2 * colorChannels] = (byte)(coverage >> 8);
                        pixel[2 * colorChannels + 1] = (byte)coverage;
                    }
                    else
                    {
                        pixel[colorChannels] = (byte)Math.Round(coverage / 257.0);
                    }
                }
            }
        }
        byte[]? profile = isMask ? null : PngProfile(space, gray);
        return PngWriter.Encode(pixels, width, height, channels, deep ? 16 : 8, profile);
    }
}
