namespace Garrarix.Pdf.Layout.Engine;

using Garrarix.Pdf.Graphics;
using Layout;

/// <summary>
/// Outlines are held in unit-box fractions with y measured down from the top. They are scaled into
/// a box only when a shape is measured or drawn.
/// </summary>
internal static class Outlines
{
    /// <summary>
    /// Height of each strip that OutsideShape answers for. A smaller band follows the outline more
    /// closely but yields more rectangles.
    /// </summary>
    public const double Band = 2;

    /// <summary>
    /// Each cubic becomes this many straight segments. The flattened edge cuts the curve's corners
    /// by less as this grows.
    /// </summary>
    const int CurveSteps = 16;

    /// <summary>
    /// Each fraction scales into the box: (0.5, 1) in a box at (10, 20) sized 100 by 40 lands at
    /// (60, 60). An empty outline gives an empty array.
    /// </summary>
    public static (double, double)[] InBox(
        IReadOnlyList<(double, double)> outline, Rect box)
    {
        var points = new (double, double)[outline.Count];
        for (var i = 0; i < points.Length; i++)
            points[i] = (
                box.X + outline[i].Item1 * box.Width,
                box.Y + outline[i].Item2 * box.Height);
        return points;
    }

    /// <summary>The outline's byte envelope at the band — the square TBX6's
    /// `bounds` answers from (xBiasMin/xBiasMax). Always at least the outline,
    /// never less: a quantised answer stays conservative.</summary>
    public static (double Left, double Right)? Hull(
        ReadOnlySpan<(double, double)> points, double top, double bottom)
    {
        var left = double.PositiveInfinity;
        var right = double.NegativeInfinity;

        for (var i = 0; i < points.Length; i++)
        {
            var (ax, ay) = points[i];
            // The modulo joins the last point back to the first, so the outline is always treated
            // as closed.
            var (bx, by) = points[(i + 1) % points.Length];

            // The whole segment above or below the band answers nothing of
            // the band; touching the band counts — its source cell is drawn.
            if (ay < top && by < top) continue;
            if (ay > bottom && by > bottom) continue;

            // A flat edge that got past the checks above lies inside the band. Both its ends
            // count, and dividing by its zero rise is avoided.
            if (Math.Abs(by - ay) < 1e-9)
            {
                left = Math.Min(left, Math.Min(ax, bx));
                right = Math.Max(right, Math.Max(ax, bx));
                continue;
            }

            // These are the fractions of the edge that lie inside the band. An edge from y 0 to 10
            // against a band of 2 to 4 gives 0.2 to 0.4. Along a straight edge, x is extreme at
            // those two ends.
            var from = Math.Clamp((top - ay) / (by - ay), 0, 1);
            var to = Math.Clamp((bottom - ay) / (by - ay), 0, 1);

            ReadOnlySpan<double> ends = [from, to];
            for (var j = 0; j < ends.Length; j++)
            {
                var x = ax + ends[j] * (bx - ax);
                left = Math.Min(left, x);
                right = Math.Max(right, x);
            }
        }
        // No points, or no edge reaching the band, gives null.
        return double.IsFinite(left) ? (left, right) : null;
    }

    /// <summary>The outline's extent at a height (TBX6 uses the origin bucket),
    /// or <c>null</c> when there is none — an unquantised answer: nothing to
    /// keep conservative about.</summary>
    public static (double Left, double Right)? Scanline(
        ReadOnlySpan<(double, double)> points, double y)
    {
        var left = double.PositiveInfinity;
        var right = double.NegativeInfinity;

        for (var i = 0; i < points.Length; i++)
        {
            var (ax, ay) = points[i];
            var (bx, by) = points[(i + 1) % points.Length];
            // Heights equal to an edge's end count as on the edge.
            if (y < Math.Min(ay, by) || y > Math.Max(ay, by)) continue;
            if (Math.Abs(by - ay) < 1e-9) continue;

            // An edge from (0, 0) to (10, 20) crosses y = 5 at x = 2.5. Only the outermost
            // crossings are kept, so a notch between them reads as inside.
            var x = ax + (y - ay) / (by - ay) * (bx - ax);
            left = Math.Min(left, x);
            right = Math.Max(right, x);
        }
        // A single touching point, where right equals left, is no extent.
        return double.IsFinite(left) && right > left ? (left, right) : null;
    }

