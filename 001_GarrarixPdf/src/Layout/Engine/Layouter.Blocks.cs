using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Fonts;
namespace Garrarix.Pdf.Layout.Engine;

internal sealed partial class Layouter
{
    private (double Left, double Width) FindSlot(double height, double minimumWidth)
    {
        while (true)
        {
            Step();
            if (height > 0 && _y + height > _region.Bottom + Epsilon)
            {
                // On an empty page, or with a line taller than any page, leaving the page cannot
                // help. With breaking allowed this throws; without it the code falls through to
                // mark the overflow and place the line anyway.
                if (IsEmptyPage || TallerThanPage(height))
                {
                    if (_host.CanBreak) throw new LayoutOverflowException("A line of " + height.ToString("0.##") + " pt does not fit in the content area of an empty page (" + (_region.Bottom - _region.Top).ToString("0.##") + " pt). Use a smaller font or a master with more room.", Path);
                }
                if (_host.CanBreak)
                {
                    LeavePage();
                    continue;
                }
                MarkOverflow();
            }
            // A zero-height band is given a tiny height so that it still meets exclusions that
            // start at _y.
            var (left, width) = FreeInterval(_y, _y + Math.Max(height, 2e-6));
            if (width + Epsilon >= minimumWidth) return (left, width);
            var below = BelowExclusions(_y, _y + Math.Max(height, 2e-6));
            // No exclusion crosses the band, so the narrow slot is the best this page offers.
            if (below <= _y) return (left, width);       // nothing left to wrap around on this page
            _y = below;                                  // go below what narrows it
        }
    }

    /// <summary>
    /// The widest span the top to bottom band leaves free. Outside a split region this is the one run
    /// of columns; inside one it is the widest of the free intervals.
    /// </summary>
    private (double Left, double Width) FreeInterval(double top, double bottom)
    {
        if (!HasSplit(top, bottom))
        {
            var right = _region.Right - _rightInset;
            var left = Math.Min(_region.Left + _indent, right);
            foreach (var ex in _region.Exclusions)
            {
                if (!ex.OverlapsBand(top, bottom) || ex.Right <= left || ex.X >= right) continue;
                var wideOnLeft = ex.X - left;
                var wideOnRight = right - ex.Right;
                // Keeps only the wider side of an exclusion, and the left side wins a tie. In a
                // band from 0 to 100 with an exclusion from 30 to 50, the right side (50 wide)
                // beats the left side (30 wide), so left becomes 50.
                if (wideOnLeft >= wideOnRight) right = ex.X; else left = ex.Right;
            }
            return (left, Math.Max(0, right - left));
        }
        // Starts at width zero, so a band with no free run returns the left edge with width 0.
        var widest = (Left: Math.Min(_region.Left + _indent, _region.Right - _rightInset), Width: 0d);
        foreach (var interval in FreeIntervals(top, bottom)) if (interval.Width > widest.Width) widest = interval;
        return widest;
    }

    /// <summary>
    /// Whether a split area among the region's exclusions crosses the band.
    /// </summary>
    private bool HasSplit(double top, double bottom)
    {
        var splits = _region.Page.Page.SplitAreas;
        if (splits.Count == 0) return false;
        foreach (var exclusion in _region.Exclusions)
            if (exclusion.OverlapsBand(top, bottom) && splits.Contains(exclusion)) return true;
        return false;
    }

    /// <summary>
    /// The free intervals of the band. An exclusion that is a split area keeps the runs on both sides
    /// of it; any other keeps only the wider side.
    /// </summary>
    private List<(double Left, double Width)> FreeIntervals(double top, double bottom)
    {
        var right = _region.Right - _rightInset;
        var left = Math.Min(_region.Left + _indent, right);
        // The runs are held as (left, right) pairs until the end, where they become (left, width)
        // and any run no wider than Epsilon is dropped. A front or behind piece that an exclusion
        // covers entirely comes out empty this way.
        var intervals = new List<(double Left, double Width)> { (left, right) };
        var splits = _region.Page.Page.SplitAreas;
        foreach (var exclusion in _region.Exclusions)
        {
            if (!exclusion.OverlapsBand(top, bottom)) continue;
            var both = splits.Contains(exclusion);
            // Walked backwards so that the pieces inserted at i are not cut again by the same
            // exclusion; inserting the behind piece first and then the front piece keeps the runs
            // in left-to-right order.
            for (var i = intervals.Count - 1; i >= 0; i--)
            {
                var (iLeft, iRight) = intervals[i];
                if (exclusion.Right <= iLeft || exclusion.X >= iRight) continue;
                intervals.RemoveAt(i);
                var front = (iLeft, Math.Max(iLeft, exclusion.X));
                var behind = (Math.Min(iRight, exclusion.Right), iRight);
                if (both) { intervals.Insert(i, behind); intervals.Insert(i, front); }
                else intervals.Insert(i, front.Item2 - front.Item1 >= behind.Item2 - behind.Item1 ? front : behind);
            }
        }
        var slots = new List<(double Left, double Width)>(intervals.Count);
        foreach (var (runLeft, runRight) in intervals)
            if (runRight - runLeft > Epsilon) slots.Add((runLeft, runRight - runLeft));
        return slots;
    }

