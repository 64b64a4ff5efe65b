using Garrarix.Pdf.Imaging.Codecs;

namespace Garrarix.Pdf.Imaging;

/// <summary>Options for embedding image files as PDF image XObjects.</summary>
public sealed record PdfImageOptions
{
    /// <summary>The default options — no codecs given, downsampling off, passthrough on, CCITT for 1-bit, interpolation off, and <see cref="ImageDecodeOptions.Default"/>'s decode limits.</summary>
    public static PdfImageOptions Default { get; } = new();

    /// <summary>The codecs to read with; empty by default.</summary>
    public IReadOnlyList<IImageCodec> Codecs { get; init; } = [];

    /// <summary>An optional pixel-width ceiling: larger images are downsampled before embedding.</summary>
    /// <remarks>The two bounds are independent; both null (the default) disables downsampling.</remarks>
    public int? MaxWidth
    {
        get;
        init
        {
            // A null value does not match the pattern, so null stays allowed and means no bound.
            if (value is <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "The maximum width must be positive.");
            }

            field = value;
        }
    }

    /// <summary>An optional pixel-height ceiling; see <see cref="MaxWidth"/>.</summary>
    public int? MaxHeight
    {
        get;
        init
        {
            // As with MaxWidth, null passes and means no height bound.
            if (value is <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "The maximum height must be positive.");
            }

            field = value;
        }
    }

    /// <summary>Whether images whose source filter the PDF writer supports can be embedded without a re-encode.</summary>
    /// <remarks>On by default.</remarks>
    public bool Passthrough { get; init; } = true;

    /// <summary>
    /// Whether a 1-bit image uses the CCITT Group 4 filter instead of flate. On by default.
    /// </summary>
    public bool CcittForBilevel { get; init; } = true;

    /// <summary>Whether viewers may interpolate the image. Off by default.</summary>
    public bool Interpolate { get; init; }

    /// <summary>The pixel ceiling applied to embedded images' source files. Default: <see cref="ImageDecodeOptions.Default"/>'s value.</summary>
    public long MaxPixels { get; init; } = ImageDecodeOptions.Default.MaxPixels;

    /// <summary>The decode limits applied to embedded images' source files: the frame ceiling.</summary>
    public int MaxFrames
    {
        get;
        init
        {
            // At least one frame must be allowed.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            field = value;
        }
    } = ImageDecodeOptions.DefaultMaxFrames;

    /// <summary>The decode limits applied to embedded images' source files: the frame-buffer ceiling, across the whole decode.</summary>
    public long MaxDecodedBytes
    {
        get;
        init
        {
            // Zero would leave no room for any frame buffer, so it is rejected along with
            // negatives.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            field = value;
        }
    } = ImageDecodeOptions.DefaultMaxDecodedBytes;
}
