namespace Garrarix.Pdf.Extract.TextLayout;

/// <summary>Orders laid-out lines into reading sequences.</summary>
/// <remarks>
/// Pieces are first blocked into horizontal bands of pieces whose vertical extents overlap. In each
/// band, the x-axis profile is searched for gaps at least <see cref="MinGutter"/> wide. Adjacent bands
/// whose gaps survive each other form one segment. A segment is split at those gaps into columns, and
/// each column is ordered on its own, but only when every column reads as prose. Oversized bands get
/// no gaps at all. Columns with fewer than two lines, or with short lines, keep the segment whole.
/// </remarks>
internal static class ReadingOrder
{
    private const int MaxDepth = 4;
    private const int MaxBandPieces = 2000;
    private const int MaxRowLookBack = 64;
    private const double MinProseLineLength = 12;
    private const int MaxGridCellLength = 24;
    private const int MinGridRows = 3;

    public static List<List<LayoutLine>> Order(IReadOnlyList<LayoutLine> pieces) => Order(JoinLabelValueRows(pieces), 0);

    /// <summary>
    /// Joins a short label with the short value beside it on the same row. Pairs are joined only when
    /// at least <see cref="MinGridRows"/> of them stack with aligned labels and values, each no more
    /// than three type sizes below the previous one, and the closest value sits within three type
    /// sizes of its label.
    /// </summary>
    private static IReadOnlyList<LayoutLine> JoinLabelValueRows(IReadOnlyList<LayoutLine> pieces)
    {
        int Length(LayoutLine piece) => piece.Glyphs.Sum(by => by.Glyph.Text.Length);
        // Too few pieces to hold a grid.
        if (pieces.Count < 6)
            return pieces;
        var rows = new List<List<LayoutLine>>();
        foreach (var piece in pieces.OrderBy(p => p.Baseline).ThenBy(p => p.U0))
        {
            // Rows are matched against their first piece, so a slow baseline drift cannot chain a
            // row along. For example, sizes 10 and 12 allow baselines up to 5 apart.
            if (rows.Count > 0 && Math.Abs(rows[^1][0].Baseline - piece.Baseline) <=
                0.5 * Math.Max(1, Math.Min(rows[^1][0].MaxSize, piece.MaxSize)))
                rows[^1].Add(piece);
            else
                rows.Add([piece]);
        }
        var pairs = new List<(LayoutLine Label, LayoutLine Value)>();
        foreach (var row in rows)
        {
            row.Sort((a, b) => a.U0.CompareTo(b.U0));
            for (var i = 0; i + 1 < row.Count; i++)
            {
                var label = row[i];
                var value = row[i + 1];
                var size = Math.Max(label.MaxSize, value.MaxSize);
                // Both cells must be at most 24 characters long. The value must start right of the
                // label, no more than 16 type sizes away. The two sizes may differ by at most a
                // quarter of the larger one.
                if (Length(label) <= MaxGridCellLength && Length(value) <= MaxGridCellLength &&
                    value.U0 > label.U1 && value.U0 - label.U1 <= 16 * size &&
                    Math.Abs(label.MaxSize - value.MaxSize) <= 0.25 * size)
                    pairs.Add((label, value));
            }
        }
        var merged = new Dictionary<LayoutLine, LayoutLine>(ReferenceEqualityComparer.Instance);
        var consumed = new HashSet<LayoutLine>(ReferenceEqualityComparer.Instance);
        for (var first = 0; first < pairs.Count; first++)
            if (!consumed.Contains(pairs[first].Label) && !consumed.Contains(pairs[first].Value))
            {
                var grid = new List<(LayoutLine Label, LayoutLine Value)> { pairs[first] };
                for (var second = first + 1; second < pairs.Count; second++)
                {
                    var previous = grid[^1];
                    var candidate = pairs[second];
                    if (consumed.Contains(candidate.Label) || consumed.Contains(candidate.Value))
                        continue;
                    var x = 0.5 * Math.Max(1, candidate.Label.MaxSize);
                    if (Math.Abs(candidate.Label.U0 - grid[0].Label.U0) <= x &&
                        Math.Abs(candidate.Value.U0 - grid[0].Value.U0) <= x &&
                        candidate.Label.Top - previous.Label.Bottom <= 3 * Math.Max(1, candidate.Label.MaxSize))
                        grid.Add(candidate);
                }
                if (grid.Count < MinGridRows)
                    continue;
                // This is the smallest label-to-value gap, measured in the label's type size. For
                // example, a closest gap of 35 at size 10 is 3.5, so the grid is not joined.
                var gaps = grid.Min(r => (r.Value.U0 - r.Label.U1) / Math.Max(1, r.Label.MaxSize));
                if (gaps > 3)
                    continue;
                foreach (var (label, value) in grid)
                {
                    var row = new LayoutLine(label.Direction);
                    foreach (var glyph in label.Glyphs.Concat(value.Glyphs))
                        row.Add(glyph);
                    merged[label] = row;
                    consumed.Add(label);
                    consumed.Add(value);
                }
            }
        if (merged.Count == 0) return pieces;
        // Each merged label stands for two pieces, so the result holds exactly one entry fewer per
        // merge.
        var result = new List<LayoutLine>(pieces.Count - merged.Count);
        foreach (var piece in pieces)
            if (merged.TryGetValue(piece, out var row))
                result.Add(row);
            // A joined value is dropped; its glyphs now belong to the label's merged row.
            else if (!consumed.Contains(piece))
                result.Add(piece);
        return result;
    }