    /// <summary>
    /// Builds a dynamic node's content against the current page and lays it out.
    /// </summary>
    private void LayDynamic(DynamicNode node)
    {
        var built = ContentBuilder.Build(content =>
            node.Build(content, _region.Page.Info, _region.Page.Text.Fonts));
        _region.Page.Fields?.Structure.CheckDynamic(built);
        Run(built);
    }

    /// <summary>
    /// The slots a line can take in a band that a split area crosses, each at least the minimum width.
    /// Null where there is no split or no more than one slot is left.
    /// </summary>
    private List<(double Left, double Width)> LineSlots(double top, double bottom)
    {
        if (!HasSplit(top, bottom)) return null;
        var minimumWidth = MinimumWidth();
        var intervals = FreeIntervals(top, bottom);
        // A side narrower than the minimum width is dropped.
        var kept = 0;
        // Compacts the list in place, keeping order.
        for (var i = 0; i < intervals.Count; i++)
            if (intervals[i].Width + Epsilon >= minimumWidth) intervals[kept++] = intervals[i];
        intervals.RemoveRange(kept, intervals.Count - kept);
        return intervals.Count > 1 ? intervals : null;
    }

    private double BelowExclusions(double top, double bottom)
    {
        // Takes the nearest bottom among the crossing exclusions, so the next try starts just
        // below the first one to end, where the band may widen. Returns top when none crosses.
        var lowest = double.PositiveInfinity;
        foreach (var ex in _region.Exclusions)
        {
            // Tested against the region's full edges, not the indented ones.
            if (!ex.OverlapsBand(top, bottom) || ex.Right <= _region.Left || ex.X >= _region.Right) continue;
            lowest = Math.Min(lowest, ex.Bottom);
        }
        return double.IsPositiveInfinity(lowest) ? top : lowest;
    }

    /// <summary>
    /// The highest top of any exclusion that crosses the band, or the band's bottom where none does.
    /// </summary>
    private double AboveExclusions(double top, double bottom)
    {
        var result = bottom;
        foreach (var ex in _region.Exclusions)
        {
            if (!ex.OverlapsBand(top, bottom) || ex.Right <= _region.Left || ex.X >= _region.Right) continue;
            result = Math.Min(result, ex.Y);
        }
        return result;
    }

    /// <summary>
    /// How narrow the widest clear side is allowed to be before <see cref="FindSlot"/> looks below what
    /// narrows it: a quarter of the column's width.
    /// </summary>
    private double MinimumWidth() => Math.Max(0, _region.Width - _indent - _rightInset) / 4;

    /// <summary>Counts a layout step and stops a layout that does not make progress.</summary>
    private void Step()
    {
        // Bounds the retry loops in FindSlot and LayFloat, which move _y or the page on each pass.
        if (++_steps > MaxSteps) throw new LayoutOverflowException("The layout does not make progress.", Path);
    }

