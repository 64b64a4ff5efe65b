using Garrarix.Pdf.Imaging.Jpeg;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Imaging.Codecs;

/// <summary>
/// Reads JPEG. A baseline or progressive file of 8-bit samples is kept as it is and becomes a
/// DCTDecode image, decoded to samples only when they are asked for; any other JPEG is decoded.
/// </summary>
internal sealed class JpegCodec : IImageCodec
{
    public static JpegCodec Instance { get; } = new();

    /// <summary>The inverted ranges an Adobe CMYK JPEG's components are read with.</summary>
    private static readonly IReadOnlyList<double> InvertedCmyk = [1d, 0d, 1d, 0d, 1d, 0d, 1d, 0d];

    private JpegCodec()
    {
    }

    public string Name => "JPEG";

    public bool CanDecode(ReadOnlySpan<byte> header) =>
        header.Length >= 3 && header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF;

    public IReadOnlyList<ImageFrame> Decode(ReadOnlyMemory<byte> data, ImageDecodeOptions options)
    {
        var header = JpegHeader.Read(data.Span);
        options.CheckSize(header.Width, header.Height);
        return [CreateFrame(data, header, options, null)];
    }

    /// <summary>
    /// The frame of one JPEG stream: passed through where a reader can decode it as it is, else
    /// decoded. <paramref name="transform"/> is the colour transform the stream's container
    /// states, written as <c>/ColorTransform</c>; <see langword="null"/> leaves it to the file.
    /// </summary>
    internal static ImageFrame CreateFrame(ReadOnlyMemory<byte> jpeg, JpegHeader header, ImageDecodeOptions options, int? transform)
    {
        var format = header.Components switch
        {
            1 => ImagePixelFormat.Gray,
            3 => ImagePixelFormat.Rgb,
            4 => ImagePixelFormat.Cmyk,
            _ => throw new InvalidDataException($"A JPEG with {header.Components} components is not supported."),
        };
        if (!header.CanPassThrough || header.DnlHeightOffset >= 0)
        {
            var (samples, components, width, height, bits) = JpegDecoder.Decode(jpeg, options, transform);
            return new ImageFrame(width, height, format, bits, samples)
            {
                IccProfile = header.IccProfile,
                HorizontalResolution = header.Dpi.X,
                VerticalResolution = header.Dpi.Y,
                Orientation = header.Orientation,
            };
        }
        var parameters = transform is { } value ? new PdfDictionary { [PdfName.Of("ColorTransform")] = PdfInteger.Of(value) } : null;
        // Adobe's CMYK JPEGs store their components inverted.
        var decode = format == ImagePixelFormat.Cmyk && header.HasAdobe ? InvertedCmyk : null;
        var passthrough = new ImagePassthrough(PdfName.DCTDecode, jpeg, parameters, decode);
        return new ImageFrame(header.Width, header.Height, format, 8, passthrough,
            () => JpegDecoder.Decode(jpeg, options, transform).Samples)
        {
            IccProfile = header.IccProfile,
            HorizontalResolution = header.Dpi.X,
            VerticalResolution = header.Dpi.Y,
            Orientation = header.Orientation,
        };
    }
}
