using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Imaging.Jpeg;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

internal static partial class PdfAConverter
{
    /// <summary>
    /// An opaque copy of a soft-masked image: each sample laid over white by its mask's alpha
    /// (a mask with <c>/Matte</c> holds pre-blended samples, which are un-blended first), written
    /// with Flate and without the mask. Null when either image cannot be read.
    /// </summary>
    private static PdfStream? ComposeOntoWhite(ValidationRun run, PdfStream image)
    {
        var dictionary = image.Dictionary;
        int width = dictionary.GetInt(WidthKey, 0), height = dictionary.GetInt(HeightKey, 0);
        if (width <= 0 || height <= 0 || ComponentsAndWhite(dictionary.Get(Cos.ColorSpace)) is not var (components, white)
            || ValidationRun.SafeResolve(dictionary.Get(Cos.SMask)) is not PdfStream mask)
        {
            return null;
        }
        int maskWidth = mask.Dictionary.GetInt(WidthKey, 0), maskHeight = mask.Dictionary.GetInt(HeightKey, 0);
        if (maskWidth <= 0 || maskHeight <= 0
            || ReadSamples(run, image, width, height, components) is not { } samples
            || ReadSamples(run, mask, maskWidth, maskHeight, 1) is not { } alpha)
        {
            return null;
        }
        // With /Matte the stored sample is m + a(c - m), so over white it becomes sample + (1 - a)(white - m).
        double[]? matte = mask.Dictionary.GetArray(PdfName.Of("Matte")) is { } values && values.Count == components
            ? [.. values.Select(v => Cos.Number(v) ?? 0)] : null;
        var flat = new byte[(long)width * height * components];
        for (int y = 0; y < height; y++)
        {
            // A mask of another size is sampled at the nearest pixel.
            int maskRow = (int)((long)y * maskHeight / height) * maskWidth;
            for (int x = 0; x < width; x++)
            {
                double a = alpha[maskRow + (int)((long)x * maskWidth / width)] / 255.0;
                int at = (y * width + x) * components;
                for (int c = 0; c < components; c++)
                {
                    double sample = samples[at + c] / 255.0;
                    double composed = matte is null ? a * sample + (1 - a) * white : sample + (1 - a) * (white - matte[c]);
                    flat[at + c] = (byte)Math.Round(Math.Clamp(composed, 0, 1) * 255);
                }
            }
        }
        var copy = new PdfDictionary();
        foreach (var (key, value) in dictionary)
        {
            if (!key.Equals(Cos.SMask) && !key.Equals(PdfName.Filter) && !key.Equals(PdfName.DecodeParms)
                && !key.Equals(DecodeKey) && !key.Equals(PdfName.Length))
            {
                copy[key] = value;
            }
        }
        copy[PdfName.Filter] = Cos.FlateDecode;
        return new PdfStream(copy, PdfFonts.Deflate(flat));
    }

    /// <summary>
    /// The 8-bit samples of JPEG data the file's decoder passed through, or null when they are not
    /// the image's size and components, or the data does not decode.
    /// </summary>
    private static byte[]? DecodeJpeg(byte[] data, PdfDictionary dictionary, int width, int height, int components)
    {
        int? transform = ValidationRun.SafeResolve(dictionary.Get(PdfName.DecodeParms)) is PdfDictionary parameters
            && parameters.Get(ColorTransformKey) is PdfInteger value ? (int)value.Value : null;
        try
        {
            var (samples, count, decodedWidth, decodedHeight, bits) = JpegDecoder.Decode(data, ImageDecodeOptions.Default, transform);
            return count == components && decodedWidth == width && decodedHeight == height && bits == 8 ? samples : null;
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }
}