    /// <summary>
    /// Makes all child boxes consume one body region across the columns.  The next top-level block
    /// then continues below whichever child reached the longest column.
    /// </summary>
    private void LayColumns(ColumnsNode node)
    {
        // Consecutive ordinary children share one tentative column body so that keep-fit checks and
        // balancing can move all of them together.  A column-spanning child is its own full-width
        // barrier; earlier ordinary children are balanced before it and the next run starts afterward,
        // preventing unrelated blocks from lifting it across footnote or page reservations.
        var run = new List<Node>();
        // Runs one step past the last child so that a final run of ordinary children is flushed.
        for (var i = 0; i <= node.Children.Count; i++)
        {
            if (i < node.Children.Count && node.Children[i] is not SpanColumnsNode)
            {
                run.Add(node.Children[i]);
                continue;
            }
            if (run.Count > 0)
            {
                // A run that ends at a spanning child is always balanced, so the spanning child
                // starts below the shortest balanced body.
                LayColumnRun(node, run, node.Balance || i < node.Children.Count);
                run = new List<Node>();
            }
            if (i < node.Children.Count) Run(new[] { node.Children[i] });
        }
    }
    private void LayColumnRun(ColumnsNode node, List<Node> nodes, bool balance)
    {
        var width = Math.Max(0, _region.Width - _indent - _rightInset);
        var gap = node.GapIn(width, _style.Size);
        // For example, 300 pt wide with a 12 pt gap in 3 columns gives (300 − 24) / 3 = 92 pt per
        // column.
        var columnWidth = (width - gap * (node.Count - 1)) / node.Count;
        if (columnWidth <= Epsilon) throw new LayoutOverflowException(node.Count + " columns with a gap of " + gap.ToString("0.##") + " pt leave no width in " + width.ToString("0.##") + " pt. Use fewer columns or a smaller gap.", Path);
        var host = new ColumnHost(this, node, nodes, balance, columnWidth, gap);
        var engine = new Layouter(host, host.Begin(), _path, _style);
        // Set after construction because the inner engine needs the region that host.Begin()
        // returns.
        host.Inner = engine;
        for (var i = 0; i < nodes.Count; i++)
        {
            // Each child is laid separately, after a checkpoint with its index.
            host.Checkpoint(i);
            engine.Run(nodes, i, i + 1);
        }
        host.Finish();
    }

    /// <summary>
    /// Stretches a run of lines down to the bottom by opening extra leading after each line, in
    /// proportion to how many lines came before it. Nothing is spread on a grid, or where the gap is
    /// more than a quarter of the run's height.
    /// </summary>
    internal static void SpreadLines(List<Drawn> items, int start, double top, double end, double bottom, double gridStep = 0)
    {
        var extra = bottom - end;
        if (gridStep > 0 || extra <= Epsilon || !double.IsFinite(extra) || extra > (bottom - top) * MaxSpread) return;

        var lines = 0;
        for (var i = start; i < items.Count; i++)
            if (items[i] is TextLine) lines++;
        if (lines < 2) return;
        // Each line moves down by slant times the number of lines before it, so the last line
        // lands on the bottom. With 5 lines and 8 pt extra, slant is 2, and the lines move by 0,
        // 2, 4, 6 and 8.
        var slant = extra / (lines - 1);

        // Starts at −1 so that the first line gets index 0. Items before the first line, or after
        // the last one, are clamped into the range of line indices.
        var position = -1;
        for (var i = start; i < items.Count; i++)
        {
            var item = items[i];
            if (item is TextLine) position++;
            // A mark ahead of its line moves with the line that follows it.
            var span = item is HeadingMark or EntryMark ? position + 1 : position;
            var dy = Math.Clamp(span, 0, lines - 1) * slant;
            // The item is wrapped in a shifted Group instead of being edited, so items of any kind
            // can move.
            if (dy > Epsilon) items[i] = new Group(new[] { item }, 0, dy);
        }
    }

    private void LayFloat(FloatNode node)
    {
        double contentWidth, width, height, left, available;
        Measured measured;
        while (true)
        {
            Step();
            contentWidth = Math.Max(0, _region.Width - _indent - _rightInset);
            width = Math.Min(node.Width, contentWidth);
            measured = Measure(node.Children, width, double.PositiveInfinity, _region.Page, _path, null, _style, 0, true);
            height = measured.Height;
            if (_y + height > _region.Bottom + Epsilon)
            {
                if (_host.CanBreak && !IsEmptyPage && !TallerThanPage(height))
                {
                    LeavePage();
                    continue;
                }
                else if (_host.CanBreak && _host.IsWholeRegion) throw new LayoutOverflowException("This float is " + height.ToString("0.##") + " pt tall, taller than the content area of an empty page (" + (_region.Bottom - _region.Top).ToString("0.##") + " pt). Make it smaller.", Path);
                else if (!_host.CanBreak) MarkOverflow();
            }
            (left, available) = FreeInterval(_y, _y + Math.Max(height, 2e-6));
            // Inside this loop a float needs the full width it measured at, not the minimum width.
            if (available + Epsilon >= width) break;
            // Too narrow here: move below what narrows it, or set it across what there is.
            var below = BelowExclusions(_y, _y + Math.Max(height, 2e-6));
            // Moves only when that is a real gain, so the loop cannot stall at the same _y.
            if (below > _y + Epsilon) _y = below;
            else break;
        }
        var left0 = node.Side switch
        {
            Side.Left => left,
            Side.Center => left + Math.Max(0, (available - width) / 2),
            _ => Math.Max(left, left + available - width)
        };
        _region.Items.Add(new Group(measured.Items, left0, _y));
        Commit(measured);
        // The float's gap is resolved against the column's width, not the float's.
        Exclude(node, new Rect(left0, _y, width, height), node.GapIn(contentWidth, _style.Size));
        Occupied(_y + height);
        UsedWidth = Math.Max(UsedWidth, left0 - _region.Left + width);
    }

