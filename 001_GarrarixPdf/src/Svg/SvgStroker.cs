/*
 * Turns the stroke of an SVG path into closed outlines that are filled instead of stroked. Outline
 * flattens the commands into polylines through Flatten and Cubic, cuts each subpath into dashes,
 * and then Piece builds segment quads, join wedges and caps for every dash. All of these steps
 * share one Sink, which counts shapes and points and sets Exceeded once a limit is passed. When
 * that happens Outline returns null rather than a partial outline. Each collected shape is then
 * turned to positive signed area and written out as its own closed subpath.
 */
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Svg;

// SVG strokes have the same flat subset as fills. The path is flattened, split into dashes while
// still a polyline, and converted segment by segment into closed outlines. Caps, joins and sharp
// curve corners use a deliberately bounded outline size so valid input does not
// become unbounded PDF drawing work.
internal static class SvgStroker
{
    /// <summary>
    /// MaxPieces limits how many shapes the Sink may hold, and MaxPoints limits the running point
    /// total that Take adds up.
    /// </summary>
    internal const int MaxPieces = 50000;
    internal const int MaxPoints = 1000000;
    /// <summary>
    /// MaxCurveSteps caps the line segments per cubic, and MaxDashPieces caps how many dashes one
    /// Dashes call emits.
    /// </summary>
    const int MaxCurveSteps = 256;
    const int MaxDashPieces = 10000;

    /// <summary>
    /// Returns an empty outline when the width is zero, negative, NaN or infinite, or when
    /// tolerance is not positive; the negated comparisons also reject NaN. Returns null when the
    /// Sink budget runs out.
    /// </summary>
    public static SvgPath? Outline(SvgPath path, SvgStyle style, double tolerance)
    {
        var outline = new SvgPath();
        var half = style.StrokeWidth / 2.0;
        if (!(half > 0) || !double.IsFinite(half) || !(tolerance > 0))
            return outline;
        var sink = new Sink();
        // Charges one point per input segment up front, so an oversized command list fails before
        // any flattening is done.
        if (!sink.Take(path.Segments.Count))
            return null;
        var flattened = Flatten(path, tolerance, sink);
        if (flattened is null)
            return null;

        foreach (var sub in flattened)
        {
            foreach (var (points, smooth, closed, direction) in Dashes(sub, style, sink))
            {
                Piece(points, smooth, closed, direction, half, style, tolerance, sink);
                if (sink.Exceeded)
                    return null;
            }
            // Catches the case where Dashes set Exceeded and stopped without yielding another
            // piece, so Piece never ran its check.
            if (sink.Exceeded)
                return null;
        }

        foreach (var piece in sink.Shapes)
        {
            // Area gives doubled signed area; reversing the negative shapes gives every emitted
            // shape the same orientation.
            if (Area(piece) < 0)
                piece.Reverse();
            outline.MoveTo(piece[0].X, piece[0].Y);
            for (var i = 1; i < piece.Count; i++)
                outline.LineTo(piece[i].X, piece[i].Y);
            outline.Close();
        }
        return outline;
    }

    // Converts path commands to polylines. Smooth records where the underlying curve meets, which
    // lets the join geometry treat that vertex as part of a curve. Subpaths stay disjoint: a gap
    // never gets connected.
    static List<Subpath>? Flatten(SvgPath path, double tolerance, Sink sink)
    {
        var result = new List<Subpath>();

        // Each new subpath starts with a single vertex whose Smooth flag is false, which keeps
        // Points and Smooth the same length.
        Subpath Start(double px, double py)
        {
            var subpath = new Subpath([new(px, py)], [false], false);
            result.Add(subpath);
            return subpath;
        }

        Subpath? start = null;
        double loopX = 0, loopY = 0, cursorX = 0, cursorY = 0;

        foreach (var s in path.Segments)
        {
            switch (s.Op)
            {
                case PdfPathVerb.MoveTo:
                    start = Start(s.X, s.Y);
                    loopX = s.X;
                    loopY = s.Y;
                    break;
                case PdfPathVerb.LineTo:
                    // A LineTo or CubicTo with no open subpath starts one at the cursor, which is
                    // the origin at first or the loop start after a close.
                    start ??= Start(cursorX, cursorY);
                    start.Points.Add(new(s.X, s.Y));
                    start.Smooth.Add(false);
                    break;
                case PdfPathVerb.CubicTo:
                    start ??= Start(cursorX, cursorY);
                    if (!Cubic(start, cursorX, cursorY, s, tolerance, sink))
                        return null;
                    break;
                // Any other verb is treated as a close. It marks the last subpath as closed, moves
                // the cursor back to the last MoveTo point, and uses continue to skip the cursor
                // update below.
                default:
                    if (start is not null)
                    {
                        // Close places the join back on the start vertex.
                        var last = result[^1];
                        // The with copy shares the same Points and Smooth lists, so only the
                        // Closed flag changes.
                        result[^1] = last with { Closed = true };
                        start = null;
                    }
                    (cursorX, cursorY) = (loopX, loopY);
                    continue;
            }
            (cursorX, cursorY) = (s.X, s.Y);
        }
        return result;
    }

