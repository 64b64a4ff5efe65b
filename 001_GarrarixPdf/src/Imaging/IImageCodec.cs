namespace Garrarix.Pdf.Imaging;

/// <summary>
/// Decodes one image file format into frames. The built-in codecs are in
/// <see cref="PdfImages.BuiltInCodecs"/>; others are registered through
/// <see cref="PdfImageOptions.Codecs"/>.
/// </summary>
public interface IImageCodec
{
    /// <summary>The name of the format.</summary>
    string Name { get; }

    /// <summary>Whether the data, by its first bytes, is in this codec's format.</summary>
    /// <param name="header">The start of the data.</param>
    bool CanDecode(ReadOnlySpan<byte> header);

    /// <summary>Decodes the frames of the data: the first, or every one where the options ask for all.</summary>
    /// <param name="data">The whole file.</param>
    /// <param name="options">How to decode.</param>
    /// <exception cref="InvalidDataException">The data is damaged.</exception>
    IReadOnlyList<ImageFrame> Decode(ReadOnlyMemory<byte> data, ImageDecodeOptions options);
}
