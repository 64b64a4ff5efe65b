using System.Runtime.InteropServices;
using System.Text;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Extract.TextLayout;

/// <summary>Groups glyphs into lines and builds their text.</summary>
internal static class LineBuilder
{
    private const double AverageCharTolerance = .3;
    private const char HebrewAlef = 'א';
    private const char HebrewFirst = '\u0590';
    private const string ZeroWidthSpace = "\u200B";
    private static ReadOnlySpan<char> AdlamAlif => ['\uD83A', '\uDD00'];

    /// <summary>
    /// The most comparisons one merge of baselines may make before it stops and keeps the lines it has.
    /// </summary>
    internal const long MaxMergeWork = 20_000_000;

    /// <summary>The largest line buffer kept between calls.</summary>
    private const int MaxBufferedLine = 1 << 16;

    /// <summary>The scratch buffer a line's text is built in.</summary>
    [ThreadStatic] private static StringBuilder? _lineText;

    /// <summary>The glyph each character of the line came from.</summary>
    [ThreadStatic] private static List<int>? _charGlyphs;

    /// <summary>Groups the axis-aligned glyphs, then the slanted ones, into lines.</summary>
    public static List<LayoutLine> Positional(IReadOnlyList<LayoutGlyph> glyphs)
    {
        var lines = new List<LayoutLine>();
        if (OneDirectionUpright(glyphs))
        {
            // The fast path works only when every glyph shares one direction and none is slanted.
            foreach (var g in MergeNeighbours(BaselineLines(glyphs, glyphs[0].Direction)))
            {
                SortByU0(g.Glyphs);
                lines.Add(g);
            }

            // Merging can leave lines out of baseline order, so the stable sort runs only when
            // some line sits above the one before it.
            for (var i = 1; i < lines.Count; i++)
            {
                if (lines[i].Baseline.CompareTo(lines[i - 1].Baseline) >= 0)
                {
                    continue;
                }

                return lines.OrderBy(static l => l.Baseline).ToList();
            }

            return lines;
        }

        // Directions are taken in ascending key order, and the lines of each direction are ordered
        // on their own.
        foreach (var directions in glyphs.GroupBy(static g => g.Direction).OrderBy(static g => g.Key))
        {
            var outOfPage = new List<(LayoutLine Line, double Theta)>();
            foreach (var slants in directions.GroupBy(static g => g.Slant))
            {
                var path = new List<LayoutGlyph>();
                path.AddRange(slants);
                foreach (var line in MergeNeighbours(BaselineLines(path, directions.Key)))
                {
                    SortByU0(line.Glyphs);
                    // Upright lines are ordered by baseline. Slanted ones are ordered by the
                    // average SortKey of their glyphs, since their baselines do not line up across
                    // the page.
                    outOfPage.Add((line, slants.Key == 0
                        ? line.Baseline
                        : line.Glyphs.Average(static g => g.SortKey)));
                }
            }

            lines.AddRange(outOfPage.OrderBy(static l => l.Theta).Select(static l => l.Line));
        }

        return lines;
    }

    /// <summary>Groups the glyphs into lines by their baselines.</summary>
    private static List<LayoutLine> BaselineLines(IReadOnlyList<LayoutGlyph> glyphs, int direction)
    {
        var lines = new List<LayoutLine>();
        var line = new LayoutLine(direction, 0);
        foreach (var i in ByBaseline(glyphs))
        {
            var glyph = glyphs[i];
            if (line.Glyphs.Count > 0 && !SameBaseline(line, glyph))
            {
                lines.Add(line.Copy());
                line.Clear();
            }

            line.Add(glyph);
        }

        if (line.Glyphs.Count > 0)
        {
            lines.Add(line.Copy());
        }

        return lines;
    }

