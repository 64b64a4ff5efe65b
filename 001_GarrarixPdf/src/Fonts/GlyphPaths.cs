using Garrarix.Pdf.Fonts.Cff;
using Garrarix.Pdf.Fonts.TrueType;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Fonts;

/// <summary>
/// Reads the outline of a glyph as PDF drawing operators, so text can be emitted as
/// vector paths instead of referring to the font program.
/// </summary>
internal static partial class GlyphPaths
{
    /// <summary>Hard upper bound on composite nesting against malformed font data.</summary>
    const int MaxCompositeDepth = 16;

    /// <summary>
    /// Reads the vector path of a glyph in glyph units. An empty path is returned for
    /// glyphs without outlines.
    /// </summary>
    /// <param name="budget">
    /// The budget TrueType glyphs are read under; glyphs already read are reused from it.
    /// A fresh one is used when <c>null</c>.
    /// </param>
    /// <exception cref="InvalidDataException">
    /// The font data draws before its first move, has coordinates a path cannot hold,
    /// or is too deeply nested to read.
    /// </exception>
    public static PdfPath Read(OpenTypeFont font, int glyph, TrueTypeOutlines.InstanceBudget? budget = null)
    {
        var builder = new PdfPathBuilder();
        try
        {
            switch (font.OutlineFormat)
            {
                case FontOutlineFormat.TrueType:
                    // A caller that passes no budget gets a fresh one for each glyph, so nothing
                    // is shared or reused between calls.
                    AppendTrueType(font, glyph, PdfMatrix.Identity, builder, budget ?? new TrueTypeOutlines.InstanceBudget(1_048_576, null), 0);
                    break;
                case FontOutlineFormat.Cff:
                case FontOutlineFormat.Cff2:
                case FontOutlineFormat.CompactFontFormat:
                    AppendCff(font, glyph, builder);
                    break;
                default:
                    return PdfPath.Empty;
            }
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException($"Glyph {glyph} has coordinates that a path cannot hold.", exception);
        }

        if (builder.IsEmpty)
            return PdfPath.Empty;

        return builder.ToPath();
    }

    /// <exception cref="InvalidDataException">
    /// A CFF charstring draws before its first moveto.
    /// </exception>
    static void AppendCff(OpenTypeFont font, int glyph, PdfPathBuilder builder)
    {
        var interpreter = new CharStringInterpreter(font.Core.Cff
            ?? throw new InvalidOperationException("The font has no CFF outlines."), font.CoordinatesArray);
        var path = interpreter.Outline(glyph);
        // Each move closes the previous subpath, and the last one is closed after the loop.
        bool open = false;
        int i = 0;
        while (i < path.Count)
        {
            switch ((int)path[i])
            {
                case 0: // move
                    if (open)
                        builder.Close();
                    builder.MoveTo(path[i + 1], path[i + 2]);
                    open = true;
                    i += 3;
                    break;
                case 1: // line
                    // A line or curve needs a current point, so one that comes before any move
                    // fails the glyph.
                    RequireMove(open);
                    builder.LineTo(path[i + 1], path[i + 2]);
                    i += 3;
                    break;
                default: // cubic curve
                    RequireMove(open);
                    builder.CubicTo(path[i + 1], path[i + 2], path[i + 3], path[i + 4], path[i + 5], path[i + 6]);
                    i += 7;
                    break;
            }
        }
        if (open)
            builder.Close();
    }

    static void RequireMove(bool open)
    {
        if (!open)
            throw new InvalidDataException("A CFF charstring draws before its first moveto.");
    }