    /// <summary>
    /// Keeps other lines off a drawn float, per its shape and its <see cref="TextWrap"/>: the
    /// rectangle, the polygon's outline, or an ellipse inscribed in it, set out one band at a time.
    /// </summary>
    private void Exclude(FloatNode node, Rect area, double gap)
    {
        // A float on the left takes text on its right, a float on the right takes text on its
        // left, and a centred float takes text on both sides.
        var wrap = node.Side == Side.Left ? TextWrap.Right
                 : node.Side == Side.Right ? TextWrap.Left
                 : TextWrap.Both;
        foreach (var band in ShapeBands(area, node.Shape, node.Outline, gap, true))
            ExcludeBand(_region, band, area, wrap);
    }

    /// <summary>
    /// Excludes one band of a float. Text wrapping on one side only also loses the side between the
    /// band and the float's outer edge; text wrapping on both sides makes the band a split area.
    /// </summary>
    internal static void ExcludeBand(Region region, Rect band, Rect area, TextWrap wrap)
    {
        switch (wrap)
        {
            case TextWrap.Right:
            {
                // Widens the band back to the float's outer edge, so text cannot run into a notch
                // in the outline between the band and that edge.
                var left = Math.Min(area.X, band.X);
                region.Exclude(new Rect(left, band.Y, Math.Max(0, band.Right - left), band.Height));
                return;
            }
            case TextWrap.Left:
            {
                var right = Math.Max(area.Right, band.Right);
                region.Exclude(new Rect(band.X, band.Y, Math.Max(0, right - band.X), band.Height));
                return;
            }
            case TextWrap.Both:
                region.Exclude(band);
                // Registering the band as a split area makes FreeIntervals keep the runs on both
                // sides of it.
                region.Page.Page.SplitAreas.Add(band);
                return;
            default:
                region.Exclude(band);
                return;
        }
    }

    /// <summary>
    /// The shape's bands, each two points tall and as wide as the shape in its slice, padded by the
    /// gap on both sides. <paramref name="gapBelow"/> pads the bottom of a plain rectangle.
    /// </summary>
    internal static IEnumerable<Rect> ShapeBands(Rect area, FloatShape shape, IReadOnlyList<(double, double)> outline, double gap, bool gapBelow)
    {
        const double height = 2;
        // A polygon without an outline, or an empty box, falls back to a plain rectangle.
        if (area.Height <= 0 || area.Width <= 0 || shape == FloatShape.Rectangle || (shape == FloatShape.Polygon && outline is null))
        {
            yield return new Rect(area.X - gap, area.Y, area.Width + 2 * gap, area.Height + (gapBelow ? gap : 0));
            yield break;
        }
        if (shape == FloatShape.Polygon)
        {
            var points = Outlines.InBox(outline, area);
            for (var top = area.Y; top < area.Bottom - Epsilon; top += height)
            {
                var bottom = Math.Min(top + height, area.Bottom);
                // A slice the outline does not reach yields no band.
                if (Outlines.Hull(points, top, bottom) is var (lo, hi))
                    yield return new Rect(lo - gap, top, Math.Max(0, hi - lo + 2 * gap), bottom - top);
            }
            yield break;
        }
        // An ellipse inscribed in the box, stepped like the polygon so each band is the slice's widest.
        var semiWidth = area.Width / 2;
        var semiHeight = area.Height / 2;
        var (cx, cy) = (area.X + semiWidth, area.Y + semiHeight);
        for (var top = area.Y; top < area.Bottom - Epsilon; top += height)
        {
            var bottom = Math.Min(top + height, area.Bottom);
            // The ellipse is widest across the middle; a band cutting the middle spans the full
            // width, the others the width at their edge nearest the middle.
            var nearest = top <= cy && cy <= bottom ? 0 : Math.Min(Math.Abs(top - cy), Math.Abs(bottom - cy));
            // For a semi-height of 50 and a nearest edge 30 from the middle, this is semiWidth ×
            // √(1 − 0.36) = 0.8 × semiWidth.
            var halfWidth = semiWidth * Math.Sqrt(Math.Max(0, 1 - (nearest / semiHeight) * (nearest / semiHeight)));
            yield return new Rect(cx - halfWidth - gap, top, 2 * halfWidth + 2 * gap, bottom - top);
        }
    }

