/*
 * Paints a box's background, border and outline onto a PDF canvas from a BoxStyle and layout
 * bounds. Draw takes one of several paths: background fills, layers and pictures first, then a
 * second BoxPaint with the background stripped to draw the border over it. Per-side borders and
 * shaded strokes go through DrawSides, which fills each side as a band between the outer edge and
 * the inner join. Anything else becomes a single filled and/or stroked outline. OpenTop and
 * OpenBottom drop the top or bottom edge from borders and outlines.
 */
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

internal sealed class BoxPaint : Drawn
{
    private readonly BoxStyle style;

    public BoxPaint(Rect bounds, BoxStyle style)
    {
        this.style = style;
        Bounds = bounds;
    }

    public Rect Bounds { get; }

    public BoxStyle Style => style;

    public bool OpenTop { get; init; }

    public bool OpenBottom { get; init; }

    public override void Draw(RenderContext context)
    {
        // Any background source takes this branch: fills and pictures are all shaped by the same
        // outline, and the border is drawn afterwards so it sits on top.
        if (style.Background is not null || style.Picture is not null || style.Layers is not null)
        {
            if (style.Fill is { } fillColor)
            {
                context.Canvas.FillPath(BackgroundOutline(context), fillColor, PdfFillRule.NonZero);
            }

            // Layers, when present, replace the single Background and Picture entirely; each layer
            // paints its brush, then its picture, in list order, so later layers cover earlier
            // ones.
            if (style.Layers is { } layers)
            {
                foreach (var layer in layers)
                {
                    if (layer.Brush is { } brush)
                    {
                        context.Canvas.FillPath(BackgroundOutline(context), brush, PdfFillRule.NonZero);
                    }

                    if (layer.Picture is { } picture)
                    {
                        picture.Draw(context.Canvas, Bounds.X, context.Y(Bounds.Bottom), Bounds.Width, Bounds.Height, BackgroundOutline(context));
                    }
                }
            }
            else
            {
                if (style.Background is { } brush)
                {
                    context.Canvas.FillPath(BackgroundOutline(context), brush, PdfFillRule.NonZero);
                }

                if (style.Picture is { } picture)
                {
                    picture.Draw(context.Canvas, Bounds.X, context.Y(Bounds.Bottom), Bounds.Width, Bounds.Height, BackgroundOutline(context));
                }
            }

            if (style.Stroke is not null || style.Borders is not null)
            {
                // Re-enters Draw with every background property cleared, so the copy skips this
                // branch and falls through to the border paths below; the open-edge flags are
                // carried over so both passes agree on the shape.
                new BoxPaint(Bounds, style with
                {
                    Fill = null,
                    Background = null,
                    Picture = null,
                    Layers = null,
                })
                { OpenTop = OpenTop, OpenBottom = OpenBottom }.Draw(context);
            }

            return;
        }

        // Explicit per-side borders take precedence over the uniform stroke.
        if (style.Borders is { } borders)
        {
            DrawSides(context.Canvas, Bounds.X, context.Y(Bounds.Bottom), Bounds.Width, Bounds.Height, borders);
            return;
        }

        // Shaded styles, as BoxStyle.IsShaded decides, need per-side dark and light colours, so a
        // uniform stroke is turned into four equal sides.
        if (style.Stroke is { } stroke && BoxStyle.IsShaded(style.BorderStyle))
        {
            var side = new SideBorder(style.StrokeWidth, stroke);
            DrawSides(context.Canvas, Bounds.X, context.Y(Bounds.Bottom), Bounds.Width, Bounds.Height, (side, side, side, side));
            return;
        }

        var canvas = context.Canvas;
        // Insets by half the stroke width so the stroke, centred on the path, stays inside Bounds:
        // a 100-wide box with a 4-point stroke gives x + 2 and width 96, and the left line covers
        // 0 to 4.
        var inset = style.Stroke is null ? 0 : style.StrokeWidth / 2;
        var x = Bounds.X + inset;
        var y = context.Y(Bounds.Bottom) + inset;
        var width = Math.Max(0, Bounds.Width - 2 * inset);
        var height = Math.Max(0, Bounds.Height - 2 * inset);

        canvas.SaveState();
        if (style.Fill is { } fill)
        {
            canvas.SetFillColor(fill);
        }

        if (style.Stroke is { } color)
        {
            canvas.SetStrokeColor(color).SetLineWidth(style.StrokeWidth);
            BorderDash(canvas, style);
        }

        // Open edges need a path that leaves out the top or bottom segment, so they bypass the
        // closed outlines below.
        if (OpenTop || OpenBottom)
        {
            DrawOpen(canvas, x, y, width, height);
            canvas.RestoreState();
            return;
        }

        // Two strokes, each a third of the width, offset a third outward and inward from the
        // centre line: with StrokeWidth 6 the gap is 2, each line covers 1 to 3 from the centre on
        // its side, and 2 stays empty in the middle.
        if (style.BorderStyle == BorderStyle.DoubleLine && style.Stroke is { } outerColor)
        {
            var gap = style.StrokeWidth / 3;
            // The fill is painted separately first because the two stroked outlines are not
            // filled.
            if (style.Fill is { } background)
            {
                canvas.FillPath(Outline(x, y, width, height, 0), background, PdfFillRule.NonZero);
            }

            canvas.SetLineWidth(gap);
            AddOutline(canvas, x, y, width, height, -gap);
            AddOutline(canvas, x, y, width, height, gap);
            canvas.Stroke();
            canvas.RestoreState();
            return;
        }

        AddOutline(canvas, x, y, width, height, 0);
        // The operator follows which of fill and stroke are set; with neither set it still
        // strokes.
        if (style.Fill is not null && style.Stroke is not null)
        {
            canvas.FillAndStroke();
        }
        else if (style.Fill is not null)
        {
            canvas.Fill();
        }
        else
        {
            canvas.Stroke();
        }

        canvas.RestoreState();
    }