    /// <exception cref="InvalidDataException">
    /// Composite nesting goes more than <see cref="MaxCompositeDepth"/> levels deep —
    /// deeper than any real TrueType font, so reading it further could mean malformed data.
    /// </exception>
    static void AppendTrueType(OpenTypeFont font, int glyph, PdfMatrix matrix, PdfPathBuilder builder, TrueTypeOutlines.InstanceBudget budget, int depth)
    {
        if (depth > MaxCompositeDepth)
        {
            throw new InvalidDataException("Composite glyphs nest more than 16 levels deep.");
        }

        // Parsed glyphs are cached by id in the budget, so a component used many times is read
        // only once per budget.
        if (!budget.Components.TryGetValue(glyph, out var component))
        {
            component = font.GetTrueTypeGlyph(glyph, budget);
            budget.Components[glyph] = component;
        }

        var data = component.Data;
        if (data.Length == 0)
            return;

        if (!TrueTypeOutlines.IsComposite(data))
        {
            var simple = TrueTypeOutlines.ReadSimple(data);
            // Points are charged each time a glyph is drawn, including when its data came from the
            // cache.
            budget.Spend(simple.Points.Length);
            AppendSimple(simple, matrix, builder);
            return;
        }

        var components = TrueTypeOutlines.ReadComponents(data, out _);
        // A composite is charged one unit per component before its parts are drawn.
        budget.Spend(components.Count);
        foreach (var part in components)
        {
            (double dx, double dy) = part.IsXY ? (part.Arg1, part.Arg2) : (0.0, 0.0);
            // Without the XY flag the arguments are not offsets, so the component is placed with
            // no shift.
            var local = new PdfMatrix(part.Xx, part.Xy, part.Yx, part.Yy, dx, dy);

            // The component's own transform is combined with its parent's, so nested parts build
            // up every level above them.
            AppendTrueType(font, part.GlyphId, local * matrix, builder, budget, depth + 1);
        }
    }

    static void AppendSimple(SimpleGlyph glyph, PdfMatrix matrix, PdfPathBuilder builder)
    {
        var points = glyph.Points;
        int start = 0;
        foreach (var end in glyph.ContourEnds)
        {
            // A contour end past the last point, or out of order, draws nothing the
            // glyph asked for — stop here instead of reading outside its data.
            if (end < start || end >= points.Length)
                break;
            AppendContour(points.AsSpan(start, end - start + 1), matrix, builder);
            start = end + 1;
        }
    }

    /// <summary>
    /// Appends one quadratic TrueType contour as a closed path: two off-curve points in a row
    /// imply an on-curve point midway, and each quadratic becomes the equivalent cubic.
    /// </summary>
    static void AppendContour(ReadOnlySpan<GlyphPoint> points, PdfMatrix matrix, PdfPathBuilder builder)
    {
        int n = points.Length;
        if (n == 0) return;
        // The contour starts at an on-curve point, or midway between two off-curve ones.
        int first = -1;
        for (int i = 0; i < n; i++) if (points[i].OnCurve) { first = i; break; }
        PdfPoint start = first >= 0 ? Point(points[first]) : Mid(Point(points[n - 1]), Point(points[0]));
        int offset = first >= 0 ? first : n - 1;
        builder.MoveTo(matrix.Transform(start));
        PdfPoint current = start;
        PdfPoint? control = null;
        for (int k = 1; k <= n; k++)
        {
            var p = points[(offset + k) % n];
            var q = Point(p);
            if (p.OnCurve)
            {
                if (control is { } c) Quad(current, c, q);
                else builder.LineTo(matrix.Transform(q));
                current = q;
                control = null;
            }
            else
            {
                if (control is { } c)
                {
                    var mid = Mid(c, q);
                    Quad(current, c, mid);
                    current = mid;
                }
                control = q;
            }
        }
        if (control is { } last) Quad(current, last, start);
        builder.Close();

        void Quad(PdfPoint a, PdfPoint c, PdfPoint b)
        {
            var c1 = new PdfPoint(a.X + 2.0 / 3 * (c.X - a.X), a.Y + 2.0 / 3 * (c.Y - a.Y));
            var c2 = new PdfPoint(b.X + 2.0 / 3 * (c.X - b.X), b.Y + 2.0 / 3 * (c.Y - b.Y));
            builder.CubicTo(matrix.Transform(c1), matrix.Transform(c2), matrix.Transform(b));
        }
    }

    static PdfPoint Point(GlyphPoint p) => new(p.X, p.Y);
    /// <summary>
    /// Midpoint of two points; (0, 0) and (10, 4) give (5, 2).
    /// </summary>
    static PdfPoint Mid(PdfPoint a, PdfPoint b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2);
}

/// <summary>
/// A color glyph that is drawn from an SVG document.
/// </summary>
public readonly record struct SvgColorGlyph(int GlyphId, string Document, int UnitsPerEm, PdfRectangle Bounds)
{
    /// <summary>
    /// The color governing <c>currentColor</c> within this glyph.
    /// </summary>
    public PdfColor? TextColor { get; init; }
}