    /// <summary>What opens for a line spanning the band: the run inside the
    /// outline at the band's top, middle and bottom alike. A run that
    /// <i>contains</i> the bubble's narrow middle is not free, whatever its
    /// size — the following line would then paint over the flared lower half.</summary>
    public static (double Left, double Right)? Inside(
        ReadOnlySpan<(double, double)> points, double top, double bottom)
    {
        var left = double.NegativeInfinity;
        var right = double.PositiveInfinity;
        ReadOnlySpan<double> heights = [top, (top + bottom) / 2, bottom];
        foreach (var at in heights)
        {
            // A height the outline never reaches closes the whole band.
            if (Scanline(points, at) is not var (lo, hi))
                return null;
            left = Math.Max(left, lo);
            right = Math.Min(right, hi);
        }
        // The runs at the three heights are intersected; if they share nothing, nothing opens.
        return right > left ? (left, right) : null;
    }

    /// <summary>The contour counterpart of <see cref="Inside(ReadOnlySpan{ValueTuple{double, double}}, double, double)"/>:
    /// at each height the contours' combined extent answers.</summary>
    public static (double Left, double Right)? Inside(
        (double, double)[][] contours, double top, double bottom)
    {
        var left = double.NegativeInfinity;
        var right = double.PositiveInfinity;
        ReadOnlySpan<double> heights = [top, (top + bottom) / 2, bottom];
        foreach (var at in heights)
        {
            // Contours are merged per height by outermost extent, so any gap between contours
            // counts as inside.
            var (lo, hi) = (double.PositiveInfinity, double.NegativeInfinity);
            foreach (var contour in contours)
                if (Scanline(contour, at) is var (a, b))
                {
                    lo = Math.Min(lo, a);
                    hi = Math.Max(hi, b);
                }
            // No contour reaches this height.
            if (!(hi > lo))
                return null;
            left = Math.Max(left, lo);
            right = Math.Min(right, hi);
        }
        return right > left ? (left, right) : null;
    }

    /// <summary>The path flattened into contours in its unit box, measured
    /// down from the top. Consecutive verbs share a point; each contour closes
    /// itself: a swept shape's open edge answers as the chord it is.</summary>
    public static List<(double, double)[]> Contours(PdfPath path)
    {
        var result = new List<(double, double)[]>();
        var bounds = path.Bounds;
        // A zero, infinite or empty extent yields no contours; Emit divides by the width and the
        // height.
        if (path.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0 ||
            !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height))
            return result;

        var current = new List<(double, double)>();
        var points = path.Points;
        var at = 0;
        var last = PdfPoint.Origin;
        var start = PdfPoint.Origin;

        // The y value is flipped against the top. With bounds left 10, top 50, width 20 and height
        // 40, the point (20, 30) maps to (0.5, 0.5).
        void Emit(PdfPoint point) =>
            current.Add(((point.X - bounds.Left) / bounds.Width,
                         (bounds.Top - point.Y) / bounds.Height));

        void Close()
        {
            // Fewer than three points enclose nothing and are dropped.
            if (current.Count >= 3) result.Add(current.ToArray());
            current.Clear();
        }

        // A curve starting a contour answers its edge the way it will yield:
        // from the point where it leaves.
        void Open()
        {
            if (current.Count == 0) Emit(last);
        }

        foreach (var verb in path.Verbs)
        {
            switch (verb)
            {
                // MoveTo takes one point, LineTo one and CubicTo three. The index has to advance
                // by exactly these counts to stay in step with the points.
                case PdfPathVerb.MoveTo:
                    Close();
                    Emit(last = start = points[at++]);
                    break;
                case PdfPathVerb.LineTo:
                    Open();
                    Emit(last = points[at++]);
                    break;
                case PdfPathVerb.CubicTo:
                    Open();
                    var (c1, c2) = (points[at], points[at + 1]);
                    var to = points[at + 2];
                    at += 3;
                    // Step 0 would repeat the curve's start, which is already emitted.
                    for (var step = 1; step <= CurveSteps; step++)
                        Emit(Bezier.Evaluate(last, c1, c2, to, step / (double)CurveSteps));
                    last = to;
                    break;
                default:
                    // A close ends the contour and returns the pen to the subpath's start for
                    // whatever follows.
                    Close();
                    last = start;
                    break;
            }
        }
        Close();

