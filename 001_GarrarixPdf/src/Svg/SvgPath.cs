/*
 * Builds a path from move, line, cubic, quadratic, arc and close commands and stores each curve as
 * a cubic segment. Every builder method appends a segment and updates the current point, which
 * QuadTo and ArcTo then use as their start point. MoveTo also records the subpath start that Close
 * returns to. Parse and TryParse fill a path from SVG path data through SvgPathData.ParsePartial,
 * with a cap on the segment count.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Svg;

internal sealed partial class SvgPath
{
    private readonly List<PathSegment> _segments = [];
    private double _startX;
    private double _startY;

    public IReadOnlyList<PathSegment> Segments => _segments;
    public double CurrentX { get; private set; }
    public double CurrentY { get; private set; }
    public bool IsEmpty => _segments.Count == 0;

    public static SvgPath Parse(ReadOnlySpan<char> data, int maxSegments = 1000000)
    {
        // Every TryParse failure is reported as the segment limit being exceeded.
        if (!TryParse(data, maxSegments, out var path))
            throw new SvgException(string.Create(CultureInfo.InvariantCulture,
                $"The path has more than {maxSegments} segments, the limit set in SvgOptions.MaxPathSegments."));
        return path;
    }

    public static bool TryParse(ReadOnlySpan<char> data, int maxSegments, [NotNullWhen(true)] out SvgPath? path)
    {
        // A negative limit is clamped to zero before parsing.
        var options = new PdfPathParseOptions { MaxSegments = Math.Max(0, maxSegments) };
        var parsed = SvgPathData.ParsePartial(data, options, out _, out _);
        path = parsed is null ? null : From(parsed);
        return path is not null;
    }

    internal static bool IsInRange(PdfPoint point) => SvgLength.InRange(point.X) && SvgLength.InRange(point.Y);

    public void MoveTo(double x, double y)
    {
        _segments.Add(new(PdfPathVerb.MoveTo, 0, 0, 0, 0, x, y));
        CurrentX = _startX = x;
        CurrentY = _startY = y;
    }

    public void LineTo(double x, double y)
    {
        _segments.Add(new(PdfPathVerb.LineTo, 0, 0, 0, 0, x, y));
        CurrentX = x; CurrentY = y;
    }

    public void CubicTo(double x1, double y1, double x2, double y2, double x, double y)
    {
        _segments.Add(new(PdfPathVerb.CubicTo, x1, y1, x2, y2, x, y));
        CurrentX = x; CurrentY = y;
    }

    /// <summary>
    /// Each cubic control point lies two thirds of the way from an end point toward the quadratic
    /// control point; e.g. (0,0) via (3,0) to (3,3) gives controls (2,0) and (3,1).
    /// </summary>
    public void QuadTo(double qx, double qy, double x, double y)
    {
        // the elevation is exact
        CubicTo(CurrentX + 2.0 / 3 * (qx - CurrentX), CurrentY + 2.0 / 3 * (qy - CurrentY),
            x + 2.0 / 3 * (qx - x), y + 2.0 / 3 * (qy - y), x, y);
    }

    public void Close()
    {
        // A repeated Close adds no segment, and an empty path gets none, yet the current point
        // still resets to the subpath start.
        if (_segments.Count > 0 && _segments[^1].Op != PdfPathVerb.Close)
            _segments.Add(new(PdfPathVerb.Close, 0, 0, 0, 0, _startX, _startY));
        CurrentX = _startX;
        CurrentY = _startY;
    }

    // Elliptical arc (F.6), converted into cubic curves of at most 90 degrees.
    public void ArcTo(double rx, double ry, double rotation, bool largeArc, bool sweep,
        double x, double y)
    {
        double x0 = CurrentX, y0 = CurrentY;
        if (x0 == x && y0 == y) return;
        rx = Math.Abs(rx);
        ry = Math.Abs(ry);
        if (rx == 0 || ry == 0)
        {
            LineTo(x, y);
            return;
        }

        double phi = rotation * Math.PI / 180, cos = Math.Cos(phi), sin = Math.Sin(phi);
        // Half the chord, rotated by minus the ellipse rotation, gives the start point in the
        // ellipse's own frame.
        double dx = (x0 - x) / 2, dy = (y0 - y) / 2;
        double x1p = cos * dx + sin * dy, y1p = -sin * dx + cos * dy;
        double ux = x1p / rx, uy = y1p / ry;
        double lambda = ux * ux + uy * uy;
        // A non-finite lambda, e.g. from tiny radii, falls back to a line.
        if (!double.IsFinite(lambda)) { LineTo(x, y); return; }
        // Radii too small to span the end points are scaled by sqrt(lambda); e.g. rx = ry = 1 with
        // end points 4 apart gives lambda 4, radii 2 and the centre at the chord midpoint.
        if (lambda > 1)
        {
            double k = Math.Sqrt(lambda);
            rx *= k; ry *= k;
            lambda = 1;
        }

        if (lambda <= 0) { LineTo(x, y); return; }
        // The sign puts the centre on the side matching the large-arc and sweep flags.
        double sign = largeArc == sweep ? -1 : 1;
        double a = sign * Math.Sqrt(Math.Max(0, (1 - lambda) / lambda));
        double cxp = a * rx * y1p / ry, cyp = -a * ry * x1p / rx;
        double cx = cos * cxp - sin * cyp + (x0 + x) / 2;
        double cy = sin * cxp + cos * cyp + (y0 + y) / 2;
        double theta1 = Angle(1, 0, (x1p - cxp) / rx, (y1p - cyp) / ry);
        double dTheta = Angle((x1p - cxp) / rx, (y1p - cyp) / ry, (-x1p - cxp) / rx, (-y1p - cyp) / ry);
        // A full turn is added or removed so the arc runs clockwise or counter-clockwise as the
        // sweep flag asks.
        if (!sweep && dTheta > 0) dTheta -= 2 * Math.PI;
        else if (sweep && dTheta < 0) dTheta += 2 * Math.PI;

        // The arc is split into ceil(|dTheta| / 90°) pieces, so exactly 180° gives 2; the
        // tolerance stops rounding from adding a third.
        int segments = (int)Math.Ceiling(Math.Abs(dTheta) / (Math.PI / 2) - 1e-9);
        segments = Math.Max(1, segments);
        double delta = dTheta / segments;
        // The handle length for a circular arc piece is 4/3·tan(delta/4), about 0.5523 for 90°.
        double t = 4.0 / 3 * Math.Tan(delta / 4);
        double angle = theta1;
        for (int i = 0; i < segments; i++)
        {
            double a1 = angle, a2 = angle + delta;
            var (x1, y1) = Point(cx, cy, rx, ry, cos, sin, Math.Cos(a1) - t * Math.Sin(a1), Math.Sin(a1) + t * Math.Cos(a1));
            var (x2, y2) = Point(cx, cy, rx, ry, cos, sin, Math.Cos(a2) + t * Math.Sin(a2), Math.Sin(a2) - t * Math.Cos(a2));
            // The last piece ends exactly at the requested point, so rounding leaves no gap.
            var (ex, ey) = i == segments - 1 ? (x, y) : Point(cx, cy, rx, ry, cos, sin, Math.Cos(a2), Math.Sin(a2));
            CubicTo(x1, y1, x2, y2, ex, ey);
            angle = a2;
        }
    }

    private static (double, double) Point(double cx, double cy, double rx, double ry,
        double cos, double sin, double ux, double uy)
        => (cx + rx * ux * cos - ry * uy * sin, cy + rx * ux * sin + ry * uy * cos);

    private static double Angle(double ux, double uy, double vx, double vy)
        => Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);

    // The bounding rectangle of the end and control points.
    public (double Left, double Bottom, double Width, double Height) Bounds()
    {
        double minX = double.PositiveInfinity, minY = minX, maxX = double.NegativeInfinity, maxY = maxX;
        void Include(double x, double y)
        {
            minX = Math.Min(minX, x); minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
        }

        foreach (var segment in _segments)
        {
            // Control points bound a cubic, so this box contains the curve but can be larger.
            Include(segment.X, segment.Y);
            if (segment.Op == PdfPathVerb.CubicTo)
            {
                Include(segment.X1, segment.Y1);
                Include(segment.X2, segment.Y2);
            }
        }

        // An empty path yields an all-zero rectangle.
        return double.IsInfinity(minX) ? (0, 0, 0, 0) : (minX, minY, maxX - minX, maxY - minY);
    }
}
