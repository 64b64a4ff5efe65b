using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Imaging;

/// <summary>A decoded image: raw samples padded to byte boundaries, plus optional alpha.</summary>
/// <remarks>
/// Frames keep their samples packed at the source bit depth, rows padded to a byte boundary. A
/// frame can also carry the filtered bytes of its source unchanged through
/// <see cref="ImagePassthrough"/>, with or without a decoder for them.
/// </remarks>
public sealed class ImageFrame
{
    /// <summary>
    /// Null once a decoder has run or when there is none; the Samples getter clears it after the
    /// first successful decode so later reads return the cached result.
    /// </summary>
    private System.Func<System.ReadOnlyMemory<byte>>? _decode;
    private ReadOnlyMemory<byte> _samples;
    /// <summary>
    /// Fixed at construction: true only for a passthrough frame built without a decoder, and then
    /// Samples always throws.
    /// </summary>
    private readonly bool _passthroughOnly;
    /// <summary>
    /// Zero until AlphaBitsPerComponent is set, which lets Alpha accept either an 8-bit or a 16-bit
    /// length.
    /// </summary>
    private int _alphaBits;

    /// <summary>Creates a frame from already-loaded samples, validating the dimensions and depth.</summary>
    /// <param name="width">The width in pixels.</param>
    /// <param name="height">The height in pixels.</param>
    /// <param name="format">The component layout.</param>
    /// <param name="bitsPerComponent">The bits per component — 1, 2, 4, 8, or 16 where the format allows it.</param>
    /// <param name="samples">
    /// The packed samples, <c>RowBytes</c> × <paramref name="height"/> bytes, rows padded to a byte
    /// boundary.
    /// </param>
    /// <exception cref="ArgumentOutOfRangeException">The dimensions or depth are not usable for the format.</exception>
    /// <exception cref="ArgumentException">The sample buffer does not have <see cref="RowBytes"/> × <paramref name="height"/> bytes.</exception>
    public ImageFrame(int width, int height, ImagePixelFormat format, int bitsPerComponent, ReadOnlyMemory<byte> samples)
        : this(width, height, format, bitsPerComponent)
    {
        // Example: a 10-pixel-wide 1-bit gray row takes (10 + 7) / 8 = 2 bytes, so a height of 5
        // needs exactly 10 bytes.
        var expected = checked((long)RowBytes * height);
        if (samples.Length != expected)
        {
            throw new ArgumentException(
                $"A {width}×{height} {format} frame at {bitsPerComponent} bits needs {expected} bytes of samples, got {samples.Length}.",
                nameof(samples));
        }

        // The memory is kept as given, so the caller must not change the underlying buffer while
        // the frame is in use.
        _samples = samples;
    }

    /// <summary>Creates a frame that carries its samples as undecoded filtered bytes.</summary>
    /// <param name="width">The width in pixels.</param>
    /// <param name="height">The height in pixels.</param>
    /// <param name="format">The component layout of the decoded samples.</param>
    /// <param name="bitsPerComponent">The bits per component of the decoded samples.</param>
    /// <param name="passthrough">The filtered bytes and their parameters, from a PDF.</param>
    /// <param name="decode">
    /// Optional decoder that turns <paramref name="passthrough"/> into packed samples for
    /// <see cref="Samples"/> and downsampling. Without it the frame can only be re-emitted by the
    /// same filter — it does not load into <see cref="Samples"/>.
    /// </param>
    public ImageFrame(
        int width,
        int height,
        ImagePixelFormat format,
        int bitsPerComponent,
        ImagePassthrough passthrough,
        System.Func<System.ReadOnlyMemory<byte>>? decode = null)
        : this(width, height, format, bitsPerComponent)
    {
        ArgumentNullException.ThrowIfNull(passthrough);

        Passthrough = passthrough;
        _decode = decode;
        // Without a decoder the frame can only be re-emitted through its filter; CanDecodeSamples
        // reports false from here on.
        _passthroughOnly = decode is null;
    }

    /// <summary>
    /// Both public constructors run this first, so every frame has positive dimensions and a depth
    /// its format allows.
    /// </summary>
    private ImageFrame(int width, int height, ImagePixelFormat format, int bitsPerComponent)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        // RGB and CMYK never go below 8 bits, and indexed stops at 8 because a palette holds at
        // most 256 entries.
        var depthValid = format switch
        {
            ImagePixelFormat.Gray => bitsPerComponent is 1 or 2 or 4 or 8 or 16,
            ImagePixelFormat.Indexed => bitsPerComponent is 1 or 2 or 4 or 8,
            ImagePixelFormat.Rgb => bitsPerComponent is 8 or 16,
            ImagePixelFormat.Cmyk => bitsPerComponent is 8 or 16,
            _ => false,
        };
        if (!depthValid)
        {
            throw new ArgumentOutOfRangeException(
                nameof(bitsPerComponent),
                bitsPerComponent,
                $"{format} frames cannot have {bitsPerComponent} bits per component.");
        }

