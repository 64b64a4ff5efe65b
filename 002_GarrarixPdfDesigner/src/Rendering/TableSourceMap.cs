using Avalonia;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Rendering;

/// <summary>
/// Geometry-derived source map for table rows and cells and for grid cells, layered over an inner
/// map: bands are read from ruling lines and fills, then split by text lines, and columns come from
/// the column tracks and the text runs.
/// </summary>
public sealed class TableSourceMap : IPreviewSourceMap
{
    /// <summary>
    /// This bounds the calls the matching search may make; a search that exceeds it reports no
    /// match.
    /// </summary>
    private const int MaxMatchSteps = 20000;
    /// <summary>
    /// This is slack in page units for borders drawn on an edge, for merging nearby rules and for
    /// aligning text runs to column edges.
    /// </summary>
    private const double BorderTolerance = 1.5;

    private readonly IPreviewSourceMap inner;
    private readonly string source;
    private readonly IReadOnlyList<PageScene> pages;
    private readonly Lazy<CellIndex> index;

    public TableSourceMap(IPreviewSourceMap inner, string source, IReadOnlyList<PageScene> pages)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(pages);
        this.inner = inner;
        this.source = source;
        this.pages = pages;
        // The source is parsed and all tables and grids are measured on the first Locate or
        // HitTest, not at construction.
        index = new Lazy<CellIndex>(Build);
    }

    public IReadOnlyList<PageBox> Locate(SourcePosition position)
    {
        // Boxes from the inner map take precedence; the derived index only answers positions the
        // inner map cannot place.
        var rendered = inner.Locate(position);
        if (rendered.Count > 0) return rendered;
        return index.Value.Boxes.TryGetValue(position, out var boxes) ? boxes : [];
    }

    public SourcePosition? HitTest(int pageNumber, double x, double y)
    {
        var rendered = inner.HitTest(pageNumber, x, y);
        // A hit on a table or grid is narrowed to the cell under the point.
        if (rendered != null && index.Value.Cells.TryGetValue(rendered.Value, out var cells))
        {
            // The first cell whose box contains the point wins, with edges counting as inside, and
            // cells on other pages are skipped. Without a cell match, the table or grid itself is
            // returned.
            foreach (var (position, box) in cells)
                if (box.PageNumber == pageNumber && x >= box.X && x <= box.X + box.Width &&
                    y >= box.Y && y <= box.Y + box.Height) return position;
        }
        return rendered;
    }

    /// <summary>Row band extents of a table fragment, read from rules and fills, then split by text lines.</summary>
    public static IReadOnlyList<(double Top, double Bottom)> Bands(
        PageScene scene, PageBox box, double narrowest)
    {
        ArgumentNullException.ThrowIfNull(scene);
        // The area is widened by BorderTolerance on every side, so borders drawn on the box edge
        // still count.
        var area = new Rect(box.X - BorderTolerance, box.Y - BorderTolerance,
            box.Width + 2 * BorderTolerance, box.Height + 2 * BorderTolerance);
        // This is the shortest rule or fill that counts as a row boundary: 90% of the narrowest
        // column, capped by the box width and never below 0.9. Example: columns down to 40 in a
        // 300-wide box give 36, so shorter strokes inside a cell are ignored.
        var trusted = Math.Min(box.Width, Math.Max(1, narrowest)) * 0.9;
        var lines = new List<double> { box.Y, box.Y + box.Height };
        foreach (SceneItem item in scene.Items)
        {
            switch (item)
            {
                case FillItem fill:
                    foreach (var figure in Figures(fill.Path, fill.Transform))
                    {
                        var rect = Bounds(figure);
                        if (!area.Contains(rect) || rect.Width < trusted) continue;
                        // A fill no taller than 2.5 gives one line at its middle. A taller fill
                        // gives both its edges.
                        if (rect.Height <= 2.5) lines.Add(rect.Center.Y); // separator band
                        else { lines.Add(rect.Top); lines.Add(rect.Bottom); } // bordered row
                    }
                    break;
                case StrokeItem stroke:
                    foreach (var figure in Figures(stroke.Path, stroke.Transform))
                        for (var i = 1; i < figure.Count; i++)
                        {
                            var (a, z) = (figure[i - 1], figure[i]);
                            // Only horizontal segments count: vertical drift under 0.5, at least
                            // the trusted length, and both ends inside the area.
                            if (Math.Abs(a.Y - z.Y) < 0.5 && Math.Abs(a.X - z.X) >= trusted &&
                                area.Contains(a) && area.Contains(z)) lines.Add((a.Y + z.Y) / 2);
                        }
                    break;
            }
        }
        lines.Sort();
        var cleaned = new List<double>();
        // Lines are clamped into the box, then any line within BorderTolerance of the last kept
        // one is dropped. Example: 100, 101, 103 keeps 100 and 103.
        foreach (var y in lines.Select(b => Math.Clamp(b, box.Y, box.Y + box.Height)).ToList())
            if (cleaned.Count == 0 || y - cleaned[^1] > BorderTolerance) cleaned.Add(y);
        // The merge can drop the box bottom when a rule sits just above it, so the last line is
        // pinned back to the bottom. The list always holds at least the box top.
        cleaned[^1] = box.Y + box.Height;

        var result = new List<(double, double)>();
        // Gaps under 2 between lines produce no band.
        for (var i = 1; i < cleaned.Count; i++)
            if (cleaned[i] - cleaned[i - 1] >= 2)
                result.AddRange(SplitByText(scene, box, cleaned[i - 1], cleaned[i]));
        return result;
    }

    /// <summary>
    /// Assigns the table's ordered row elements to rendered bands, expanding repeated and optional
    /// parts so that their rows add up to the band count; falls back to document order.
    /// </summary>
    public static IReadOnlyList<AxtElement>? MatchRows(AxtElement table, int bands)
    {
        ArgumentNullException.ThrowIfNull(table);
        var units = Units(table);
        var counts = Counts(units.ConvertAll(u => (u.Kind, u.Rows.Count)), bands);
        if (counts == null) // the model disagrees with the picture: sequence order is all we have
            return units.SelectMany(u => u.Rows).Take(bands).ToList();

        var result = new List<AxtElement>();
        for (var i = 0; i < units.Count; i++)
            for (var c = 0; c < counts[i]; c++) result.AddRange(units[i].Rows);
        return result;
    }

    /// <summary>
    /// Expands the grid's cell elements so that, placed first-fit, they fill exactly the given
    /// number of rows; null when no expansion fits.
    /// </summary>
    public static IReadOnlyList<AxtElement>? MatchCells(AxtElement grid, int rows, int columns)
    {
        ArgumentNullException.ThrowIfNull(grid);
        if (rows <= 0 || columns <= 0) return null;
        var units = CellUnits(grid);
        var sizes = units.ConvertAll(u => (u.Kind, u.Rows.Sum(c => SpanOf(c, columns))));
        // The last row may be partly filled: try every total from a full grid down.
        for (var total = rows * columns; total > (rows - 1) * columns; total--)
        {
            var counts = Counts(sizes, total);
            if (counts == null) continue;
            var result = new List<AxtElement>();
            for (var i = 0; i < units.Count; i++)
                for (var c = 0; c < counts[i]; c++) result.AddRange(units[i].Rows);
            // Spans can push a cell onto a new row, so a total that adds up may still place onto a
            // different row count. Only an expansion whose last cell lands on the last row is
            // accepted.
            if (Place(result, columns).LastOrDefault().Row == rows - 1) return result;
        }
        return null;
    }

    /// <summary>
    /// How often each unit occurs (plain once, optional at most once, repeated any number of
    /// times) so that their sizes add up to the total; null when no choice fits within the step budget.
    /// </summary>
    private static int[]? Counts(IReadOnlyList<(UnitKind Kind, int Copies)> units, int total)
    {
        var counts = new int[units.Count];
        var steps = 0;
        bool Solve(int at, int left)
        {
            // The budget counts calls across the whole search. Once it is exceeded, every level
            // returns false and the result is null, even if a fit exists.
            if (++steps > MaxMatchSteps) return false;
            if (at == units.Count) return left == 0;
            var (kind, copies) = units[at];
            // Optional units try present before absent. Repeated units try 1 up to as many copies
            // as fit, then 0, so earlier units take the smallest positive count that lets the rest
            // fit. A repeated unit of size 0 can only take 0.
            var choices = kind switch
            {
                UnitKind.Plain => [1],
                UnitKind.Optional => new[] { 1, 0 },
                _ => Enumerable.Range(1, copies == 0 ? 0 : left / copies).Append(0).ToArray(),
            };
            foreach (var repeats in choices)
            {
                if (repeats * copies > left) continue;
                // A failed branch is overwritten when the next choice at this index is tried, and
                // a success sets every index on its path.
                counts[at] = repeats;
                if (Solve(at + 1, left - repeats * copies)) return true;
            }
            return false;
        }
        return Solve(0, total) ? counts : null;
    }

    /// <summary>Polyline figures of a path in page space; a curve starts a new figure at its end point.</summary>
    private static IEnumerable<IReadOnlyList<Point>> Figures(ScenePath path, Matrix transform)
    {
        var figure = new List<Point>();
        var points = path.Points;
        // next assumes one point per move or line and three per curve.
        var next = 0;
        foreach (var verb in path.Verbs)
        {
            switch (verb)
            {
                case ScenePathVerb.MoveTo:
                    if (figure.Count > 0) yield return figure;
                    figure = [points[next++].Transform(transform)];
                    break;
                case ScenePathVerb.LineTo:
                    figure.Add(points[next++].Transform(transform));
                    break;
                // A curve contributes no segments. Its two control points are skipped and a new
                // figure starts at its end point, which ends the figure before it.
                case ScenePathVerb.CubicTo:
                    if (figure.Count > 0) yield return figure;
                    next += 2;
                    figure = [points[next++].Transform(transform)];
                    break;
                // Closing repeats the start point so the closing edge is tested as a segment. A
                // single-point figure gets none.
                case ScenePathVerb.Close:
                    if (figure.Count > 1) figure.Add(figure[0]);
                    break;
            }
        }
        if (figure.Count > 0) yield return figure;
    }

    private static Rect Bounds(IReadOnlyList<Point> points)
    {
        double left = double.MaxValue, top = double.MaxValue;
        double right = double.MinValue, bottom = double.MinValue;
        foreach (var point in points)
        {
            left = Math.Min(left, point.X);
            top = Math.Min(top, point.Y);
            right = Math.Max(right, point.X);
            bottom = Math.Max(bottom, point.Y);
        }
        return new Rect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Splits a band between two rules where its text lines leave a gap wider than about half the
    /// median line height.
    /// </summary>
    private static IEnumerable<(double Top, double Bottom)> SplitByText(
        PageScene scene, PageBox box, double top, double bottom)
    {
        var extents = new List<(double Top, double Bottom)>();
        foreach (var glyph in scene.Glyphs)
        {
            var bounds = glyph.Bounds;
            var center = bounds.Center;
            if (!string.IsNullOrWhiteSpace(glyph.Text) && center.X >= box.X && center.X <= box.X + box.Width
                && center.Y > top && center.Y < bottom) extents.Add((bounds.Top, bounds.Bottom));
        }
        extents.Sort((a, b) => a.Top.CompareTo(b.Top));
        var clusters = new List<(double Top, double Bottom)>();
        // Glyph extents merge into one cluster when they overlap or lie within 0.5 of each other.
        foreach (var extent in extents)
            if (clusters.Count > 0 && extent.Top <= clusters[^1].Bottom + 0.5)
                clusters[^1] = (clusters[^1].Top, Math.Max(clusters[^1].Bottom, extent.Bottom));
            else clusters.Add(extent);
        // A band with fewer than two text lines is returned whole.
        if (clusters.Count < 2)
        {
            yield return (top, bottom);
            yield break;
        }
        var heights = clusters.Select(c => c.Bottom - c.Top).Order().ToList();
        // The median cluster height (the upper middle for an even count) keeps one tall or short
        // line from setting the threshold.
        var lineHeight = heights[heights.Count / 2];
        var from = top;
        for (var i = 1; i < clusters.Count; i++)
            if (clusters[i].Top - clusters[i - 1].Bottom > lineHeight * 0.45)
            {
                var split = (clusters[i].Top + clusters[i - 1].Bottom) / 2;
                yield return (from, split);
                from = split;
            }
        yield return (from, bottom);
    }

    /// <summary>
    /// Ordered row parts of a table (<c>row</c>, <c>head</c>, <c>foot</c>), in document order. A
    /// <c>for</c> contributes the parts its body holds as one repeated unit; <c>if</c>/<c>else</c>
    /// markup contributes the parts it guards as an optional (0..1) unit. Nested tables are left
    /// alone: only direct children and parts inside control elements count.
    /// </summary>
    private static List<Unit> Units(AxtElement table) =>
        Units(table, static e => e.LocalName is "row" or "head" or "foot");

    /// <summary>
    /// Ordered grid cells, the grid's analogue of the table rows.
    /// </summary>
    private static List<Unit> CellUnits(AxtElement grid) =>
        Units(grid, static e => e.LocalName == "cell");

    private static List<Unit> Units(AxtElement parent, Func<AxtElement, bool> isPart)
    {
        var result = new List<Unit>();
        foreach (var child in parent.Elements())
            if (isPart(child))
            {
                result.Add(new Unit(UnitKind.Plain, [child]));
            }
            else if (child.LocalName == "for")
                result.Add(new Unit(UnitKind.Repeated, parts(child).ToList()));
            else if (child.LocalName is "if" or "else" or "else-if")
                result.Add(new Unit(UnitKind.Optional, parts(child).ToList()));

        result.RemoveAll(u => u.Rows.Count == 0); // markup guards that hold no parts
        return result;

        IEnumerable<AxtElement> parts(AxtElement group)
        {
            // Only for and if/else markup is entered, so parts of nested tables are never
            // collected. A for inside an if is flattened into the if's optional unit.
            foreach (var child in group.Elements())
                if (isPart(child)) yield return child;
                else if (child.LocalName is "for" or "if" or "else" or "else-if")
                    foreach (var part in parts(child)) yield return part;
        }
    }

    private CellIndex Build()
    {
        var result = new CellIndex();
        AxtElement? root;
        // A leading byte-order mark is trimmed before parsing. Unparsable source yields an empty
        // index, leaving lookups to the inner map alone.
        try { root = AxtDocument.Parse(source.TrimStart('\uFEFF')).Root; }
        catch (FormatException) { return result; }
        if (root == null) return result;
        // Only unprefixed elements are indexed. Tables go in before grids, and both share one
        // index.
        foreach (var table in root.Descendants().Where(e => string.IsNullOrEmpty(e.Prefix) && e.LocalName == "table"))
            AddTable(table, result);
        foreach (var grid in root.Descendants().Where(e => string.IsNullOrEmpty(e.Prefix) && e.LocalName == "grid"))
            AddGrid(grid, result);
        return result;
    }

    private void AddTable(AxtElement table, CellIndex result)
    {
        var tablePosition = TemplateEditor.PositionOf(table);
        var fragments = inner.Locate(tablePosition).Where(b => b.Width > 0 && b.Height > 0).ToList();
        if (fragments.Count == 0) return; // off-page/hidden table — nothing it could point at

        // repeat-head is compared case-insensitively with "true"; any other value means heads are
        // not repeated.
        var headRepeats = string.Equals(table.GetAttribute("repeat-head"), "true", StringComparison.OrdinalIgnoreCase);
        var heads = table.Elements().Where(e => e.LocalName == "head").ToList();
        // On every fragment after the first, a repeated head takes the first bands and binds to the
        // head elements; the remaining bands form the row sequence.
        var sequence = new List<(PageBox Fragment, double Top, double Bottom)>();
        var boundHeads = new List<(PageBox Fragment, double Top, double Bottom, AxtElement Head)>();
        for (var i = 0; i < fragments.Count; i++)
        {
            var fragment = fragments[i];
            var scene = pages.FirstOrDefault(p => p.Number == fragment.PageNumber);
            if (scene == null) continue;
            var tracks = TemplateEditor.ColumnWidths(table, fragment.Width);
            // Rules shorter than the narrowest column are not read as row lines. Without tracks,
            // the fragment width is used.
            var bands = Bands(scene, fragment, tracks.Count == 0 ? fragment.Width : tracks.Min());
            var bound = 0;
            // On the first fragment, heads belong to the row sequence like any other part.
            if (headRepeats && i > 0)
                for (; bound < heads.Count && bound < bands.Count; bound++)
                    boundHeads.Add((fragment, bands[bound].Top, bands[bound].Bottom, heads[bound]));
            sequence.AddRange(bands.Skip(bound).Select(b => (fragment, b.Top, b.Bottom)));
        }

        // rows never outnumbers sequence: a match adds up to exactly that count, and the fallback
        // takes at most that many. Bands beyond a short fallback stay unmapped.
        var rows = MatchRows(table, sequence.Count) ?? [];
        var cells = new List<(SourcePosition, PageBox)>();
        var covered = new List<int>(); // rowSpan carried over from previous bands, per column
        for (var index = 0; index < rows.Count; index++)
        {
            var (fragment, top, bottom) = sequence[index];
            var rowIndex = index;
            // bottomOf reaches forward only within the same page. A row span that crosses a page
            // break ends at this row's own bottom.
            AddRow(table, rows[index], fragment, top, bottom, result, cells, covered,
                more => rowIndex + more < rows.Count && sequence[rowIndex + more].Fragment.PageNumber == sequence[rowIndex].Fragment.PageNumber
                    ? sequence[rowIndex + more].Bottom : null);
        }
        // A table's head repeats at the top of every fragment after the first, bound to the
        // `head` element itself.
        foreach (var (fragment, top, bottom, head) in boundHeads)
            AddRow(table, head, fragment, top, bottom, result, cells, [], _ => null);
        // This replaces any earlier entry for the same table position.
        result.Cells[tablePosition] = cells;
    }

    /// <summary>
    /// Maps grid <c>cell</c> elements onto the grid's rendered fragments: columns come from the
    /// column tracks and the text runs, rows from the bands and their text lines, and placement
    /// follows the renderer's first-fit order. When no row reading matches the model, the cells
    /// are placed in document order.
    /// </summary>
    private void AddGrid(AxtElement grid, CellIndex result)
    {
        var position = TemplateEditor.PositionOf(grid);
        var fragments = inner.Locate(position).Where(b => b.Width > 0 && b.Height > 0).ToList();
        if (fragments.Count == 0) return;
        var tracks = GridTracks(grid.GetAttribute("columns"));
        // A missing, unparsable or non-positive column-gap counts as 0.
        var gap = Lengths.TryParse(grid.GetAttribute("column-gap"), out var gridGap) && gridGap > 0 ? gridGap : 0;
        var lines = new List<GridLine>();
        foreach (var fragment in fragments)
        {
            var scene = pages.FirstOrDefault(p => p.Number == fragment.PageNumber);
            if (scene == null) continue;
            var runs = scene.Glyphs.Where(glyph => !string.IsNullOrWhiteSpace(glyph.Text))
                .Select(glyph => glyph.Bounds)
                .Where(r => r.Center.X >= fragment.X && r.Center.X <= fragment.X + fragment.Width
                    && r.Center.Y >= fragment.Y && r.Center.Y <= fragment.Y + fragment.Height).ToList();
            var columns = GridColumns(tracks, fragment, gap, runs);
            // Columns are measured per fragment. A non-positive narrowest width falls back to the
            // fragment width.
            foreach (var band in Bands(scene, fragment, columns.Min(c => c.Width) is var min and > 0 ? min : fragment.Width))
            {
                var glyphsInBand = runs.Where(r => r.Center.Y > band.Top && r.Center.Y < band.Bottom).ToList();
                var textLines = TextLines(glyphsInBand);
                // A band without text still counts as one line that may start a row.
                if (textLines.Count == 0)
                {
                    lines.Add(new GridLine(fragment, columns, band, band.Top, band.Bottom, true, true));
                    continue;
                }
                for (var l = 0; l < textLines.Count; l++)
                {
                    var first = columns[0];
                    // Under the first variant, a line continues the previous row unless it starts
                    // a band or has text in the first column.
                    var inFirst = textLines[l].Glyphs.Any(r => r.Center.X >= first.X && r.Center.X <= first.X + first.Width);
                    lines.Add(new GridLine(fragment, columns, band, textLines[l].Top, textLines[l].Bottom, l == 0, inFirst));
                }
            }
        }
        if (lines.Count == 0) return;
        var cellParts = CellUnits(grid);
        List<int>? starts = null;
        IReadOnlyList<AxtElement>? cells = null;
        // Rows start at a band or at text in the first column; failing that, at every line, then at bands only.
        Func<GridLine, bool>[] variants =
        [
            l => l.FirstInBand || l.InFirstColumn,
            _ => true,
            l => l.FirstInBand,
        ];
        // The first variant whose row starts give a cell expansion that fits the grid wins.
        foreach (var start in variants)
        {
            var candidate = Enumerable.Range(0, lines.Count).Where(i => start(lines[i])).ToList();
            var model = MatchCells(grid, candidate.Count, tracks.Count);
            if (model == null) continue;
            starts = candidate;
            cells = model;
            break;
        }
        // When no variant fits, rows start as in the first variant and cells follow document
        // order.
        starts ??= Enumerable.Range(0, lines.Count).Where(i => variants[0](lines[i])).ToList();
        cells ??= cellParts.SelectMany(u => u.Rows).ToList(); // no match: cells in document order
        var bottoms = new List<(GridLine Line, double Top, double Bottom)>();
        for (var r = 0; r < starts.Count; r++)
        {
            var line = lines[starts[r]];
            var next = r + 1 < starts.Count ? starts[r + 1] : lines.Count;
            var lastLine = lines[next - 1];
            // A row starting mid-band begins halfway between the previous line and this one. The
            // previous line always exists because the first line starts a band. Example: previous
            // bottom 110 and this top 114 give 112.
            var top = line.FirstInBand ? line.Band.Top : (lines[starts[r] - 1].Bottom + line.Top) / 2;
            // Likewise, a row ends halfway to the next row's first line when that line is in the
            // same band, and otherwise at the band bottom.
            var bottom = next < lines.Count && !lines[next].FirstInBand
                ? (lastLine.Bottom + lines[next].Top) / 2 : lastLine.Band.Bottom;
            bottoms.Add((line, top, bottom));
        }
        var positioned = new List<(SourcePosition, PageBox)>();
        foreach (var (element, row, column, span) in Place(cells, tracks.Count))
        {
            // Place yields rows in order, so the first row without extents ends the loop.
            if (row >= bottoms.Count) break;
            var (line, top, bottom) = bottoms[row];
            var left = line.Columns[column].X;
            var right = line.Columns[column + span - 1].X + line.Columns[column + span - 1].Width;
            var box = new PageBox(line.Fragment.PageNumber, left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
            var cell = TemplateEditor.PositionOf(element);
            result.Add(cell, box);
            positioned.Add((cell, box));
        }
        result.Cells[position] = positioned;
    }

    /// <summary>Same document-order, first-fit placement as the renderer's grid layout.</summary>
    private static List<(AxtElement Element, int Row, int Column, int Span)> Place(
        IReadOnlyList<AxtElement> cells, int columns)
    {
        var result = new List<(AxtElement, int, int, int)>();
        var row = 0;
        var start = 0;
        foreach (var cell in cells)
        {
            var span = SpanOf(cell, columns);
            // A cell that does not fit the rest of the row wraps to the next one. Example: with 3
            // columns, spans 2 and 2 place at (0,0) and (1,0).
            if (start + span > columns) { row++; start = 0; }
            result.Add((cell, row, start, span));
            start += span;
            if (start >= columns) { row++; start = 0; }
        }
        return result;
    }

    /// <summary>
    /// Spans that are missing, unparsable or ≤1 count as 1. Larger spans are capped at the column
    /// count, so a cell always fits in one row.
    /// </summary>
    private static int SpanOf(AxtElement cell, int columns) =>
        int.TryParse(cell.GetAttribute("span"), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var span) && span > 1
            ? Math.Min(span, columns) : 1;

    /// <summary>
    /// Top-level grid tracks with <c>repeat(n, ...)</c> expanded to its copies, so that the count
    /// includes every copy; a grid without tracks has one <c>1fr</c> track.
    /// </summary>
    private static List<string> GridTracks(string? columns)
    {
        var result = new List<string>();
        foreach (var track in TemplateEditor.Tracks(columns))
        {
            // repeat(n, ...) is expanded only for 1 ≤ n ≤ 100; otherwise the whole text stays a
            // single track. Splitting at the first comma keeps any later commas in the inner list.
            if (track.StartsWith("repeat(", StringComparison.Ordinal) && track.EndsWith(')')
                && track[7..^1].Split(',', 2) is [var countText, var inner]
                && int.TryParse(countText.Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var count) && count > 0 && count <= 100)
            {
                var tracks = TemplateEditor.Tracks(inner.Trim());
                for (var i = 0; i < count; i++) result.AddRange(tracks);
                continue;
            }
            result.Add(track);
        }
        if (result.Count == 0) result.Add("1fr");
        return result;
    }

    private static List<(double X, double Width)> GridColumns(
        List<string> tracks, PageBox fragment, double gap, List<Rect> glyphs)
    {
        var n = tracks.Count;
        var widths = new double[n];
        var flex = new double[n];
        var content = new bool[n];
        for (var i = 0; i < n; i++)
        {
            // A track is read first as a length, then as a percentage of the fragment width, then
            // as an fr weight (an invalid or non-positive weight becomes 1). Anything else is
            // sized from its content.
            if (Lengths.TryParse(tracks[i], out var length)) widths[i] = length;
            else if (tracks[i].EndsWith('%') && double.TryParse(tracks[i][..^1],
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                out var percent)) widths[i] = fragment.Width * percent / 100;
            else if (tracks[i].EndsWith("fr", StringComparison.Ordinal) && !tracks[i].Contains('('))
                flex[i] = double.TryParse(tracks[i][..^2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var f) && f > 0 ? f : 1;
            else content[i] = true;
        }
        var runs = Runs(glyphs, gap);
        var result = new List<(double, double)>(n);
        // Two passes are needed because a content-sized track is measured at its left edge, and
        // that edge depends on the flex widths before it. The first pass runs with content widths
        // still 0, and the second subtracts the measured widths from the flex share. Example: a
        // fragment 500 wide with tracks "auto 1fr" and gap 10 gives the flex track 490 in pass
        // one; if the auto run measures 80, pass two gives it 410.
        for (var pass = 0; pass < 2; pass++)
        {
            double fixedTotal = 0, flexTotal = 0;
            for (var i = 0; i < n; i++)
                if (flex[i] > 0) flexTotal += flex[i];
                else fixedTotal += widths[i];
            // Flex tracks share whatever the fixed tracks and gaps leave. When those overflow the
            // fragment, the factor is 0 rather than negative.
            var factor = flexTotal > 0 ? Math.Max(0, fragment.Width - fixedTotal - gap * (n - 1)) / flexTotal : 0;
            result.Clear();
            var left = fragment.X;
            for (var i = 0; i < n; i++)
            {
                // A content track takes the widest run starting within BorderTolerance of its left
                // edge, clipped to the fragment's right edge. It is 0 when no run starts there.
                if (flex[i] > 0) widths[i] = factor * flex[i];
                else if (content[i])
                    widths[i] = runs.Where(r => Math.Abs(r.Left - left) <= BorderTolerance)
                        .Select(r => Math.Min(r.Right, fragment.X + fragment.Width) - left).DefaultIfEmpty(0).Max();
                result.Add((left, widths[i]));
                left += widths[i] + gap;
            }
        }
        return result;
    }

    /// <summary>
    /// Glyphs grouped into field runs: gaps up to a cell's gutter merge (one value may be drawn as
    /// several formatted runs), wider gaps start a new column.
    /// </summary>
    private static List<Rect> Runs(List<Rect> glyphs, double gap)
    {
        var result = new List<Rect>();
        foreach (var (_, _, line) in TextLines(glyphs))
        {
            // Threshold between intra-cell kerning and a gutter: the column gap when set, else a
            // fraction of the line height.
            var threshold = gap > 0 ? gap * 0.75 : (line.Max(r => r.Bottom) - line.Min(r => r.Top)) * 0.35;
            Rect? run = null;
            // Example: with a gap of 8, runs closer than 6 merge.
            foreach (var rect in line.OrderBy(r => r.Left))
                if (run is { } current && rect.Left - current.Right <= threshold) run = current.Union(rect);
                else { if (run is { } finished) result.Add(finished); run = rect; }
            if (run is { } last) result.Add(last);
        }
        return result;
    }

    private static List<(double Top, double Bottom, List<Rect> Glyphs)> TextLines(IEnumerable<Rect> glyphs)
    {
        var result = new List<(double Top, double Bottom, List<Rect> Glyphs)>();
        // Glyphs are taken top first. A glyph joins the current line when its top lies at or above
        // the line's vertical middle.
        foreach (var rect in glyphs.OrderBy(r => r.Top))
            if (result.Count > 0 && rect.Top <= result[^1].Bottom - (result[^1].Bottom - result[^1].Top) * 0.5)
            {
                var (top, bottom, rects) = result[^1];
                rects.Add(rect);
                result[^1] = (top, Math.Max(bottom, rect.Bottom), rects);
            }
            else result.Add((rect.Top, rect.Bottom, [rect]));
        return result;
    }

    /// <summary>
    /// One rendered table row: the full-width row element plus its cells. <paramref name="bottomOf"/>
    /// reports the rendered bottom of a row spanned from this row by a given vertical offset.
    /// </summary>
    private static void AddRow(
        AxtElement table, AxtElement row, PageBox fragment, double top, double bottom,
        CellIndex result, List<(SourcePosition, PageBox)> cells, List<int> covered, Func<int, double?> bottomOf)
    {
        // The row element covers the full fragment width and gets a box for every band matched to
        // it.
        result.Add(TemplateEditor.PositionOf(row), new PageBox(
            fragment.PageNumber, fragment.X, top, fragment.Width, bottom - top));

        var tracks = TemplateEditor.ColumnWidths(table, fragment.Width);
        var column = 0;
        var left = fragment.X;
        // Before each cell, columns still held by a row span from an earlier row are skipped, and
        // their widths are added to left.
        foreach (var cell in row.Elements().Where(e => e.LocalName == "cell"))
        {
            while (column < covered.Count && covered[column] > 0 && column < tracks.Count) left += tracks[column++];
            // The column span is clamped to the tracks left from this column. A missing,
            // unparsable or ≤1 span or row-span counts as 1.
            var span = int.TryParse(cell.GetAttribute("span"), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var s) && s > 1 ? Math.Min(s, Math.Max(1, tracks.Count - column)) : 1;
            var rowSpan = int.TryParse(cell.GetAttribute("row-span"), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var r) && r > 1 ? r : 1;
            var width = 0d;
            for (var i = column; i < column + span && i < tracks.Count; i++) width += tracks[i];
            // With no track width left, the remaining cells have nowhere to go.
            if (width <= 0) break;
            // A row span ends at the bottom of the band rowSpan − 1 rows below, or at this row's
            // bottom when that band is unknown.
            var cellBottom = rowSpan > 1 ? bottomOf(rowSpan - 1) ?? bottom : bottom;
            var box = new PageBox(fragment.PageNumber, left, top, width, cellBottom - top);
            var position = TemplateEditor.PositionOf(cell);
            result.Add(position, box);
            cells.Add((position, box));
            // covered grows as needed, and a larger span already recorded is kept.
            for (var i = column; i < column + span; i++)
            {
                while (covered.Count <= i) covered.Add(0);
                covered[i] = Math.Max(covered[i], rowSpan);
            }
            left += width;
            column += span;
        }
        // Counts drop by one per row. Example: a row-span of 3 sets 3, so the column is skipped in
        // the next two rows.
        for (var i = 0; i < covered.Count; i++) covered[i] = Math.Max(0, covered[i] - 1);
    }

    private enum UnitKind { Plain, Repeated, Optional }
    private sealed record Unit(UnitKind Kind, IReadOnlyList<AxtElement> Rows);
    /// <summary>
    /// Band is the ruled band the line lies in; Top and Bottom are the text line's own extent.
    /// </summary>
    private sealed record GridLine(PageBox Fragment, IReadOnlyList<(double X, double Width)> Columns,
        (double Top, double Bottom) Band, double Top, double Bottom, bool FirstInBand, bool InFirstColumn);

    private sealed class CellIndex
    {
        /// <summary>
        /// An element can hold several boxes, such as a head repeated on each fragment. Cells maps
        /// a table or grid position to its cell boxes for HitTest.
        /// </summary>
        public Dictionary<SourcePosition, List<PageBox>> Boxes { get; } = new();
        public Dictionary<SourcePosition, List<(SourcePosition Cell, PageBox Box)>> Cells { get; } = new();

        public void Add(SourcePosition position, PageBox box)
        {
            if (!Boxes.TryGetValue(position, out var list)) Boxes.Add(position, list = []);
            list.Add(box);
        }
    }
}
