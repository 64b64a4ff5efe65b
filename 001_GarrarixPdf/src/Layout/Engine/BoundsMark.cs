using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Carries measured geometry for a connector to resolve; drawn, it leaves the page
/// untouched.
/// </summary>
internal sealed class BoundsMark : Drawn
{
    public BoundsMark(Rect bounds)
    {
        Bounds = bounds;
    }

    public Rect Bounds { get; }
    internal override bool IsMark => true;

    /// <summary>
    /// Empty on purpose: the mark carries geometry only and paints nothing.
    /// </summary>
    public override void Draw(RenderContext context)
    {
    }
}
