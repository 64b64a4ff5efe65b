namespace Garrarix.Pdf.Graphics;

/// <summary>
/// A shading pattern (PDF 32000-1:2008 §8.7.4): paints its shading wherever the pattern is used.
/// </summary>
public sealed class PdfShadingPattern : PdfPattern
{
    /// <summary>
    /// Initializes a shading pattern.
    /// </summary>
    /// <param name="shading">The shading the pattern paints.</param>
    /// <param name="graphicsState">
    /// An optional graphics state written into the pattern dictionary.
    /// </param>
    public PdfShadingPattern(PdfShading shading, PdfExtGState? graphicsState = null)
    {
        // The shading is required; the graphics state may be null and is then left out of the
        // dictionary.
        ArgumentNullException.ThrowIfNull(shading);
        Shading = shading;
        GraphicsState = graphicsState;
    }

    /// <summary>
    /// Gets the shading the pattern paints wherever it's used (PDF 32000-1:2008 §8.7.4
    /// <c>Shading</c> entry).
    /// </summary>
    public PdfShading Shading { get; }

    /// <summary>
    /// Gets the optional graphics state of the pattern; or <see langword="null"/>.
    /// </summary>
    public PdfExtGState? GraphicsState { get; }

    /// <summary>
    /// Builds the shading-pattern dictionary object.
    /// </summary>
    protected internal override Objects.PdfObject CreateObject(PdfResourceWriter writer)
    {
        // PatternType 2 marks a shading pattern. Unlike a tiling pattern it is a plain dictionary,
        // not a stream, so it has no content or resources of its own.
        var dictionary = new Objects.PdfDictionary
        {
            { Objects.PdfName.Type, GraphicsNames.Pattern },
            { GraphicsNames.PatternType, Objects.PdfInteger.Of(2) },
            { GraphicsNames.Shading, writer.Write(Shading) }
        };
        AddMatrix(dictionary);
        if (GraphicsState is not null)
        {
            dictionary.Add(GraphicsNames.ExtGState, writer.Write(GraphicsState));
        }

        return dictionary;
    }
}