    private static List<List<LayoutLine>> Order(IReadOnlyList<LayoutLine> pieces, int depth)
    {
        var rows = new List<List<LayoutLine>>();
        if (pieces.Count == 0)
            return rows;
        var gutter = MinGutter(pieces);
        var blocks = Bands(pieces);
        var segments = new List<(List<Band> Blocks, List<Interval> Gaps)>();
        foreach (var band in blocks)
        {
            // An oversized band gets no gaps, so it is never split into columns.
            var gaps = band.Pieces.Count > MaxBandPieces ? [] : band.Gaps(gutter);
            // A band joins a segment only when the space above it is no taller than its tallest
            // piece.
            if (segments.Count > 0 && band.Top - segments[^1].Blocks[^1].Bottom <= band.LineHeight)
            {
                var (current, currentGaps) = segments[^1];
                // A gapless band joins a gapless segment. A band beneath a segment with gaps joins it
                // while some of those gaps survive the band's pieces. Any other band starts a new segment.
                if (currentGaps.Count == 0 && gaps.Count == 0)
                { current.Add(band); continue; }
                if (currentGaps.Count > 0 && band.Pieces.Count <= MaxBandPieces)
                {
                    // The new band's pieces cut or shorten the segment's gaps. Pieces that only
                    // touch a gap edge leave it whole.
                    var remaining = Subtract(currentGaps, band.Pieces, gutter);
                    if (remaining.Count > 0)
                    { current.Add(band); segments[^1] = (current, remaining); continue; }
                }
            }
            segments.Add(([band], gaps));
        }
        foreach (var (blockGroup, lineGaps) in segments)
        {
            // Recursion stops at depth 4. A single band is never split.
            if (lineGaps.Count == 0 || depth >= MaxDepth || blockGroup.Count < 2)
                AddRows(blockGroup, rows);
            else
            {
                var columns = SplitColumns(blockGroup, lineGaps);
                // The segment is split only when it holds two or more nonempty columns and every
                // one of them is prose.
                if (columns.Count < 2 || !columns.All(IsProse))
                    AddRows(blockGroup, rows);
                else
                    foreach (var column in columns)
                        rows.AddRange(Order(column, depth + 1));
            }
        }
        return rows;
    }

    private static double MinGutter(IReadOnlyList<LayoutLine> pieces)
    {
        var sizes = pieces.Select(p => p.MaxSize).Order().ToList();
        // The median is taken after the count check in the caller, so the list is never empty. For
        // even counts this picks the upper middle. For example, sizes 8, 10, 12, 14 give 12, so
        // the gutter is 9.
        var median = sizes[sizes.Count / 2];
        // The gutter is never narrower than 2 units.
        return Math.Max(0.75 * median, 2);
    }

    private static List<Band> Bands(IReadOnlyList<LayoutLine> pieces)
    {
        var result = new List<Band>();
        Band? current = null;
        foreach (var piece in pieces.OrderBy(p => p.Top).ThenBy(p => p.U0))
        {
            // A piece joins the current band when its top lies above the band's bottom by more than
            // a quarter of the piece's height.
            var height = Math.Max(piece.Bottom - piece.Top, 0.1);
            // The height is kept at 0.1 or more, so a zero-height piece still needs a small
            // overlap to join. For example, a piece of height 12 joins when its top is more than 3
            // above the band's bottom.
            if (current is not null && piece.Top < current.Bottom - 0.25 * height)
                current.Add(piece);
            else
            {
                current = new Band();
                current.Add(piece);
                result.Add(current);
            }
        }
        return result;
    }

