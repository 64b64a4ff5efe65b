using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// A point in the flow where an outline entry lands. It draws nothing; during
/// the draw pass it reports a bookmark at its position.
/// </summary>
internal sealed class HeadingMark(int level, string title, double x, double y) : Drawn
{
    public double X { get; } = x;

    public double Y { get; } = y;

    public int Level { get; } = level;

    public string Title { get; } = title;

    public override void Draw(RenderContext context)
    {
        // Outside a pass that collects bookmarks, the mark does nothing at all.
        if (!context.CollectBookmarks)
        {
            return;
        }

        // Under a transform the Origin is not applied, because the canvas mapping already covers
        // placement.
        if (context.TransformDepth > 0)
        {
            // Under a perspective transform the canvas maps the point into
            // content space itself.
            var point = context.Canvas.MapToContentSpace(X, context.Y(Y));

            context.Renderer.AddBookmark(Level, Title, point.X, point.Y, Tag);

            return;
        }

        var (originX, originY, scale) = context.Origin;

        // Origin (20, 30, 0.5), X 100, Y 40 and page height 800 give a bookmark at (70, 750).
        context.Renderer.AddBookmark(Level, Title, originX + scale * X, context.Y(originY + scale * Y), Tag);
    }

    internal override bool IsMark => true;
}