    static bool Cubic(Subpath into, double x0, double y0, PathSegment s, double tolerance, Sink sink)
    {
        // The error is the length of the largest second difference of the control polygon.
        // Example: error 12 at tolerance 0.25 gives sqrt(0.75*12/0.25) = 6 steps. A NaN or
        // infinite error falls back to 1 step.
        var elevation = Math.Max(
            Math.Abs(x0 - 2 * s.X1 + s.X2), Math.Abs(s.X1 - 2 * s.X2 + s.X));
        var elevationY = Math.Max(
            Math.Abs(y0 - 2 * s.Y1 + s.Y2), Math.Abs(s.Y1 - 2 * s.Y2 + s.Y));
        var error = Math.Sqrt(elevation * elevation + elevationY * elevationY);
        var steps = double.IsFinite(error) ? (int)Math.Clamp(
            Math.Ceiling(Math.Sqrt(0.75 * error / tolerance)), 1, MaxCurveSteps) : 1;
        // The start point is already in the subpath and the end point was charged with its
        // segment, so only the steps - 1 interior samples are charged here.
        if (!sink.Take(steps - 1))
            return false;
        for (var i = 1; i <= steps; i++)
        {
            var t = (double)i / steps;
            var u = 1 - t;
            var b0 = u * u * u;
            var b1 = 3 * u * u * t;
            var b2 = 3 * u * t * t;
            var b3 = t * t * t;
            into.Points.Add(new(
                b0 * x0 + b1 * s.X1 + b2 * s.X2 + b3 * s.X,
                b0 * y0 + b1 * s.Y1 + b2 * s.Y2 + b3 * s.Y));
            // Only interior samples are smooth; the curve's end vertex is a real corner for the
            // join that follows it.
            into.Smooth.Add(i < steps);
        }
        return true;
    }

