using Garrarix.Pdf.Extract.ContentStreams;
using Garrarix.Pdf.Extract.TextLayout;
using Garrarix.Pdf.Graphics;
using System.Runtime.InteropServices;
using System.Text;

namespace Garrarix.Pdf.Extract.Tables;

/// <summary>Finds grid tables on a page and fills each cell with its glyphs.</summary>
/// <remarks>
/// Ruled tables are built from the drawn horizontal and vertical segments of the content stream.
/// Rules that touch form one grid. Cells that no interior rule divides are joined into one region.
/// Aligned tables are recovered from consecutive lines whose words fall into the same columns,
/// as in a report generated without any drawn grid. Returns the tables in reading order, top to
/// bottom and then left.
/// </remarks>
internal static class TableDetector
{
    // A rule is assigned to the grid line it lies on when they are closer than this; it must also
    // cover this much of a grid line to be part of it.
    private const double Tolerance = 2;
    /// <summary>
    /// Shorter strokes are dropped before merging, so they never count as rules.
    /// </summary>
    private const double MinSegment = 3;
    /// <summary>
    /// With 0.6, a rule from 3 to 10 covers the stretch 0 to 10, because it overlaps 7 of the
    /// stretch's 10. A stretch of zero length always counts as covered.
    /// </summary>
    private const double Coverage = 0.6;
    /// <summary>
    /// This bounds how many kept rules Merge tries for each new rule. A matching rule further back
    /// stays separate.
    /// </summary>
    private const int MergeLookBack = 64;
    /// <summary>
    /// Rows whose average characters per word exceed this are taken as prose.
    /// </summary>
    private const double MaxAlignedCellLength = 24;

    /// <summary>
    /// A horizontal or vertical rule: the coordinate of the line it lies on, and the range of
    /// the perpendicular coordinate it spans.
    /// </summary>
    private readonly record struct Rule(double Position, double Start, double End);

    public static List<DetectedTable> Detect(int pageNumber, IReadOnlyList<Segment> segments, IReadOnlyList<LayoutGlyph> glyphs, int rotation, TableDetectionOptions options, double wordTolerance, List<string> warnings)
    {
        var tables = new List<DetectedTable>();
        var used = new bool[glyphs.Count];

        if (options.DetectRuled)
            tables.AddRange(Ruled(pageNumber, segments, glyphs, options, wordTolerance, used, warnings).Select(t => AsDisplayed(t, rotation)));
        if (options.DetectAligned)
        {
            var free = new List<LayoutGlyph>();
            for (var i = 0; i < glyphs.Count; i++)
                if (!used[i] && glyphs[i].Direction == 0)
                    free.Add(glyphs[i]);
            tables.AddRange(Aligned(pageNumber, free, options, wordTolerance, warnings));
        }

        // Larger Top comes first, matching row 0 of a grid being its highest line.
        return tables.OrderByDescending(t => t.Bounds.Top).ThenBy(t => t.Bounds.Left).ToList();
    }

    // A grid lies along the text's axes, and its rows and columns must be numbered as the page
    // shows them rather than in the unrotated content stream.
    private static DetectedTable AsDisplayed(DetectedTable table, int rotation)
    {
        // Any other rotation leaves the numbering as it is. Bounds stay in unrotated page
        // coordinates in every case.
        if (rotation is not (90 or 180 or 270)) return table;

        var rows = table.RowCount;
        var columns = table.ColumnCount;
        // A quarter turn swaps the spans and mirrors one index. With 3 rows, a one-row cell in row
        // 0 lands in column 2 at 90.
        var cells = table.Cells.Select(cell => rotation switch
        {
            90 => new TableCell(cell.Column, rows - cell.Row - cell.RowSpan, cell.ColumnSpan, cell.RowSpan, cell.Bounds, cell.Text, cell.Glyphs),
            180 => new TableCell(rows - cell.Row - cell.RowSpan, columns - cell.Column - cell.ColumnSpan, cell.RowSpan, cell.ColumnSpan, cell.Bounds, cell.Text, cell.Glyphs),
            _ => new TableCell(columns - cell.Column - cell.ColumnSpan, cell.Row, cell.ColumnSpan, cell.RowSpan, cell.Bounds, cell.Text, cell.Glyphs),
        }).OrderBy(cell => cell.Row).ThenBy(cell => cell.Column).ToList();

        var quarterTurn = rotation != 180;
        return new DetectedTable(table.PageNumber, table.Method, table.Bounds, quarterTurn ? columns : rows, quarterTurn ? rows : columns, cells);
    }

