using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Decoding;

/// <summary>What a filter is told about the file it decodes for.</summary>
/// <param name="Lenient">Whether damaged data is repaired and reported rather than refused.</param>
/// <param name="MaxRowBytes">The longest predictor row accepted.</param>
/// <param name="Report">Where repairs are reported, or null when nothing listens.</param>
internal sealed record FilterContext(bool Lenient, long MaxRowBytes, Action<PdfErrorCode, string>? Report)
{
    /// <summary>The context of a decode that belongs to no file: lenient, with the widest rows, reporting nothing.</summary>
    public static FilterContext Detached { get; } = new(true, PredictorStream.MaxRowBytes, null);
}
