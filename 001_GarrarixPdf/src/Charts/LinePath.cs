using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Charts;

/// <summary>Smoothing shared by the line and area kinds: straight, stepped, or monotone cubic spline.</summary>
internal static class LinePath
{
    /// <summary>
    /// The path between consecutive points as segments; NaN control points mark a straight
    /// segment, and a spline tangent is the monotone Fritsch–Carlson one (no overshoot
    /// between points).
    /// </summary>
    public static List<(double X1, double Y1, double X2, double Y2, double X, double Y)> Segments(
        IReadOnlyList<(double X, double Y)> points, LineShape shape)
    {
        var segments = new List<(double X1, double Y1, double X2, double Y2, double X, double Y)>();
        for (var i = 1; i < points.Count; i++)
        {
            var (x0, y0) = points[i - 1];
            var (x1, y1) = points[i];
            switch (shape)
            {
                case LineShape.Step:
                    // A right-angle corner: along, then across.
                    segments.Add((double.NaN, double.NaN, double.NaN, double.NaN, x1, y0));
                    segments.Add((double.NaN, double.NaN, double.NaN, double.NaN, x1, y1));
                    break;
                // With only two points there are no neighbouring slopes to use, so the segment
                // falls through to a straight line.
                case LineShape.Spline when points.Count > 2:
                    var m0 = Tangent(points, i - 1);
                    var m1 = Tangent(points, i);
                    // Hermite to Bézier: control points sit a third of the interval along each
                    // tangent, so x0 0, x1 3 and m0 2 put the first at (1, y0 + 2).
                    var dx = (x1 - x0) / 3;
                    segments.Add((x0 + dx, y0 + (m0 * dx), x1 - dx, y1 - (m1 * dx), x1, y1));
                    break;
                default:
                    segments.Add((double.NaN, double.NaN, double.NaN, double.NaN, x1, y1));
                    break;
            }
        }
        return segments;
    }

    /// <summary>Append the whole path from the first point; callers stroke or fill it.</summary>
    public static void Append(PdfCanvas canvas, IReadOnlyList<(double X, double Y)> points, LineShape shape)
    {
        // points must hold at least one point; a single point only moves the pen.
        canvas.MoveTo(points[0].X, points[0].Y);
        foreach (var (cx1, cy1, cx2, cy2, x, y) in Segments(points, shape))
        {
            if (double.IsNaN(cx1))
            {
                canvas.LineTo(x, y);
            }
            else
            {
                canvas.CurveTo(cx1, cy1, cx2, cy2, x, y);
            }
        }
    }

    /// <summary>
    /// Traverse the path from the last point back to the first, for closing a filling path
    /// back along the baseline. Every segment has an exact reverse, control points included,
    /// so stepped and spline fills close on the same curve they stroke.
    /// </summary>
    public static void AppendReversed(PdfCanvas canvas,
        IReadOnlyList<(double X, double Y)> points, LineShape shape)
    {
        var segments = Segments(points, shape);
        canvas.LineTo(points[^1].X, points[^1].Y);
        for (var i = segments.Count - 1; i >= 0; i--)
        {
            var (cx1, cy1, cx2, cy2, x, y) = segments[i];
            // A segment starts where the previous one ended, or at the first point.
            var (fromX, fromY) = i != 0 ? (segments[i - 1].X, segments[i - 1].Y) : points[0];
            if (double.IsNaN(cx1))
            {
                canvas.LineTo(fromX, fromY);
            }
            else
            {
                // Reversing a cubic swaps its two control points.
                canvas.CurveTo(cx2, cy2, cx1, cy1, fromX, fromY);
            }
        }
    }

    /// <summary>Fritsch–Carlson tangent at point <paramref name="i"/>.</summary>
    private static double Tangent(IReadOnlyList<(double X, double Y)> p, int i)
    {
        double Slope(int a) => (p[a + 1].Y - p[a].Y) / (p[a + 1].X - p[a].X);
        if (i == 0)
        {
            return Slope(0);
        }
        if (i == p.Count - 1)
        {
            return Slope(i - 1);
        }
        var left = Slope(i - 1);
        var right = Slope(i);
        // A sign change or a flat side means a local extremum, so the tangent is zero to avoid
        // overshoot. A non-finite slope, as from two points at the same x, is also flattened.
        if (left * right <= 0 || !double.IsFinite(left) || !double.IsFinite(right))
        {
            return 0;
        }
        var hl = p[i].X - p[i - 1].X;
        var hr = p[i + 1].X - p[i].X;
        var w1 = (2 * hr) + hl;
        var w2 = hr + (2 * hl);
        // This is a weighted harmonic mean of the two slopes: with equal spacing, slopes 1 and 3
        // give 1.5.
        return (w1 + w2) / ((w1 / left) + (w2 / right));
    }
}