    private static List<DetectedTable> Ruled(int pageNumber, IReadOnlyList<Segment> segments, IReadOnlyList<LayoutGlyph> glyphs, TableDetectionOptions options, double wordTolerance, bool[] used, List<string> warnings)
    {
        var tables = new List<DetectedTable>();
        var horizontals = Merge(segments.Where(s => s.IsHorizontal)
            .Select(s => new Rule((s.Y1 + s.Y2) / 2, Math.Min(s.X1, s.X2), Math.Max(s.X1, s.X2)))
            .Where(r => r.End - r.Start >= MinSegment));
        var verticals = Merge(segments.Where(s => s.IsVertical)
            .Select(s => new Rule((s.X1 + s.X2) / 2, Math.Min(s.Y1, s.Y2), Math.Max(s.Y1, s.Y2)))
            .Where(r => r.End - r.Start >= MinSegment));
        if (horizontals.Count < 2 || verticals.Count < 2) return tables;
        // The touch test compares every horizontal rule with every vertical one, so the rule count
        // is capped first.
        if (horizontals.Count + verticals.Count > options.MaxRules)
        {
            warnings.Add($"The page has {horizontals.Count + verticals.Count} table rules, more than {options.MaxRules}; ruled tables were not looked for.");
            return tables;
        }

        // Rules that touch belong to the same grid.
        var parent = Enumerable.Range(0, horizontals.Count + verticals.Count).ToArray();
        for (var i = 0; i < horizontals.Count; i++)
            for (var j = 0; j < verticals.Count; j++)
                if (Touch(horizontals[i], verticals[j]))
                    Union(parent, i, horizontals.Count + j);
        var centers = GlyphCenters.Create(glyphs);
        // Groups with rules in only one direction also reach Grid and come back null.
        foreach (var group in Enumerable.Range(0, parent.Length).GroupBy(i => Find(parent, i)))
        {
            var hs = group.Where(i => i < horizontals.Count).Select(i => horizontals[i]).ToList();
            var vs = group.Where(i => i >= horizontals.Count).Select(i => verticals[i - horizontals.Count]).ToList();
            if (Grid(pageNumber, hs, vs, glyphs, centers, options, wordTolerance, used, warnings) is { } table)
                tables.Add(table);
        }

        return tables;
    }

