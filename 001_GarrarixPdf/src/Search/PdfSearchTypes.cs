using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Search;

/// <summary>
/// A position in a document's text: a page and an offset into that page's
/// text.
/// </summary>
public readonly record struct PdfTextPosition(int PageIndex, int Offset)
    : IComparable<PdfTextPosition> {
    /// <summary>The page the position falls on.</summary>
    public int PageIndex { get; init; } = PageIndex;

    /// <summary>The offset into that page's text.</summary>
    public int Offset { get; init; } = Offset;

    /// <summary>Orders positions page by page, and along a page.</summary>
    public int CompareTo(PdfTextPosition other) =>
        PageIndex != other.PageIndex
            ? PageIndex.CompareTo(other.PageIndex)
            : Offset.CompareTo(other.Offset);

    /// <summary>Whether <paramref name="left"/> falls before <paramref name="right"/>.</summary>
    public static bool operator <(PdfTextPosition left, PdfTextPosition right) =>
        left.CompareTo(right) < 0;

    /// <summary>Whether <paramref name="left"/> falls after <paramref name="right"/>.</summary>
    public static bool operator >(PdfTextPosition left, PdfTextPosition right) =>
        left.CompareTo(right) > 0;

    /// <summary>Whether <paramref name="left"/> falls at or before <paramref name="right"/>.</summary>
    public static bool operator <=(PdfTextPosition left, PdfTextPosition right) =>
        left.CompareTo(right) <= 0;

    /// <summary>Whether <paramref name="left"/> falls at or after <paramref name="right"/>.</summary>
    public static bool operator >=(PdfTextPosition left, PdfTextPosition right) =>
        left.CompareTo(right) >= 0;

    /// <summary>
    /// On equal positions Min and Max both return a.
    /// </summary>
    internal static PdfTextPosition Min(PdfTextPosition a, PdfTextPosition b) =>
        a <= b ? a : b;

    internal static PdfTextPosition Max(PdfTextPosition a, PdfTextPosition b) =>
        a >= b ? a : b;
}

/// <summary>
/// The four corners of a match's ink, in page space.
/// </summary>
/// <remarks>
/// <c>(X1, Y1)</c> and <c>(X2, Y2)</c> are the start and end of the top edge of
/// the text, <c>(X3, Y3)</c> and <c>(X4, Y4)</c> the start and end of its bottom
/// edge. Where <see cref="PdfTextBox.Rectangle"/> is the right answer for
/// horizontal text, this also follows rotated text.
/// </remarks>
public readonly record struct PdfTextQuad(
    double X1, double Y1, double X2, double Y2,
    double X3, double Y3, double X4, double Y4);

/// <summary>
/// One stretch of text, where it is and which way it runs.
/// </summary>
public readonly record struct PdfTextBox(int PageIndex, PdfRectangle Rectangle,
    PdfTextQuad Quad) {
    /// <summary>
    /// The glyph list must not be empty, since the first glyph sets the angle.
    /// </summary>
    internal static PdfTextBox FromGlyphs(int pageIndex,
        IReadOnlyList<TextGlyph> glyphs) {
        PdfRectangle ink = TextLine.Union(glyphs);

        // The first glyph's angle sets the direction of the line; the quad is
        // measured in that rotated frame and rotated back into page space.
        double radians = glyphs[0].Angle * Math.PI / 180d;
        // Within 1e-6 radians of zero the upright ink rectangle already is the quad, and no
        // rotation rounding creeps in.
        if (Math.Abs(radians) < 1e-6) {
            return new PdfTextBox(pageIndex, ink,
                new PdfTextQuad(
                    ink.Left, ink.Top,   // top-left
                    ink.Right, ink.Top,  // top-right
                    ink.Left, ink.Bottom,
                    ink.Right, ink.Bottom));
        }

        (double sin, double cos) = Math.SinCos(radians);

        // Glyphs that do not share this angle, or lack metrics, are folded in
        // through the corners of their upright box, so they are not lost.
        double u0 = double.MaxValue, u1 = double.MinValue;
        // u runs along the line and n across it, with the page turned back by the line's angle. At
        // 90 degrees (sin 1, cos 0) a glyph at (100, 200) gives u 200 and n -100.
        double n0 = double.MaxValue, n1 = double.MinValue;
        foreach (TextGlyph g in glyphs) {
            bool measured = double.IsFinite(g.BelowBaseline) &&
                double.IsFinite(g.AboveBaseline) &&
                Math.Abs(g.Angle * Math.PI / 180d - radians) < 1e-6;
            if (measured) {
                // measured along and across the rotated line: the advance gives
                // the extent along it, the baseline metrics the extent across it
                double u = g.X * cos + g.Y * sin;
                double n = -g.X * sin + g.Y * cos;
                // Along the line a glyph spans from its origin to its origin plus its advance.
                u0 = Math.Min(u0, u); u1 = Math.Max(u1, u + g.Advance);
                n0 = Math.Min(n0, n + g.BelowBaseline);
                n1 = Math.Max(n1, n + g.AboveBaseline);
                continue;
            }
            // no usable metrics at this angle — the corners of its upright box
            PdfRectangle b = g.Bounds;
            // All four corners are taken, since after rotation any of them may be the extreme
            // along or across the line.
            foreach ((double x, double y) in new[] {
                (b.Left, b.Bottom), (b.Right, b.Bottom),
                (b.Left, b.Top), (b.Right, b.Top) }) {
                double u = x * cos + y * sin;
                double n = -x * sin + y * cos;
                u0 = Math.Min(u0, u); u1 = Math.Max(u1, u);
                n0 = Math.Min(n0, n); n1 = Math.Max(n1, n);
            }
        }

        (double, double) Back(double u, double n) =>
            (u * cos - n * sin, u * sin + n * cos);

        // n1 is the top edge and n0 the bottom, u0 the start and u1 the end, in PdfTextQuad's
        // corner order. Back undoes the rotation, so (200, -100) at 90 degrees returns (100, 200).
        var (x1, y1) = Back(u0, n1);
        var (x2, y2) = Back(u1, n1);
        var (x3, y3) = Back(u0, n0);
        var (x4, y4) = Back(u1, n0);
        return new PdfTextBox(pageIndex, ink,
            new PdfTextQuad(x1, y1, x2, y2, x3, y3, x4, y4));
    }
}