    /// <summary>True when every glyph runs the same direction and is upright.</summary>
    private static bool OneDirectionUpright(IReadOnlyList<LayoutGlyph> glyphs)
    {
        if (glyphs.Count == 0)
        {
            return false;
        }

        var direction = glyphs[0].Direction;
        for (var i = 0; i < glyphs.Count; i++)
        {
            if (glyphs[i].Direction != direction || glyphs[i].Slant != 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The indices of the glyphs by comparing <see cref="LayoutGlyph.Baseline"/>, then U0, then index;
    /// a strict weak ordering.
    /// </summary>
    private static int[] ByBaseline(IReadOnlyList<LayoutGlyph> glyphs)
    {
        var order = new int[glyphs.Count];
        for (var i = 0; i < order.Length; i++)
        {
            order[i] = i;
        }

        // The index tie-break makes every pair compare unequal, so the unstable Array.Sort still
        // gives one fixed order.
        Array.Sort(order, (a, b) =>
        {
            var c = glyphs[a].Baseline.CompareTo(glyphs[b].Baseline);
            if (c == 0) c = glyphs[a].U0.CompareTo(glyphs[b].U0);
            if (c == 0) c = a.CompareTo(b);
            return c;
        });
        return order;
    }

    /// <summary>Stable insertion sort; lines are already almost in shape.</summary>
    private static void SortByU0(List<LayoutGlyph> glyphs)
    {
        // A strict comparison leaves glyphs with equal U0 in their order, which keeps the sort
        // stable.
        static bool Before(double a, double b) => a.CompareTo(b) < 0;

        if (glyphs.Count > 256)
        {
            // the quadratic sort below is too slow for long lines.
            var sorted = glyphs.OrderBy(static g => g.U0).ToList();
            glyphs.Clear();
            glyphs.AddRange(sorted);
            return;
        }

        for (var i = 1; i < glyphs.Count; i++)
        {
            var glyph = glyphs[i];
            int j = i - 1;
            while (j >= 0 && Before(glyph.U0, glyphs[j].U0))
            {
                glyphs[j + 1] = glyphs[j];
                j--;
            }

            glyphs[j + 1] = glyph;
        }
    }

    /// <summary>
    /// Joins lines whose core bands overlap and whose glyphs sit close along the reading axis.
    /// </summary>
    private static List<LayoutLine> MergeNeighbours(List<LayoutLine> lines)
    {
        if (lines.Count < 2)
        {
            return lines;
        }

        var maxSize = lines.Max(static l => l.MaxSize);
        // The budget is shared with Adjacent. Once it runs out, the merges made so far are kept
        // and the rest are skipped.
        var work = MaxMergeWork;
        for (var i = 0; i < lines.Count; i++)
        {
            for (int j = i + 1; j < lines.Count; j++)
            {
                // Lines arrive in baseline order, so once one lies more than the largest size
                // below line i's core, no later one can merge with it.
                if (lines[j].Baseline > lines[i].CoreBottom + maxSize)
                {
                    break;
                }

                if (--work < 0)
                {
                    return lines;
                }

                if (!Overlap(lines[i], lines[j]) || !Adjacent(lines[i], lines[j], ref work))
                {
                    continue;
                }

                var merged = new LayoutLine(lines[i].Direction, lines[i].Glyphs.Count + lines[j].Glyphs.Count);
                foreach (var glyph in lines[i].Glyphs.Concat(lines[j].Glyphs))
                {
                    merged.Add(glyph);
                }

                lines[i] = merged;
                lines.RemoveAt(j);
                // After a merge the scan restarts at i + 1, because the wider merged line may now
                // reach lines it passed before.
                j = i;
            }
        }

        return lines;
    }

    /// <summary>True when two lines' core band overlaps by more than half the shorter one's.</summary>
    private static bool Overlap(LayoutLine a, LayoutLine b)
    {
        var overlap = Math.Min(a.CoreBottom, b.CoreBottom) - Math.Max(a.CoreTop, b.CoreTop);
        var height = Math.Min(a.CoreBottom - a.CoreTop, b.CoreBottom - b.CoreTop);
        // A line with no core height never overlaps. For example, cores 0–10 and 4–12 overlap by
        // 6, which is more than half of 8, so they merge.
        return height > 0 && overlap > .5 * height;
    }

    /// <summary>True when one glyph of one line sits near a glyph of the other along the reading axis.</summary>
    private static bool Adjacent(LayoutLine a, LayoutLine b, ref long work)
    {
        if (a.U1 < b.U0 - 2 * Math.Max(a.MaxSize, b.MaxSize)
            || b.U1 < a.U0 - 2 * Math.Max(a.MaxSize, b.MaxSize))
        {
            // lines do not touch along the reading axis.
            return false;
        }

        // The smaller line's glyphs are looked up in the larger line's sorted starts, which costs
        // the larger count once plus a search per small glyph.
        var (few, many) = a.Glyphs.Count <= b.Glyphs.Count ? (a, b) : (b, a);
        work -= many.Glyphs.Count;
        var manyGlyphs = many.Glyphs.ToArray();
        var u0 = new double[manyGlyphs.Length];
        var maxWidth = 0d;
        var maxGap = 0d;
        for (var i = 0; i < manyGlyphs.Length; i++)
        {
            u0[i] = manyGlyphs[i].U0;
            maxWidth = Math.Max(maxWidth, manyGlyphs[i].U1 - manyGlyphs[i].U0);
            maxGap = Math.Max(maxGap, Math.Max(3 * manyGlyphs[i].Glyph.SpaceWidth, .75 * manyGlyphs[i].Size));
        }

        // The glyphs are sorted along with their start keys, so index i matches in both arrays.
        Array.Sort(u0, manyGlyphs);
        foreach (var glyph in few.Glyphs)
        {
            maxGap = Math.Max(maxGap, Math.Max(3 * glyph.Glyph.SpaceWidth, .75 * glyph.Size));
        }

        foreach (var glyph in few.Glyphs)
        {
            // the glyphs near it all start past its own start less the widest glyph and the widest gap.
            var first = Array.BinarySearch(u0, glyph.U0 - maxWidth - maxGap - 1);
            for (var i = first < 0 ? ~first : first; i < manyGlyphs.Length; i++)
            {
                if (--work < 0)
                {
                    return false;
                }

                var other = manyGlyphs[i];
                // Neighbours must also share some of their core band. Bands that only touch still
                // count.
                if (Math.Max(other.U0 - glyph.U1, glyph.U0 - other.U1) <= ColumnGap(glyph, other)
                    && Math.Min(glyph.CoreBottom, other.CoreBottom) >= Math.Max(glyph.CoreTop, other.CoreTop))
                {
                    return true;
                }

                // This bound is never less than ColumnGap for the pair, so breaking here drops no
                // match.
                if (other.U0 > glyph.U1 + 2 * Math.Max(glyph.Size, other.Size) + 3 * Math.Max(
                        glyph.Glyph.SpaceWidth, other.Glyph.SpaceWidth))
                {
                    // every later glyph starts even further away.
                    break;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Groups the glyphs into lines in content order, starting a new line where the direction or the
    /// baseline changes or the text jumps back.
    /// </summary>
    public static List<LayoutLine> ContentOrder(IReadOnlyList<LayoutGlyph> glyphs)
    {
        var lines = new List<LayoutLine>();
        LayoutLine? line = null;
        LayoutGlyph? previous = null;
        foreach (var glyph in glyphs)
        {
            // Sizes are floored at 1, so glyphs of zero size still allow some drift. A jump back
            // of more than one size along the reading axis also starts a new line.
            var wrapped = line is not null && previous is not null
                                           && (glyph.Direction != line.Direction
                                               || Math.Abs(glyph.Baseline - previous.Baseline) > .5 *
                                               Math.Min(Math.Max(previous.Size, 1), Math.Max(glyph.Size, 1))
                                               || glyph.U0 < previous.U0 - Math.Max(glyph.Size, 1));
            if (wrapped)
            {
                lines.Add(line!.Copy());
                line.Clear();
            }

            // A change of direction has already flushed the old line above. A fresh line is made
            // here because a line keeps the direction it was made with.
            if (line is null || line.Direction != glyph.Direction)
            {
                line = new LayoutLine(glyph.Direction, 0);
            }

            line.Add(glyph);
            previous = glyph;
        }

        if (line is not null)
        {
            lines.Add(line.Copy());
        }

        return lines;
    }

    /// <summary>
    /// Splits a line into pieces wherever two neighbouring glyphs lie further apart than a column gap.
    /// </summary>
    public static List<LayoutLine> SplitAtGaps(LayoutLine line)
    {
        var glyphs = line.Glyphs;
        var first = 1;
        // The pre-scan returns the line itself, uncopied, when it has no gap wide enough to split.
        while (first < glyphs.Count && glyphs[first].U0 - glyphs[first - 1].U1 <= ColumnGap(glyphs[first - 1], glyphs[first]))
        {
            first++;
        }

        if (first >= glyphs.Count)
        {
            return [line];
        }

        var pieces = new List<LayoutLine>();
        var piece = new LayoutLine(line.Direction, glyphs.Count);
        LayoutGlyph? previous = null;
        foreach (var glyph in glyphs)
        {
            if (previous is not null && glyph.U0 - previous.U1 > ColumnGap(previous, glyph))
            {
                pieces.Add(piece.Copy());
                piece.Clear();
            }

            piece.Add(glyph);
            previous = glyph;
        }

        pieces.Add(piece.Copy());
        return pieces;
    }

    /// <summary>How far apart two glyphs can write and still read as one column.</summary>
    public static double ColumnGap(LayoutGlyph a, LayoutGlyph b)
    {
        var space = Math.Max(a.Glyph.SpaceWidth, b.Glyph.SpaceWidth);
        var size = Math.Max(a.Size, b.Size);
        // For example, a space width of 2.5 and a size of 12 give max(7.5, 9) = 9.
        return Math.Max(3 * space, .75 * size);
    }

    public static TextLine Build(IReadOnlyList<LayoutLine> pieces, double tolerance) =>
        Build(pieces, tolerance, TextDirection.RightToLeft, tableDirection: null);

    /// <summary>
    /// Builds lines that already hold their columns, letting the strong letters of a table decide the
    /// direction of each of its rows.
    /// </summary>
    public static List<TextLine> BuildRows(IReadOnlyList<IReadOnlyList<LayoutLine>> rows, double tolerance)
    {
        var tables = TableDirections(rows);
        var built = new List<TextLine>(rows.Count);
        for (var i = 0; i < rows.Count; i++)
        {
            built.Add(Build(rows[i], tolerance, TextDirection.RightToLeft, tables[i]));
        }

        return built;
    }

    /// <summary>Columns each line by its gaps, then decides the direction of a table as for Build.</summary>
    public static List<TextLine> BuildRows(IReadOnlyList<LayoutLine> lines, double tolerance)
    {
        var rows = lines.Select(static l => SplitAtGaps(l)).ToList<IReadOnlyList<LayoutLine>>();
        var tables = TableDirections(rows);
        var built = new List<TextLine>(lines.Count);
        for (var i = 0; i < lines.Count; i++)
        {
            // Only lines holding a right-to-left glyph are built from their gap pieces. The rest
            // are built whole with no table direction.
            built.Add(lines[i].Glyphs.Any(IsRightToLeftGlyph)
                ? Build(rows[i], tolerance, TextDirection.RightToLeft, tables[i])
                : Build([lines[i]], tolerance));
        }

        return built;
    }

    /// <summary>
    /// Decides the reading direction of lines from their strong letters, where a table's lines count
    /// together and every line carrying them takes what the table decides.
    /// </summary>
    private static TextDirection?[] TableDirections(IReadOnlyList<IReadOnlyList<LayoutLine>> rows)
    {
        static double Top(IReadOnlyList<LayoutLine> row) => row.Min(static p => p.Top);
        static double Bottom(IReadOnlyList<LayoutLine> row) => row.Max(static p => p.Bottom);

        var tables = new TextDirection?[rows.Count];
        for (var i = 0; i < rows.Count;)
        {
            if (rows[i].Count < 2)
            {
                i++;
                continue;
            }

            var j = i + 1;
            // a line way off above or below it is no part of that table; neither is an untabbed line.
            while (j < rows.Count
                   && rows[j].Count >= 2
                   && rows[j][0].Direction == rows[i][0].Direction
                   && Top(rows[j]) - Bottom(rows[j - 1]) <= 2 * Math.Max(1, rows[j].Max(static p => p.MaxSize)))
            {
                j++;
            }

            // A single tabbed line is not a table and keeps no table direction.
            if (j - i >= 2)
            {
                var right = 0;
                var left = 0;
                for (var k = i; k < j; k++)
                {
                    var (l, r) = StrongLetters(rows[k]);
                    right += r;
                    left += l;
                }

                // A table with no strong letters leaves its lines null, so they fall back to their
                // own glyphs and letters.
                if (right + left > 0)
                {
                    // Equal counts go right-to-left.
                    var direction = right >= left ? TextDirection.RightToLeft : TextDirection.LeftToRight;
                    for (var k = i; k < j; k++)
                    {
                        tables[k] = direction;
                    }
                }
            }

            i = j;
        }

        return tables;
    }

    /// <summary>The strong letters of a line's pieces, left-to-right and then right-to-left.</summary>
    private static (int LeftToRight, int RightToLeft) StrongLetters(IReadOnlyList<LayoutLine> pieces)
    {
        var rightToLeft = 0;
        var leftToRight = 0;
        foreach (var piece in pieces)
        {
            foreach (var glyph in piece.Glyphs)
            {
                foreach (var rune in glyph.Glyph.Text.EnumerateRunes())
                {
                    if (IsRightToLeft(rune.Value))
                    {
                        rightToLeft++;
                    }
                    else if (IsLeftToRight(rune.Value))
                    {
                        leftToRight++;
                    }
                }
            }
        }

        // The pair is returned as left-to-right first, then right-to-left.
        return (leftToRight, rightToLeft);
    }

    /// <summary>
    /// Builds one line out of the pieces it holds: as one run of text, or, for several pieces of which
    /// one holds right-to-left letters, as columns laid out in reading order.
    /// </summary>
    /// <param name="tolerance">How many times a space encoded in the document is allowed to open a gap.</param>
    /// <param name="tie">The direction a line with as many right-to-left as left-to-right letters gets.</param>
    /// <param name="tableDirection">The direction of the table the line belongs to, if <see cref="BuildRows(IReadOnlyList{IReadOnlyList{LayoutLine}}, double)"/> found one.</param>
    private static TextLine Build(IReadOnlyList<LayoutLine> pieces, double tolerance, TextDirection tie,
        TextDirection? tableDirection)
    {
        if (pieces.Count > 1 && pieces.Any(HasRightToLeft))
        {
            return JoinPieces(pieces, tolerance, tableDirection);
        }

        var glyphCount = 0;
        foreach (var piece in pieces)
        {
            glyphCount += piece.Glyphs.Count;
        }

        var glyphs = new List<TextGlyph>(glyphCount);
        var runs = new List<TextRun>(1);
        var lineText = _lineText ??= new StringBuilder();
        var charGlyphs = _charGlyphs ??= new List<int>();
        lineText.Clear();
        charGlyphs.Clear();
        var runStart = 0;
        var runTextStart = 0;
        LayoutGlyph? previous = null;
        foreach (var piece in pieces)
        {
            foreach (var glyph in piece.Glyphs)
            {
                if (glyph.Glyph.Text == ZeroWidthSpace)
                {
                    // no space, and no ink: the gap it marks is already past it.
                    previous = glyph;
                    continue;
                }

                // a piece's first glyph always opens a new column, and a mark never opens one.
                var combining = IsCombiningMark(glyph);
                // Only a piece's first glyph that follows another glyph in the same direction is
                // forced. The first piece opens nothing, because previous is still null there.
                var forced = previous is not null && glyph.Direction == previous.Direction && pieces.Count > 1
                             && piece.Glyphs[0] == glyph;
                // A space appended here is not yet in any closed run, so when the style changes
                // just below, it closes out the run before it.
                if (previous is not null && !combining && NeedsSpace(previous, glyph, tolerance, forced))
                {
                    lineText.Append(' ');
                    charGlyphs.Add(-1);
                }

                // The glyphs.Count check keeps a style change from closing an empty run.
                if (previous is not null && !SameStyle(previous.Glyph, glyph.Glyph) && glyphs.Count > runStart)
                {
                    runs.Add(Run(lineText, runTextStart, glyphs, runStart));
                    runStart = glyphs.Count;
                }

                if (glyphs.Count == runStart)
                {
                    runTextStart = lineText.Length;
                }

                var expanded = ExpandLigatures(glyph.Glyph.Text);
                lineText.Append(expanded);
                for (var i = 0; i < expanded.Length; i++)
                {
                    charGlyphs.Add(glyphs.Count);
                }

                glyphs.Add(glyph.Glyph);
                if (!combining || previous is null)
                {
                    // a mark sets no spacing state of its own.
                    previous = glyph;
                }
            }
        }

        if (glyphs.Count > runStart)
        {
            // A single run covering every glyph takes the glyph list itself rather than a copied
            // slice.
            runs.Add(runStart == 0 ? new TextRun(lineText.ToString(runTextStart, lineText.Length - runTextStart), glyphs) : Run(lineText, runTextStart, glyphs, runStart));
        }

        // When one run spans the whole line, its text is reused instead of building the same
        // string twice.
        var lineString = runs.Count == 1 && runs[0].Text.Length == lineText.Length ? runs[0].Text : lineText.ToString();
        if (HasRightToLeft(lineString))
        {
            (lineText, charGlyphs, glyphs, runs) = FromOneReplacement(glyphs)
                ? ToReplacementOrder(lineText, charGlyphs, glyphs)
                : ToLogicalOrder(lineText, charGlyphs, glyphs, tie);
            lineString = lineText.ToString();
        }

        var text = lineString.Trim();
        // The map is sliced past the leading white-space so that each character of the trimmed
        // text keeps its glyph. An all-blank line yields an empty map.
        var leading = text.Length == 0 ? 0 : lineString.Length - lineString.TrimStart().Length;
        var line = new TextLine(text, glyphs, TrimRuns(runs), CollectionsMarshal.AsSpan(charGlyphs).Slice(leading, text.Length).ToArray());
        // A thread's buffers are dropped once they have grown past 65,536 characters, so one very
        // long line does not keep that memory alive.
        if (_lineText?.Capacity > MaxBufferedLine)
        {
            _lineText = null;
            _charGlyphs = null;
        }

        return line;
    }

    private static TextRun Run(StringBuilder lineText, int textStart, List<TextGlyph> glyphs, int glyphStart) =>
        new(lineText.ToString(textStart, lineText.Length - textStart), CollectionsMarshal.AsSpan(glyphs).Slice(glyphStart).ToArray());

    /// <summary>Builds a line laid out by <see cref="SplitAtGaps"/>, skipping where it carries its own spaces.</summary>
    public static TextLine BuildRow(LayoutLine line, double tolerance) =>
        line.Glyphs.Any(IsRightToLeftGlyph)
            ? Build(SplitAtGaps(line), tolerance)
            : Build([line], tolerance);

    /// <summary>
    /// Trims the white-space a page pads a line out with, dropping runs that hold nothing else.
    /// </summary>
    private static List<TextRun> TrimRuns(List<TextRun> runs)
    {
        // The loop repeats because dropping a run made only of white-space can leave the next run
        // starting with white-space too.
        while (runs.Count > 0)
        {
            var run = runs[0];
            var trimmed = run.Text.TrimStart();
            if (trimmed.Length == run.Text.Length)
            {
                break;
            }

            if (trimmed.Length == 0)
            {
                runs.RemoveAt(0);
            }
            else
            {
                runs[0] = new(trimmed, run.Glyphs);
            }
        }

        while (runs.Count > 0)
        {
            var run = runs[^1];
            var trimmed = run.Text.TrimEnd();
            if (trimmed.Length == run.Text.Length)
            {
                break;
            }

            if (trimmed.Length == 0)
            {
                runs.RemoveAt(runs.Count - 1);
            }
            else
            {
                runs[^1] = new(trimmed, run.Glyphs);
            }
        }

        return runs;
    }

    /// <summary>Assembles each piece of a split reading line, then lays the columns out in reading order.</summary>
    private static TextLine JoinPieces(IReadOnlyList<LayoutLine> pieces, double tolerance,
        TextDirection? tableDirection)
    {
        var (leftToRight, rightToLeft) = StrongLetters(pieces);
        // Directions stated by the glyphs come first, then the table's, then the letter count,
        // where a tie goes right-to-left.
        var direction = Stated(pieces.SelectMany(static p => p.Glyphs).Select(static g => g.Glyph)) ?? tableDirection
            ?? (rightToLeft >= leftToRight ? TextDirection.RightToLeft : TextDirection.LeftToRight);
        var columns = new List<TextLine>(pieces.Count);
        foreach (var piece in pieces)
        {
            // Each column is a single piece, so it never comes back here. It gets the line's
            // direction as its tie.
            columns.Add(Build([piece], tolerance, direction, tableDirection: null));
        }

        if (direction == TextDirection.RightToLeft)
        {
            // For right-to-left lines the rightmost column is read first.
            columns.Reverse();
        }

        var text = new StringBuilder();
        var glyphs = new List<TextGlyph>();
        var runs = new List<TextRun>();
        var charGlyphs = new List<int>();
        foreach (var piece in columns)
        {
            // An empty column adds no text, no separating space and none of its glyphs.
            if (piece.Text.Length == 0)
            {
                continue;
            }

            var pieceRuns = piece.Runs;
            var first = 0;
            if (text.Length > 0)
            {
                text.Append(' ');
                charGlyphs.Add(-1);
                if (runs.Count > 0)
                {
                    var last = runs[^1];
                    var glyphsOfLast = last.Glyphs;
                    // When the column before ends in the same style the next one starts with, the
                    // two runs become one joined by the space.
                    if (pieceRuns.Count > 0 && SameStyle(glyphsOfLast[glyphsOfLast.Count - 1], pieceRuns[0].Glyphs[0]))
                    {
                        runs[^1] = new(last.Text + " " + pieceRuns[0].Text, [.. last.Glyphs, .. pieceRuns[0].Glyphs]);
                        first = 1;
                    }
                    else
                    {
                        // the blank between the two columns takes the style of the column it ends.
                        runs[^1] = new(last.Text + " ", last.Glyphs);
                    }
                }
            }

            text.Append(piece.Text);
            foreach (var glyph in piece.CharacterGlyphs)
            {
                // Column glyph indices are moved past the glyphs already added. A character with
                // no glyph stays at -1.
                charGlyphs.Add(glyph < 0 ? -1 : glyph + glyphs.Count);
            }

            glyphs.AddRange(piece.Glyphs);
            for (var i = first; i < pieceRuns.Count; i++)
            {
                runs.Add(pieceRuns[i]);
            }
        }

        return new(text.ToString(), glyphs, runs, charGlyphs.ToArray());
    }

    /// <summary>True when any glyph of the piece stands a Right-to-Left letter.</summary>
    private static bool HasRightToLeft(LayoutLine piece) => piece.Glyphs.Any(IsRightToLeftGlyph);

    /// <summary>True when the line holds a right-to-left letter.</summary>
    private static bool HasRightToLeft(string line)
    {
        for (var i = 0; i < line.Length; i++)
        {
            // Characters below U+0590 are skipped without a lookup. Low surrogates are skipped
            // because their pair is read at its high half.
            if (line[i] >= HebrewFirst && !char.IsLowSurrogate(line[i])
                                       && IsRightToLeft(CodePointAt(line.AsSpan(), i)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The code point of the surrogate pair at the index, or the character itself.</summary>
    private static int CodePointAt(ReadOnlySpan<char> text, int index) =>
        char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1])
            ? char.ConvertToUtf32(text[index], text[index + 1])
            : text[index];

    /// <summary>True when the glyph is a combining mark that takes the letter in front of it.</summary>
    private static bool IsCombiningMark(LayoutGlyph glyph)
    {
        var text = glyph.Glyph.Text;
        // Only the first character is tested, and the cheap range check runs before the category
        // lookup.
        return text.Length > 0 && text[0] >= '\u0300'
                               && char.GetUnicodeCategory(text[0]) == System.Globalization.UnicodeCategory.NonSpacingMark;
    }

    private static bool IsRightToLeftGlyph(LayoutGlyph glyph)
    {
        var text = glyph.Glyph.Text;
        // Only the first code point of the glyph's text decides.
        return text.Length > 0 && text[0] >= '\u0590' && IsRightToLeft(CodePointAt(text.AsSpan(), 0));
    }

    /// <summary>True for a mark that combines with the preceding character while the printed line is put in logical order.</summary>
    private static bool IsNonSpacingMark(int codePoint) =>
        Rune.IsValid(codePoint) && Rune.GetUnicodeCategory(new Rune(codePoint)) == System.Globalization.UnicodeCategory.NonSpacingMark;

    private static bool IsRightToLeft(int codePoint) =>
        UnicodeProperties.GetBidiClass(codePoint) is BidiClass.R or BidiClass.AL;

    private static bool IsLeftToRight(int codePoint) =>
        UnicodeProperties.GetBidiClass(codePoint) is BidiClass.L;

    /// <summary>
    /// The direction most glyphs state, right-to-left on a tie, or null when none states one.
    /// </summary>
    private static TextDirection? Stated(IEnumerable<TextGlyph> glyphs)
    {
        var leftToRight = 0;
        var rightToLeft = 0;
        foreach (var glyph in glyphs)
        {
            leftToRight += glyph.BaseDirection == TextDirection.LeftToRight ? 1 : 0;
            rightToLeft += glyph.BaseDirection == TextDirection.RightToLeft ? 1 : 0;
        }

        return leftToRight + rightToLeft == 0
            ? null
            : rightToLeft >= leftToRight ? TextDirection.RightToLeft : TextDirection.LeftToRight;
    }

    /// <summary>
    /// Puts the characters of a line printed in visual order into logical order with the bidi algorithm,
    /// and maps each character back to the glyph it came from.
    /// </summary>
    private static (StringBuilder LineText, List<int> CharacterGlyph, List<TextGlyph> Glyphs, List<TextRun> Runs) ToLogicalOrder(
        StringBuilder lineText,
        List<int> charGlyphs,
        List<TextGlyph> glyphs,
        TextDirection tie)
    {
        var text = new char[lineText.Length];
        lineText.CopyTo(0, text, 0, text.Length);
        var map = charGlyphs.ToArray();

        var runStart = 0;
        var hebrew = 0;
        var latin = 0;
        // The extra pass at i == text.Length closes the last stretch. Low surrogates are skipped
        // so each pair is counted once.
        for (var i = 0; i <= text.Length; i++)
        {
            if (i < text.Length && !char.IsLowSurrogate(text[i]))
            {
                var codePoint = CodePointAt(text, i);
                if (IsRightToLeft(codePoint))
                {
                    hebrew++;
                }
                else if (IsLeftToRight(codePoint))
                {
                    latin++;
                }
            }

            // Characters that map to no glyph, such as inserted spaces, never extend a stretch.
            // Each one closes the stretch before it and stands alone.
            if (i < text.Length && map[i] == map[runStart] && map[i] >= 0)
            {
                continue;
            }

            // A glyph whose several characters start right-to-left is reversed in place, so the
            // reordering below, which reverses right-to-left stretches, gives its characters back
            // in their stored order.
            if (i - runStart > 1 && IsRightToLeft(CodePointAt(text, runStart)))
            {
                Array.Reverse(text, runStart, i - runStart);
                for (var j = runStart; j + 1 < i; j++)
                {
                    if (char.IsLowSurrogate(text[j]) && char.IsHighSurrogate(text[j + 1]))
                    {
                        // the high surrogate goes ahead of the low one the reversal just put behind it.
                        (text[j], text[j + 1]) = (text[j + 1], text[j]);
                    }
                }
            }

            runStart = i;
        }

        // bidi sees each combining mark where its letter leads, after it: the printed form holds it where
        // it is written, over the letter behind it, whose code point it carries in logical order.
        var logicalText = (char[])text.Clone();
        // The scan runs backwards so that in a stack of marks the later one is already a letter
        // when the earlier one copies it. This lets a whole chain take the level of the letter
        // behind it.
        for (var i = logicalText.Length - 1; i >= 0; i--)
        {
            if (char.IsLowSurrogate(logicalText[i]))
            {
                continue;
            }

            var size = char.IsHighSurrogate(logicalText[i]) && i + 1 < logicalText.Length && char.IsLowSurrogate(logicalText[i + 1])
                ? 2
                : 1;
            var leadIndex = i + size;
            if (leadIndex < logicalText.Length && IsNonSpacingMark(CodePointAt(logicalText, i))
                                               && IsRightToLeft(CodePointAt(logicalText, leadIndex)))
            {
                var leadSize = char.IsHighSurrogate(logicalText[leadIndex]) && leadIndex + 1 < logicalText.Length && char.IsLowSurrogate(logicalText[leadIndex + 1])
                    ? 2
                    : 1;
                if (size == leadSize)
                {
                    logicalText.AsSpan(leadIndex, size).CopyTo(logicalText.AsSpan(i, size));
                }
                else if (size == 1)
                {
                    logicalText[i] = HebrewAlef;
                }
                else
                {
                    AdlamAlif.CopyTo(logicalText.AsSpan(i, 2));
                }
            }
        }

        var stated = Stated(glyphs);
        // A direction stated by the glyphs wins over letter counts. Equal counts fall back to the
        // tie the caller passes.
        var direction = stated ?? (hebrew > latin ? TextDirection.RightToLeft : latin > hebrew ? TextDirection.LeftToRight : tie);
        var levels = new byte[logicalText.Length];
        var paragraphEmbedding = BidiAlgorithm.ResolveLevels(logicalText, levels, direction);
        var order = new int[logicalText.Length];
        BidiAlgorithm.GetVisualOrder(logicalText, levels, paragraphEmbedding, order);

        var sourceLine = new StringBuilder(text.Length);
        var sourceMap = new List<int>(text.Length);
        var remap = new int[glyphs.Count];
        Array.Fill(remap, -1);
        var sourceGlyphs = new List<TextGlyph>(glyphs.Count);
        // Glyphs are renumbered in the order their first character is reached, so the glyph list
        // follows the new text order.
        foreach (var index in order)
        {
            sourceLine.Append(text[index]);
            var glyphIndex = map[index];
            if (glyphIndex >= 0 && remap[glyphIndex] < 0)
            {
                remap[glyphIndex] = sourceGlyphs.Count;
                sourceGlyphs.Add(glyphs[glyphIndex]);
            }

            sourceMap.Add(glyphIndex < 0 ? -1 : remap[glyphIndex]);
        }

        // Glyphs that produced no character are kept and put at the end, so the glyph list never
        // loses one.
        for (var i = 0; i < glyphs.Count; i++)
        {
            if (remap[i] < 0)
            {
                sourceGlyphs.Add(glyphs[i]);
            }
        }

        return (sourceLine, sourceMap, sourceGlyphs, BuildRuns(sourceLine, sourceMap, sourceGlyphs));
    }

    /// <summary>
    /// True when every glyph of the line carries the same replacement, and that replacement is set.
    /// </summary>
    private static bool FromOneReplacement(List<TextGlyph> glyphs)
    {
        if (glyphs.Count == 0 || glyphs[0].Replacement is null)
        {
            return false;
        }

        foreach (var glyph in glyphs)
        {
            if (glyph.Replacement != glyphs[0].Replacement)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Orders the characters of the line by the logical index of the glyph each came from.
    /// </summary>
    private static (StringBuilder LineText, List<int> CharacterGlyph, List<TextGlyph> Glyphs, List<TextRun> Runs) ToReplacementOrder(
        StringBuilder lineText, List<int> charGlyphs, List<TextGlyph> glyphs)
    {
        var parts = new StringBuilder[glyphs.Count];
        // Only characters that came from a glyph are collected, so spaces inserted between glyphs
        // are left out of the reordered text.
        for (var i = 0; i < lineText.Length; i++)
        {
            var glyph = charGlyphs[i];
            if (glyph >= 0)
            {
                (parts[glyph] ??= new(2)).Append(lineText[i]);
            }
        }

        // OrderBy is stable, so glyphs with equal LogicalIndex keep their printed order.
        var order = Enumerable.Range(0, glyphs.Count).OrderBy(g => glyphs[g].LogicalIndex).ToArray();
        var text = new StringBuilder(lineText.Length);
        var map = new List<int>(lineText.Length);
        var sourceGlyphs = new List<TextGlyph>(glyphs.Count);
        foreach (var g in order)
        {
            var start = sourceGlyphs.Count;
            sourceGlyphs.Add(glyphs[g]);
            if (parts[g] is not { } part)
            {
                continue;
            }

            text.Append(part);
            for (var i = 0; i < part.Length; i++)
            {
                map.Add(start);
            }
        }

        return (text, map, sourceGlyphs, BuildRuns(text, map, sourceGlyphs));
    }

    /// <summary>Splits the text into runs of one style, each with the glyphs its characters came from, in order.</summary>
    private static List<TextRun> BuildRuns(StringBuilder text, List<int> map, List<TextGlyph> glyphs)
    {
        var runs = new List<TextRun>();
        var runText = new StringBuilder();
        var runGlyphs = new List<TextGlyph>();
        var runGlyphIndex = -1;
        for (var i = 0; i < text.Length; i++)
        {
            var glyphIndex = map[i];
            if (glyphIndex >= 0 && glyphIndex != runGlyphIndex)
            {
                // A character from a glyph already in the run adds no glyph, so a glyph with
                // several characters is listed once.
                if (runGlyphs.Count > 0 && !SameStyle(runGlyphs[runGlyphs.Count - 1], glyphs[glyphIndex]))
                {
                    runs.Add(new TextRun(runText.ToString(), runGlyphs.ToArray()));
                    runText.Clear();
                    runGlyphs.Clear();
                }

                runGlyphs.Add(glyphs[glyphIndex]);
                runGlyphIndex = glyphIndex;
            }

            if (glyphIndex >= 0 || runGlyphs.Count > 0)
            {
                // characters ahead of the first glyph belong to no run and are dropped.
                runText.Append(text[i]);
            }
        }

        if (runGlyphs.Count > 0)
        {
            runs.Add(new TextRun(runText.ToString(), runGlyphs.ToArray()));
        }

        return runs;
    }

    /// <summary>Spells a Latin ligature out as its letters; any other text is returned as it is.</summary>
    internal static string ExpandLigatures(string text)
    {
        // Only one-character text in U+FB00 to U+FB06 is expanded. U+FB05 and U+FB06 both fall to
        // the default.
        if (text.Length != 1 || text[0] < '\uFB00' || text[0] > '\uFB06')
        {
            return text;
        }

        return text[0] switch
        {
            '\uFB00' => "ff",
            '\uFB01' => "fi",
            '\uFB02' => "fl",
            '\uFB03' => "ffi",
            '\uFB04' => "ffl",
            _ => "st",
        };
    }

    /// <summary>True when the glyph's baseline lies within half a size of the line's.</summary>
    private static bool SameBaseline(LayoutLine line, LayoutGlyph glyph)
    {
        // The smaller of the two sizes, floored at 1, sets the allowed drift. A line of largest
        // size 12 takes a glyph of size 8 within 4 of its baseline.
        var size = Math.Max(1, Math.Min(line.MaxSize, glyph.Size));
        return Math.Abs(glyph.Baseline - line.Baseline) <= .5 * size;
    }

    /// <summary>Styles carry the glyph's resolved font, so a change in it opens a new run.</summary>
    private static bool SameStyle(TextGlyph a, TextGlyph b) =>
        ReferenceEquals(a.Font, b.Font) && Math.Abs(a.FontSize - b.FontSize) < .01 && a.Color == b.Color;

    /// <summary>Decides whether a space belongs between two glyphs; right-to-left pairs use the space width alone.</summary>
    private static bool NeedsSpace(LayoutGlyph previous, LayoutGlyph glyph, double tolerance, bool forced)
    {
        // White-space already printed in the document needs no space added on either side.
        if (previous.IsWhitespace || glyph.IsWhitespace)
        {
            return false;
        }

        if (forced)
        {
            return true;
        }

        var gap = glyph.U0 - previous.U1;
        // Without an encoded space width, a quarter of the size stands in.
        var space = previous.Glyph.SpaceWidth > 0 ? previous.Glyph.SpaceWidth : previous.Size * .25;
        if (IsRightToLeftGlyph(previous) && IsRightToLeftGlyph(glyph))
        {
            return gap > space * tolerance;
        }

        // For example, with a space width of 3 and a tolerance of 1, a two-letter glyph 10 wide
        // gives 5 per letter and a threshold of min(3, 1.5) = 1.5, so a gap of 2 gets a space.
        // Empty text or zero width falls back to the space width alone.
        var charWidth = previous.Glyph.Text.Length > 0 ? (previous.U1 - previous.U0) / previous.Glyph.Text.Length : space;
        var threshold = charWidth > 0 ? Math.Min(space * tolerance, charWidth * AverageCharTolerance) : space * tolerance;
        return gap > threshold;
    }
}