    /// <remarks>
    /// Every rule is attached to the grid line it lies on by tolerance, not by equality.
    /// </remarks>
    private static DetectedTable? Grid(int pageNumber, List<Rule> hs, List<Rule> vs, IReadOnlyList<LayoutGlyph> glyphs, GlyphCenters centers, TableDetectionOptions options, double wordTolerance, bool[] used, List<string> warnings)
    {
        var ys = Cluster(hs.Select(h => h.Position));
        var xs = Cluster(vs.Select(v => v.Position));
        // This ascending copy is kept for the binary searches before ys is reversed.
        var ysAscending = ys.ToList();
        ys.Reverse(); // descending, so that row 0 is the top
        var rows = ys.Count - 1;
        var columns = xs.Count - 1;
        // The && binds first. A single row needs at least MinColumns columns, and any grid needs
        // two cells.
        if (rows < 1 || columns < 1 || rows * columns < 2 || columns < options.MinColumns && rows < 2) return null;
        // The product is taken in long so that a huge grid cannot overflow past the check.
        if ((long)rows * columns > options.MaxCells)
        {
            warnings.Add($"A ruled table of {rows} × {columns} cells has more than {options.MaxCells} cells and was skipped.");
            return null;
        }

        var verticalAt = RulesAt(vs, xs, i => i);
        // Lines are clustered in ascending order but rows count down from the top, so the index is
        // flipped. After that, horizontalAt[k] holds the rules on the top edge of row k.
        var horizontalAt = RulesAt(hs, ysAscending, index => ys.Count - 1 - index);

        // Each cell belongs to a region: cells joined by an interior rule are one region.
        var owner = new int[rows, columns];
        var regions = new List<(int Row, int Column, int RowSpan, int ColumnSpan)>();
        for (var row = 0; row < rows; row++)
            for (var column = 0; column < columns; column++)
            {
                // Owner 0 means unclaimed, so each cell stores its region's index plus one.
                if (owner[row, column] != 0) continue;

                var span = 1;
                // The region widens while the next cell is unclaimed and no vertical rule covers
                // this row's stretch of the line between them.
                while (column + span < columns
                    && owner[row, column + span] == 0
                    && !(verticalAt[column + span]?.Exists(v => Covers(v, ys[row + 1], ys[row])) ?? false))
                    span++;

                var depth = 1;
                while (row + depth < rows && SpanFree(row + depth, column, span)) depth++;

                regions.Add((row, column, depth, span));
                for (var r = row; r < row + depth; r++)
                    for (var c = column; c < column + span; c++)
                        owner[r, c] = regions.Count;

                bool SpanFree(int below, int left, int width)
                {
                    for (var c = left; c < left + width; c++)
                    {
                        if (owner[below, c] != 0) return false;
                        if (horizontalAt[below]?.Exists(h => Covers(h, xs[c], xs[c + 1])) ?? false) return false;
                    }
                    return true;
                }
            }

        // Without an interior division the grid is one box, not a table.
        if (regions.Count < 2) return null;

        // Text is attached to the region under its center.
        var inside = new List<LayoutGlyph>?[regions.Count];
        // Centers on the outer lines are included and clamped into the edge cells.
        foreach (var index in centers.Within(xs[0], ysAscending[0], xs[^1], ysAscending[^1]))
        {
            var (x, y) = centers.Center(index);
            // The ascending lower bound k means the center lies below line k, and that line's
            // descending index is the top of the center's row. With ys ascending 0, 10 and 20, a
            // center at y 15 gives k 2 and row 0.
            var row = Math.Clamp(ys.Count - 1 - LowerBound(ysAscending, y), 0, rows - 1);
            // A center on an inner vertical line goes to the column on its left. With xs 0, 10 and
            // 20, x 10 gives column 0.
            var column = Math.Clamp(LowerBound(xs, x) - 1, 0, columns - 1);
            (inside[owner[row, column] - 1] ??= []).Add(glyphs[index]);
            // Glyphs claimed here are left out of the aligned search.
            used[index] = true;
        }

        var cells = new List<TableCell>(regions.Count);
        for (var r = 0; r < regions.Count; r++)
        {
            var (row, column, rowSpan, columnSpan) = regions[r];
            var cellGlyphs = inside[r] ?? [];
            // Since ys descend, ys[row + rowSpan] is the bottom edge.
            var cellBounds = new PdfRectangle(xs[column], ys[row + rowSpan], xs[column + columnSpan], ys[row]);
            cells.Add(new TableCell(row, column, rowSpan, columnSpan, cellBounds, CellText(cellGlyphs, wordTolerance), cellGlyphs.Select(g => g.Glyph).ToArray()));
        }

        var bounds = new PdfRectangle(xs[0], ys[^1], xs[^1], ys[0]);
        return new DetectedTable(pageNumber, TableDetectionMethod.Ruled, bounds, rows, columns, cells);
    }

    /// <summary>The rules lying on each grid line, indexed in the order the lines are given.</summary>
    private static List<Rule>?[] RulesAt(List<Rule> rules, List<double> linesAscending, Func<int, int> lineIndex)
    {
        var result = new List<Rule>?[linesAscending.Count];
        foreach (var rule in rules)
        {
            // A rule lies on every line within Tolerance of it, so it can lie on two lines up to
            // twice Tolerance apart.
            for (var i = LowerBound(linesAscending, rule.Position - Tolerance); i < linesAscending.Count && linesAscending[i] <= rule.Position + Tolerance; i++)
                (result[lineIndex(i)] ??= []).Add(rule);
        }
        return result;
    }

