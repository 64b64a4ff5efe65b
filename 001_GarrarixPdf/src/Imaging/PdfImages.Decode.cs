namespace Garrarix.Pdf.Imaging;

public static partial class PdfImages
{
    /// <summary>
    ///     Decodes the first frame of <paramref name="data" />, or every frame when
    ///     <paramref name="all" /> is set, with the codec that reads its format.
    /// </summary>
    /// <param name="data">The image file.</param>
    /// <param name="all">Whether every frame or page is decoded, not only the first.</param>
    /// <param name="options">The limits and the registered codecs; the defaults when null.</param>
    /// <returns>The frames, at least one.</returns>
    /// <exception cref="NotSupportedException">No codec reads the data.</exception>
    /// <exception cref="InvalidDataException">The data is damaged or the file holds no image.</exception>
    public static IReadOnlyList<ImageFrame> Decode(ReadOnlyMemory<byte> data, bool all = false, PdfImageOptions? options = null)
    {
        options ??= PdfImageOptions.Default;
        var codec = FindCodec(data.Span, options);
        // The decode limits are the image options' own, so one setting governs both.
        var decodeOptions = new ImageDecodeOptions
        {
            AllFrames = all,
            MaxPixels = options.MaxPixels,
            MaxFrames = options.MaxFrames,
            MaxDecodedBytes = options.MaxDecodedBytes,
        };
        var frames = codec.Decode(data, decodeOptions);
        if (frames.Count == 0)
        {
            throw new InvalidDataException($"The {codec.Name} data holds no image.");
        }
        // A registered codec is not bound by the limits the built-in ones keep, so its frames
        // are checked here.
        if (!IsBuiltIn(codec))
        {
            foreach (var frame in frames)
            {
                decodeOptions.CheckSize(frame.Width, frame.Height);
            }
        }
        return all ? frames : [frames[0]];
    }
}
