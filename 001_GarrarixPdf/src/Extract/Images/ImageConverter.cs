/*
 * Converts PDF image streams to PNG, or recognises when the last filter already produces a whole
 * JPEG, JPEG 2000 or JBIG2 file that can be kept. FilterNames and Passthrough classify a stream's
 * filters. CodecToPng decodes JPEG 2000 or JBIG2 samples through Decode, splits off any embedded
 * alpha channel and hands the result to ToPng. MaskAlpha builds a 16-bit alpha plane resampled to
 * the image size, with an optional matte. The remaining helpers unpack samples, supply decode
 * ranges, test colour keys, remove mattes and write 8- or 16-bit channels. The size limits are
 * checked before large buffers are allocated.
 */
using System.IO.Compression;
using System.Numerics;
using System.Runtime.InteropServices;
using Garrarix.Pdf.Decoding;
using Garrarix.Pdf.Extract.ContentStreams;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Extract.Images;

/// <summary>
/// Converts PDF image data to PNG. Image sizes and decoded buffers are bounded.
/// </summary>
internal static partial class ImageConverter
{
    /// <summary>The largest image, in pixels, that is realised.</summary>
    public const long MaxPixels = 100_000_000;
    /// <summary>The most decoded sample bytes one image may require.</summary>
    public const long MaxSampleBytes = 1L << 30;
    /// <summary>The most PNG pixel bytes one image's realisation may allocate.</summary>
    public const long MaxPixelBytes = 300_000_000;
    /// <summary>
    /// ICC profiles larger than 16 MiB are not embedded by PngProfile.
    /// </summary>
    private const int MaxProfileBytes = 16 << 20;
    private const long ShortDataAllowance = 16 << 20;

    /// <summary>
    /// The output of these filters is a complete image file, not raw samples.
    /// </summary>
    private static readonly HashSet<string> PassthroughFilters = new(StringComparer.Ordinal)
    {
        "DCTDecode", "JPXDecode", "JBIG2Decode",
    };

    /// <summary>Names of the filters applied to an object's data, outermost first.</summary>
    public static IReadOnlyList<string> FilterNames(PdfDictionary dictionary)
    {
        PdfObject? filter = dictionary.Get(PdfName.Filter);
        // /Filter may be a single name or an array; array entries that are not names are dropped,
        // and any other value gives an empty list.
        return filter switch
        {
            PdfName name => [name.ToString()],
            PdfArray array => array.Select(item => PdfValue.Name(item)).OfType<string>().ToArray(),
            _ => [],
        };
    }

    /// <summary>The filter whose data is already a complete image file, if any.</summary>
    public static string? Passthrough(IReadOnlyList<string> filters)
    {
        // Only the last filter counts, because earlier filters must be undone first; for example,
        // [FlateDecode, DCTDecode] gives DCTDecode.
        return filters.Count > 0 && PassthroughFilters.Contains(filters[^1]) ? filters[^1] : null;
    }

    /// <summary>The passthrough filter of an image mask or soft-mask PNG, if it may be kept whole.</summary>
    public static string? MaskedCodec(PdfDictionary dictionary, bool isMask,
        IReadOnlyList<string> filters, PdfStreamDecoder decoder)
    {
        string? codec = Passthrough(filters);
        // Stencil masks, DCT data and codecs without a registered decoder are never kept whole.
        if (isMask || (codec != "JPXDecode" && codec != "JBIG2Decode")
            || !decoder.HasRegistered(PdfName.Of(codec!)))
        {
            return null;
        }
        // The codec is returned only when the image has transparency: an /SMask stream, a /Mask
        // stream or colour-key array, or, for JPEG 2000, a nonzero SMaskInData.
        return dictionary.Get(PdfName.Of("SMask")) is PdfStream
            || dictionary.Get(PdfName.Of("Mask")) is PdfStream or PdfArray
            || codec == "JPXDecode" && SoftMaskInData(dictionary) != 0 ? codec : null;
    }