    private static int LowerBound(List<double> ascending, double value)
    {
        var low = 0;
        var high = ascending.Count;
        while (low < high)
        {
            // The unsigned shift halves the sum without going negative on overflow.
            var mid = (low + high) >>> 1;
            if (ascending[mid] < value) low = mid + 1; else high = mid;
        }
        return low;
    }

    private static List<DetectedTable> Aligned(int pageNumber, List<LayoutGlyph> glyphs, TableDetectionOptions options, double wordTolerance, List<string> warnings)
    {
        var tables = new List<DetectedTable>();
        var lines = LineBuilder.Positional(glyphs);
        var rows = new List<List<LayoutLine>>();
        var anchor = double.MaxValue;
        LayoutLine? anchored = null;

        foreach (var line in lines)
        {
            var segments = LineBuilder.SplitAtGaps(line);
            // Close means the gap from the last kept line's Bottom to this line's Top is at most
            // 1.5 times that line's height, at least 1. A height of 8 allows a gap of 12.
            var continuing = anchored is not null && line.Top - anchored.Bottom <= 1.5 * Math.Max(anchored.Bottom - anchored.Top, 1);
            // A line close below the run is kept whatever its word count when it is indented. Its
            // first word must start more than its size, at least 1, right of the run's leftmost
            // start.
            var aligned = rows.Count > 0 && continuing && segments[0].U0 > anchor + Math.Max(1, line.MaxSize);

            // The && binds first. A line with enough columns opens a run or continues one, while
            // an indented line only continues one.
            if (segments.Count >= options.MinColumns && (rows.Count == 0 || continuing) || aligned)
            {
                rows.Add(segments);
                anchor = Math.Min(anchor, segments[0].U0);
                anchored = line;
            }
            else
            {
                if (Build(pageNumber, rows, options, wordTolerance, warnings) is { } table) tables.Add(table);
                // The line that breaks a run may open the next one.
                rows = segments.Count >= options.MinColumns ? [segments] : [];
                anchor = rows.Count > 0 ? segments[0].U0 : double.MaxValue;
                // This is set even when no run starts, so the next line's closeness is measured
                // from this one.
                anchored = line;
            }
        }

        if (Build(pageNumber, rows, options, wordTolerance, warnings) is { } last) tables.Add(last);
        return tables;
    }

    private static DetectedTable? Build(int pageNumber, List<List<LayoutLine>> rows, TableDetectionOptions options, double wordTolerance, List<string> warnings)
    {
        if (rows.Count < options.MinAlignedRows) return null;

        rows = MergeContinuations(rows, options.MinColumns);
        // This is checked again because merging joins rows and drops short ones.
        if (rows.Count < options.MinAlignedRows) return null;

        // Columns, inferred from where the words of the table's rows start and end: words whose
        // spans overlap share a column.
        var boundaries = rows.SelectMany(r => r).Select(p => (p.U0, p.U1)).OrderBy(s => s.U0).ToList();
        var columns = new List<(double Start, double End)>();
        // Taken in order of start, a span joins the current column when it starts at or before
        // that column's end. Spans 10–30, 25–40 and 50–60 give columns 10–40 and 50–60.
        foreach (var (start, end) in boundaries)
        {
            if (columns.Count > 0 && start <= columns[^1].End)
                columns[^1] = (columns[^1].Start, Math.Max(columns[^1].End, end));
            else
                columns.Add((start, end));
        }

        // Prose that happens to start its lines at the same place is not a table: a table's
        // cells are short.
        var characters = rows.Sum(r => r.Sum(p => p.Glyphs.Sum(g => g.Glyph.Text.Length)));
        var words = rows.Sum(r => r.Count);
        // A table needs at least MinColumns columns, an average word of at most
        // MaxAlignedCellLength characters, and two or more words on at least half its rows. With
        // 10 rows, 5 must have two words.
        if (columns.Count < options.MinColumns || (double)characters / words > MaxAlignedCellLength || rows.Count(r => r.Count >= 2) * 2 < rows.Count)
            return null;

        if ((long)rows.Count * columns.Count > options.MaxCells)
        {
            warnings.Add($"An aligned table of {rows.Count} × {columns.Count} cells has more than {options.MaxCells} cells and was skipped.");
            return null;
        }

        var cells = new List<TableCell>();
        for (var row = 0; row < rows.Count; row++)
            for (var column = 0; column < columns.Count; column++)
            {
                var (start, end) = columns[column];
                // The columns are disjoint and built from these same words, so a word overlaps at
                // most one of them.
                var words0 = rows[row].Where(p => p.U0 < end && p.U1 > start).SelectMany(p => p.Glyphs).ToList();
                var glyphs = words0.Select(g => g.Glyph).ToArray();
                cells.Add(new TableCell(row, column, 1, 1,
                    TextLine.Union(glyphs), CellText(words0, wordTolerance), glyphs));
            }

        var allGlyphs = rows.SelectMany(r => r).SelectMany(p => p.Glyphs).Select(g => g.Glyph).ToArray();
        return new DetectedTable(pageNumber, TableDetectionMethod.Aligned, TextLine.Union(allGlyphs), rows.Count, columns.Count, cells);
    }