    private void Occupied(double bottom)
    {
        // Reaching content resets the page-skip count and marks the region as no longer at its
        // top.
        _floatBottom = Math.Max(_floatBottom, bottom);
        _atTop = false;
        _skippedPages = 0;
        foreach (var state in _containers) { state.HasContent = true; state.Bottom = Math.Max(state.Bottom, bottom); }
    }

    private void LayFirstFit(FirstFitNode node)
    {
        PlaceBlock(delegate(double width)
        {
            Measured measured = null;
            foreach (var children in node.Choices)
            {
                measured = Measure(children, width, double.PositiveInfinity, _region.Page, _path, null, _style, 0, true);
                // Takes the first choice that fits the height. If none fits, the last choice is
                // used, and the block grows to its height.
                if (measured.Height <= node.Height + Epsilon) break;
            }
            return (Math.Max(node.Height, measured.Height), width, measured);
        }, delegate(Rect slot, Measured measured)
        {
            var extra = Math.Max(0, node.Height - measured.Height);
            var dy = node.Align == VerticalAlign.Bottom ? extra : node.Align == VerticalAlign.Middle ? extra / 2 : 0;
            _region.Items.Add(new Group(measured.Items, slot.X, slot.Y + dy));
            Commit(measured);
        }, null);
    }

    private void LayRotate(RotateNode node)
    {
        var degrees = node.Degrees;
        var (sin, cos) = RotationMath.SinCos(degrees);
        // Near a quarter turn, the content's width runs down the page, so by default it is
        // measured against the region's height, or the placement box where that height is not
        // finite.
        var vertical = Math.Abs(sin) > Math.Abs(cos) + Epsilon;
        var columnWidth = Math.Max(0, _region.Width - _indent - _rightInset);
        var width = node.Width ?? (vertical ? (double.IsFinite(_region.Bottom - _region.Top) ? _region.Bottom - _region.Top : _region.Page.PlacementBox.Height) : columnWidth);
        var measured = Measure(node.Children, width, double.PositiveInfinity, _region.Page, _path, null, _style, 0, true);
        if (node.Width is null && measured.UsedWidth + Epsilon < width)
        {
            width = measured.UsedWidth;
            measured = Measure(node.Children, width, double.PositiveInfinity, _region.Page, _path, null, _style, 0, true);
        }
        var (boxWidth, boxHeight) = RotationMath.Bounds(width, measured.Height, degrees);
        // Scales the width by the overshoot and measures again, up to eight times, since
        // rewrapping changes the height and so the bounds. A 500 pt box in a 400 pt column scales
        // the width by 0.8.
        for (var i = 0; i < 8 && node.Width is null && !vertical && boxWidth > columnWidth + Epsilon && columnWidth > 0; i++)
        {
            width *= columnWidth / boxWidth;
            measured = Measure(node.Children, width, double.PositiveInfinity, _region.Page, _path, null, _style, 0, true);
            (boxWidth, boxHeight) = RotationMath.Bounds(width, measured.Height, degrees);
        }
        if (boxWidth > columnWidth + Epsilon) throw new LayoutOverflowException("Turned by " + degrees.ToString("0.##") + "°, this content is " + boxWidth.ToString("0.##") + " pt wide, but the column has " + columnWidth.ToString("0.##") + " pt. Give Rotate a smaller width:, or make the content smaller.", Path);
        PlaceBlock(_ => (boxHeight, boxWidth, measured), delegate(Rect rect, Measured inner)
        {
            var (adjustX, adjustY) = RotationMath.Offset(width, inner.Height, degrees, rect.X, rect.Y);
            _region.Items.Add(new Group(inner.Items, adjustX, adjustY) { Rotation = degrees });
            Commit(inner);
        }, null);
    }