    /// <summary>True when <paramref name="file"/> starts with the eight-byte PNG signature.</summary>
    public static bool IsPng(ReadOnlySpan<byte> file)
        => file.StartsWith<byte>([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);

    private static int SoftMaskInData(PdfDictionary dictionary)
    {
        double decoded = PdfValue.Number(dictionary.Get(PdfName.Of("SMaskInData")));
        // Any value other than 1 or 2, including a missing or non-numeric entry, counts as 0.
        return decoded == 1 ? 1 : decoded == 2 ? 2 : 0;
    }

    /// <summary>Builds a PNG from an image's codec-decoded JPEG 2000 or JBIG2 samples.</summary>
    private static byte[] CodecToPng(PdfDictionary dictionary, ReadOnlyMemory<byte> encoded,
        ColorSpaceInfo? colorSpace, int width, int height, IReadOnlyList<string> filters,
        PdfStreamDecoder decoder, string codec)
    {
        // The size is checked before anything is decoded, so oversized images are rejected
        // cheaply.
        if (width <= 0 || height <= 0 || (long)width * height > MaxPixels)
        {
            throw new FormatException($"The image size {width}×{height} is not supported.");
        }
        // Passing the full filter count also applies the codec itself, so the result is raw
        // samples.
        byte[] decoded = Decode(dictionary, encoded, filters.Count, decoder);
        if (codec == "JBIG2Decode")
        {
            // JBIG2 output is handed on as one bit per component.
            return ToPng(dictionary, encoded, colorSpace, width, height, 1, false, filters,
                decoder, livePlane: false, decoded, null);
        }
        int bits = (int)PdfValue.Number(dictionary.Get(PdfName.BitsPerComponent), 8);
        if (bits != 8 && bits != 16)
        {
            throw new FormatException($"{bits} bits per component of decoded JPEG 2000 samples are not supported.");
        }
        int bytesPerSample = bits / 8;
        long pixels = (long)width * height;
        // The length must be a nonzero multiple of one component plane. For a 4×2 image at 8 bits
        // one plane is 8 bytes, so 24 bytes means 3 components.
        if (decoded.Length == 0 || decoded.Length % (pixels * bytesPerSample) != 0)
        {
            throw new FormatException($"The decoded JPEG 2000 data has {decoded.Length} bytes, not a whole number of samples for {width}×{height} pixels.");
        }
        int actual = (int)(decoded.Length / (pixels * bytesPerSample));
        // SMaskInData applies only when the image has no /SMask stream; its alpha is one
        // trailing component.
        int alpha = dictionary.Get(PdfName.Of("SMask")) is not PdfStream ? SoftMaskInData(dictionary) : 0;
        // When /ColorSpace is present, the caller's parsed space is used. Otherwise the space is
        // inferred from the component count less any alpha component; for example, 4 components
        // with SMaskInData 1 leave 3, which gives DeviceRgb.
        ColorSpaceInfo space = dictionary.Get(PdfName.Of("ColorSpace")) is not null ? colorSpace!
            : (actual - (alpha == 0 ? 0 : 1)) switch
            {
                1 => ColorSpaceInfo.DeviceGray,
                3 => ColorSpaceInfo.DeviceRgb,
                4 => ColorSpaceInfo.DeviceCmyk,
                _ => throw new FormatException($"The decoded JPEG 2000 data has {actual} components, which name no colour space."),
            };
        // Math.Max keeps at least one colour channel for a space that reports zero components.
        int colorChannels = Math.Max(1, space.Components);
        // The data counts as colour plus alpha only when it has exactly one component beyond the
        // colour channels.
        bool pair = alpha != 0 && actual == colorChannels + 1;
        if (actual != colorChannels && !pair)
        {
            throw new FormatException($"The decoded JPEG 2000 data has {actual} components; the colour space has {colorChannels}.");
        }
        if (!pair)
        {
            return ToPng(dictionary, encoded, space, width, height, bits, false, filters,
                decoder, livePlane: false, decoded, null);
        }
        // An embedded alpha channel is realised as the image's own soft mask.
        long share = pixels * (colorChannels * bytesPerSample + 2);
        if (share > MaxPixelBytes)
        {
            throw new FormatException(
                $"The image needs {share} bytes of pixels with its alpha channel, more than the {MaxPixelBytes} supported.");
        }
        byte[] colorRows = new byte[pixels * colorChannels * bytesPerSample];
        ushort[] alphas = new ushort[pixels];
        int max = (1 << bits) - 1;
        for (long index = 0; index < pixels; index++)
        {
            // Samples are interleaved per pixel. The colour part is copied out, and the component
            // at index colorChannels is scaled to 16 bits; an 8-bit alpha of 128 becomes 128 ×
            // 65535 / 255 = 32896.
            Span<byte> sample = decoded.AsSpan((int)(index * actual * bytesPerSample), actual * bytesPerSample);
            sample[..(colorChannels * bytesPerSample)].CopyTo(colorRows.AsSpan((int)(index * colorChannels * bytesPerSample)));
            alphas[index] = (ushort)Math.Round(ReadSample(sample, colorChannels, bits) * 65535.0 / max);
        }
        // SMaskInData 2 marks colour premultiplied against a black matte.
        double[]? matte = alpha == 2 && space.Family != ColorFamily.Indexed ? new double[colorChannels] : null;
        return ToPng(dictionary, encoded, space, width, height, bits, false, filters,
            decoder, livePlane: false, colorRows, (alphas, matte));
    }

    /// <summary>The ICC profile of a 1- or 3-component PNG colour type, or null.</summary>
    private static byte[]? PngProfile(ColorSpaceInfo? space, bool gray)
    {
        PdfStream? stream = space?.IccProfile;
        // A profile is kept only when its space family matches the PNG colour type being written.
        if (stream is null || space!.Family != (gray ? ColorFamily.Gray : ColorFamily.Rgb))
        {
            return null;
        }
        try
        {
            byte[] profile = stream.ReadDecoded();
            int size = profile.Length;
            // The ICC header is 128 bytes, with the signature "acsp" at offset 36 and the data
            // colour space at offset 16; a profile failing any check, or over the size limit, is
            // not embedded.
            return size < 128 || size > MaxProfileBytes || !profile.AsSpan(36, 4).SequenceEqual("acsp"u8)
                || !profile.AsSpan(16, 4).SequenceEqual(gray ? "GRAY"u8 : "RGB "u8) ? null : profile;
        }
        catch (Exception exception) when (PdfValue.IsRecoverable(exception))
        {
            // A profile that cannot be read is dropped and the image is still converted.
            return null;
        }
    }

    /// <summary>The display transform of a raw PNG colour type, if one applies.</summary>
    private static IccToSrgb? CmykProfile(ColorSpaceInfo space, PdfDictionary dictionary)
    {
        // For an indexed space the base space is checked, so CMYK palettes also get the transform.
        ColorSpaceInfo? effective = space.Family == ColorFamily.Indexed ? space.Base : space;
        // The transform is perceptual only when the image's /Intent names Perceptual.
        return effective?.Family == ColorFamily.Cmyk && effective.IccProfile is { } stream
            ? IccToSrgb.TryCreate(stream, 4,
                perceptual: PdfValue.Name(dictionary.Get(PdfName.Of("Intent"))) == "Perceptual") : null;
    }

    /// <summary>Writes one pixel's display colour into the output row.</summary>
    private static void WritePixel(Span<byte> pixel, ReadOnlySpan<double> values, ColorSpaceInfo space,
        bool isMask, int colorChannels, bool deep, IccToSrgb? icc)
    {
        if (isMask)
        {
            // Mask values are thresholded at 0.5 to fully on or off.
            pixel[0] = values[0] >= 0.5 ? (byte)255 : (byte)0;
            return;
        }
        // When the ICC conversion gives no colour, the generic colour path below is used instead.
        if (icc is not null && IccColor(values, space, icc) is var (r, g, b))
        {
            Put(pixel, 0, r, deep);
            Put(pixel, 1, g, deep);
            Put(pixel, 2, b, deep);
            return;
        }
        // Tint values are inverted, so full tint gives black. Other spaces use the first value
        // over 100 as gray, which matches the 0 to 100 default range from ReadDecode. A null
        // colour becomes black.
        ExtractedColor color = (space.Family == ColorFamily.Tint ? ExtractedColor.FromGray(1 - values[0])
            : space.Family != ColorFamily.Other ? space.ToColor(values) : ExtractedColor.FromGray(values[0] / 100)) ?? ExtractedColor.Black;
        Put(pixel, 0, color.R, deep);
        // Gray output has one channel, so only the first is written.
        if (colorChannels == 3)
        {
            Put(pixel, 1, color.G, deep);
            Put(pixel, 2, color.B, deep);
        }
    }

    /// <summary>The embedded profile's colour for a pixel, preserving indexed lookup indices.</summary>
    private static (double R, double G, double B)? IccColor(ReadOnlySpan<double> values, ColorSpaceInfo space, IccToSrgb icc)
    {
        if (space.Family != ColorFamily.Indexed)
        {
            // Direct colour needs at least four components; fewer gives null, so the caller falls
            // back.
            return values.Length >= 4 ? icc.Convert(values) : null;
        }
        // The index is clamped to the palette, which holds four bytes per entry; index 3 reads
        // bytes 12 to 15.
        int index = (int)Math.Clamp(values[0], 0, space.HighValue);
        byte[]? lookup = space.Lookup;
        if (lookup is null || (index + 1) * 4 > lookup.Length)
        {
            return null;
        }
        Span<double> cmyk = stackalloc double[4];
        for (int i = 0; i < 4; i++) cmyk[i] = lookup[index * 4 + i] / 255.0;
        return icc.Convert(cmyk);
    }

    private static void Put(Span<byte> pixel, int channel, double value, bool deep)
    {
        double unit = Math.Clamp(value, 0, 1);
        if (deep)
        {
            // 16-bit channels are written big-endian; 0.5 gives 32768, written as 0x80 0x00.
            int wide = (int)Math.Round(unit * 65535);
            pixel[2 * channel] = (byte)(wide >> 8);
            pixel[2 * channel + 1] = (byte)wide;
        }
        else
        {
            // In 8-bit output, 0.5 rounds to 128.
            pixel[channel] = (byte)Math.Round(unit * 255);
        }
    }

    /// <summary>Whether every component of an unmasked pixel is among the color-key ranges.</summary>
    private static bool KeyedOut(ReadOnlySpan<int> raws, int[] ranges)
    {
        for (int channel = 0; channel < raws.Length; channel++)
        {
            // Ranges are min and max pairs per component; one component outside its range keeps
            // the pixel visible.
            if (raws[channel] < ranges[2 * channel] || raws[channel] > ranges[2 * channel + 1])
            {
                return false;
            }
        }
        return true;
    }

    private static int[]? ColorKey(PdfDictionary dictionary, int components, int max)
    {
        // A colour-key array with fewer than two entries per component is ignored; the bounds are
        // clamped to the sample range.
        if (dictionary.Get(PdfName.Of("Mask")) is not PdfArray array || array.Count < 2 * components)
        {
            return null;
        }
        int[] ranges = new int[2 * components];
        for (int index = 0; index < ranges.Length; index++)
        {
            ranges[index] = (int)Math.Clamp(PdfValue.Number(array[index]), 0, max);
        }
        return ranges;
    }

    /// <summary>Removes the /Matte color from a pixel in premultiplied sample space.</summary>
    private static void Unmatte(Span<double> values, double[] matte, ushort alpha, double[] decode)
    {
        // A fully transparent pixel is left as it is, which also avoids dividing by zero.
        if (alpha == 0)
        {
            return;
        }
        double coverage = alpha / 65535.0;
        for (int component = 0; component < values.Length; component++)
        {
            double low = Math.Min(decode[2 * component], decode[2 * component + 1]);
            double high = Math.Max(decode[2 * component], decode[2 * component + 1]);
            // This inverts c' = m + a(c − m). With matte 0, alpha 0.5 and value 0.3 it gives 0.6,
            // which is then clamped to the component's decode range.
            values[component] = Math.Clamp(matte[component]
                + (values[component] - matte[component]) / coverage, low, high);
        }
    }

    /// <summary>The transparency plane of an image's /SMask or /Mask stream, with its /Matte.</summary>
    private static (ushort[]? Alpha, double[]? Matte) MaskAlpha(PdfDictionary dictionary, int width,
        int height, int components, bool indexed)
    {
        bool soft = dictionary.Get(PdfName.Of("SMask")) is PdfStream;
        // /SMask wins over /Mask; a colour-key /Mask array yields no stream and so no plane here.
        if ((dictionary.Get(PdfName.Of("SMask")) as PdfStream
            ?? dictionary.Get(PdfName.Of("Mask")) as PdfStream) is not PdfStream mask)
        {
            return (null, null);
        }
        PdfDictionary info = mask.Dictionary;
        int maskWidth = (int)Math.Clamp(PdfValue.Number(info.Get(PdfName.Of("Width"))), 0, int.MaxValue);
        int maskHeight = (int)Math.Clamp(PdfValue.Number(info.Get(PdfName.Of("Height"))), 0, int.MaxValue);
        // A stencil /Mask stream is always read at one bit per sample.
        int bits = soft ? (int)PdfValue.Number(info.Get(PdfName.BitsPerComponent), 8) : 1;
        IReadOnlyList<string> filters = FilterNames(info);
        string? codec = Passthrough(filters);
        // DCT data is accepted only for soft masks, and JPEG 2000 or JBIG2 only with a registered
        // decoder; any other passthrough codec drops the mask.
        if (maskWidth <= 0 || maskHeight <= 0 || (long)maskWidth * maskHeight > MaxPixels
            || bits is not (1 or 2 or 4 or 8 or 16) || (codec != null && codec != "DCTDecode"
                && (codec is not ("JPXDecode" or "JBIG2Decode")
                    || !mask.Decoder.HasRegistered(PdfName.Of(codec)))) || (codec == "DCTDecode" && !soft))
        {
            return (null, null);
        }
        byte[] decoded;
        try
        {
            if (codec != "DCTDecode")
            {
                decoded = mask.ReadDecoded();
            }
            else
            {
                (decoded, bits) = JpegSamples(info, mask.RawData, filters, 1, maskWidth, maskHeight, mask.Decoder);
            }
        }
        catch (Exception exception) when (PdfValue.IsRecoverable(exception))
        {
            // A mask that fails to decode is dropped, and the image stays opaque.
            return (null, null);
        }
        double[]? matte = null;
        // /Matte is used only for a non-indexed soft mask of the image's own size, with one finite
        // value per colour component.
        if (soft && !indexed && maskWidth == width && maskHeight == height
            && info.Get(PdfName.Of("Matte")) is PdfArray matteArray && matteArray.Count == components
            && matteArray.Select(item => PdfValue.Number(item)).ToArray() is var result
            && !result.Any(value => !double.IsFinite(value)))
        {
            matte = result;
        }

        int max = (1 << bits) - 1;
        // A soft mask maps 0 to transparent and 1 to opaque. A stencil mask maps sample 0 to
        // opaque and 1 to transparent, and its /Decode entries are complemented to keep that
        // sense.
        double low = soft ? 0 : 1;
        double high = soft ? 1 : 0;
        if (info.Get(PdfName.Of("Decode")) is PdfArray decode && decode.Count >= 2)
        {
            (low, high) = soft
                ? (PdfValue.Number(decode[0]), PdfValue.Number(decode[1], 1))
                : (1 - PdfValue.Number(decode[0]), 1 - PdfValue.Number(decode[1], 1));
        }
        // Rows are padded to whole bytes; 10 samples at 1 bit take 2 bytes.
        long sourceStride = ((long)maskWidth * bits + 7) / 8;
        ushort[] alpha = new ushort[(long)width * height];
        for (int row = 0; row < height; row++)
        {
            // Nearest-neighbour resampling: a 50-row mask on a 100-row image uses mask row 3 for
            // image row 7.
            long offset = (long)row * maskHeight / height * sourceStride;
            // Rows beyond short data are empty, and samples past the end of a row read as 0.
            Span<byte> source = offset >= decoded.Length ? Span<byte>.Empty
                : decoded.AsSpan((int)offset, (int)Math.Min(sourceStride, decoded.Length - offset));
            for (int column = 0; column < width; column++)
            {
                long index = (long)column * maskWidth / width;
                int raw = (index * bits + bits + 7) / 8 <= source.Length ? ReadSample(source, index, bits) : 0;
                // Each raw sample is mapped through the decode range, clamped to [0, 1] and scaled
                // to 16 bits.
                alpha[(long)row * width + column] = (ushort)Math.Round(
                    Math.Clamp(low + raw * (high - low) / max, 0, 1) * 65535.0);
            }
        }
        return (alpha, matte);
    }

    /// <summary>
    /// The data as one JPEG for the graphics library, with any earlier filters applied.
    /// </summary>
    private static ReadOnlyMemory<byte> JpegData(PdfDictionary dictionary, ReadOnlyMemory<byte> encoded,
        IReadOnlyList<string> filters, PdfStreamDecoder decoder)
    {
        // With a single filter the encoded bytes already form the JPEG; otherwise every filter but
        // the last is applied.
        return filters.Count == 1 ? encoded : Decode(dictionary, encoded, filters.Count - 1, decoder);
    }

    /// <summary>One packed sample's value; depths under eight come from the high bits down.</summary>
    private static int ReadSample(ReadOnlySpan<byte> row, long index, int bits) => bits switch
    {
        8 => row[(int)index],
        16 => (row[(int)(2 * index)] << 8) | row[(int)(2 * index + 1)],
        _ => (row[(int)(index * bits / 8)] >> (int)(8 - bits - index * bits % 8)) & ((1 << bits) - 1),
    };

    private static double[] ReadDecode(PdfDictionary dictionary, int components, int bits,
        bool isMask, ColorSpaceInfo space)
    {
        // The defaults are [0, 1] per component, [0, 2^bits − 1] for indexed colour that is not a
        // mask, and [0, 100] for the Other family; 8-bit indexed gives [0, 255].
        double[] defaults = new double[2 * components];
        int max = (1 << bits) - 1;
        for (int index = 0; index < components; index++)
        {
            defaults[2 * index] = 0;
            defaults[2 * index + 1] = space.Family == ColorFamily.Indexed && !isMask ? max
                : space.Family == ColorFamily.Other ? 100 : 1;
        }
        // A /Decode array that is too short is ignored; a non-numeric entry falls back to its
        // default.
        return dictionary.Get(PdfName.Of("Decode")) is not PdfArray array || array.Count < 2 * components
            ? defaults : [.. defaults.Select((value, index) => PdfValue.Number(array[index], value))];
    }

    /// <summary>The filter-stage bytes: all previous filters applied, this image's removed.</summary>
    private static byte[] Decode(PdfDictionary dictionary, ReadOnlyMemory<byte> encoded,
        int filterCount, PdfStreamDecoder decoder)
    {
        // Preserve every stream parameter the earlier filters need (Crypt, Metadata, …).
        PdfDictionary stageDictionary = new PdfDictionary();
        // Every entry except the filter chain and its parameters is copied to the stage
        // dictionary.
        foreach (var (key, value) in dictionary)
        {
            if (!key.Equals(PdfName.Filter) && !key.Equals(PdfName.DecodeParms))
            {
                stageDictionary.Add(key, value);
            }
        }
        if (filterCount > 0)
        {
            // A single /Filter or /DecodeParms value is wrapped in an array, so both can be
            // indexed in step.
            PdfArray filters = dictionary.Get(PdfName.Filter) is PdfArray list ? list
                : dictionary.Get(PdfName.Filter) is { } one ? [one] : [];
            PdfArray? parameters = dictionary.Get(PdfName.DecodeParms) is PdfArray array ? array
                : dictionary.Get(PdfName.DecodeParms) is { } single ? [single] : null;
            PdfArray stageFilters = [], stageParameters = [];
            for (int index = 0; index < filterCount && index < filters.Count; index++)
            {
                stageFilters.Add(filters.Get(index));
                // Missing parameters are filled with null, so each kept filter lines up with its
                // parameter slot.
                stageParameters.Add(parameters is not null && index < parameters.Count
                    ? parameters.Get(index) : PdfNull.Instance);
            }
            stageDictionary.Add(PdfName.Filter, stageFilters);
            // /DecodeParms is written only when the stream had it.
            if (parameters is not null)
            {
                stageDictionary.Add(PdfName.DecodeParms, stageParameters);
            }
        }
        // Use the bytes in the file; /Length may have been an unverified indirect reference.
        stageDictionary.Remove(PdfName.Length);
        stageDictionary.Add(PdfName.Length, PdfInteger.Of(encoded.Length));
        return new PdfStream(stageDictionary, encoded, decoder).ReadDecoded();
    }
}
