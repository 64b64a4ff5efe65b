namespace Garrarix.Pdf.Graphics;

/// <summary>
/// Geometry on cubic Bezier curves: evaluation, the exact axis extrema (the
/// bounding box), de Casteljau splitting (which is how shadings are cut
/// along a curve) and arc approximation by cubics.
/// </summary>
internal static class Bezier
{
    /// <summary>Point at <paramref name="t"/> (0..1) of the curve p0..p3.</summary>
    public static PdfPoint Evaluate(PdfPoint p0, PdfPoint p1, PdfPoint p2, PdfPoint p3, double t)
    {
        double u = 1 - t;
        // The Bernstein weights sum to 1 for any t.
        double b0 = u * u * u, b1 = 3 * u * u * t, b2 = 3 * u * t * t, b3 = t * t * t;
        return new PdfPoint(
            b0 * p0.X + b1 * p1.X + b2 * p2.X + b3 * p3.X,
            b0 * p0.Y + b1 * p1.Y + b2 * p2.Y + b3 * p3.Y);
    }

    /// <summary>The x- and y-roots of the derivative on (0,1), written into a span.</summary>
    public static int Extrema(PdfPoint p0, PdfPoint p1, PdfPoint p2, PdfPoint p3, Span<double> roots)
    {
        static int Axis(double q0, double q1, double q2, double q3, Span<double> into)
        {
            // These are the coefficients of B'(t)/3 written as a·t² + b·t + c.
            double a = -q0 + 3 * q1 - 3 * q2 + q3;
            double b = 2 * (q0 - 2 * q1 + q2);
            double c = q1 - q0;
            int n = 0;

            // A degenerate leading coefficient leaves a linear or constant derivative.
            if (Math.Abs(a) < 1e-12)
            {
                if (Math.Abs(b) > 1e-12) Add(-c / b, into, ref n);
                return n;
            }

            double discriminant = b * b - 4 * a * c;
            // A negative discriminant means the axis has no turning point.
            if (discriminant < 0)
                return 0;

            double root = Math.Sqrt(discriminant);
            Add((-b + root) / (2 * a), into, ref n);
            // With a zero discriminant the same root is added twice.
            Add((-b - root) / (2 * a), into, ref n);
            return n;
        }

        // X roots come first and Y roots follow, so up to four slots are needed.
        int roots1 = Axis(p0.X, p1.X, p2.X, p3.X, roots);
        return roots1 + Axis(p0.Y, p1.Y, p2.Y, p3.Y, roots[roots1..]);
    }

    /// <summary>Splits the curve at <paramref name="t"/>; the halves share the split point.</summary>
    public static ((PdfPoint, PdfPoint, PdfPoint, PdfPoint) Left, (PdfPoint, PdfPoint, PdfPoint, PdfPoint) Right)
        Split(PdfPoint p0, PdfPoint p1, PdfPoint p2, PdfPoint p3, double t)
    {
        // This is de Casteljau: three rounds of lerps, and f is the point at t.
        PdfPoint a = PdfPoint.Lerp(p0, p1, t), b = PdfPoint.Lerp(p1, p2, t), c = PdfPoint.Lerp(p2, p3, t);
        PdfPoint d = PdfPoint.Lerp(a, b, t), e = PdfPoint.Lerp(b, c, t), f = PdfPoint.Lerp(d, e, t);
        return ((p0, a, d, f), (f, e, c, p3));
    }

    /// <summary>
    /// The parameter at which the curve's arc length from its start reaches
    /// <paramref name="distance"/>, by walking its 64-chord polygon.
    /// </summary>
    public static double ParameterAtLength(PdfPoint p0, PdfPoint p1, PdfPoint p2, PdfPoint p3, double distance)
    {
        const int Samples = 64;
        double length = 0;
        PdfPoint previous = p0;

        for (int i = 1; i <= Samples; i++)
        {
            double t = i / (double)Samples;
            PdfPoint at = Evaluate(p0, p1, p2, p3, t);
            double step = PdfPoint.Distance(previous, at);
            // A distance of 0 or less returns 0, and a distance beyond the polygon's length
            // returns 1.
            if (length + step >= distance)
            {
                // Linear within the sample is as good as a closed form here.
                double local = step == 0 ? 0 : (distance - length) / step;
                // Example: halfway along the 10th chord gives (9 + 0.5) / 64.
                return (i - 1 + local) / Samples;
            }

            length += step;
            previous = at;
        }

        return 1;
    }

    /// <summary>
    /// How far a single cubic segment of the given sweep strays from the true
    /// arc it approximates, relative to the radius.
    /// </summary>
    public static double ArcError(double sweep)
    {
        double quarter = Math.Abs(sweep) / 4;
        double s = Math.Sin(quarter), c = Math.Cos(quarter);
        // Example: a sweep of π/2 gives about 5.5e-4.
        return 4 * Math.Pow(s, 6) / (27 * c * c);
    }

    /// <summary>
    /// Appends an elliptical arc as cubics, splitting the sweep until one
    /// cubic stays within <paramref name="tolerance"/> of the true arc. The
    /// path must already be at the arc's start point.
    /// </summary>
    public static void AppendArc(PdfPathBuilder builder, PdfPoint center, double rx, double ry,
        double rotation, double start, double sweep, double tolerance)
    {
        double largest = Math.Max(Math.Abs(rx), Math.Abs(ry));
        // The tolerance is kept at least 1e-9 of the larger radius.
        tolerance = Math.Max(tolerance, largest * 1e-9);

        // Each piece spans at most a quarter turn. The 1e-9 keeps an exact π/2 at one piece, and π
        // gives two.
        int pieces = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 2) - 1e-9));
        // The piece count never goes above 64, whatever the tolerance.
        while (pieces < 64 && largest * ArcError(sweep / pieces) > tolerance)
            pieces++;

        var (sinR, cosR) = Math.SinCos(rotation);
        PdfPoint Map(double ux, double uy)
            => new(center.X + rx * cosR * ux - ry * sinR * uy, center.Y + rx * sinR * ux + ry * cosR * uy);

        double step = sweep / pieces;
        // Example: a quarter-turn piece gives kappa ≈ 0.5523.
        double kappa = 4.0 / 3.0 * Math.Tan(step / 4);

        double angle = start;
        var (sa, ca) = Math.SinCos(angle);
        for (int i = 0; i < pieces; i++)
        {
            // The last piece ends exactly at start + sweep, so the summed steps cannot drift.
            double next = i == pieces - 1 ? start + sweep : angle + step;
            var (sb, cb) = Math.SinCos(next);
            // The control points lie along the unit circle's tangents and are then stretched and
            // rotated by Map.
            builder.CubicToRaw(Map(ca - kappa * sa, sa + kappa * ca), Map(cb + kappa * sb, sb - kappa * cb), Map(cb, sb));
            (sa, ca) = (sb, cb);
            angle = next;
        }
    }

    /// <summary>The point on a rotated ellipse at the given eccentric angle.</summary>
    public static PdfPoint EllipsePoint(PdfPoint center, double rx, double ry, double rotation, double angle)
    {
        var (sinR, cosR) = Math.SinCos(rotation);
        var (sin, cos) = Math.SinCos(angle);
        return new(center.X + rx * cosR * cos - ry * sinR * sin, center.Y + rx * sinR * cos + ry * cosR * sin);
    }

    internal static void Add(double t, Span<double> into, ref int n)
    {
        // Only parameters strictly inside (0, 1) are kept; into must have room for each one.
        if (t > 0 && t < 1)
            into[n++] = t;
    }
}
