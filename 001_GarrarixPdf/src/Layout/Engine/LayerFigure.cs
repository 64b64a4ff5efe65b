namespace Garrarix.Pdf.Layout.Engine;

/// <summary>An imported page under a Figure node read in its place, so the page keeps its real reading order.</summary>
/// <param name="paint">The page draw.</param>
/// <param name="figure">The Figure node.</param>
internal sealed class LayerFigure(Drawn paint, StructNode figure) : Drawn
{
    /// <summary>Gets the draw.</summary>
    public Drawn Paint => paint;

    /// <summary>Gets the element.</summary>
    public StructNode Figure => figure;

    /// <inheritdoc />
    public override void Draw(RenderContext context) => paint.Draw(context);
}