        return result;
    }

    /// <summary>A non-padded ellipse is convex and centred: each band is one
    /// bounded chord wherever it lands, which is the whole point of refusing
    /// to answer "no gap" for it.</summary>
    public static (double Left, double Right)? InsideEllipse(Rect box, double top, double bottom)
    {
        var a = box.Width / 2;
        var b = box.Height / 2;
        var center = box.X + a;
        var middle = box.Y + b;
        // A band reaching outside the box, or a flat box, has no chord.
        if (top < box.Y || bottom > box.Bottom || a <= 0 || b <= 0)
            return null;

        // The band edge farther from the centre has the narrowest chord. A convex ellipse is at
        // least that wide everywhere in the band. With a = 50, b = 20, centre 50 and middle 20,
        // the band 30 to 32 gives far 12, across 0.64 and half 40, so the chord runs 10 to 90.
        var far = Math.Max(Math.Abs(top - middle), Math.Abs(bottom - middle));
        var across = 1 - far / b * (far / b);
        if (across <= 0) return null;

        var half = a * Math.Sqrt(across);
        return (center - half, center + half);
    }

    /// <summary>On an <b>empty</b> measure the paint is the whole proof: it is
    /// this path, in the bounds it is fitted and drawn into, and nothing else.
    /// Answers in the node's outer box coordinates, top-left origin. The band
    /// is <see cref="Band"/> wide; the answer is its complement, per band.</summary>
    public static List<Rect> OutsideShape(ShapeNode node, double width, double height)
    {
        var box = new Rect(0, 0, width, height);
        // The opening holds off by the padding plus the half of the stroke that reaches past the
        // edge.
        var inset = node.Padding + (node.Stroke is null ? 0 : node.StrokeWidth / 2);

        var outline = node.Kind == ShapeKind.Polygon ? InBox(node.Outline, box) : null;
        var curved = node.Contours?.Select(c => InBox(c, box)).ToArray();

        var spans = new List<Rect>();
        const double band = Band;
        // The tolerance keeps floating error from adding a sliver band at the bottom.
        for (var y = 0.0; y < height - 1e-6; y += band)
        {
            var bottom = Math.Min(y + band, height);
            // Contours take precedence over a polygon outline. With neither present, the box's
            // ellipse answers.
            var hull = curved != null ? Inside(curved, y, bottom)
                : outline != null ? Inside(outline, y, bottom)
                : InsideEllipse(box, y, bottom);
            // The outer edge holds off by the padding and the stroke, whose
            // half-width reaches past the painted edge. Interior lines rest to
            // the body's sides anyway; this is the bounds' margin (ISC3-016).
            var (left, right) = hull is var (lo, hi) && y >= inset - 1e-6 &&
                bottom <= height - inset + 1e-6
                ? (lo + inset, hi - inset) : (0, 0);

            // A band inside the inset, or one with no run, is blocked across its full width.
            if (right <= left)
                spans.Add(new Rect(0, y, width, bottom - y));
            else
            {
                if (left > 0) spans.Add(new Rect(0, y, left, bottom - y));
                if (right < width) spans.Add(new Rect(right, y, width - right, bottom - y));
            }
        }
        return spans;
    }
}

/// <summary>A painted <see cref="ShapeNode"/>: the node's measured, placed
/// rectangle, drawn with the node's colours and outline.</summary>
internal sealed class ShapePaint(Rect bounds, ShapeNode node) : Drawn
{
    public Rect Bounds { get; } = bounds;