    private void LayDropCap(DropCapNode node)
    {
        var text = _region.Page.Text;
        var def = text.Styles.Resolve(node.Style, Path);
        var style = _style.Apply(def);
        def = Relative(def, style.Size);
        var cap = style.Apply(text.Styles.Resolve(node.CapStyle, Path));
        var natural = style.Size * style.LineHeight;
        // The offset from a line's top to its baseline. It places the capital's baseline on the
        // baseline of the last line it spans.
        var descent = Typesetter.EmptyLine(style).Ascent;
        var baseCap = Typesetter.CapHeight(style) * style.Size / 1000;
        // Sizes the capital so that its cap height reaches from the cap top of the first line to
        // the baseline of the last line it spans. With 3 lines at 10 pt and a line height of 1.2,
        // natural is 12. A cap height of 700 gives baseCap 7, and size = (2 × 12 + 7) / 0.7 ≈ 44.3
        // pt.
        var size = ((node.Lines - 1) * natural + baseCap) / (Typesetter.CapHeight(cap) / 1000);
        var run = cap.Embedded is null
            ? new TextRun(0, TextSetter.Showable(node.Cap,cap.Font), cap.Font, size, cap.Color, default, PdfStandardFontMetrics.For(cap.Font).MeasureText(TextSetter.Showable(node.Cap,cap.Font).AsSpan(), size), false, false)
            : Typesetter.Run(node.Cap, cap with { Size = size, Underline = false, Strike = false, LetterSpacing = 0 }, 0);
        var capWidth = run.Width;
        AddSpace(def.SpaceBefore ?? 0);

        // On a grid, each line takes a whole number of grid steps.
        var lineTop = natural;
        if (_region.GridStep > 0)
        {
            // Rounds the line's advance up to a whole number of grid steps. Epsilon keeps an exact
            // multiple from rounding up a step. The capital is then resized to the new spacing.
            lineTop = Math.Ceiling(natural / _region.GridStep - Epsilon) * _region.GridStep;
            size = ((node.Lines - 1) * lineTop + baseCap) / (Typesetter.CapHeight(cap) / 1000);
            run = Resize(run, cap, size, node.Cap);
            capWidth = run.Width;
            SnapToGrid(descent);
        }

        var blockHeight = (node.Lines - 1) * lineTop + natural;
        // The capital needs a slot at least as wide as itself and the minimum width.
        var slot = FindSlot(blockHeight, Math.Max(MinimumWidth(), capWidth));
        var capLeft = slot.Left;
        // Snapped again because FindSlot may have moved _y below an exclusion.
        if (_region.GridStep > 0) SnapToGrid(descent);
        var capTop = _y;
        var region = _region;
        var capIndex = region.Items.Count;
        // The capital starts with empty ActualText so that it is not spoken on its own as well as
        // with the paragraph's first line.
        region.Items.Add(new TextLine(capLeft, capTop + (node.Lines - 1) * lineTop + descent, new[] { run }, capWidth) { ActualText = string.Empty });
        region.Exclude(new Rect(capLeft, capTop, capWidth + style.Size * DropCapGap, blockHeight));
        Occupied(capTop + blockHeight);
        UsedWidth = Math.Max(UsedWidth, capLeft - region.Left + capWidth);

        // The paragraph beside the capital. Its first line speaks the capital with its own text;
        // where there is no such line, the capital speaks for itself.
        _noIndent = true;
        // Reset in finally so that a failure in the paragraph does not leave later text
        // unindented.
        try { LayText(node.Paragraph); } finally { _noIndent = false; }

        // The first text line after the capital speaks the capital followed by its own text. If
        // the paragraph produced no line, the capital is rebuilt without ActualText, keeping its
        // Tag, so that its own glyphs are read.
        for (var i = capIndex + 1; i < region.Items.Count; i++)
            if (region.Items[i] is TextLine line)
            {
                region.Items[i] = new TextLine(line.X, line.Baseline, line.Runs, line.Width) { Tag = line.Tag, ActualText = node.Cap + line.Text, Areas = line.Areas };
                return;
            }
        var first = (TextLine)region.Items[capIndex];
        region.Items[capIndex] = new TextLine(first.X, first.Baseline, first.Runs, first.Width) { Tag = first.Tag };
    }

    /// <summary>
    /// Sets the capital's run again at a new size.
    /// </summary>
    private static TextRun Resize(TextRun run, TextStyle capStyle, double size, string cap)
    {
        if (capStyle.Embedded is not null)
            return Typesetter.Run(cap, capStyle with { Size = size, Underline = false, Strike = false, LetterSpacing = 0 }, 0);
        return run with { Size = size, Width = PdfStandardFontMetrics.For(run.Font).MeasureText(run.Text.AsSpan(), size) };
    }

