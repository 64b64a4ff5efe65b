namespace Garrarix.Pdf.Imaging;

using System.Linq;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging.Codecs;

/// <summary>
///     Loads image documents, decodes them into frames, and turns them into images a PDF can
///     draw.
///     <br />The built-in codecs cover JPEG, PNG, GIF, TIFF and WebP.
/// </summary>
public static partial class PdfImages
{
    /// <summary>
    ///     Gets the built-in codecs, tried in this order.
    /// </summary>
    public static IReadOnlyList<IImageCodec> BuiltInCodecs { get; } =
        [JpegCodec.Instance, PngCodec.Instance, GifCodec.Instance, TiffCodec.Instance, WebPCodec.Instance];

    /// <summary>
    ///     Reads the format of image data from its first bytes.
    /// </summary>
    public static ImageFormat DetectFormat(ReadOnlySpan<byte> header)
    {
        // Checks run in the same order as BuiltInCodecs and the first match wins. Codecs
        // registered in PdfImageOptions.Codecs are not consulted here.
        if (JpegCodec.Instance.CanDecode(header))
        {
            return ImageFormat.Jpeg;
        }

        if (PngCodec.Instance.CanDecode(header))
        {
            return ImageFormat.Png;
        }

        if (GifCodec.Instance.CanDecode(header))
        {
            return ImageFormat.Gif;
        }

        if (TiffCodec.Instance.CanDecode(header))
        {
            return ImageFormat.Tiff;
        }

        return WebPCodec.Instance.CanDecode(header) ? ImageFormat.WebP : ImageFormat.Unknown;
    }

    /// <summary>
    ///     Loads the first frame of <paramref name="data" />, any supported format.
    /// </summary>
    /// <param name="data">
    ///     JPEG, PNG, GIF, TIFF or WebP data.
    /// </param>
    /// <param name="options">
    ///     The options.
    /// </param>
    /// <returns>
    ///     A drawable image.
    /// </returns>
    public static PdfImageXObject Load(ReadOnlyMemory<byte> data, PdfImageOptions? options = null) =>
        ToXObject(Decode(data, false, options!)[0], options);

    /// <summary>
    ///     Loads every frame of <paramref name="data" />; a multi-page TIFF becomes several
    ///     images.
    /// </summary>
    public static IReadOnlyList<PdfImageXObject> LoadAll(
        ReadOnlyMemory<byte> data,
        PdfImageOptions? options = null)
    {
        List<PdfImageXObject> images = [];
        // Every frame is converted with the same options. ToXObject substitutes
        // PdfImageOptions.Default when options is null.
        images.AddRange(Decode(data, true, options!).Select(f => ToXObject(f, options)));
        return images.AsReadOnly();
    }

    /// <summary>
    ///     Converts a decoded frame to an image a PDF can hold.
    /// </summary>
    public static PdfImageXObject ToXObject(ImageFrame frame, PdfImageOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // A null options value means the defaults are used.
        return ImageConverter.Convert(frame, options ?? PdfImageOptions.Default);
    }

    /// <summary>
    ///     Draws <paramref name="image" /> upright, with <paramref name="orientation" />
    ///     applied to it.
    /// </summary>
    /// <param name="canvas">
    ///     The canvas.
    /// </param>
    /// <param name="image">
    ///     The image.
    /// </param>
    /// <param name="orientation">
    ///     How the image's corners are transformed.
    /// </param>
    /// <param name="x">
    ///     The left edge of the area, in canvas units.
    /// </param>
    /// <param name="y">
    ///     The bottom edge of the area, in canvas units.
    /// </param>
    /// <param name="width">
    ///     The width.
    /// </param>
    /// <param name="height">
    ///     The height.
    /// </param>
    /// <returns>
    ///     The canvas, so calls can be chained.
    /// </returns>
    public static PdfCanvas DrawImage(
        PdfCanvas canvas,
        PdfImageXObject image,
        ImageOrientation orientation,
        double x,
        double y,
        double width,
        double height)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(image);
        // The orientation is passed as a unit-square matrix, so the canvas fits the turned image
        // into the given area.
        return canvas.DrawImageUpright(image, orientation.ToUnitMatrix(), x, y, width, height);
    }

    /// <summary>
    ///     States whether <paramref name="codec" /> is one of the built-in codecs.
    /// </summary>
    private static bool IsBuiltIn(IImageCodec codec) => BuiltInCodecs.Contains(codec);

    /// <summary>
    ///     Finds a codec that reads <paramref name="data" />, registered ones first.
    /// </summary>
    private static IImageCodec FindCodec(ReadOnlySpan<byte> data, PdfImageOptions options)
    {
        // Registered codecs are tried before built-in ones, so one that accepts the same header
        // takes precedence. The first whose CanDecode accepts the data wins.
        foreach (IImageCodec codec in options.Codecs)
        {
            if (codec.CanDecode(data))
            {
                return codec;
            }
        }

        // Built-in codecs are tried in the order BuiltInCodecs lists them, the same order
        // DetectFormat uses.
        foreach (IImageCodec codec in BuiltInCodecs)
        {
            if (codec.CanDecode(data))
            {
                return codec;
            }
        }

        // Reached only when no codec, registered or built-in, accepts the data.
        throw new NotSupportedException(
            "The data is not an image format any registered codec reads " +
            "(JPEG, PNG, GIF, TIFF, WebP or a codec from PdfImageOptions.Codecs).");
    }
}