    /// <remarks>
    /// A row that is not complete, does not start in the first column and follows a kept row
    /// closer than most of the gap between complete rows continues that row and is joined to it.
    /// </remarks>
    private static List<List<LayoutLine>> MergeContinuations(List<List<LayoutLine>> rows, int minColumns)
    {
        var firstColumn = rows.Min(r => r.Min(p => p.U0));
        var widest = rows.Max(r => r.Count);
        static bool Complete(List<LayoutLine> row, int widest) => row.Count == widest;
        static bool StartsInFirstColumn(List<LayoutLine> row, double firstColumn) => row.Min(p => p.U0) <= firstColumn + Math.Max(1, row[0].MaxSize);
        static double Top(List<LayoutLine> row) => row.Min(p => p.Top);
        static double Bottom(List<LayoutLine> row) => row.Max(p => p.Bottom);

        // From complete rows, unless the table has none.
        var pitch = double.MaxValue;
        // Pitch is the smallest gap between two adjacent complete rows, and stays MaxValue when
        // there are none.
        for (var i = 1; i < rows.Count; i++)
            if (Complete(rows[i - 1], widest) && Complete(rows[i], widest))
                pitch = Math.Min(pitch, Top(rows[i]) - Bottom(rows[i - 1]));

        var result = new List<List<LayoutLine>>();
        var previousSplit = false;
        foreach (var row in rows)
        {
            // Nothing is merged while pitch is still MaxValue. With a pitch of 10, a fragment is
            // joined only when its gap to the kept row above is under 8.
            if (previousSplit && pitch != double.MaxValue && !Complete(row, widest) && !StartsInFirstColumn(row, firstColumn) && Top(row) - Bottom(result[^1]) < 0.8 * pitch)
            {
                result[^1].AddRange(row);
                continue;
            }

            if (row.Count >= minColumns)
            {
                // The row is copied, so merging continuations never alters the caller's lists.
                result.Add(row.ToList());
                previousSplit = true;
            }
            else
            {
                // A short row that does not continue the row above is dropped, and the next row
                // cannot be merged across it.
                previousSplit = false;
            }
        }
        return result;
    }

    /// <summary>The words of a cell, read line by line.</summary>
    // Lines are separated by a space rather than a newline, so that the cell has one line.
    private static string CellText(List<LayoutGlyph> glyphs, double wordTolerance)
    {
        var text = new StringBuilder();
        foreach (var line in LineBuilder.Positional(glyphs))
        {
            var words = LineBuilder.Build([line], wordTolerance).Text.Trim();
            // Blank lines are skipped so they add no extra spaces.
            if (words.Length == 0) continue;
            if (text.Length > 0) text.Append(' ');
            text.Append(words);
        }
        return text.ToString();
    }

    /// <summary>A rule covers a stretch of grid line when it spans enough of it.</summary>
    private static bool Covers(Rule rule, double from, double to) =>
        Math.Min(rule.End, to) - Math.Max(rule.Start, from) >= Coverage * (to - from) || to - from <= 0;

    /// <summary>
    /// Each rule may end up to Tolerance short of the other and still touch it.
    /// </summary>
    private static bool Touch(Rule horizontal, Rule vertical) =>
        vertical.Position >= horizontal.Start - Tolerance && vertical.Position <= horizontal.End + Tolerance
        && horizontal.Position >= vertical.Start - Tolerance && horizontal.Position <= vertical.End + Tolerance;

