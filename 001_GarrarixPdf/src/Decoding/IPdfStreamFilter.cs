using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Decoding;

/// <summary>One stream filter (clause 7.4): the names it answers to and how it decodes.</summary>
public interface IPdfStreamFilter
{
    /// <summary>The filter names it handles, such as <c>/FlateDecode</c> and its abbreviation <c>/Fl</c>.</summary>
    IReadOnlyList<PdfName> Names { get; }

    /// <summary>Wraps <paramref name="encoded"/> in a stream that decodes it; disposing it disposes <paramref name="encoded"/>.</summary>
    Stream Decode(Stream encoded, PdfDictionary? decodeParameters);
}