    // Cuts a polyline at the dash boundaries. Every dash is returned as an open polyline; whether
    // two dashes join into one outline is the caller's decision. Smoothness is carried through.
    static IEnumerable<(List<PdfPoint> Points, List<bool> Smooth, bool Closed, PdfPoint? Direction)> Dashes(
        Subpath subpath, SvgStyle style, Sink sink)
    {
        var points = subpath.Points;
        var raw = style.DashArray ?? [];
        var total = raw.Sum();
        // A missing, negative, zero-sum or non-finite pattern, or a single-point polyline, strokes
        // the subpath undashed.
        if (raw.Length == 0 || raw.Any(d => d < 0) || total <= 0
            || !double.IsFinite(total) || points.Count < 2)
        {
            yield return (points, subpath.Smooth, subpath.Closed, null);
            yield break;
        }

        // An odd pattern repeats twice as long, alternating on and off.
        var pattern = raw.Length % 2 == 1 ? [.. raw, .. raw] : raw;
        var span = pattern.Sum();
        // Brings the offset into [0, span), negative values included: span 10 with offset -3 gives
        // 7. With pattern [4,6], the loop below then skips the 4-long dash, leaving offset 3 at
        // index 1, so the path begins in a gap with 3 units remaining.
        var offset = ((style.DashOffset % span) + span) % span;
        var index = 0;
        while (offset > 0 && offset >= pattern[index])
        {
            offset -= pattern[index];
            index = (index + 1) % pattern.Length;
        }
        var remaining = pattern[index] - offset;
        var on = index % 2 == 0;
        List<PdfPoint>? current = on ? [points[0]] : null;
        List<bool>? currentSmooth = on ? [false] : null;

        // A closed subpath also walks the closing segment back to vertex 0. Its dashes are still
        // yielded open, so the first and last dash are not joined.
        var count = subpath.Closed ? points.Count : points.Count - 1;
        var pieces = 0;
        for (var i = 0; i < count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            var length = Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2));
            var at = 0.0;
            // Each dash boundary that falls strictly inside the rest of this segment is one cut. A
            // cut either ends the current dash or starts a new one at the cut point.
            while (length - at > remaining)
            {
                // Each cut is charged one point. Running out sets Exceeded, which the caller
                // checks, and ends the iteration.
                if (pieces >= MaxDashPieces || !sink.Take(1))
                {
                    sink.Exceeded = true;
                    yield break;
                }
                at += remaining;
                var u = at / length;
                var cut = new PdfPoint(a.X + (b.X - a.X) * u, a.Y + (b.Y - a.Y) * u);
                if (on)
                {
                    current!.Add(cut);
                    currentSmooth!.Add(false);
                    // The segment direction goes with the dash so that a dash collapsing to one
                    // point can still orient a square cap.
                    yield return (current, currentSmooth, false, new(b.X - a.X, b.Y - a.Y));
                    pieces++;
                    current = null;
                    currentSmooth = null;
                }
                else
                {
                    current = [cut];
                    currentSmooth = [false];
                }
                on = !on;
                index = (index + 1) % pattern.Length;
                remaining = pattern[index];
            }
            // Carries the unused part of the current dash or gap into the next segment.
            remaining -= length - at;
            if (current is not null)
            {
                current.Add(b);
                // Interior vertices keep their curve smoothness, so a dash that crosses a
                // flattened curve still gets curve joins.
                currentSmooth!.Add(subpath.Smooth[(i + 1) % points.Count]);
            }
        }
        if (current is not null && current.Count >= 2)
        {
            // The last vertex of the final dash is an end, so it is never treated as smooth.
            currentSmooth![^1] = false;
            yield return (current, currentSmooth, false, null);
        }
    }

    static void Piece(List<PdfPoint> raw, List<bool> rawSmooth, bool closed, PdfPoint? direction,
        double half, SvgStyle style, double tolerance, Sink sink)
    {
        var points = new List<PdfPoint>(raw.Count);
        var smooth = new List<bool>(raw.Count);
        for (var i = 0; i < raw.Count; i++)
        {
            // Drops consecutive near-duplicate points, and for closed pieces also a repeated start
            // point, so every segment left has a usable normal.
            if (points.Count > 0 && Same(raw[i], points[^1]))
                continue;
            points.Add(raw[i]);
            smooth.Add(rawSmooth[i]);
        }
        if (closed && points.Count > 1 && Same(points[0], points[^1]))
        {
            points.RemoveAt(points.Count - 1);
            smooth.RemoveAt(smooth.Count - 1);
        }

        if (points.Count == 1)
        {
            // A point-sized subpath stroked with a cap is still drawn: round caps stamp a disc,
            // square caps a square. With butt caps it vanishes, as in any renderer.
            if (raw.Count < 2 && !closed)
                return;
            var at = points[0];
            if (style.LineCap == PdfLineCap.Round)
                sink.Add(Circle(at, half, tolerance));
            else if (style.LineCap == PdfLineCap.ProjectingSquare)
            {
                var axis = direction ?? new(1, 0);
                // Two square caps facing opposite ways along the axis, each reaching half the
                // width past the point, make a square of the full stroke width centred on it.
                Cap(new(at.X - axis.X, at.Y - axis.Y), at, half, style.LineCap, tolerance, sink);
                Cap(new(at.X + axis.X, at.Y + axis.Y), at, half, style.LineCap, tolerance, sink);
            }
            return;
        }
        if (points.Count < 2)
            return;

        var segments = closed ? points.Count : points.Count - 1;
        for (var i = 0; i < segments && !sink.Exceeded; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            var (nx, ny) = Normal(a, b, half);
            // Each segment becomes a butt-ended quad offset by half the width on each side of the
            // centre line.
            sink.Add(
            [
                new(a.X + nx, a.Y + ny), new(b.X + nx, b.Y + ny),
                new(b.X - nx, b.Y - ny), new(a.X - nx, a.Y - ny),
            ]);
        }
        // Open pieces join only interior vertices. Closed pieces join every vertex, with the
        // predecessor wrapping around to the last point.
        for (var i = closed ? 0 : 1; i <= (closed ? segments - 1 : points.Count - 2)
             && !sink.Exceeded; i++)
        {
            Join(points[(i - 1 + points.Count) % points.Count], points[i], points[(i + 1) % points.Count],
                half, smooth[i], style, tolerance, sink);
        }
        if (!closed)
        {
            // Each end cap takes its direction from the neighbouring vertex.
            Cap(points[1], points[0], half, style.LineCap, tolerance, sink);
            Cap(points[^2], points[^1], half, style.LineCap, tolerance, sink);
        }
    }

    static bool Same(PdfPoint a, PdfPoint b) => Math.Abs(a.X - b.X) <= 1e-9 && Math.Abs(a.Y - b.Y) <= 1e-9;

    static (double, double) Normal(PdfPoint a, PdfPoint b, double half)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // Returns the left-hand normal scaled to half the width, or zero for a degenerate segment.
        return length <= 1e-12 ? (0, 0) : (-dy / length * half, dx / length * half);
    }

    // Fills the wedge a joint leaves between two butt-capped strokes.
    static void Join(PdfPoint a, PdfPoint b, PdfPoint c, double half, bool smooth,
        SvgStyle style, double tolerance, Sink sink)
    {
        // Round joins stamp a disc only at real corners. Smooth curve vertices fall through to the
        // miter or bevel path with a fixed limit of 4.
        if (!smooth && style.LineJoin == PdfLineJoin.Round)
        {
            sink.Add(Circle(b, half, tolerance));
            return;
        }
        var (axn, ayn) = Normal(a, b, half);
        var (bxn, byn) = Normal(b, c, half);
        // Concave side is inside the turn; that wedge is covered by the overlapping quads.
        var side = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X) > 0 ? -1 : 1;
        var outer1 = new PdfPoint(b.X + side * axn, b.Y + side * ayn);
        var outer2 = new PdfPoint(b.X + side * bxn, b.Y + side * byn);
        var sx = axn + bxn;
        var sy = ayn + byn;
        var s2 = sx * sx + sy * sy;
        if (smooth || style.LineJoin == PdfLineJoin.Miter)
        {
            // 2*half/|s| is the miter ratio. For a right angle with half 1, |s| = sqrt 2 gives a
            // ratio of about 1.41, which passes any limit of 2 or more, and k = 1 puts the tip
            // sqrt 2 from b. A limit below 1 is treated as 1, and a full reversal with s2 near 0
            // falls back to a bevel.
            if (s2 > 1e-12 && 2 * half / Math.Sqrt(s2) <= (smooth ? 4 : Math.Max(1, style.MiterLimit)))
            {
                // The miter point where the outer edges cross; collinear joins have none and the
                // quads already meet end to end.
                var k = 2 * half * half / s2;
                sink.Add([b, outer1, new(b.X + side * sx * k, b.Y + side * sy * k), outer2]);
                return;
            }
        }
        // Bevel. A sharp curve corner gets this rather than an overlong miter.
        sink.Add([b, outer1, outer2]);
    }

    /// <summary>
    /// Butt caps match no case and add nothing. The square's extension u is the normal rotated to
    /// point along from toward end.
    /// </summary>
    static void Cap(PdfPoint from, PdfPoint end, double half, PdfLineCap cap, double tolerance, Sink sink)
    {
        if (sink.Exceeded)
            return;
        switch (cap)
        {
            case PdfLineCap.Round:
                sink.Add(Circle(end, half, tolerance));
                break;
            case PdfLineCap.ProjectingSquare:
                var (nx, ny) = Normal(from, end, half);
                var (ux, uy) = (ny, -nx);
                sink.Add(
                [
                    new(end.X + nx, end.Y + ny), new(end.X + nx + ux, end.Y + ny + uy),
                    new(end.X - nx + ux, end.Y - ny + uy), new(end.X - nx, end.Y - ny),
                ]);
                break;
        }
    }

    // A disc stamped for a round cap or join.
    static List<PdfPoint> Circle(PdfPoint centre, double radius, double tolerance)
    {
        // Chooses enough steps that the chord sag r(1 - cos(pi/steps)) stays within tolerance.
        // Example: r 10 at tolerance 0.1 gives pi / acos(0.99) ≈ 22.2, so 23 steps. A tolerance at
        // or above the radius uses 8 steps.
        var steps = tolerance < radius
            ? (int)Math.Clamp(Math.Ceiling(Math.PI / Math.Acos(1.0 - tolerance / radius)), 8, 128)
            : 8;
        var points = new List<PdfPoint>(steps);
        for (var i = 0; i < steps; i++)
        {
            var angle = 2 * Math.PI * i / steps;
            points.Add(new(centre.X + radius * Math.Cos(angle), centre.Y + radius * Math.Sin(angle)));
        }
        return points;
    }

    /// <summary>
    /// Shoelace sum without the halving, since only the sign is used.
    /// </summary>
    static double Area(List<PdfPoint> shape)
    {
        var doubled = 0.0;
        for (var i = 0; i < shape.Count; i++)
        {
            var a = shape[i];
            var b = shape[(i + 1) % shape.Count];
            doubled += a.X * b.Y - b.X * a.Y;
        }
        return doubled;
    }

    /// <summary>
    /// Smooth[i] describes Points[i]; every method that adds a point also adds its flag.
    /// </summary>
    sealed record Subpath(List<PdfPoint> Points, List<bool> Smooth, bool Closed);

    /// <summary>
    /// Exceeded is sticky: once set, Take returns false and Add ignores further shapes, and nothing
    /// in this class clears it.
    /// </summary>
    sealed class Sink
    {
        public List<List<PdfPoint>> Shapes { get; } = [];
        public long Points { get; private set; }
        public bool Exceeded { get; set; }

        public bool Take(long points)
        {
            Points += points;
            if (Points > MaxPoints)
                Exceeded = true;
            return !Exceeded;
        }

        public void Add(List<PdfPoint> shape)
        {
            if (Exceeded)
                return;
            Shapes.Add(shape);
            if (Shapes.Count > MaxPieces)
                Exceeded = true;
            // Added shapes count toward both limits, the shape count and the point total.
            Take(shape.Count);
        }
    }
}
