using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>A link area on the page. It doesn't print, and is invisible: it marks where a
/// hyperlink or an internal jump is.</summary>
internal sealed class LinkMark(Rect area, StructureEntry? target) : Drawn
{
    public Rect Area => area;

    internal override bool IsMark => true;

    public override void Draw(RenderContext context)
    {
        if (context.TransformDepth > 0)
        {
            // Under a transform, the four corners are mapped into content space and the link
            // covers their bounding box.
            PdfCanvas canvas = context.Canvas;
            // The corners run bottom-left, bottom-right, top-right, top-left of the area and are
            // passed on in that order beside their bounding box.
            PdfPoint[] corners = [
                canvas.MapToContentSpace(area.X, context.Y(area.Bottom)),
                canvas.MapToContentSpace(area.Right, context.Y(area.Bottom)),
                canvas.MapToContentSpace(area.Right, context.Y(area.Y)),
                canvas.MapToContentSpace(area.X, context.Y(area.Y))];
            // Only this branch passes the corners, because an untransformed link is fully
            // described by its rectangle.
            context.Renderer.AddLink(
                new PdfRectangle(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Max(p => p.X), corners.Max(p => p.Y)),
                target, corners, Tag);
        }
        else
        {
            (double ox, double oy, double scale) = context.Origin;
            double left = ox + scale * area.X;
            double top = oy + scale * area.Y;
            // context.Y flips the downward layout y, so the larger layout y (top plus the scaled
            // height) becomes the lower edge. With origin (10, 20), scale 2 and area (5, 3, 4×1),
            // this gives left 20, right 28, layout top 26 and bottom 28.
            context.Renderer.AddLink(new PdfRectangle(left, context.Y(top + scale * area.Height), left + scale * area.Width, context.Y(top)), target, null, Tag);
        }
    }
}