    /// <summary>
    /// Lays out a shape placed as an ordinary block, its text measured inside its outline.
    /// </summary>
    private void LayShape(ShapeNode node)
    {
        // Resolved against the measure available here.
        node = node.Resolve(Math.Max(0, _region.Width - _indent - _rightInset), _style.Size);
        PlaceBlock<(Measured Measure, double Shift)>(delegate (double width)
        {
            var measured = MeasureInShape(node, width);
            return (node.Height, width, measured);
        }, delegate (Rect rect, (Measured Measure, double Shift) placed)
        {
            _region.Items.Add(new Group(placed.Measure.Items, rect.X, rect.Y + placed.Shift));
            Commit(placed.Measure);
        }, placed => placed.Measure.Items);
    }

    /// <summary>
    /// Measures a shape's children inside its outline, moving them down until the room above and
    /// below them is about even. Fails where even the first try does not fit.
    /// </summary>
    private (Measured Measure, double Shift) MeasureInShape(ShapeNode node, double width)
    {
        var bands = Outlines.OutsideShape(node, width, node.Height);
        (Measured Measure, double Shift)? best = null;
        var shift = 0d;
        for (var attempt = 0; attempt < 4; attempt++)
        {
            var offset = shift;
            // The bands are raised by the shift because the content is drawn that far lower inside
            // the shape.
            var moved = bands.Select(r => r.Offset(0, -offset)).ToList();
            var measured = Measure(node.Children, width, node.Height - shift, _region.Page, _path, moved, _style, 0, true);
            // A try that no longer fits ends the search, and the last fitting try is kept. If the
            // first try fails, nothing fits and the method throws.
            if (measured.Overflowed) break;
            best = (measured, shift);
            var top = shift + FirstContentTop(measured.Items);
            // Half the difference between the room below the content and the room above its first
            // text. With a height of 100, a measured height of 60 and text starting 10 down at
            // shift 0, the correction is (100 − 60 − 10) / 2 = 15.
            var correction = (node.Height - shift - measured.Height - top) / 2;
            // Stops once the two sides are within half a point. At most four tries are made, and
            // the shift never goes below zero.
            if (Math.Abs(correction) < 0.5) break;
            shift = Math.Max(0, shift + correction);
        }
        if (best is null) throw new LayoutOverflowException("The text does not fit inside this " + node.Kind + " of " + width.ToString("0.##") + " × " + node.Height.ToString("0.##") + " pt. Make the text shorter or smaller, the shape bigger, or its padding smaller.", Path);
        return best.Value;
    }

    /// <summary>The top of the first text drawn among the items, or zero where there is none.</summary>
    private static double FirstContentTop(IReadOnlyList<Drawn> items)
    {
        var top = double.PositiveInfinity;
        foreach (var item in items)
        {
            if (item is TextLine line) top = Math.Min(top, line.Baseline - line.Size);
            else if (item is Group group) top = Math.Min(top, group.Dy + FirstContentTop(group.Items));
        }
        // Uses baseline minus size as the top of a line. Items with no text give 0, and the result
        // is never negative.
        return double.IsFinite(top) ? Math.Max(0, top) : 0;
    }

    /// <summary>
    /// Lays out a backdrop: the content is measured at the width available less the padding on
    /// each side, and the backdrop painted in behind it.
    /// </summary>
    private void LayBackdrop(BackdropNode node)
    {
        node = node.Resolve(Math.Max(0, _region.Width - _indent - _rightInset), _style.Size);
        var pad = node.Padding;
        PlaceBlock(delegate (double width)
        {
            // Padding is taken off both sides of the width here and added to both ends of the
            // height.
            var inner = Math.Max(0, width - 2 * pad);
            var panel = Measure(node.Children, inner, double.PositiveInfinity, _region.Page, _path, null, _style, 0, true);
            return (panel.Height + 2 * pad, width, panel);
        }, delegate (Rect slot, Measured measured)
        {
            var group = new Group(measured.Items, slot.X + pad, slot.Y + pad);
            if (node.Kind != TextBackdrop.None)
            {
                // Added before the group so that the paint lies behind the content.
                _region.Items.Add(new BackdropPaint(slot, node, group) { Tag = TagScope.Decoration });
            }
            _region.Items.Add(group);
            Commit(measured);
        }, null);
    }