        Width = width;
        Height = height;
        Format = format;
        BitsPerComponent = bitsPerComponent;
    }

    /// <summary>The width in pixels.</summary>
    public int Width { get; }

    /// <summary>The height in pixels.</summary>
    public int Height { get; }

    /// <summary>The component layout of the samples.</summary>
    public ImagePixelFormat Format { get; }

    /// <summary>Bits per component, before any indexed lookup: 1, 2, 4, 8, or 16 where allowed.</summary>
    public int BitsPerComponent { get; }

    /// <summary>The number of colour components per pixel: 1 for gray and indexed, 3 for RGB, 4 for CMYK.</summary>
    public int ComponentCount => Format switch
    {
        ImagePixelFormat.Rgb => 3,
        ImagePixelFormat.Cmyk => 4,
        _ => 1,
    };

    /// <summary>The stride of one row in <see cref="Samples"/>, in bytes: rows are padded to a byte boundary.</summary>
    public int RowBytes => (int)(((long)Width * ComponentCount * BitsPerComponent + 7) / 8);

    /// <summary>
    /// The packed samples, <see cref="RowBytes"/> × <see cref="Height"/> bytes, rows padded, a
    /// partial final byte of a row holding its samples left-aligned.
    /// </summary>
    public ReadOnlyMemory<byte> Samples
    {
        get
        {
            // Checked before the decoder, since a passthrough-only frame has neither a decoder nor
            // samples to return.
            if (_passthroughOnly)
            {
                throw new NotSupportedException(
                    $"The frame only carries {Passthrough!.Filter} data for the PDF reader and no decoder; it cannot be downsampled or re-encoded.");
            }

            var decode = _decode;
            if (decode is not null)
            {
                // Decoding is lazy and runs at most once successfully. If it throws, _decode is
                // left in place and the next read tries again.
                ReadOnlyMemory<byte> decoded;
                try
                {
                    decoded = decode();
                }
                catch (Exception ex) when (ex is IndexOutOfRangeException
                    or ArgumentException or OverflowException or IOException)
                {
                    // Failures from malformed filtered data are reported as InvalidDataException,
                    // the same type the decode limits use.
                    throw new InvalidDataException("The image data is corrupt: " + ex.Message, ex);
                }

                // A decoder that returns the wrong length is rejected here, so cached samples
                // always match RowBytes × Height.
                if (decoded.Length != (long)RowBytes * Height)
                {
                    throw new InvalidDataException(
                        $"The image data decoded to {decoded.Length} bytes instead of {(long)RowBytes * Height}.");
                }

                _samples = decoded;
                _decode = null;
            }

            return _samples;
        }
    }

    /// <summary>
    /// For an <see cref="ImagePixelFormat.Indexed"/> frame, the palette: one to 256 red, green, blue
    /// entries. Empty for every other format.
    /// </summary>
    public ReadOnlyMemory<byte> Palette
    {
        get;
        init
        {
            // Empty means no palette. Otherwise the length is a multiple of three and at most 768
            // bytes, which is 256 entries.
            if (!value.IsEmpty && (value.Length % 3 != 0 || value.Length > 3 * 256))
            {
                throw new ArgumentException("A palette has 1 to 256 entries of three bytes.", nameof(value));
            }

            field = value;
        }
    }

    /// <summary>
    /// Whether <see cref="Samples"/> can be loaded: false for frames that only carry
    /// <see cref="Passthrough"/> bytes and no decoder.
    /// </summary>
    public bool CanDecodeSamples => !_passthroughOnly;

    /// <summary>
    /// An optional soft-mask channel: one sample per pixel at 8 or 16 bits, zero transparent and
    /// full scale opaque. Empty when the image is fully opaque.
    /// </summary>
    public ReadOnlyMemory<byte> Alpha
    {
        get;
        init
        {
            if (!value.IsEmpty)
            {
                var pixels = (long)Width * Height;
                // The length must match one sample per pixel. Example: a 100×50 frame takes 5,000
                // bytes at 8 bits or 10,000 at 16; once AlphaBitsPerComponent is set, only its
                // size is accepted.
                var eightBit = _alphaBits == 0
                    ? value.Length == pixels || value.Length == 2 * pixels
                    : value.Length == pixels * _alphaBits / 8;
                if (!eightBit)
                {
                    throw new ArgumentException(
                        $"The alpha channel of a {Width}×{Height} frame needs {pixels} bytes (8 bits) or {2 * pixels} bytes (16 bits), got {value.Length}.",
                        nameof(value));
                }
            }

            field = value;
        }
    }

    /// <summary>The bits per soft-mask sample: 8 (the default) or 16. Meaningful only with <see cref="Alpha"/>.</summary>
    public int AlphaBitsPerComponent
    {
        // Inferred from the length when the depth was never set: twice the pixel count reads as
        // 16, anything else (empty included) as 8.
        get => _alphaBits == 0 ? (Alpha.Length == 2L * Width * Height ? 16 : 8) : _alphaBits;
        init
        {
            if (value is not (8 or 16))
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Alpha values have 8 or 16 bits.");
            }

            // The same length rule applies from this side, so an initializer may set Alpha and
            // AlphaBitsPerComponent in either order.
            if (!Alpha.IsEmpty && Alpha.Length != (long)Width * Height * value / 8)
            {
                throw new ArgumentException(
                    $"{value}-bit alpha for a {Width}×{Height} frame needs {(long)Width * Height * value / 8} bytes, but the alpha channel has {Alpha.Length}.",
                    nameof(value));
            }

            _alphaBits = value;
        }
    }

    /// <summary>
    /// The EXIF orientation carried by the file — how its <see cref="Width"/> and
    /// <see cref="Height"/> read when displayed.
    /// </summary>
    /// <remarks>
    /// The samples stay in stored order; <see cref="ImageOrientation.Normal"/> unless the source
    /// said otherwise.
    /// </remarks>
    public ImageOrientation Orientation
    {
        get;
        init
        {
            // An enum can hold any integer through a cast, so the range is checked explicitly.
            if ((int)value is < 1 or > 8)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(value), value, "The orientation must be one of the eight EXIF values 1 to 8.");
            }

            field = value;
        }
    } = ImageOrientation.Normal;

    /// <summary>The embedded ICC profile, if the file carried one.</summary>
    public ReadOnlyMemory<byte> IccProfile { get; init; }

    /// <summary>The horizontal resolution in pixels per inch, or 0 when the file does not say.</summary>
    public double HorizontalResolution { get; init; }

    /// <summary>The vertical resolution in pixels per inch, or 0 when the file does not say.</summary>
    public double VerticalResolution { get; init; }

    /// <summary>The filtered source bytes, for frames created from them; otherwise null.</summary>
    public ImagePassthrough? Passthrough { get; }

    /// <summary>Whether <see cref="Alpha"/> is non-empty.</summary>
    public bool HasAlpha => !Alpha.IsEmpty;

    /// <summary>
    /// The size of the frame in PDF points (1/72 inch), from the resolution — 72 dpi when the
    /// file did not say.
    /// </summary>
    public (double Width, double Height) GetSizeInPoints()
        => (Width * 72d / (HorizontalResolution > 0 ? HorizontalResolution : 72), Height * 72d / (VerticalResolution > 0 ? VerticalResolution : 72));

    /// <summary>
    /// The size with <see cref="Orientation"/> applied — the dimensions the image is meant to be
    /// displayed at.
    /// </summary>
    public (double Width, double Height) GetUprightSizeInPoints()
    {
        var (width, height) = GetSizeInPoints();
        // Only orientations 5 to 8 exchange the sides. Example: a 200×100-point Rotate90 image
        // displays as 100×200.
        return Orientation.SwapsWidthAndHeight() ? (height, width) : (width, height);
    }
}