    /// <summary>
    /// Uses the full bounds without any stroke inset; the open flags go to Radii.Inside along with
    /// the size.
    /// </summary>
    private PdfPath BackgroundOutline(RenderContext context)
    {
        var (x, y, width, height) = (Bounds.X, context.Y(Bounds.Bottom), Bounds.Width, Bounds.Height);
        var radii = style.Radii;
        return radii.IsSquare
            ? PdfShapes.Rectangle(x, y, width, height)
            : PdfShapes.RoundedRectangle(x, y, width, height, radii.Inside(0, width, height, OpenTop, OpenBottom));
    }

    /// <summary>
    /// inward moves each edge in by that amount, or out when negative, and the sizes never go below
    /// zero.
    /// </summary>
    private void AddOutline(PdfCanvas canvas, double x, double y, double width, double height, double inward)
    {
        if (style.Radii.IsSquare)
        {
            canvas.Rectangle(x + inward, y + inward, Math.Max(0, width - 2 * inward), Math.Max(0, height - 2 * inward));
        }
        else if (style.Corners is not null)
        {
            canvas.AppendPath(Outline(x, y, width, height, inward));
        }
        else
        {
            // The uniform radius shrinks with the inset and is clamped between 0 and half the
            // smaller inner side: radius 10 and inward 2 on 50 by 30 give 46 by 26 and radius 8.
            var innerWidth = Math.Max(0, width - 2 * inward);
            var innerHeight = Math.Max(0, height - 2 * inward);
            canvas.RoundedRectangle(x + inward, y + inward, innerWidth, innerHeight, Math.Clamp(style.Radius - inward, 0, Math.Min(innerWidth, innerHeight) / 2));
        }
    }

