using Garrarix.Pdf.Fonts.Cff;
using Garrarix.Pdf.Fonts.TrueType;

namespace Garrarix.Pdf.Fonts;

/// <summary>
/// Reads the contours of a vector glyph so it can be filled with text.
/// </summary>
internal static partial class GlyphOutlines
{
    /// <summary>
    /// Each curve is drawn as 8 straight steps, so every curve adds 8 points to the point count.
    /// </summary>
    const int CurveSteps = 8;
    const int MaxCompositeDepth = 8;
    /// <summary>
    /// The point cap covers the whole glyph, composite parts included; past it the glyph is refused
    /// rather than cut short.
    /// </summary>
    const int MaxPoints = 65_536;
    const int MaxComponents = 4_096;

    /// <summary>The contours a glyph of a font draws, one list per contour.</summary>
    public static List<List<(double X, double Y)>> Of(OpenTypeFont font, int glyph)
    {
        return Read(font, glyph).Contours;
    }

    /// <summary>Reads one glyph of a font's outlines, whatever form they are stored in.</summary>
    public static GlyphOutline Read(OpenTypeFont font, int glyph)
    {
        // The unsigned comparison also rejects negative ids, since -1 becomes 4294967295.
        if ((uint)glyph >= (uint)font.GlyphCount)
            return new GlyphOutline([], IsRead: false, Work: 0);

        // When a font carries both glyf and CFF outlines, the glyf ones are read.
        if (font.Core.Glyf is { } trueType)
            return Read(trueType, glyph);

        if (font.Core.Cff is { } cff)
            return Read(cff, glyph);

        return new GlyphOutline([], IsRead: false, Work: 0);
    }

    /// <summary>The contours a TrueType glyph draws, one list per contour.</summary>
    public static List<List<(double X, double Y)>> Of(TrueTypeOutlines glyf, int glyph)
    {
        return Read(glyf, glyph).Contours;
    }

