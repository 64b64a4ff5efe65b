using Garrarix.Pdf.Decoding;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Imaging;

/// <summary>
/// Turns decoded frames into image XObjects: optional downscaling, CCITT
/// for bilevel content, passthrough of the source encoding, and a soft mask
/// for alpha that is not fully opaque.
/// </summary>
internal static class ImageConverter
{
    public static PdfImageXObject Convert(ImageFrame frame, PdfImageOptions options)
    {
        (int width, int height) = TargetSize(
            frame.Width, frame.Height, options.MaxWidth, options.MaxHeight);
        bool resampled = width != frame.Width || height != frame.Height;
        PdfImageXObject xObject;
        ReadOnlyMemory<byte> alpha;
        int alphaBits;
        // CCITT and passthrough are tried only at the source size, since both encode the source
        // samples as they are.
        if (!resampled && options.CcittForBilevel
            && TryCcitt(frame, options) is { } bilevel)
        {
            xObject = bilevel;
            alpha = default;
            // TryCcitt refuses non-opaque alpha, so dropping alpha here loses nothing.
            alphaBits = 8;
        }
        else if (!resampled && options.Passthrough && frame.Passthrough is { } p)
        {
            // The source's own encoding, re-declared without decoding.
            xObject = PdfImageXObject.FromEncoded(frame.Width, frame.Height, ColorSpaceOf(frame),
                frame.BitsPerComponent, p.Data, p.Filter, p.DecodeParameters);
            xObject.Decode = p.Decode;
            // Decoded samples stay reachable through this closure even though the stream keeps the
            // source encoding.
            xObject.SampleDecoder = () => frame.Samples;
            alpha = frame.Alpha;
            alphaBits = frame.AlphaBitsPerComponent;
        }
        else
        {
            ImageFrame f = resampled ? Resampler.Resample(frame, width, height) : frame;
            // After resampling, CCITT is tried again on the resampled frame.
            xObject = options.CcittForBilevel && resampled && TryCcitt(f, options) is { } rb
                ? rb
                : PdfImageXObject.FromSamples(f.Width, f.Height, ColorSpaceOf(f),
                    f.BitsPerComponent, f.Samples);
            alpha = f.Alpha;
            alphaBits = f.AlphaBitsPerComponent;
        }
        xObject.Interpolate = options.Interpolate;
        // An empty alpha, or one that is all 255, adds no mask. The mask takes the image's own
        // size and bit depth.
        if (!alpha.IsEmpty && !IsOpaque(alpha.Span))
        {
            xObject.SoftMask = PdfImageXObject.FromSamples(xObject.Width, xObject.Height,
                DeviceColorSpace.Gray, alphaBits, alpha);
        }
        return xObject;
    }

    /// <summary>
    /// Encodes a bilevel frame as CCITT Group 4 (K = -1) when that is smaller
    /// than the source's passthrough data or its deflated samples. Null for
    /// frames with an ICC profile, undecodable samples, non-opaque alpha,
    /// anything but 1-bit gray or a black-and-white palette, or a CCITT
    /// passthrough that is kept as it is.
    /// </summary>
    internal static PdfImageXObject? TryCcitt(ImageFrame frame, PdfImageOptions options)
    {
        ReadOnlyMemory<byte> icc = frame.IccProfile;
        if (icc.IsEmpty && frame.CanDecodeSamples && (!frame.HasAlpha
            || ImageConverter.IsOpaque(frame.Alpha.Span)))
        {
            ReadOnlyMemory<byte>? bilevel = frame.Format switch
            {
                ImagePixelFormat.Gray when frame.BitsPerComponent == 1 => frame.Samples,
                ImagePixelFormat.Indexed => BilevelFromPalette(frame),
                _ => null
            };
            // A CCITT passthrough is left for the passthrough branch, which keeps its bytes
            // unchanged.
            if (bilevel != null
                && !(options.Passthrough && frame.Passthrough is { Filter: { } f }
                    && f.Equals(PdfName.CCITTFaxDecode)))
            {
                byte[] encoded = CcittFaxEncoder.Encode(bilevel.Value.Span,
                    new CcittOptions(-1, frame.Width, frame.Height));
                // The comparison is against what would be written otherwise: the passthrough bytes
                // or the deflated samples. A tie keeps the other form.
                long source = options.Passthrough && frame.Passthrough is { } p
                    ? p.Data.Length
                    : DeflatedLength(frame.Samples.Span);
                if (encoded.Length < source)
                {
                    var parms = new PdfDictionary
                    {
                        { PdfName.K, PdfInteger.Of(-1) },
                        { PdfName.Columns, PdfInteger.Of(frame.Width) },
                        { PdfName.Rows, PdfInteger.Of(frame.Height) }
                    };
                    return PdfImageXObject.FromEncoded(frame.Width, frame.Height,
                        DeviceColorSpace.Gray, 1, encoded, PdfName.CCITTFaxDecode, parms);
                }
            }
        }
        return null;
    }