    // Builds an outline from separate, possibly elliptical, corner radii, inset by the given amount.
    private PdfPath Outline(double x, double y, double width, double height, double inward)
    {
        // Unlike BackgroundOutline, open edges are ignored here and the inset is passed to
        // Radii.Inside.
        var r = style.Radii;
        x += inward;
        y += inward;
        width = Math.Max(0, width - 2 * inward);
        height = Math.Max(0, height - 2 * inward);
        return r.IsSquare
            ? PdfShapes.Rectangle(x, y, width, height)
            : PdfShapes.RoundedRectangle(x, y, width, height, r.Inside(inward, width, height, false, false));
    }

    /// <summary>
    /// Returns a darker and a lighter neighbour, one of which is the colour itself: a non-black
    /// grey or RGB colour is halved for the darker shade and kept as the lighter; black is kept as
    /// the darker and paired with mid-grey.
    /// </summary>
    internal static (PdfColor Darkened, PdfColor Lightened) Shades(PdfColor color)
    {
        if (ReferenceEquals(color.ColorSpace, DeviceColorSpace.Gray))
        {
            return color[0] > 0
                ? (DeviceGray.Of(color[0] / 2), color)
                : (color, DeviceGray.Of(0.5));
        }

        if (ReferenceEquals(color.ColorSpace, DeviceColorSpace.Rgb))
        {
            return color[0] > 0 || color[1] > 0 || color[2] > 0
                ? (DeviceRgb.Of(color[0] / 2, color[1] / 2, color[2] / 2), color)
                : (color, DeviceRgb.Of(0.5, 0.5, 0.5));
        }

        // With k 0.4 the darker shade has k 0.7; full black keeps itself as the darker and gets
        // halved inks with k 0.5 as the lighter.
        if (ReferenceEquals(color.ColorSpace, DeviceColorSpace.Cmyk))
        {
            var c = color[0];
            var m = color[1];
            var y = color[2];
            var k = color[3];

            // Darker adds half the remaining black rather than scaling it.
            return k < 1
                ? (DeviceCmyk.Of(c, m, y, k + (1 - k) / 2), color)
                : (color, DeviceCmyk.Of(c / 2, m / 2, y / 2, 0.5));
        }

        // An indexed or calibrated colour has no defined neighbourhood to shade from.
        return (color, color);
    }

    /// <summary>
    /// Dash lengths scale with the stroke width, floored at 0.1 so a zero width still gives a
    /// non-empty pattern; other styles leave the dash unchanged.
    /// </summary>
    private static void BorderDash(PdfCanvas canvas, BoxStyle style)
    {
        var length = Math.Max(style.StrokeWidth, 0.1);
        switch (style.BorderStyle)
        {
            case BorderStyle.Dashed:
                // Dashes three widths long with gaps two widths long.
                canvas.SetDash([3 * length, 2 * length]);
                break;
            case BorderStyle.Dotted:
                // Zero-length dashes with round caps show as dots one line width across, spaced
                // two widths apart.
                canvas.SetLineCap(PdfLineCap.Round).SetDash([0, 2 * length]);
                break;
        }
    }

    // One trapezoid per side from the border box to the padding edge.
    private void DrawSides(
        PdfCanvas canvas, double x, double y, double width, double height,
        (SideBorder Top, SideBorder Right, SideBorder Bottom, SideBorder Left) borders)
    {
        // An open side is replaced by default, so it adds no width to the corner joins and
        // Trapezoid skips it.
        var top = OpenTop ? default : borders.Top;
        var bottom = OpenBottom ? default : borders.Bottom;
        var (t, r, b, l) = (top.Width, borders.Right.Width, bottom.Width, borders.Left.Width);

        var (left, right, low, high) = (x, x + width, y, y + height);
        var radii = style.Radii;
        var rounded = !radii.IsSquare;
        var path = rounded
            ? PdfShapes.RoundedRectangle(x, y, width, height, radii.Inside(0, width, height, OpenTop, OpenBottom))
            : PdfShapes.Rectangle(x, y, width, height);

        // The saved state bounds the clip to this call.
        canvas.SaveState();
        if (style.Fill is { } fill)
        {
            canvas.FillPath(path, fill, PdfFillRule.NonZero);
        }

        // Clipping to the rounded outline trims the straight-edged bands to the curved corners.
        if (rounded)
        {
            canvas.ClipPath(path);
        }

        // Each side maps f from 0 at the outer edge to 1 at the inner join, and neighbouring sides
        // share corner points, so they meet on a diagonal: with left 0, l 2 and t 4 the inner
        // top-left corner is (2, high − 4).
        Trapezoid(canvas, top, f => (left + f * l, high - f * t), f => (right - f * r, high - f * t), true);
        Trapezoid(canvas, borders.Right, f => (right - f * r, high - f * t), f => (right - f * r, low + f * b), false);
        Trapezoid(canvas, bottom, f => (right - f * r, low + f * b), f => (left + f * l, low + f * b), false);
        Trapezoid(canvas, borders.Left, f => (left + f * l, low + f * b), f => (left + f * l, high - f * t), true);
        canvas.RestoreState();
    }

