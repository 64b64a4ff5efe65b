/*
 * Paints a filled rectangle, optionally rounded and translucent, and wraps it in a PDF Artifact
 * marked-content section so it is marked as an artifact rather than document content.
 * ContainerPaint.Draw builds the path, opens the section through BackgroundArtifact.Begin, fills,
 * then closes it; Begin leaves the section open, so each call needs a matching EndMarkedContent on
 * the same canvas.
 */
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Layout.Engine;

internal sealed class ContainerPaint : Drawn
{
    private readonly PdfBrush brush;
    private readonly double radius;
    private readonly double opacity;

    public ContainerPaint(Rect bounds, PdfBrush brush, double radius, double opacity)
    {
        this.brush = brush;
        this.radius = radius;
        this.opacity = opacity;
        Bounds = bounds;
    }

    public Rect Bounds { get; }

    public override void Draw(RenderContext context)
    {
        // Zero or negative sizes draw nothing and open no marked content.
        if (Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            return;
        }

        var canvas = context.Canvas;
        var box = PdfRectangle.FromSize(Bounds.X, context.Y(Bounds.Bottom), Bounds.Width, Bounds.Height);
        // The radius is clamped to half the smaller side: 20 on a 30 by 60 box gives 15.
        var path = radius > 0
            ? PdfShapes.RoundedRectangle(box.Left, box.Bottom, box.Width, box.Height, new PdfCornerRadii(Math.Min(radius, Math.Min(box.Width, box.Height) / 2)))
            : PdfShapes.Rectangle(box.Left, box.Bottom, box.Width, box.Height);
        BackgroundArtifact.Begin(canvas, ArtifactKind.Background, context.OnPage(Bounds));
        // Below full opacity the fill goes into a transparency group bounded by the box, with the
        // opacity applied to the group as a whole.
        if (opacity < 1)
        {
            canvas.DrawTransparencyGroup(box, group => group.FillPath(path, brush, PdfFillRule.NonZero), opacity);
        }
        else
        {
            canvas.FillPath(path, brush, PdfFillRule.NonZero);
        }

        canvas.EndMarkedContent();
    }
}

internal static class BackgroundArtifact
{
    private static readonly PdfName ArtifactType = PdfName.Of("Type");
    private static readonly PdfName BBox = PdfName.Of("BBox");

    /// <summary>
    /// Watermark is written as Pagination with Subtype Watermark, and any kind not listed becomes
    /// Background; the bounds become the BBox entry.
    /// </summary>
    public static void Begin(PdfCanvas canvas, ArtifactKind kind, PdfRectangle bounds)
    {
        var properties = new PdfDictionary();
        switch (kind)
        {
            case ArtifactKind.Watermark:
                properties[ArtifactType] = PdfName.Of("Pagination");
                properties[PdfName.Of("Subtype")] = PdfName.Of("Watermark");
                break;
            case ArtifactKind.Pagination:
                properties[ArtifactType] = PdfName.Of("Pagination");
                break;
            case ArtifactKind.Layout:
                properties[ArtifactType] = PdfName.Of("Layout");
                break;
            default:
                properties[ArtifactType] = PdfName.Of("Background");
                break;
        }

        properties[BBox] = new PdfArray { Number(bounds.Left), Number(bounds.Bottom), Number(bounds.Right), Number(bounds.Top) };
        canvas.BeginMarkedContent("Artifact", properties);
    }

    /// <summary>
    /// Rounds to three decimals, away from zero at the midpoint, and writes whole values as
    /// integers: 12.0004 becomes 12 and 12.3456 becomes 12.346.
    /// </summary>
    private static PdfObject Number(double value)
    {
        var rounded = Math.Round(value, 3, MidpointRounding.AwayFromZero);
        return rounded == Math.Floor(rounded) ? PdfInteger.Of((long)rounded) : new PdfReal(rounded);
    }
}