    /// <remarks>
    /// Generated tables keep re-stroking the same rule (several rectangles, or a rule drawn by
    /// each of two overlapping sections), so a rule that lies on another is folded into it by
    /// position. The span searched is bounded.
    /// </remarks>
    private static List<Rule> Merge(IEnumerable<Rule> rules)
    {
        var result = new List<Rule>();
        foreach (var rule in rules.OrderBy(r => r.Position).ThenBy(r => r.Start))
        {
            var merged = -1;
            for (var i = result.Count - 1; i >= 0 && i >= result.Count - MergeLookBack; i--)
            {
                // Rules are sorted by position, so once a kept rule is more than Tolerance below,
                // all earlier ones are too.
                if (rule.Position - result[i].Position > Tolerance) break;
                if (rule.Start <= result[i].End + Tolerance && rule.End >= result[i].Start - Tolerance) { merged = i; break; }
            }
            // A rule at 100 spanning 0–50 and one at 101 spanning 51–90 become one rule at 100
            // spanning 0–90. The kept rule's position never moves.
            if (merged >= 0)
            {
                var existing = result[merged];
                result[merged] = existing with { End = Math.Max(existing.End, rule.End), Start = Math.Min(existing.Start, rule.Start) };
            }
            else
            {
                result.Add(rule);
            }
        }
        return result;
    }

    private static List<double> Cluster(IEnumerable<double> values)
    {
        var result = new List<double>();
        // A value starts a new line only when it is more than Tolerance above the current line's
        // first value, so the lines cannot drift. For example, 0, 1.5 and 3 give lines at 0 and 3.
        foreach (var value in values.Order())
            if (result.Count == 0 || value - result[^1] > Tolerance)
                result.Add(value);
        return result;
    }

    private static int Find(int[] parent, int i)
    {
        while (parent[i] != i) i = parent[i] = parent[parent[i]];
        return i;
    }

    private static void Union(int[] parent, int a, int b) => parent[Find(parent, a)] = Find(parent, b);

    /// <summary>The glyphs on a page, sorted once for a task that looks for many by place.</summary>
    /// <remarks>
    /// Sorted by the height of their centers, the glyphs of a table's band are found by binary
    /// search and cut off at its far edge instead of scanning the whole page for each table.
    /// </remarks>
    private sealed class GlyphCenters
    {
        private readonly int[] _order;
        private readonly double[] _ys;
        private readonly double[] _x;
        private readonly double[] _y;

        private GlyphCenters(int[] order, double[] ys, double[] x, double[] y)
        {
            _order = order;
            _ys = ys;
            _x = x;
            _y = y;
        }

        public static GlyphCenters Create(IReadOnlyList<LayoutGlyph> glyphs)
        {
            var x = new double[glyphs.Count];
            var y = new double[glyphs.Count];
            for (var i = 0; i < glyphs.Count; i++)
            {
                var bounds = glyphs[i].Glyph.Bounds;
                x[i] = (bounds.Left + bounds.Right) / 2;
                y[i] = (bounds.Bottom + bounds.Top) / 2;
            }
            var order = Enumerable.Range(0, glyphs.Count).ToArray();
            var ys = (double[])y.Clone();
            // The height keys are sorted and the glyph indices are carried with them.
            Array.Sort(ys, order);
            return new GlyphCenters(order, ys, x, y);
        }

        public (double X, double Y) Center(int index) => (_x[index], _y[index]);

        public List<int> Within(double left, double bottom, double right, double top)
        {
            var result = new List<int>();
            // BinarySearch may return any one of several equal heights, or the complement of the
            // insertion point when none matches.
            var band = Array.BinarySearch(_ys, bottom);
            if (band < 0) band = ~band;
            // Back to the first glyph at that very height.
            while (band > 0 && _ys[band - 1] >= bottom) band--;
            for (var i = band; i < _ys.Length && _ys[i] <= top; i++)
            {
                var index = _order[i];
                if (_x[index] >= left && _x[index] <= right)
                    result.Add(index);
            }
            // The result is put back in input order, so each cell's glyphs keep the page's order.
            result.Sort();
            return result;
        }
    }
}
