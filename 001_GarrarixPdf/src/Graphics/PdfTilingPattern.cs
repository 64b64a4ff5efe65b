namespace Garrarix.Pdf.Graphics;

/// <summary>
/// A tiling pattern (PDF 32000-1:2008 §8.7.3.1): one cell, repeated across the filled area.
/// </summary>
/// <remarks>
/// The cell is built on <see cref="Canvas"/>; the steps are the distances between horizontal and
/// vertical neighbors in pattern space. The canvas is emitted when the pattern is written, so
/// finish drawing before then.
/// </remarks>
public sealed class PdfTilingPattern : PdfPattern
{
    /// <summary>
    /// Initializes a tiling pattern.
    /// </summary>
    /// <remarks>
    /// An uncolored pattern's canvas rejects color operators; its color is supplied at use time.
    /// </remarks>
    /// <param name="boundingBox">The cell bounding box in pattern space; clips the cell content before tiling.</param>
    /// <param name="xStep">The horizontal distance between neighboring cells; must be finite and not 0.</param>
    /// <param name="yStep">The vertical distance between neighboring cells; must be finite and not 0.</param>
    /// <param name="colored">
    /// <see langword="true"/> for a colored pattern (paint tiles with their own colors); an uncolored
    /// one borrows the color in effect where the pattern is set.
    /// </param>
    public PdfTilingPattern(PdfRectangle boundingBox, double xStep, double yStep, bool colored = true)
    {
        // NaN fails double.IsFinite, so it is refused together with zero and infinities. Negative
        // steps pass.
        if (xStep == 0 || yStep == 0 || !double.IsFinite(xStep) || !double.IsFinite(yStep))
        {
            throw new ArgumentException("The steps of a tiling pattern must be finite and not 0.", nameof(xStep));
        }

        // The negated comparisons also refuse a NaN width or height.
        if (!(boundingBox.Width > 0) || !(boundingBox.Height > 0))
        {
            throw new ArgumentException(
                "The bounding box of a tiling pattern must not be empty.", nameof(boundingBox));
        }

        BoundingBox = boundingBox;
        XStep = xStep;
        YStep = yStep;
        IsColored = colored;
        // An uncolored pattern's cell must not set colors, so its canvas rejects color operators
        // from the start.
        Canvas = new PdfCanvas(colored ? PdfCanvasRestrictions.None : PdfCanvasRestrictions.NoColor);
    }

    /// <summary>
    /// Gets how the cells are spaced when tiled (PDF 32000-1:2008 §8.7.3.1 <c>TilingType</c>);
    /// the default is constant spacing.
    /// </summary>
    public PdfTilingType TilingType { get; init; } = PdfTilingType.ConstantSpacing;

    /// <summary>
    /// Gets the cell bounding box in pattern space; clips the cell content before tiling
    /// (PDF 32000-1:2008 §8.7.3.1 <c>BBox</c>).
    /// </summary>
    public PdfRectangle BoundingBox { get; }

    /// <summary>
    /// Gets the horizontal distance between the origins of neighboring cells in pattern space
    /// (PDF 32000-1:2008 §8.7.3.1 <c>XStep</c>).
    /// </summary>
    public double XStep { get; }

    /// <summary>
    /// Gets the vertical distance between the origins of neighboring cells in pattern space
    /// (PDF 32000-1:2008 §8.7.3.1 <c>YStep</c>).
    /// </summary>
    public double YStep { get; }

    /// <summary>
    /// Gets a value indicating whether the pattern is colored (paints with its own colors) rather
    /// than uncolored (borrows the color in effect where the pattern is set).
    /// </summary>
    public bool IsColored { get; }

    /// <summary>
    /// Gets the pattern cell's canvas; it is emitted when the pattern is written, so finish
    /// drawing before then.
    /// </summary>
    public PdfCanvas Canvas { get; }

    /// <summary>
    /// Builds the tiling-pattern stream object.
    /// </summary>
    protected internal override Objects.PdfObject CreateObject(PdfResourceWriter writer)
    {
        // Completes the canvas before its content and resources are read below.
        Canvas.EnsureComplete();
        // PaintType 1 is colored and 2 uncolored; TilingType is written as the enum's integer
        // value.
        var dictionary = new Objects.PdfDictionary
        {
            { Objects.PdfName.Type, GraphicsNames.Pattern },
            { GraphicsNames.PatternType, Objects.PdfInteger.Of(1) },
            { GraphicsNames.PaintType, Objects.PdfInteger.Of(IsColored ? 1 : 2) },
            { GraphicsNames.TilingType, Objects.PdfInteger.Of((int)TilingType) },
            { GraphicsNames.BBox, BoundingBox.ToPdfArray() },
            { GraphicsNames.XStep, PdfValues.Number(XStep) },
            { GraphicsNames.YStep, PdfValues.Number(YStep) }
        };
        AddMatrix(dictionary);
        // The canvas's resources go into the pattern stream's own dictionary, apart from those of
        // the page that uses the pattern.
        dictionary.Add(Objects.PdfName.Resources, writer.WriteResources(Canvas.Resources));
        // The cell content becomes the stream data, with the dictionary above as its stream
        // dictionary.
        return writer.CreateStream(dictionary, Canvas.Content.Span);
    }
}