    /// <summary>The 1-bit samples (white set) a palette of only black and
    /// white entries unpacks to, or null for any other palette or for an
    /// index outside the palette.</summary>
    internal static ReadOnlyMemory<byte>? BilevelFromPalette(ImageFrame frame)
    {
        ReadOnlySpan<byte> palette = frame.Palette.Span;
        int entryCount = palette.Length / 3;
        if (entryCount == 0)
        {
            return null;
        }
        // One flag per possible index covers indices up to 8 bits.
        Span<bool> white = stackalloc bool[256];
        for (int e = 0; e < entryCount; e++)
        {
            byte r = palette[e * 3], g = palette[e * 3 + 1], b = palette[e * 3 + 2];
            if (r == 0 && g == 0 && b == 0)
            {
                white[e] = false;
            }
            else if (r == 255 && g == 255 && b == 255)
            {
                white[e] = true;
            }
            else
            {
                return null;
            }
        }
        int bits = frame.BitsPerComponent;
        var source = frame.Samples.Span;
        int pitch = frame.RowBytes, width = frame.Width;
        // Output rows are padded to whole bytes. The zeroed buffer means black, and only white
        // pixels set bits.
        int rowBytes = (width + 7) / 8;
        var output = new byte[rowBytes * frame.Height];
        int mask = (1 << bits) - 1;
        for (int y = 0; y < frame.Height; y++)
        {
            var rowIn = source.Slice(y * pitch, pitch);
            var rowOut = output.AsSpan(y * rowBytes, rowBytes);
            for (int x = 0; x < width; x++)
            {
                int bitPos = x * bits;
                // Indices are packed MSB first. For example, 2 bits at x = 3 gives bitPos 6 and a
                // shift of 8 − 2 − 6 = 0.
                int value = rowIn[bitPos >> 3] >> (8 - bits - (bitPos & 7)) & mask;
                if (value >= entryCount)
                {
                    return null;
                }
                if (white[value])
                {
                    rowOut[x >> 3] |= (byte)(0x80 >> (x & 7));
                }
            }
        }
        return output;
    }

    /// <summary>The compressed length flate would produce for these bytes.</summary>
    private static long DeflatedLength(ReadOnlySpan<byte> data)
        => RatioCappedDeflate.Compress(data, System.IO.Compression.CompressionLevel.Optimal,
            Garrarix.Pdf.Parsing.PdfLimits.Default).Length;

    /// <summary>
    /// The box-fit within optional maximum dimensions, aspect preserved,
    /// never below one pixel and never larger than the source:
    /// upscaling only multiplies, it never adds information.
    /// </summary>
    internal static (int Width, int Height) TargetSize(
        int width, int height, int? maxWidth, int? maxHeight)
    {
        // For example, 4000×3000 with a maximum width of 1000 gives scale 0.25 and a target of
        // 1000×750.
        double scale = 1.0;
        if (maxWidth is int mw && width > mw)
        {
            scale = Math.Min(scale, (double)mw / width);
        }
        if (maxHeight is int mh && height > mh)
        {
            scale = Math.Min(scale, (double)mh / height);
        }
        if (scale >= 1.0)
        {
            return (width, height);
        }
        // Rounded, then held between one pixel and the bound.
        int w = Math.Clamp((int)Math.Round(width * scale), 1, maxWidth ?? width);
        int h = Math.Clamp((int)Math.Round(height * scale), 1, maxHeight ?? height);
        return (w, h);
    }

    internal static PdfColorSpace ColorSpaceOf(ImageFrame frame)
    {
        DeviceColorSpace device = frame.Format switch
        {
            ImagePixelFormat.Gray => DeviceColorSpace.Gray,
            ImagePixelFormat.Cmyk => DeviceColorSpace.Cmyk,
            _ => DeviceColorSpace.Rgb
        };
        PdfColorSpace space = device;
        if (!frame.IccProfile.IsEmpty)
        {
            try
            {
                var icc = new IccBasedColorSpace(frame.IccProfile);
                // A profile is used only when it agrees with the format's device space in both
                // components and alternate. Otherwise the device space stands.
                if (icc.ComponentCount == device.ComponentCount
                    && ReferenceEquals(icc.Alternate, device))
                {
                    space = icc;
                }
            }
            catch (ArgumentException)
            {
                // A malformed profile must never fail the document: the
                // device space it agreed with is a correct rendering.
            }
        }
        // An indexed frame's base is the device or ICC space chosen above.
        return frame.Format != ImagePixelFormat.Indexed
            ? space
            : frame.Palette.IsEmpty
                // Samples with no palette to name them cannot be embedded.
                ? throw new InvalidDataException("An indexed frame has no palette.")
                : new IndexedColorSpace(space, frame.Palette);
    }

    /// <summary>Whether every alpha sample is fully opaque, so no SoftMask
    /// is needed.</summary>
    private static bool IsOpaque(ReadOnlySpan<byte> alpha)
        => !alpha.ContainsAnyExcept((byte)255);
}
