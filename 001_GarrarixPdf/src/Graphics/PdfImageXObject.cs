namespace Garrarix.Pdf.Graphics;

using Garrarix.Pdf.Objects;

/// <summary>
/// An image XObject. Its samples are either supplied decoded, or already encoded together
/// with the filter that decodes them.
/// </summary>
public sealed class PdfImageXObject : PdfXObject
{
    // The filter and its parameters are set when the image wraps already-encoded data.
    private readonly ReadOnlyMemory<byte> _data;
    private readonly PdfName? _filter;
    private readonly PdfDictionary? _decodeParms;

    private PdfImageXObject(int width, int height, PdfColorSpace? colorSpace, int bitsPerComponent,
        ReadOnlyMemory<byte> data, PdfName? filter, PdfDictionary? decodeParms)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        if (bitsPerComponent is not (1 or 2 or 4 or 8 or 16))
        {
            throw new ArgumentOutOfRangeException(nameof(bitsPerComponent), bitsPerComponent,
                "Bits per component must be 1, 2, 4, 8 or 16.");
        }
        if (colorSpace is PatternColorSpace)
        {
            throw new ArgumentException("An image cannot use a pattern colour space.", nameof(colorSpace));
        }
        if (colorSpace is IndexedColorSpace && bitsPerComponent > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(bitsPerComponent), bitsPerComponent,
                "An Indexed image has at most 8 bits per sample.");
        }

        Width = width;
        Height = height;
        ColorSpace = colorSpace;
        BitsPerComponent = bitsPerComponent;
        _data = data;
        _filter = filter;
        _decodeParms = decodeParms;
    }

    /// <summary>The width of the image, in pixels.</summary>
    public int Width { get; }

    /// <summary>The height of the image, in pixels.</summary>
    public int Height { get; }

    /// <summary>The colour space of the image, or <c>null</c> for a stencil mask.</summary>
    public PdfColorSpace? ColorSpace { get; }

    /// <summary>How many bits each colour component occupies.</summary>
    /// <value>Always one for a stencil mask.</value>
    public int BitsPerComponent { get; }

    /// <summary>Whether each sample's one bit paints or masks out, instead of carrying a colour.</summary>
    public bool IsStencilMask { get; private init; }

    /// <summary>
    /// Whether the image has been written and must stay as written. A writer reuses the first
    /// version of an object it has already emitted, so later changes would be silently lost;
    /// an unwritten image is the only kind that accepts them.
    /// </summary>
    public bool IsFrozen { get; private set; }

    /// <summary>A grayscale image that gives each sample its own transparency.</summary>
    /// <value>
    /// <c>null</c>; supplies none. Must have the same pixel dimensions as this image.
    /// </value>
    public PdfImageXObject? SoftMask
    {
        get => field;
        set
        {
            // Every setter checks the frozen state first, so a written image rejects changes
            // instead of losing them.
            ThrowIfFrozen();
            // Only a DeviceGray image that has no soft mask of its own and is not a stencil mask
            // is accepted.
            if (value is not null && (value.ColorSpace != DeviceColorSpace.Gray || value.SoftMask is not null ||
                                      value.IsStencilMask))
            {
                throw new ArgumentException(
                    "A soft mask image must be a DeviceGray image without a mask of its own.", nameof(value));
            }

            field = value;
        }
    }

    /// <summary>Whether readers smooth the image when scaling it up.</summary>
    /// <value>
    /// <c>false</c> keeps the pixels sharp, usually right for rendered pages and scans
    /// and wrong for cover photography.
    /// </value>
    public bool Interpolate
    {
        get => field;
        set
        {
            ThrowIfFrozen();
            field = value;
        }
    }

    /// <summary>
    /// The <c>/Decode</c> array inverting some components, two numbers per component.
    /// </summary>
    /// <value>
    /// <c>null</c> for the usual case; one component per channel of the colour space.
    /// </value>
    public IReadOnlyList<double>? Decode
    {
        get => field;
        set
        {
            ThrowIfFrozen();
            if (value is not null)
            {
                // A stencil mask always takes two numbers and an RGB image six. An image with no
                // colour space that is not a stencil mask expects zero and so rejects any array.
                int expected = IsStencilMask ? 1 : ColorSpace?.ComponentCount ?? 0;
                if (expected == 0 || value.Count != 2 * expected || value.Any(v => !double.IsFinite(v)))
                {
                    throw new ArgumentException(
                        $"The decode array needs {2 * expected} finite numbers, got " +
                        $"{value.Count}.", nameof(value));
                }
            }

            // Copied, so later edits to the caller's list do not reach the image.
            field = value is null ? null : [.. value];
        }
    }

    /// <summary>The prefix of generated names.</summary>
    internal override string NamePrefix => "Im";

    /// <summary>The sample bytes, already encoded with <see cref="Filter"/> when present.</summary>
    internal ReadOnlyMemory<byte> Data => _data;

    /// <summary>The filter the data uses, or null when decoded samples are supplied.</summary>
    internal PdfName? Filter => _filter;

    /// <summary>The filter's own parameters, when it needs any.</summary>
    internal PdfDictionary? DecodeParms => _decodeParms;

    private void ThrowIfFrozen()
    {
        if (IsFrozen)
        {
            throw new InvalidOperationException(
                "The image has already been written; writers reuse the first version, so later changes would be lost. Create a new image instead.");
        }
    }

    /// <summary>Decodes the samples of a filtered image.</summary>
    /// <value>
    /// <c>null</c> when the image has no way to its decoded samples.
    /// </value>
    internal Func<ReadOnlyMemory<byte>>? SampleDecoder { get; set; }

    /// <summary>Tries to give the samples out, decoded when the image carries them encoded and a decoder is available.</summary>
    internal bool TryGetSamples(out ReadOnlyMemory<byte> samples)
    {
        samples = _data;
        if (_filter == null)
        {
            // Unfiltered samples were checked against the image size when the image was made.
            return true;
        }

        // With no decoder there is no way to the samples. A non-null Decode array also makes this
        // report none, even when a decoder exists.
        if (SampleDecoder == null || Decode != null)
        {
            return false;
        }

        // Only InvalidDataException and NotSupportedException mean "no samples"; any other failure
        // of the decoder propagates to the caller.
        try
        {
            samples = SampleDecoder();
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>An image from raw samples.</summary>
    /// <param name="width">The pixel width.</param>
    /// <param name="height">The pixel height.</param>
    /// <param name="colorSpace">
    /// The colour space; an <see cref="IndexedColorSpace"/> holds palette indices instead of colours.
    /// </param>
    /// <param name="bitsPerComponent">How many bits each sample occupies: 1, 2, 4, 8 or 16.</param>
    /// <param name="samples">
    /// Tightly packed rows, most significant bit first, each row padded to a whole byte. Each pixel
    /// carries <see cref="PdfColorSpace.ComponentCount"/> components; for an Indexed space one.
    /// </param>
    /// <summary>
    /// Writes the image dictionary and its samples; from then on the image is frozen, since a
    /// writer reuses the first version it wrote.
    /// </summary>
    protected internal override PdfObject CreateObject(PdfResourceWriter writer)
    {
        IsFrozen = true;
        var dictionary = new PdfDictionary
        {
            { PdfName.Type, PdfName.XObject },
            { PdfName.Subtype, GraphicsNames.Image },
            { GraphicsNames.Width, PdfInteger.Of(Width) },
            { GraphicsNames.Height, PdfInteger.Of(Height) },
        };
        if (IsStencilMask)
        {
            dictionary.Add(GraphicsNames.ImageMask, PdfBoolean.Of(true));
        }
        else
        {
            dictionary.Add(GraphicsNames.ColorSpace, writer.WriteColorSpace(ColorSpace!));
            dictionary.Add(PdfName.BitsPerComponent, PdfInteger.Of(BitsPerComponent));
        }
        if (Decode is { } decode)
        {
            dictionary.Add(GraphicsNames.Decode, PdfValues.Numbers([.. decode]));
        }
        if (Interpolate)
        {
            dictionary.Add(GraphicsNames.Interpolate, PdfBoolean.Of(true));
        }
        if (SoftMask is { } mask)
        {
            dictionary.Add(GraphicsNames.SMask, writer.Write(mask));
        }
        if (_filter is { } filter)
        {
            // Encoded data is stored as given, under the filter that decodes it.
            dictionary.Add(PdfName.Filter, filter);
            if (_decodeParms is { } parameters)
            {
                dictionary.Add(PdfName.DecodeParms, parameters);
            }
        }
        return writer.CreateStream(dictionary, _data.Span);
    }

    public static PdfImageXObject FromSamples(int width, int height, PdfColorSpace colorSpace,
        int bitsPerComponent, ReadOnlyMemory<byte> samples)
    {
        ArgumentNullException.ThrowIfNull(colorSpace);
        // The image is built first so its width, height and depth checks run before the size below
        // is computed.
        var image = new PdfImageXObject(width, height, colorSpace, bitsPerComponent, samples, null, null);
        // Each row is rounded up to whole bytes, in long so large images cannot overflow: 10 RGB
        // pixels at 8 bits take 30 bytes per row, and 10 gray pixels at 1 bit take 2.
        long expected = ((long)width * colorSpace.ComponentCount * bitsPerComponent + 7) / 8L * height;
        if (samples.Length != expected)
        {
            throw new ArgumentException(
                $"A {width}×{height} {colorSpace.Family} image at {bitsPerComponent} bits needs {expected} bytes of samples, got {samples.Length}.",
                nameof(samples));
        }

        return image;
    }

    /// <summary>
    /// A stencil mask: a one-bit image that paints or leaves unchanged what lies
    /// under it, in the colour set beforehand.
    /// </summary>
    /// <param name="width">The pixel width.</param>
    /// <param name="height">The pixel height.</param>
    /// <param name="bits">Tightly packed rows of bits, each row padded to a whole byte.</param>
    /// <remarks>
    /// Which bit means "paint" is decided by the image's decode array (<see cref="PdfImageXObject.Decode"/>):
    /// default is as PDF defines it, a set bit leaves the backdrop unchanged and a clear bit paints.
    /// </remarks>
    public static PdfImageXObject StencilMask(int width, int height, ReadOnlyMemory<byte> bits)
    {
        // A stencil mask carries no colour space and always one bit per sample.
        var image = new PdfImageXObject(width, height, colorSpace: null, bitsPerComponent: 1, bits, null, null)
        {
            IsStencilMask = true,
        };
        // One bit per pixel with rows padded: a width of 9 takes 2 bytes per row.
        long expected = (width + 7L) / 8 * height;
        if (bits.Length != expected)
        {
            throw new ArgumentException($"A {width}×{height} stencil mask needs {expected} bytes, got {bits.Length}.", nameof(bits));
        }

        return image;
    }

    /// <summary>An image carrying its samples already encoded with the filter that makes them fit.</summary>
    /// <param name="width">The pixel width.</param>
    /// <param name="height">The pixel height.</param>
    /// <param name="colorSpace">
    /// The colour space, stated for the renderer: a filter like DCTDecode can store
    /// CMYK, YCCK or grayscale and the stream alone does not say which.
    /// </param>
    /// <param name="bitsPerComponent">
    /// The depth of the decoded samples, which most filters do not carry.
    /// </param>
    /// <param name="data">The filtered bytes.</param>
    /// <param name="filter">
    /// <c>/DCTDecode</c> for JPEG, <c>/CCITTFaxDecode</c> for faxed pages,
    /// <c>/JBIG2Decode</c> or <c>/JPXDecode</c>.
    /// </param>
    /// <param name="decodeParms">
    /// The filter's own arguments. CCITT needs <c>K</c>, <c>Columns</c>, <c>Rows</c>
    /// and <c>BlackIs1</c>: the stream is not self-describing, so without them it
    /// cannot be decoded at all.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="filter"/> is <c>null</c>.</exception>
    public static PdfImageXObject FromEncoded(int width, int height, PdfColorSpace? colorSpace,
        int bitsPerComponent, ReadOnlyMemory<byte> data, PdfName filter,
        PdfDictionary? decodeParms = null)
    {
        ArgumentNullException.ThrowIfNull(filter);
        // Only the dimensions, depth and colour space are checked; the encoded length depends on
        // the filter and is taken as given.
        return new PdfImageXObject(width, height, colorSpace, bitsPerComponent, data, filter, decodeParms);
    }
}