    // The trapezoid from the border-box edge (0) to the border/padding join (1); upperLeft marks
    // the top and left sides.
    private void Trapezoid(PdfCanvas canvas, SideBorder border, Func<double, (double X, double Y)> from, Func<double, (double X, double Y)> to, bool upperLeft)
    {
        if (border.Width <= 0)
        {
            return;
        }

        // A side's own style overrides the box's border style.
        var style = border.Style ?? this.style.BorderStyle;
        switch (style)
        {
            case BorderStyle.Groove or BorderStyle.Ridge or BorderStyle.Inset or BorderStyle.Outset:
                {
                    var (darker, lighter) = Shades(border.Color);
                    // Top and left sides take the darker shade as their sunken colour, bottom and
                    // right the lighter, so opposite sides get opposite shades.
                    var (inset, outer) = upperLeft ? (darker, lighter) : (lighter, darker);

                    switch (style)
                    {
                        // Inset fills the band with the sunken colour and Outset with the raised
                        // one; Groove puts sunken outside and raised inside, and the remaining
                        // case, Ridge, the reverse.
                        case BorderStyle.Inset:
                            Band(canvas, inset, from, to, 0, 1);
                            break;
                        case BorderStyle.Outset:
                            Band(canvas, outer, from, to, 0, 1);
                            break;
                        case BorderStyle.Groove:
                            Band(canvas, inset, from, to, 0, 0.5);
                            Band(canvas, outer, from, to, 0.5, 1);
                            break;
                        default:
                            Band(canvas, outer, from, to, 0, 0.5);
                            Band(canvas, inset, from, to, 0.5, 1);
                            break;
                    }

                    break;
                }

            case BorderStyle.Dashed or BorderStyle.Dotted:
                {
                    // A line along the side's middle.
                    canvas.SaveState().SetStrokeColor(border.Color).SetLineWidth(border.Width);
                    // The dash comes from a copy of the box style carrying this side's width and
                    // style.
                    BorderDash(canvas, this.style with { StrokeWidth = border.Width, BorderStyle = style });
                    (double X, double Y) from0 = from(0.5);
                    (double X, double Y) to0 = to(0.5);
                    canvas.MoveTo(from0.X, from0.Y).LineTo(to0.X, to0.Y).Stroke().RestoreState();
                    break;
                }

            case BorderStyle.DoubleLine:
                // Only the outer and inner thirds are filled; the middle third is the gap.
                Band(canvas, border.Color, from, to, 0, 1.0 / 3);
                Band(canvas, border.Color, from, to, 2.0 / 3, 1);
                break;

            default:
                Band(canvas, border.Color, from, to, 0, 1);
                break;
        }
    }

