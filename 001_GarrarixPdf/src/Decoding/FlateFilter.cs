using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Decoding;

/// <summary>/FlateDecode (clause 7.4.4): zlib/deflate data, then the PNG or TIFF predictor its parameters name.</summary>
internal sealed class FlateFilter : IPdfStreamFilter
{
    /// <summary>The shared instance.</summary>
    public static FlateFilter Instance { get; } = new();

    /// <inheritdoc />
    public IReadOnlyList<PdfName> Names { get; } = [PdfName.FlateDecode, PdfName.Of("Fl")];

    /// <inheritdoc />
    public Stream Decode(Stream encoded, PdfDictionary? decodeParameters) =>
        Decode(encoded, decodeParameters, FilterContext.Detached);

    /// <summary>Decodes under the leniency, row limit and report of <paramref name="context"/>.</summary>
    public static Stream Decode(Stream encoded, PdfDictionary? decodeParameters, FilterContext context)
    {
        ArgumentNullException.ThrowIfNull(encoded);
        return PredictorStream.Wrap(new InflateStream(encoded, context), decodeParameters, context.MaxRowBytes);
    }
}