/// <summary>The filtered image bytes carried alongside a decoded <see cref="ImageFrame"/>.</summary>
/// <remarks>
/// The filter is named the way a PDF image dictionary names it — <c>DCTDecode</c> for JPEG,
/// <c>JPXDecode</c> for JPEG 2000.
/// </remarks>
public sealed class ImagePassthrough
{
    /// <summary>Creates the carrier for filtered image bytes.</summary>
    /// <param name="filter">The PDF filter name the data is encoded with.</param>
    /// <param name="data">The filtered bytes, unchanged from the source file.</param>
    /// <param name="decodeParameters">The filter's decode parameters, when the source had them.</param>
    /// <param name="decode">An optional image <c>Decode</c> array (ISO 32000 8.9.5.2), when the source had one.</param>
    public ImagePassthrough(
        PdfName filter,
        ReadOnlyMemory<byte> data,
        PdfDictionary? decodeParameters = null,
        IReadOnlyList<double>? decode = null)
    {
        ArgumentNullException.ThrowIfNull(filter);

        Filter = filter;
        Data = data;
        DecodeParameters = decodeParameters;
        Decode = decode;
    }

    /// <summary>The PDF filter name the data is encoded with.</summary>
    public PdfName Filter { get; }

    /// <summary>The filtered bytes, unchanged from the source file.</summary>
    public ReadOnlyMemory<byte> Data { get; }

    /// <summary>The filter's decode parameters, when the source had them.</summary>
    public PdfDictionary? DecodeParameters { get; }

    /// <summary>An optional image <c>Decode</c> array (ISO 32000 8.9.5.2), when the source had one.</summary>
    public IReadOnlyList<double>? Decode { get; }
}