    /// <summary>
    /// Fills the quadrilateral between fractions outer and inner across the side, going along the
    /// side at outer and back at inner.
    /// </summary>
    private void Band(PdfCanvas canvas, PdfColor color, Func<double, (double X, double Y)> from, Func<double, (double X, double Y)> to, double outer, double inner)
    {
        var (a, b) = from(outer);
        var (c, d) = to(outer);
        var (e, f) = to(inner);
        var (g, h) = from(inner);
        canvas.SetFillColor(color).MoveTo(a, b).LineTo(c, d).LineTo(e, f).LineTo(g, h).ClosePath().Fill();
    }

    /// <summary>
    /// Fills the whole shape, then strokes only the closed edges: two side lines when both ends are
    /// open, otherwise a U or an inverted U with rounded corners.
    /// </summary>
    private void DrawOpen(PdfCanvas canvas, double x, double y, double width, double height)
    {
        var full = style.Radii.Inside(0, width, height, OpenTop, OpenBottom);

        if (style.Fill is { } fill)
        {
            canvas.FillPath(full.IsSquare ? PdfShapes.Rectangle(x, y, width, height) : PdfShapes.RoundedRectangle(x, y, width, height, full), fill, PdfFillRule.NonZero);
        }

        if (style.Stroke is not { } stroke)
        {
            return;
        }

        var path = new PdfPathBuilder();
        var left = x;
        var right = x + width;
        var bottom = y;
        var top = y + height;
        if (OpenTop && OpenBottom)
        {
            path.MoveTo(left, bottom).LineTo(left, top).MoveTo(right, bottom).LineTo(right, top);
        }
        else if (OpenTop)
        {
            // Fold zeroes a corner unless both radii are positive, so such a corner stays square.
            var (bottomLeft, bottomLeftVertical) = Fold(full.BottomLeft, full.BottomLeftVertical);
            var (bottomRight, bottomRightVertical) = Fold(full.BottomRight, full.BottomRightVertical);
            path.MoveTo(left, top).LineTo(left, bottom + bottomLeftVertical);
            RoundCorner(left, bottom + bottomLeftVertical, left, bottom, left + bottomLeft, bottom);
            path.LineTo(right - bottomRight, bottom);
            RoundCorner(right - bottomRight, bottom, right, bottom, right, bottom + bottomRightVertical);
            path.LineTo(right, top);
        }
        else
        {
            var (topLeft, topLeftVertical) = Fold(full.TopLeft, full.TopLeftVertical);
            var (topRight, topRightVertical) = Fold(full.TopRight, full.TopRightVertical);
            path.MoveTo(left, bottom).LineTo(left, top - topLeftVertical);
            RoundCorner(left, top - topLeftVertical, left, top, left + topLeft, top);
            path.LineTo(right - topRight, top);
            RoundCorner(right - topRight, top, right, top, right, top - topRightVertical);
            path.LineTo(right, bottom);
        }

        canvas.StrokePath(path.ToPath(), new PdfPen(stroke, style.StrokeWidth));

        void RoundCorner(double fromX, double fromY, double cornerX, double cornerY, double endX, double endY)
        {
            // A zero radius puts the start and end on the corner point, so no curve is added.
            if (fromX != endX || fromY != endY)
            {
                Corner(path, fromX, fromY, cornerX, cornerY, endX, endY);
            }
        }
    }

    /// <summary>
    /// A cubic whose control points lie 0.5523 of the way toward the corner, the usual
    /// approximation of a quarter ellipse.
    /// </summary>
    private static void Corner(PdfPathBuilder path, double fromX, double fromY, double cornerX, double cornerY, double endX, double endY)
        => path.CubicTo(
            fromX + 0.5523 * (cornerX - fromX), fromY + 0.5523 * (cornerY - fromY),
            endX + 0.5523 * (cornerX - endX), endY + 0.5523 * (cornerY - endY),
            endX, endY);

    /// <summary>
    /// (5, 0) folds to (0, 0); (5, 3) stays as it is.
    /// </summary>
    internal static (double Horizontal, double Vertical) Fold(double horizontal, double vertical)
        => horizontal > 0 && vertical > 0 ? (horizontal, vertical) : (0, 0);
}
