namespace Garrarix.Pdf.Imaging;

/// <summary>Options for loading a raster file into an <see cref="ImageFrame"/>.</summary>
public sealed record ImageDecodeOptions
{
    /// <summary>The default frame budget: 10,000 frames or pages across one decode.</summary>
    public const int DefaultMaxFrames = 10_000;

    /// <summary>The default decoded-byte budget: 1 GiB, across all frames of one decode.</summary>
    public const long DefaultMaxDecodedBytes = 1L << 30;

    /// <summary>The default options: first frame only, 100 million pixels, 10,000 frames, 1 GiB.</summary>
    public static ImageDecodeOptions Default { get; } = new();

    /// <summary>Whether to decode every frame or page of a multi-frame file — a GIF, a multi-page TIFF — rather than only the first.</summary>
    public bool AllFrames { get; init; }

    /// <summary>The pixel ceiling any one frame may declare — width × height above it is rejected before decode, so a hostile file cannot force a large allocation.</summary>
    /// <remarks>Default: 100 million pixels.</remarks>
    public long MaxPixels { get; init; } = 100_000_000;

    /// <summary>The most frames or pages a decode will produce.</summary>
    public int MaxFrames
    {
        get;
        init
        {
            // Zero or negative would reject every decode before its first frame.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            field = value;
        }
    } = DefaultMaxFrames;

    /// <summary>The ceiling on the decoded bytes across one decode's frames.</summary>
    public long MaxDecodedBytes
    {
        get;
        init
        {
            // Must be positive; an ImageDecodeBudget relies on this ceiling to keep its
            // subtraction non-negative.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            field = value;
        }
    } = DefaultMaxDecodedBytes;

    /// <summary>
    /// The width × height ceiling check, shared by every entry point that produces a frame so
    /// they have one allowed range and one exception.
    /// </summary>
    /// <exception cref="InvalidDataException">The dimensions declare an empty image, or more than <see cref="MaxPixels"/> pixels.</exception>
    public void CheckSize(long width, long height)
    {
        // The positive check runs first. Capping each side at 2^28 - 1 keeps width × height below
        // 2^56, so the long product cannot overflow before it is compared with MaxPixels.
        if (width <= 0 || height <= 0)
        {
            throw new InvalidDataException($"The image declares an empty size ({width}×{height}).");
        }

        // Either dimension above 2^28 - 1 is reported as the same kind of limit failure.
        if (width > 268_435_455 || height > 268_435_455 || width * height > MaxPixels)
        {
            throw new InvalidDataException($"The image is {width}×{height} pixels, more than the limit of {MaxPixels} pixels (ImageDecodeOptions.MaxPixels).");
        }
    }

    /// <summary>
    /// Starts a decode's budget against <see cref="MaxFrames"/> and <see cref="MaxDecodedBytes"/>.
    /// </summary>
    public ImageDecodeBudget CreateBudget() => new(MaxFrames, MaxDecodedBytes);
}

/// <summary>A decode's spend against <see cref="ImageDecodeOptions.MaxFrames"/> and <see cref="ImageDecodeOptions.MaxDecodedBytes"/> — per call, not per input, so a batch stops where one source would.</summary>
public sealed class ImageDecodeBudget
{
    /// <summary>
    /// Built only through ImageDecodeOptions.CreateBudget, whose initializers have already rejected
    /// non-positive ceilings.
    /// </summary>
    internal ImageDecodeBudget(int maxFrames, long maxBytes)
    {
        MaxFrames = maxFrames;
        MaxBytes = maxBytes;
    }

    /// <summary>The frame ceiling this budget enforces.</summary>
    public int MaxFrames { get; }

    /// <summary>The decoded-byte ceiling this budget enforces.</summary>
    public long MaxBytes { get; }

    /// <summary>The frames spent so far, across every input of the call.</summary>
    public int Frames { get; private set; }

    /// <summary>The decoded bytes spent so far, across every input of the call.</summary>
    public long Bytes { get; private set; }

    /// <summary>Spends one frame slot.</summary>
    /// <exception cref="InvalidDataException">The call would produce more than <see cref="MaxFrames"/>.</exception>
    public void AddFrame()
    {
        // Exactly MaxFrames calls succeed; the next one throws and leaves the count unchanged.
        if (Frames >= MaxFrames)
        {
            throw new InvalidDataException($"The image has more than {MaxFrames} frames or pages (ImageDecodeOptions.MaxFrames).");
        }

        Frames++;
    }

    /// <summary>Reserves <c>bytes</c> of frame buffer against <see cref="MaxBytes"/>.</summary>
    /// <exception cref="InvalidDataException">The reservation would pass <see cref="MaxBytes"/>.</exception>
    public void Reserve(long bytes)
    {
        // Negative amounts are rejected so a reservation can never hand bytes back.
        ArgumentOutOfRangeException.ThrowIfNegative(bytes);
        // Comparing with the remaining room avoids overflowing Bytes + bytes. Example: with 10
        // bytes left, reserving 10 passes and 11 throws.
        if (bytes > MaxBytes - Bytes)
        {
            throw new InvalidDataException($"Decoding the image needs more than {MaxBytes} bytes (ImageDecodeOptions.MaxDecodedBytes).");
        }

        // Spent only after the check, so a failed reservation costs nothing and Bytes never passes
        // MaxBytes.
        Bytes += bytes;
    }
}
