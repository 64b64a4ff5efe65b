using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Paints a background layer into the area it was placed at.
/// </summary>
internal sealed class BackgroundPaint : Drawn
{
    private readonly PaintLayerItem item;

    public BackgroundPaint(Rect area, PaintLayerItem item)
    {
        Area = area;
        this.item = item;
    }

    public Rect Area { get; }

    public override void Draw(RenderContext context)
    {
        // A zero or negative area paints nothing and opens no group.
        if (Area.Width <= 0 || Area.Height <= 0) return;
        var canvas = context.Canvas;
        // The rectangle starts at the area's bottom edge, because PDF y runs upward.
        var rect = PdfRectangle.FromSize(Area.X, context.Y(Area.Bottom), Area.Width, Area.Height);
        // Translucency and blending are drawn as one group, so the area is composited once.
        if (item.Opacity < 1 || item.Blend is not null)
            canvas.DrawTransparencyGroup(rect, c => item.Paint(c, rect), item.Opacity, item.Blend, false, false);
        else
        {
            // Confines whatever graphics state the layer's painting sets to this area.
            canvas.SaveState();
            item.Paint(canvas, rect);
            canvas.RestoreState();
        }
    }
}