    private void LayEndnotes(EndnotesNode node)
    {
        var structure = _region.Page.Fields?.Structure;
        if (structure is null) return;
        var endnotes = structure.Endnotes(node);
        // No endnotes means no title either.
        if (endnotes.Count == 0) return;
        if (node.Title is { } title) Run(ContentBuilder.Build(c => c.Heading(node.Level, title)));
        // Each endnote is tagged under the current scope, unless that scope is an artifact.
        StructNode parent = TagScope.Current is { IsArtifact: false } indices ? indices : null;
        foreach (var e in endnotes)
        {
            var number = structure.EndnoteNumber(e).ToString(System.Globalization.CultureInfo.InvariantCulture);
            var paragraph = new TextNode(new TextSpan[] { new(number) { IsNoteLabel = true }, new ("  " + (e.Text ?? "")) }, new StyleRequest(null, "endnote", StyleProps.None), "Text");
            using var here = parent is { } ? TagScope.Enter(Endnote(parent, e)) : default;
            Run(new[] { paragraph });
        }
    }

    private static StructNode Endnote(StructNode here, FieldSpec note)
    {
        var index = here.Index;
        var node = index?.FindNote(note);
        // An entry already registered for this note is reused; otherwise one is made under the
        // note's owner, or here, and registered.
        if (node is null)
        {
            node = (index?.NoteOwner(note) ?? here).Child(new ReferenceKey(note), "FENote");
            index?.RegisterNote(note, node);
        }
        // An existing note type is kept.
        node.NoteType ??= "Endnote";
        return node;
    }

    private void LayToc(TocNode toc)
    {
        var structure = _region.Page.Fields?.Structure;
        if (structure is null) return;
        var spec = toc.Spec;
        var nodes = new List<Node>();
        var heading = spec.Title ?? CaptionLabels.ListTitle(spec.Kind, spec.Caption, _style.Lang);
        if (heading.Length > 0) nodes.Add(new TextNode(new[] { new TextSpan(heading) }, new StyleRequest("toc-title"), "Text"));

        if (spec.Kind == TocKind.Index)
        {
            var stores = _region.Page.Fields?.Previous;
            AddIndex(structure, stores, spec, nodes);
            Run(nodes);
            return;
        }
        var entries = structure.ListEntries(toc);
        AddEntries(entries, spec, nodes);
        Run(nodes);
    }

    private void AddEntries(IReadOnlyList<StructureEntry> entries, TocSpec spec, List<Node> nodes)
    {
        StyleRequest StyleOf(StructureEntry e) => new(e.Kind == EntryKind.Caption ? "lof" : "toc" + e.Level.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (entries.Count == 0) return;
        var text = _region.Page.Text;
        var markers = new double[8];
        foreach (var e in entries)
            if (e.ListNumber.Length > 0)
            {
                var style = _style.Apply(text.Styles.Resolve(StyleOf(e), Path));
                // Each level's marker column is its widest list number plus 6 pt. The arrays hold
                // levels 0 to 7.
                markers[e.Level] = Math.Max(markers[e.Level], Typesetter.Line(e.ListNumber, style).Width + 6);
            }
        // Indented relative to the shallowest level present, so a listing that starts
        // partway down the hierarchy (numbering from 2, or captions alone) does not
        // open with a gap on its left; a marker wider than one step grows its own
        // step rather than running into the entry beside it.
        var shallowest = entries.Min(e => e.Level);
        var offsets = new double[8];
        // For example, with a shallowest level of 1 and no markers at level 1, level 2 sits
        // LevelIndent in; a 30 pt marker at level 2 puts level 3 another 30 in. Levels above the
        // shallowest stay at 0.
        for (var level = shallowest + 1; level <= 7; level++) offsets[level] = offsets[level - 1] + (markers[level - 1] > 0 ? markers[level - 1] : LevelIndent);

        foreach (var e in entries)
        {
            // The span carries no text; its field is a PageOfEntry bound to this entry.
            var number = new TextSpan(string.Empty, field: new FieldSpec(FieldKind.PageOfEntry, $"PageOf('{Node.Excerpt(e.TocTitle)}')") { Entry = e });
            // Captions are never indented.
            nodes.Add(new LeaderNode(e.ListNumber, new[] { new TextSpan(e.TocTitle) }, number, StyleOf(e), e.Kind == EntryKind.Caption ? 0 : offsets[e.Level], markers[e.Level], spec.Leaders, spec.Links ? e : null) { Entry = e });
        }
    }
}
