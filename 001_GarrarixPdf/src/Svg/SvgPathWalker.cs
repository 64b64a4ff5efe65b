/*
 * Turns a normalised path into a polyline and answers length and point-at-distance queries over
 * it. Flatten yields each point tagged as a move or a drawn point, sampling cubic curves at fixed
 * steps. Length sums the drawn pieces in one pass. TryAt instead pulls points lazily through a
 * shared enumerator, and Next loads one segment at a time into the fields, so a run of rising
 * distances costs one pass in total.
 */
using Garrarix.Pdf.Graphics;
namespace Garrarix.Pdf.Svg;

/// <summary>
/// Measures and walks normalised paths. Every curve is flattened into 16
/// line segments.
/// </summary>
internal sealed class SvgPathWalker
{
    private const int CurveSteps = 16;
    private readonly SvgPath _path;
    /// <summary>
    /// The lazy point stream shared across TryAt calls; it stays null until the first call and is
    /// replaced whenever the walk restarts.
    /// </summary>
    private IEnumerator<(double X, double Y, bool Move)>? _points;
    /// <summary>
    /// _x0,_y0 to _x1,_y1 is the loaded segment; _cx,_cy is the pen position that Next measures the
    /// next point from.
    /// </summary>
    private double _x0 = 0, _y0 = 0, _x1 = 0, _y1 = 0, _cx = 0, _cy = 0;
    /// <summary>
    /// _start is the path distance where the loaded segment begins, and _length is that segment's
    /// length.
    /// </summary>
    private double _start = 0, _length = 0;
    private bool _has = false;

    /// <summary>
    /// Initialises a walker over the normalised path
    /// <paramref name="path"/>.
    /// </summary>
    public SvgPathWalker(SvgPath path) => this._path = path;

    /// <summary>
    /// The length of the path with every curve flattened; moves add nothing.
    /// </summary>
    public static double Length(SvgPath path)
    {
        double length = 0;
        double x = 0, y = 0;
        foreach ((double px, double py, bool move) in Flatten(path))
        {
            if (!move)
            {
                length += Math.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
            }
            x = px;
            y = py;
        }
        return length;
    }

    /// <summary>
    /// The point <paramref name="distance"/> units along the path, and the
    /// angle of the segment it falls on. The walk is incremental: a later
    /// <paramref name="distance"/> advances from where the last one stopped,
    /// an earlier one starts the walk over.
    /// </summary>
    public bool TryAt(double distance, out double x, out double y, out double angle)
    {
        x = 0;
        y = 0;
        angle = 0;
        // The negated comparison rejects NaN as well as negative distances.
        if (!(distance >= 0))
        {
            return false;
        }

        if (_points is null || (_has && distance < _start))
        {
            _points = Flatten(_path).GetEnumerator();
            _has = false;
            _start = 0;
            _length = 0;
        }

        // The test uses > so a distance that falls exactly on a segment's end stays on that
        // segment: with two segments of length 5, distance 5 gives t = 1 on the first.
        while (!_has || distance > _start + _length)
        {
            if (!Next())
            {
                return false;
            }
        }

        // Example: a segment starting at distance 10 with length 4, queried at distance 11, gives
        // t = 0.25.
        double t = _length > 0 ? (distance - _start) / _length : 0;
        x = _x0 + (_x1 - _x0) * t;
        y = _y0 + (_y1 - _y0) * t;
        angle = Math.Atan2(_y1 - _y0, _x1 - _x0);
        return true;
    }

    private bool Next()
    {
        while (_points!.MoveNext())
        {
            (double px, double py, bool move) = _points.Current;
            if (move)
            {
                _cx = px;
                _cy = py;
                continue;
            }
            double dx = px - _cx, dy = py - _cy;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // Zero-length pieces are skipped, so a loaded segment always has a defined angle and a
            // non-zero divisor.
            if (length <= 0)
            {
                continue;
            }
            if (_has)
            {
                _start += _length;
            }
            _x0 = _cx;
            _y0 = _cy;
            _x1 = px;
            _y1 = py;
            _length = length;
            _has = true;
            _cx = px;
            _cy = py;
            return true;
        }
        return false;
    }

    private static IEnumerable<(double X, double Y, bool Move)> Flatten(SvgPath path)
    {
        double cx = 0, cy = 0, sx = 0, sy = 0;
        foreach (PathSegment s in path.Segments)
        {
            switch (s.Op)
            {
                case PdfPathVerb.MoveTo:
                    cx = s.X;
                    cy = s.Y;
                    sx = s.X;
                    sy = s.Y;
                    yield return (s.X, s.Y, true);
                    break;
                case PdfPathVerb.LineTo:
                    cx = s.X;
                    cy = s.Y;
                    yield return (s.X, s.Y, false);
                    break;
                case PdfPathVerb.CubicTo:
                    for (int k = 1; k <= CurveSteps; k++)
                    {
                        // k starts at 1 because t = 0 is the current point, which the previous
                        // operation already emitted.
                        double t = k / (double)CurveSteps;
                        double u = 1 - t;
                        double rx = u * u * u * cx + 3 * u * u * t * s.X1
                            + 3 * u * t * t * s.X2 + t * t * t * s.X;
                        double ry = u * u * u * cy + 3 * u * u * t * s.Y1
                            + 3 * u * t * t * s.Y2 + t * t * t * s.Y;
                        yield return (rx, ry, false);
                    }
                    cx = s.X;
                    cy = s.Y;
                    break;
                default:
                    // Any other verb draws a line back to the point of the last move.
                    cx = sx;
                    cy = sy;
                    yield return (sx, sy, false);
                    break;
            }
        }
    }
}
