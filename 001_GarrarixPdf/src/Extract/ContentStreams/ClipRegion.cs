using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Extract.ContentStreams;

/// <summary>
/// A clipping area in device space, kept as the polygons that cut it out, filled by
/// the non-zero winding or the even-odd rule.
/// </summary>
internal sealed class ClipRegion
{
    public const int MaxPoints = 4096;

    private readonly PdfPoint[][] _polygons;
    private readonly bool _evenOdd;

    public ClipRegion(PdfPoint[][] polygons, bool evenOdd)
    {
        // The arrays are held, not copied, and PointCount is counted once here.
        _polygons = polygons;
        _evenOdd = evenOdd;
        PointCount = polygons.Sum(p => p.Length);
    }

    public IReadOnlyList<PdfPoint[]> Polygons => _polygons;

    public int PointCount { get; }

    /// <summary>
    /// Whether any of the box lies inside the region: asked of a text item's box,
    /// whose corner can sit outside a rotated clip while the run is drawn in it.
    /// </summary>
    public bool Overlaps(PdfRectangle box)
    {
        foreach (var poly in _polygons)
        {
            for (var i = 0; i < poly.Length; i++)
            {
                var a = poly[i];
                // The modulo joins the last point back to the first, so polygons need not repeat
                // their start; an empty polygon contributes no edges.
                var b = poly[(i + 1) % poly.Length];
                if (SegmentMeetsBox(a, b, box))
                {
                    return true;
                }
            }
        }

        // No edge reached the box, but a box can lie wholly inside one polygon.
        return Contains((box.Left + box.Right) / 2, (box.Bottom + box.Top) / 2);
    }

    public bool Contains(double x, double y)
    {
        // Edges crossing upward with the point to their left count +1, downward with it to their
        // right -1; parity counts both.
        var crossings = 0; // non-zero winding
        var parity = 0; // even-odd
        foreach (var poly in _polygons)
        {
            for (var i = 0; i < poly.Length; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % poly.Length];
                // The half-open test counts a vertex shared by two edges once and skips horizontal
                // edges.
                if (a.Y <= y)
                {
                    if (b.Y > y && Side(a, b, x, y) > 0)
                    {
                        crossings++;
                        parity++;
                    }
                }
                else if (b.Y <= y && Side(a, b, x, y) < 0)
                {
                    crossings--;
                    parity++;
                }
            }
        }

        return _evenOdd ? parity % 2 == 1 : crossings != 0;
    }

    /// <summary>
    /// Positive when (x, y) lies left of the line from a to b, negative to the right, zero on it.
    /// </summary>
    private static double Side(PdfPoint a, PdfPoint b, double x, double y) =>
        (b.X - a.X) * (y - a.Y) - (x - a.X) * (b.Y - a.Y);

    // Liang-Barsky: whether any part of the segment is inside the box, including the
    // edge of it.
    private static bool SegmentMeetsBox(PdfPoint a, PdfPoint b, PdfRectangle box)
    {
        var t0 = 0d;
        var t1 = 1d;
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        // t0 and t1 bound the part of the segment still inside, narrowed by the left, right,
        // bottom and top edges in turn; a segment whose ends coincide reduces to a point-in-box
        // test.
        return Clip(-dx, a.X - box.Left, ref t0, ref t1)
            && Clip(dx, box.Right - a.X, ref t0, ref t1)
            && Clip(-dy, a.Y - box.Bottom, ref t0, ref t1)
            && Clip(dy, box.Top - a.Y, ref t0, ref t1);
    }

    private static bool Clip(double p, double q, ref double t0, ref double t1)
    {
        // Parallel to this edge: inside only when the start is on the inner side, with q of 0, on
        // the edge itself, counting as inside.
        if (p == 0)
        {
            return q >= 0;
        }

        var t = q / p;
        // A negative p means the segment enters across this edge, so t raises the start; otherwise
        // it leaves and t lowers the end. Either fails once start would pass end.
        if (p < 0)
        {
            if (t > t1)
            {
                return false;
            }

            t0 = Math.Max(t0, t);
        }
        else
        {
            if (t < t0)
            {
                return false;
            }

            t1 = Math.Min(t1, t);
        }

        return true;
    }
}
