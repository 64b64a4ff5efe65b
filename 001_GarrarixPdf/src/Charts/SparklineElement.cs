using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Charts;

/// <summary>A sparkline as an element: the width the layout gives it and a height of its own, and it keeps to that height when drawn.</summary>
internal sealed class SparklineElement(Sparkline sparkline, double height, double? width) : IElement
{
    public SpacePlan Measure(Size available)
    {
        // A fixed width is never wider than the space.
        var w = Math.Min(width ?? available.Width, available.Width);
        return w <= 0 || height > available.Height ? SpacePlan.Wrap() : SpacePlan.Full(w, height);
    }

    /// <summary>
    /// Following Sparkline.Draw's lower-left origin, this puts the sparkline at the top of a taller
    /// space.
    /// </summary>
    public void Draw(IDrawContext context, Size size) => sparkline.Draw(context.Canvas, 0, size.Height - height, Math.Min(width ?? size.Width, size.Width), height);

    public override string ToString() => "Sparkline";
}