    /// <summary>Reads one TrueType glyph and keeps its contours apart.</summary>
    public static GlyphOutline Read(TrueTypeOutlines glyf, int glyph)
    {
        var contours = new List<List<(double X, double Y)>>();
        var budget = new TrueTypeBudget();
        try
        {
            AddTrueType(glyf, glyph, (1, 0, 0, 1, 0, 0), contours, budget, 0);
        }
        // Malformed glyph data counts as an exhausted budget, so no partial outline is returned.
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or IndexOutOfRangeException or ArgumentException or OverflowException)
        {
            budget.Exhausted = true;
        }
        // Work is summed as a long so that components plus points cannot overflow an int.
        return new GlyphOutline(budget.Exhausted ? [] : contours, !budget.Exhausted, (long)budget.Components + budget.Points);
    }

    /// <summary>The contours a glyph of a CFF font draws, one list per contour.</summary>
    public static List<List<(double X, double Y)>> Of(CffFont font, int glyph)
    {
        return Read(font, glyph).Contours;
    }

    /// <summary>
    /// Reads one CFF glyph and keeps its contours apart, so a counter comes out as a
    /// contour of its own.
    /// </summary>
    public static GlyphOutline Read(CffFont font, int glyph)
    {
        var contours = new List<List<(double X, double Y)>>();
        if ((uint)glyph >= (uint)font.GlyphCount)
            return new GlyphOutline(contours, IsRead: false, Work: 0);

        var interpreter = new CharStringInterpreter(font, null);
        List<double> path;
        try
        {
            path = interpreter.Outline(glyph);
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or IndexOutOfRangeException or ArgumentException or OverflowException)
        {
            return new GlyphOutline(contours, IsRead: false, Work: interpreter.OperationCount);
        }
        return FromRecords(path, interpreter.OperationCount);
    }

    /// <summary>Builds the contours a flat record list of operators and operands draws.</summary>
    public static GlyphOutline FromRecords(List<double> path, long work)
    {
        var contours = new List<List<(double X, double Y)>>();
        List<(double X, double Y)>? current = null;
        var points = 0;

        for (int i = 0; i < path.Count;)
        {
            // The cap is checked before each record, so an oversized path is refused as a whole
            // instead of returned in part.
            if (points > MaxPoints)
                return new GlyphOutline([], IsRead: false, Work: work + points);
            // Each record is an opcode followed by its operands: 0 and 1 take two numbers (3
            // slots), and any other opcode takes six (7 slots).
            switch ((int)path[i])
            {
                case 0: // move
                    current = Start(contours, path[i + 1], path[i + 2]);
                    points++;
                    i += 3;
                    break;
                case 1: // line
                    (current ??= Start(contours, path[i + 1], path[i + 2]))
                        .Add((path[i + 1], path[i + 2]));
                    points++;
                    i += 3;
                    break;
                default: // cubic curve, flattened the way its segments sample
                    current ??= Start(contours, path[i + 1], path[i + 2]);
                    // The curve starts from the last point already in the contour.
                    var (x0, y0) = current[^1];
                    for (int step = 1; step <= CurveSteps; step++)
                    {
                        // t runs from 1/8 to 1, so step 4 gives t = 0.5; t = 0 is skipped because
                        // the start point is already in the contour.
                        double t = step / (double)CurveSteps;
                        double u = 1 - t;
                        current.Add((
                            u * u * u * x0 + 3 * u * u * t * path[i + 1] + 3 * u * t * t * path[i + 3] + t * t * t * path[i + 5],
                            u * u * u * y0 + 3 * u * u * t * path[i + 2] + 3 * u * t * t * path[i + 4] + t * t * t * path[i + 6]));
                    }
                    points += CurveSteps;
                    i += 7;
                    break;
            }
        }
        // A contour of fewer than 3 points encloses no area.
        contours.RemoveAll(c => c.Count < 3);
        return new GlyphOutline(contours, IsRead: true, Work: work + points);
    }

    /// <summary>
    /// Starts a new contour at the given point and adds it to the contours.
    /// </summary>
    static List<(double X, double Y)> Start(List<List<(double X, double Y)>> contours, double x, double y)
    {
        var contour = new List<(double X, double Y)> { (x, y) };
        contours.Add(contour);
        return contour;
    }

    /// <summary>
    /// Adds a glyph's contours mapped by m, where (x, y) goes to (x*A + y*C + E, x*B + y*D + F).
    /// </summary>
    static void AddTrueType(
        TrueTypeOutlines glyf,
        int glyph,
        (double A, double B, double C, double D, double E, double F) m,
        List<List<(double X, double Y)>> contours,
        TrueTypeBudget budget,
        int depth)
    {
        // Nesting too deep fails the whole glyph instead of dropping only the deep part.
        if (depth > MaxCompositeDepth)
        {
            budget.Exhausted = true;
            return;
        }
        if (budget.Exhausted)
            return;

        var data = glyf.GetGlyphData(glyph);
        // Glyphs with no outline data, such as a space, end up here and add nothing.
        if (data.Length < 10)
            return; // too short to hold a glyph header

        if (TrueTypeOutlines.IsComposite(data))
        {
            foreach (var component in TrueTypeOutlines.ReadComponents(data, out _))
            {
                // Components are counted across the whole composite tree, not per level.
                if (++budget.Components > MaxComponents)
                {
                    budget.Exhausted = true;
                    return;
                }
                // Without the XY flag the arguments are not offsets, so the component is placed
                // with no shift.
                int argumentX = component.IsXY ? component.Arg1 : 0;
                int argumentY = component.IsXY ? component.Arg2 : 0;
                (double A, double B, double C, double D, double X, double Y) inner = (
                    component.Xx * m.A + component.Xy * m.C, component.Xx * m.B + component.Xy * m.D,
                    component.Yx * m.A + component.Yy * m.C, component.Yx * m.B + component.Yy * m.D,
                    argumentX * m.A + argumentY * m.C + m.E, argumentX * m.B + argumentY * m.D + m.F);
                AddTrueType(glyf, component.GlyphId, inner, contours, budget, depth + 1);
                if (budget.Exhausted)
                    return;
            }
            return;
        }

        var simple = TrueTypeOutlines.ReadSimple(data);
        int start = 0;
        foreach (var end in simple.ContourEnds)
        {
            // A contour end past the last point, or out of order, draws nothing the
            // glyph asked for — stop here instead of reading outside its data.
            if (end >= simple.Points.Length || end < start)
                break;

            // Only the points left in the budget are offered, and a null result marks the whole
            // glyph as exhausted.
            var contour = Contour(simple.Points.AsSpan(start, end - start + 1), MaxPoints - budget.Points);
            if (contour is null)
            {
                budget.Exhausted = true;
                return;
            }
            if (contour.Count >= 3)
            {
                for (int i = 0; i < contour.Count; i++)
                {
                    var (ox, oy) = contour[i];
                    // Points are transformed after flattening, so curves are sampled in the
                    // glyph's own units.
                    contour[i] = (ox * m.A + oy * m.C + m.E, ox * m.B + oy * m.D + m.F);
                }
                budget.Points += contour.Count;
                contours.Add(contour);
            }
            start = end + 1;
        }
    }

    /// <summary>
    /// Flattens one quadratic TrueType contour into points, sampling each curve; two off-curve
    /// points in a row imply an on-curve point midway. Null when it would take more than
    /// <paramref name="limit"/> points.
    /// </summary>
    static List<(double X, double Y)>? Contour(ReadOnlySpan<GlyphPoint> points, int limit)
    {
        int n = points.Length;
        var result = new List<(double X, double Y)>();
        if (n == 0) return result;
        int first = -1;
        for (int i = 0; i < n; i++) if (points[i].OnCurve) { first = i; break; }
        (double X, double Y) start = first >= 0
            ? (points[first].X, points[first].Y)
            : ((points[n - 1].X + points[0].X) / 2, (points[n - 1].Y + points[0].Y) / 2);
        int offset = first >= 0 ? first : n - 1;
        result.Add(start);
        var current = start;
        (double X, double Y)? control = null;
        for (int k = 1; k <= n; k++)
        {
            var p = points[(offset + k) % n];
            (double X, double Y) q = (p.X, p.Y);
            if (p.OnCurve)
            {
                if (control is { } c) Quadratic(result, current, c, q);
                else result.Add(q);
                current = q;
                control = null;
            }
            else
            {
                if (control is { } c)
                {
                    (double X, double Y) mid = ((c.X + q.X) / 2, (c.Y + q.Y) / 2);
                    Quadratic(result, current, c, mid);
                    current = mid;
                }
                control = q;
            }
            if (result.Count > limit) return null;
        }
        if (control is { } last) Quadratic(result, current, last, start);
        // The closing point repeats the start, which the contour already holds.
        if (result.Count > 1 && result[^1] == start) result.RemoveAt(result.Count - 1);
        return result.Count > limit ? null : result;
    }

    /// <summary>
    /// Samples 8 points along the quadratic curve from a to b with control point c; a itself is
    /// left out because the contour already holds it.
    /// </summary>
    static void Quadratic(List<(double X, double Y)> result, (double X, double Y) a, (double X, double Y) c, (double X, double Y) b)
    {
        for (int step = 1; step <= CurveSteps; step++)
        {
            double t = step / (double)CurveSteps;
            double u = 1 - t;
            result.Add((
                u * u * a.X + 2 * u * t * c.X + t * t * b.X,
                u * u * a.Y + 2 * u * t * c.Y + t * t * b.Y));
        }
    }

    sealed class TrueTypeBudget
    {
        public int Components { get; set; }

        public int Points { get; set; }

        public bool Exhausted { get; set; }
    }
}