    private static void AddRows(List<Band> bands, List<List<LayoutLine>> result)
    {
        foreach (var band in bands)
        {
            var rows = new List<List<LayoutLine>>();
            foreach (var piece in band.Pieces.OrderBy(p => p.Baseline).ThenBy(p => p.U0))
            {
                List<LayoutLine>? row = null;
                // Only the last 64 rows are searched, which bounds the cost on dense bands. Pieces
                // arrive in baseline order, so the scan stops at the first row more than half the
                // piece's size above it. The loop keeps overwriting the match, so the earliest
                // matching row in range wins.
                for (var i = rows.Count - 1; i >= 0 && i >= rows.Count - MaxRowLookBack; i--)
                {
                    if (piece.Baseline - rows[i][0].Baseline > 0.5 * Math.Max(1, piece.MaxSize))
                        break;
                    if (Math.Abs(rows[i][0].Baseline - piece.Baseline) <=
                        0.5 * Math.Max(1, Math.Min(rows[i][0].MaxSize, piece.MaxSize)))
                        row = rows[i];
                }
                if (row is null)
                    rows.Add([piece]);
                else
                    row.Add(piece);
            }
            foreach (var row in rows)
            {
                row.Sort((a, b) => a.U0.CompareTo(b.U0));
                result.Add(row);
            }
        }
    }

    private static List<List<LayoutLine>> SplitColumns(List<Band> bands, List<Interval> gaps)
    {
        var sorted = gaps.OrderBy(g => g.Start).ToList();
        var columns = new List<List<LayoutLine>>();
        for (var i = 0; i <= sorted.Count; i++)
            columns.Add([]);
        foreach (var piece in bands.SelectMany(b => b.Pieces))
        {
            var center = (piece.U0 + piece.U1) / 2;
            // The column index is the count of gaps that end left of the piece's center. A center
            // inside a gap falls into the column left of that gap.
            var index = sorted.Count(g => center > g.End);
            columns[index].Add(piece);
        }
        return columns.Where(c => c.Count > 0).ToList();
    }

    private static bool IsProse(List<LayoutLine> column)
    {
        var length = column.Sum(p => p.Glyphs.Sum(g => g.Glyph.Text.Length));
        // A column counts as prose when it has at least two lines averaging 12 or more characters.
        // For example, 3 lines with 30 characters average 10, so the column is not prose.
        return column.Count >= 2 && (double)length / column.Count >= MinProseLineLength;
    }

    private static List<Interval> Subtract(List<Interval> gaps, List<LayoutLine> pieces, double minimum)
    {
        var result = gaps;
        foreach (var piece in pieces)
        {
            var next = new List<Interval>();
            foreach (var gap in result)
            {
                if (piece.U1 <= gap.Start || piece.U0 >= gap.End)
                { next.Add(gap); continue; }
                // A leftover side of a cut gap survives only if it is still at least a gutter
                // wide.
                if (piece.U0 - gap.Start >= minimum)
                    next.Add(new Interval(gap.Start, piece.U0));
                if (gap.End - piece.U1 >= minimum)
                    next.Add(new Interval(piece.U1, gap.End));
            }
            result = next;
        }
        return result;
    }

    private sealed class Band
    {
        public List<LayoutLine> Pieces { get; } = [];
        /// <summary>
        /// These start at the extremes, so the first piece added sets both bounds.
        /// </summary>
        public double Top { get; private set; } = double.MaxValue;
        public double Bottom { get; private set; } = double.MinValue;
        public double LineHeight { get; private set; }

        public void Add(LayoutLine piece)
        {
            Pieces.Add(piece);
            Top = Math.Min(Top, piece.Top);
            Bottom = Math.Max(Bottom, piece.Bottom);
            LineHeight = Math.Max(LineHeight, piece.Bottom - piece.Top);
        }

        public List<Interval> Gaps(double minimum)
        {
            var result = new List<Interval>();
            var pieces = Pieces.OrderBy(p => p.U0).ToList();
            // Every band is created with a piece, so the first piece always exists. Tracking the
            // furthest right edge so far keeps overlapping pieces from producing false gaps.
            var reach = pieces[0].U1;
            for (var i = 1; i < pieces.Count; i++)
            {
                if (pieces[i].U0 - reach >= minimum)
                    result.Add(new Interval(reach, pieces[i].U0));
                reach = Math.Max(reach, pieces[i].U1);
            }
            return result;
        }
    }

    private readonly record struct Interval(double Start, double End);
}

/// <summary>A subset of one line. Nonwhole pieces may be discontiguous and use ranges.</summary>
internal readonly record struct LinePiece(
    TextLine Line, int Start, int End, IReadOnlyList<(int Start, int End)>? Parts = null)
{
    public bool IsWholeLine => Parts is null && Start == 0 && End == Line.Text.Length;

    /// <summary>
    /// Each pair of parts counts one joining character. For example, parts (0,3) and (5,9) give 3 +
    /// 4 + 1 = 8.
    /// </summary>
    public int Length => Parts is not null
        ? Parts.Sum(p => p.End - p.Start) + Parts.Count - 1
        : End - Start;

    public IReadOnlyList<(int Start, int End)> Ranges => Parts ?? [(Start, End)];
}