    public override void Draw(RenderContext context)
    {
        // With no fill and no visible stroke, nothing is painted and no state is saved.
        if (node.Fill is null && (node.Stroke is null || node.StrokeWidth <= 0))
            return;

        var canvas = context.Canvas;
        // Saving and restoring the state keeps this shape's colours and line width out of later
        // drawing.
        canvas.SaveState();
        if (node.Fill is { } fill) canvas.SetFillColor(fill);
        if (node.Stroke is { } stroke)
            canvas.SetStrokeColor(stroke).SetLineWidth(node.StrokeWidth);

        // The stroke lies half its width either side of each edge, so the
        // painted shape is the node box pulled in by half of it.
        var half = node.Stroke is null ? 0 : node.StrokeWidth / 2;
        // A stroke wider than the box clamps the box to zero size rather than a negative one.
        var box = new Rect(
            Bounds.X + half, Bounds.Y + half,
            Math.Max(0, Bounds.Width - 2 * half),
            Math.Max(0, Bounds.Height - 2 * half));

        switch (node.Kind)
        {
            case ShapeKind.Polygon:
                Polygon(canvas, context, Outlines.InBox(node.Outline, box));
                Paint(canvas);
                break;

            case ShapeKind.SpeechBubble:
                Polygon(canvas, context, Bubble(box));
                Paint(canvas);
                break;

            case ShapeKind.Path:
                canvas.AppendPath(node.Path.Transform(Fit(node.Path.Bounds, box, context)));
                Paint(canvas);
                break;

            default:
                Ellipse(canvas, context, box);
                Paint(canvas);
                break;
        }

        canvas.RestoreState();
    }

    void Paint(PdfCanvas canvas)
    {
        if (node.Fill is not null)
        {
            if (node.Stroke is not null) canvas.FillAndStroke();
            else canvas.Fill();
        }
        else canvas.Stroke();
    }

    /// <summary>The points along the bubble's ellipse; the tail closes the
    /// path.</summary>
    const int BubbleSteps = 96;

    /// <summary>
    /// Each axis is scaled so the path's bounds fill the box. The translation puts the bounds' left
    /// edge at box.X and their top at the canvas height of box.Y.
    /// </summary>
    internal static PdfMatrix Fit(PdfRectangle bounds, Rect box, RenderContext context) => new(
        box.Width / bounds.Width, 0, 0, box.Height / bounds.Height,
        box.X - box.Width / bounds.Width * bounds.Left,
        context.Y(box.Y) - box.Height / bounds.Height * bounds.Top);

    static void Ellipse(PdfCanvas canvas, RenderContext context, Rect box)
    {
        // Rect y runs down from the top, so the centre goes through context.Y.
        var (cx, cy) = (box.X + box.Width / 2, context.Y(box.Y + box.Height / 2));
        canvas.Ellipse(cx, cy, box.Width / 2, box.Height / 2);
    }

    static void Polygon(PdfCanvas canvas, RenderContext context, ReadOnlySpan<(double, double)> points)
    {
        // The outline needs at least one point.
        canvas.MoveTo(points[0].Item1, context.Y(points[0].Item2));
        for (var i = 1; i < points.Length; i++)
            canvas.LineTo(points[i].Item1, context.Y(points[i].Item2));
        canvas.ClosePath();
    }

    (double, double)[] Bubble(Rect box)
    {
        var (a, b) = (box.Width / 2, box.Height / 2);
        var (cx, cy) = (box.X + a, box.Y + b);
        var tail = (box.X + node.Tail.Item1 * box.Width, box.Y + node.Tail.Item2 * box.Height);
        // Dividing by the semi-axes gives the parametric angle the loop below uses. The floor
        // avoids dividing by zero for a flat box.
        var toward = Math.Atan2((tail.Item2 - cy) / Math.Max(b, 1e-9), (tail.Item1 - cx) / Math.Max(a, 1e-9));

        // The array holds the arc's BubbleSteps + 1 points plus the tail.
        var points = new (double, double)[BubbleSteps + 2];
        for (var i = 0; i <= BubbleSteps; i++)
        {
            // The arc starts 0.2 radians past the tail's direction and sweeps 2π − 0.4. This
            // leaves a 0.4-radian gap centred on the tail.
            var angle = toward + 0.4 / 2 + (2 * Math.PI - 0.4) * i / BubbleSteps;
            points[i] = (cx + a * Math.Cos(angle), cy + b * Math.Sin(angle));
        }
        // Closing the path joins the tail back to the first arc point, so the two tail edges leave
        // from the gap's two ends.
        points[^1] = tail;
        return points;
    }
}
