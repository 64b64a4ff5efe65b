using Garrarix.Pdf.Content;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

internal sealed partial class Layouter
{
    private void TakeNotes(List<FieldSpec> notes, NotePlan plan)
    {
        var page = _region.Page.Page;
        // Raising the bottom keeps every later line and block on this region clear of the reserved
        // room.
        _region.Bottom -= plan.Room;
        foreach (var note in notes)
        {
            page.ReservedNotes.Add(note);
        }
        if (plan.Split is { } split)
        {
            page.NoteContinues = split;
        }
        if (plan.Deferred is { Count: > 0 } deferred)
        {
            // New deferred notes go after those already waiting, so their order holds.
            page.NotesDeferred = page.NotesDeferred is null ? [.. deferred] : [.. page.NotesDeferred, .. deferred];
        }
    }

    // Breaks a hard line into lines and places them one by one, moving to the next region
    // where the widow and orphan rules or the notes ask for it.
    private void LayLines(HardLine line, TextStyle paragraph, bool justify)
    {
        // A nominal line height used to probe slots and plan widths: size 10 at a line height of
        // 1.2 gives 12. Placed lines use their composed height.
        double height = paragraph.Size * paragraph.LineHeight;
        int first = 0;
        double? forced = null;
        while (first < line.Fragments.Count)
        {
            Step();
            LineIndent();
            double width = FindSlot(height, MinimumWidth()).Width;
            var available = LineSlots(_y, _y + height);
            if (available is not null)
            {
                // Within a band of slots the line takes the current slot; otherwise the
                // first one.
                var slot = Math.Abs(_slotY - _y) <= Epsilon && ReferenceEquals(_slotRegion, _region) ? _slot : 0;
                width = available[Math.Min(slot, available.Count - 1)].Width;
            }
            // A width forced by the previous pass overrides the probed one for the first line.
            var lines = PlanWidths(forced ?? width, height, line.Fragments.Count - first);
            var plans = Typesetter.Break(line, first, lines, justify);
            bool moved = false;
            for (int i = 0; i < plans.Count; i++)
            {
                var plan = plans[i];
                var composed = Typesetter.Compose(line, plan, justify);
                LineIndent();
                var (x, gap) = FindLineSlot(composed.Height, composed.Baseline);
                double available2 = lines[Math.Min(i, lines.Length - 1)];
                // The composed line landed in a slot whose width differs from the one it was
                // broken for, so breaking restarts at this line with that gap. The budget is
                // dropped because the line count on this region changes.
                if (Math.Abs(gap - available2) > Epsilon
                    // A first line already broken at its slot's width is kept.
                    && (i != 0 || forced is null))
                {
                    forced = gap;
                    first = plan.First;
                    moved = true;
                    _budgetRegion = null;
                    break;
                }
                // The last line allowed by the line limit is truncated when more text follows, in
                // this hard line or in later ones. With a limit of 3 this is the line laid when
                // two are already down.
                bool cut = (_maxLines is { } max1 && _paragraphLines == max1 - 1 && (plan.Last < line.Fragments.Count - 1 || _moreLines));
                // int.MaxValue leaves lineEnd as it is when nothing is truncated.
                int keep = int.MaxValue;
                if (cut)
                {
                    composed = Typesetter.Truncate(line, plan, gap, out keep);
                }
                // Checked before the notes, so a line the widow and orphan rules hold back
                // reserves nothing.
                if (!MayPlaceLine(plans, i, paragraph))
                {
                    LeavePage();
                    forced = null;
                    first = plan.First;
                    moved = true;
                    break;
                }
                var end = line.Fragments[plan.Last];
                // At the end of a hard line the end position reaches one past SpaceEnd; a
                // truncated line ends no later than the text it kept.
                int lineEnd = end.After == FragmentBreak.End ? end.SpaceEnd + 1 : end.SpaceEnd;
                lineEnd = Math.Min(lineEnd, keep);
                var pending = _host.ReservesNotes ? PendingNotes(lineEnd) : null;
                NotePlan reservation = default;
                if (pending is not null)
                {
                    // Notes are planned against the bottom of this line. If they do not fit with
                    // it, the line and the rest of the paragraph move to the next page, starting
                    // again from this line.
                    if (PlanNotes(pending, _y + composed.Height) is { } taken)
                    {
                        reservation = taken;
                    }
                    else
                    {
                        LeavePage();
                        forced = null;
                        first = plan.First;
                        moved = true;
                        break;
                    }
                }
                // Once a line is placed, the next one takes its own slot's width.
                forced = null;
                double left = Offset(line, paragraph, composed, cut || end.After == FragmentBreak.End, gap);
                // The heading and entry marks go on the first line placed, then are cleared so
                // they are added once.
                var head = _heading;
                if (head is not null)
                {
                    string prefix = _entry?.Prefix ?? "";
                    _region.Items.Add(new HeadingMark(head.HeadingLevel, _headingTitle ?? prefix + head.PlainText,
                        x, _y));
                    _heading = null;
                }
                var owner = _entry;
                if (owner is not null)
                {
                    _region.Items.Add(new EntryMark(owner, x, _y));
                    _entry = null;
                }
                if (pending is not null)
                {
                    TakeNotes(pending, reservation);
                }
                // A truncated line is not justified.
                PlaceInlineMarks(line, plan, justify && !cut, lineEnd, x + left, composed);
                PlaceMarkers(lineEnd);
                _region.Items.Add(new TextLine(x + left, _y + composed.Baseline, composed.Runs, composed.Width)
                {
                    ActualText = composed.ActualText,
                    Areas = _lineAreas,
                });
                _lineAreas = null;
                UsedWidth = Math.Max(UsedWidth, x - _region.Left + composed.Ink);
                AdvanceLine(composed.Height);
                Placed();
                _paragraphLines++;
                _keptEnd = lineEnd;
                CountRegionLine();
                first = plan.Last + 1;
                Step();
                // The line limit is reached: the rest of this hard line is dropped.
                if (_maxLines is { } max2 && _paragraphLines >= max2)
                {
                    first = line.Fragments.Count;
                    break;
                }
            }
            // A pass that neither placed all fragments nor moved would restart at the same
            // fragment with the same input, so it stops here instead.
            if (!moved && first < line.Fragments.Count)
            {
                throw new InvalidOperationException("The line breaker stopped before the end of the paragraph.");
            }
        }
    }

    // How many lines of this paragraph were laid on the current region.
    private void CountRegionLine()
    {
        // The count starts again on each new region.
        if (!ReferenceEquals(_linesRegion, _region))
        {
            _linesRegion = _region;
            _regionLines = 0;
        }
        _regionLines++;
        if (_lineBudget is > 0 && ReferenceEquals(_budgetRegion, _region))
        {
            // Only the region the budget was worked out for spends it; null stays null, meaning no
            // limit.
            _lineBudget = _lineBudget is { } budget ? budget - 1 : null;
        }
    }

    // Applies the first-line and rest-of-paragraph indent to the next line.
    private void LineIndent()
    {
        // With no paragraph indents _indent is left as it is.
        if (_firstIndent != 0 || _restIndent != 0)
        {
            _indent = _baseIndent + (_paragraphLines == 0 ? _firstIndent : _restIndent);
        }
    }

    // The lines of this paragraph already laid on the current region.
    private int RegionLines => ReferenceEquals(_linesRegion, _region) ? _regionLines : 0;

    // Whether the next line may go on this region under the paragraph's widow and orphan
    // rules. The budget is worked out once per region.
    private bool MayPlaceLine(List<LinePlan> plans, int k, TextStyle paragraph)
    {
        // Without a break, or with both rules at one line or less, nothing restricts the line.
        if (!_host.CanBreak || (paragraph.Orphans <= 1 && paragraph.Widows <= 1))
        {
            return true;
        }
        if (!ReferenceEquals(_budgetRegion, _region))
        {
            _budgetRegion = _region;
            _lineBudget = LineBudget(plans, k, paragraph);
        }
        // A null budget means no limit; 0 forbids any further line here.
        return _lineBudget != 0;
    }

    private int? LineBudget(List<LinePlan>? plans, int k, TextStyle paragraph)
    {
        int fit = 0;
        int placed = 0;
        bool overflowed = false;
        double top = _y;
        var rest = RestLines(plans, k, paragraph);
        if (_maxLines is { } max)
        {
            // Lines beyond the paragraph's line limit are never laid, so they do not count.
            rest = rest.Take(Math.Max(0, max - _paragraphLines));
        }
        foreach (var (height, baseline, kept) in rest)
        {
            fit++;
            if (!overflowed)
            {
                // Empty lines are not moved to the grid or around exclusions.
                double at = kept ? top : LineTop(top, height, baseline);
                if (at + height > _region.Bottom + Epsilon)
                {
                    overflowed = true;
                }
                else
                {
                    top = at + height;
                    placed++;
                }
            }
            // Once a line has overflowed, lines are counted only until Widows of them lie past the
            // fit, which is enough to know how many must move; the lazy sequence then stops
            // breaking later hard lines.
            if (overflowed && fit >= placed + paragraph.Widows)
            {
                break;
            }
        }
        if (placed >= fit)
        {
            // The rest of the paragraph fits, so there is no limit.
            return null;
        }
        int existing = RegionLines;
        bool alone = _paragraphLines == existing;
        // Leaves at least Widows lines for the next region. With Widows 2 and six lines left of
        // which five fit, fit is 6 and placed is 5, so keep is min(5, 4) = 4: four lines here and
        // two on the next region.
        int keep = Math.Min(placed, fit - paragraph.Widows);
        // The paragraph started on this region and would leave fewer than Orphans lines here.
        if (alone && existing + keep < paragraph.Orphans)
        {
            // Too few lines would start the paragraph here: an empty region takes them
            // anyway, a used one takes none.
            if (existing == 0)
            {
                // On an empty page moving would not help, so the lines stay (no limit); on a used
                // one a budget of 0 sends the whole start on.
                return IsEmptyPage ? null : 0;
            }
            return keep < 1 ? null : keep;
        }
        return keep < 1 ? null : keep;
    }

    private IEnumerable<(double Height, double Baseline, bool)> RestLines(List<LinePlan>? plans, int k, TextStyle paragraph)
    {
        var lines = _hardLines!;
        var line = lines[_hardIndex];
        // A null plan list stands for an empty current hard line.
        if (plans is null)
        {
            var empty = Typesetter.EmptyLine(paragraph);
            yield return (empty.Height, empty.Ascent, true);
        }
        else
        {
            for (int i = k; i < plans.Count; i++)
            {
                var (height, baseline) = Typesetter.Measure(line, plans[i]);
                yield return (height, baseline, false);
            }
        }
        double[]? width = null;
        for (int h = _hardIndex + 1; h < lines.Count; h++)
        {
            var next = lines[h];
            if (next.Fragments.Count == 0)
            {
                var empty = Typesetter.EmptyLine(paragraph);
                yield return (empty.Height, empty.Ascent, true);
                continue;
            }
            // Later hard lines are broken at the rest-of-paragraph width.
            width ??= [Math.Max(0, _region.Width - _baseIndent - _restIndent - _rightInset)];
            // This is an iterator, so later hard lines are only broken when the caller asks for
            // more lines.
            foreach (var plan in Typesetter.Break(next, 0, width, _justify))
            {
                var (height, baseline) = Typesetter.Measure(next, plan);
                yield return (height, baseline, false);
            }
        }
    }

    // The slot for the next line: the grid slot, or within a band of several slots the
    // current one.
    private (double X, double Width) FindLineSlot(double height, double baseline)
    {
        var onGrid = FindGridSlot(height, baseline);
        _slotCount = 1;
        // A zero-height line still probes an interval of 2 * Epsilon.
        var slots = LineSlots(_y, _y + Math.Max(height, 2 * Epsilon));
        if (slots is null)
        {
            _slotY = double.NaN;
            return onGrid;
        }
        // A different region or height starts a new band, with its bottom at the current top.
        if (!ReferenceEquals(_slotRegion, _region) || double.IsNaN(_slotY) || Math.Abs(_slotY - _y) > Epsilon)
        {
            _slotRegion = _region;
            _slotY = _y;
            _slot = 0;
            _bandBottom = _y;
        }
        _slotCount = slots.Count;
        return slots[Math.Min(_slot, slots.Count - 1)];
    }

    // The one-column slot, moving down as the point changes. When the baseline moves to
    // the grid that can reach another exclusion, so the search is taken again while the
    // top edge keeps moving.
    private (double X, double Width) FindGridSlot(double height, double baseline)
    {
        if (_region.GridStep <= 0)
        {
            return FindSlot(height, MinimumWidth());
        }
        for (int pass = 0; ; pass++)
        {
            SnapToGrid(baseline);
            var before = _region;
            double y = _y;
            var slot = FindSlot(height, MinimumWidth());
            // Stops once neither the region nor the top moved, or after the third pass.
            if (pass >= 2 || (ReferenceEquals(before, _region) && Math.Abs(y - _y) <= Epsilon))
            {
                return slot;
            }
        }
    }

    // Down by a line's height, letting a run of equal lines share the same top edge. A
    // line that dropped lower, for an exclusion it reached down onto the grid, makes the
    // band taller for the ones after it.
    private void AdvanceLine(double height)
    {
        // While the band has slots left the top stays put and the next line takes the next slot.
        // The band bottom tracks the tallest line so far.
        if (_slotCount > 1 && _slot + 1 < _slotCount && Math.Abs(_slotY - _y) <= Epsilon)
        {
            _bandBottom = Math.Max(_bandBottom, _y + height);
            _slot++;
            return;
        }
        // Leaving a band drops below its tallest line, not just below this one.
        _y = Math.Max(_y + height, _slotCount > 1 ? _bandBottom : 0);
        _slotY = double.NaN;
        _slotCount = 1;
    }

    // The band ends at the bottom of its tallest line, so what follows it starts clear
    // of every column in it.
    private void EndBand()
    {
        if (!double.IsNaN(_slotY) && ReferenceEquals(_slotRegion, _region)
            && Math.Abs(_slotY - _y) <= Epsilon && _bandBottom > _y)
        {
            _y = _bandBottom;
        }
        _slotY = double.NaN;
        _slotCount = 1;
    }

    // The next baseline that lands on the grid.
    private void SnapToGrid(double baseline) => _y = GridTop(_y, baseline);

    private double GridTop(double y, double baseline)
    {
        double step = _region.GridStep;
        if (step <= 0)
        {
            return y;
        }
        // Rounds up to the next grid line the baseline can sit on. With origin 0, step 12, y 5 and
        // baseline 9: (5 + 9) / 12 = 1.17, ceiling 2, so the top becomes 24 - 9 = 15. Subtracting
        // Epsilon keeps a baseline already on the grid where it is: y 3 gives 12 / 12 = 1 and the
        // top stays 3.
        double line = Math.Ceiling((y + baseline - _region.GridOrigin) / step - Epsilon);
        double next = _region.GridOrigin + line * step - baseline;
        return next > y + Epsilon ? next : y;
    }

    // The point on the grid where a line of this height fits next to the exclusions.
    // Falling to the grid can reach another exclusion and snapping there can leave no
    // room again, so the two are taken together; each pass moves down at least a step.
    private double LineTop(double y, double height, double baseline)
    {
        // The pass count bounds the search in case the exclusions keep pushing the top down.
        for (int pass = 0; pass < 64; pass++)
        {
            y = GridTop(y, baseline);
            if (_region.Exclusions.Count == 0)
            {
                return y;
            }
            double extent = Math.Max(height, 2 * Epsilon);
            if (FreeInterval(y, y + extent).Width + Epsilon >= MinimumWidth())
            {
                return y;
            }
            double below = BelowExclusions(y, y + extent);
            // No lower edge below the exclusions, so this top is the best there is.
            if (below <= y)
            {
                return y;
            }
            y = below;
        }
        return y;
    }

    private static double Offset(HardLine line, TextStyle paragraph, ComposedLine composed, bool last, double width)
    {
        double extra = width - composed.Ink;
        if (extra <= 0)
        {
            return 0;
        }
        var align = paragraph.Align ?? (line.IsRightToLeft ? Align.Right : Align.Left);
        if (align == Align.Justify)
        {
            // A justified last line, or one shorter than the width, aligns to its start side. A
            // full line already fills the width and needs no offset.
            align = last || composed.Ink + Epsilon < width ? line.IsRightToLeft ? Align.Right : Align.Left : Align.Left;
        }
        return align switch { Align.Center => extra / 2, Align.Right => extra, _ => 0 };
    }

    // The widths the lines break into, one per line down the column, around the
    // exclusions. Without exclusions every line takes the first width; lines past the
    // bottom of the region take the full width.
    private double[] PlanWidths(double first, double lineHeight, int fragments)
    {
        if (_region.Exclusions.Count == 0 || fragments <= 1)
        {
            return [first];
        }
        int count = Math.Min(fragments, MaxPlannedLines);
        var widths = new double[count];
        widths[0] = first;
        double top = _y + lineHeight;
        int filled = 1;
        // The rest of the line that was not the one that slot was found for.
        var restOfLine = LineSlots(_y, _y + lineHeight);
        if (restOfLine is not null)
        {
            // Further slots on the first line's band, after the one the first line takes.
            int slot = Math.Abs(_slotY - _y) <= Epsilon && ReferenceEquals(_slotRegion, _region) ? _slot : 0;
            for (int i = slot + 1; i < restOfLine.Count && filled < count; i++)
            {
                widths[filled++] = restOfLine[i].Width;
            }
        }
        for (int line = filled; line < count; line++)
        {
            // Whole lines that still have more than one slot fit: one per slot until the
            // column ends, a full-width one as always.
            var bracketed = LineSlots(top, top + lineHeight);
            if (bracketed is not null && top + lineHeight <= _region.Bottom + Epsilon)
            {
                for (int i = 0; i < bracketed.Count && line < count; i++)
                {
                    widths[line++] = bracketed[i].Width;
                }
                // Steps back because the for loop advances once more.
                line--;
                top += lineHeight;
                continue;
            }
            if (top + lineHeight > _region.Bottom + Epsilon)
            {
                // Lines past the region's bottom will be laid on the next region, so they are
                // planned at full width.
                widths.AsSpan(line).Fill(Math.Max(0, _region.Width - _indent - _rightInset));
                break;
            }
            double gap = FreeInterval(top, top + lineHeight).Width;
            if (gap + Epsilon < MinimumWidth())
            {
                // Too narrow here: the same line is tried again below the exclusions. If nothing
                // lies below, the narrow gap is kept.
                double after = BelowExclusions(top, top + lineHeight);
                if (after > top)
                {
                    top = after;
                    line--;
                    continue;
                }
            }
            widths[line] = gap;
            top += lineHeight;
        }
        return widths;
    }

    // Leaves the gap above a content entry, on the page that takes it. The first thing
    // on a page leaves none, and pushing past the bottom carries it to the top with
    // everything else, which is what the flow does.
    private void AddSpace(double height)
    {
        // The first thing on a page takes no space above it.
        if (height <= 0 || _atTop)
        {
            return;
        }
        _y += height;
        SpacedInTransforms();
        if (_y > _region.Bottom + Epsilon)
        {
            if (_host.CanBreak)
            {
                NextRegion(null, null);
            }
            else
            {
                MarkOverflow();
            }
        }
    }

    private double IndentOf(IndentNode node) => node.LeftIn(Math.Max(0, _region.Width - _indent - _rightInset), _style.Size);

    // Resolves relative lengths against the width left in this region.
    private StyleProps Relative(StyleProps props, double fontSize) =>
        props.Resolve(fontSize, Math.Max(0, _region.Width - _indent - _rightInset));

    // A box is one block: it keeps together when it can, stays with what it belongs to,
    // and gets a border and a background around what it holds. One that does not fit is
    // cut between paragraphs when it may be, or held on a page of its own and reported
    // as too tall when it cannot break.
    private void LayBox(BoxNode box)
    {
        var style = ResolveStyle(box.Style);
        var inner = _style.Apply(style);
        // Relative lengths resolve against the box's own font size, after its style is applied.
        style = Relative(style, inner.Size);
        var resolved = BoxStyle.From(style, Math.Max(0, _region.Width - _indent - _rightInset), inner.Size);
        AddSpace(style.SpaceBefore ?? 0);
        var inset = resolved.Insets;
        if (MustSplit(box, inset, inner))
        {
            SplitBox(box, resolved, inset, inner);
        }
        else
        {
            PlaceBlock(width =>
            {
                // A table that carries the whole box fills it and keeps its size as a
                // bottom edge, so nothing goes missing underneath it.
                double bottom = box.Children is [TableNode { Spec.FillsBox: true }] ? Math.Max(0, box.MinHeight - inset.Vertical) : 0;
                var measured = Measure(box.Children, width - inset.Horizontal, double.PositiveInfinity,
                    _region.Page, _path, null, inner, bottom, atTop: true);
                return (Math.Max(measured.Height + inset.Vertical, box.MinHeight), measured.UsedWidth + inset.Horizontal, measured);
            }, (rect, measured) =>
            {
                if (resolved.HasPaint)
                {
                    _region.Items.Add(new BoxPaint(rect, resolved));
                }
                else if (box.Refs is not null)
                {
                    // Without paint the box draws nothing, so it carries only the marker
                    // that lets fields and links in it find the panel.
                    _region.Items.Add(new BoundsMark(rect));
                }
                _region.Items.Add(new Group(measured.Items, rect.X + inset.Left, rect.Y + inset.Top));
                Commit(measured);
            });
        }
        AddSpace(style.SpaceAfter ?? 0);
    }

    private bool MustSplit(BoxNode box, Insets inset, TextStyle inner)
    {
        // No split when the host cannot break, when the box never splits and is not kept together,
        // or when the region has no bottom.
        if (!_host.CanBreak || (box.Split == BoxSplit.Never && !box.IsKeepTogether) || double.IsPositiveInfinity(_region.Bottom))
        {
            return false;
        }
        // Sized where it would be placed, so a float inside it and the floats around
        // decide between holding it together and cutting it between paragraphs.
        double width = FindSlot(0, MinimumWidth()).Width;
        double height = Math.Max(Measure(box.Children, width - inset.Horizontal, double.PositiveInfinity,
            _region.Page, _path, null, inner, 0, atTop: true).Height + inset.Vertical, box.MinHeight);
        // A kept-together box is cut only when taller than a whole region; any other box is cut
        // when it does not fit below the current top.
        return box.IsKeepTogether ? height > _region.Bottom - _region.Top + Epsilon : _y + height > _region.Bottom + Epsilon;
    }

    // Cuts a box between its paragraphs by laying it as a container that draws its
    // panel on each piece.
    private void SplitBox(BoxNode box, BoxStyle style, Insets inset, TextStyle inner)
    {
        if (box.IsKeepTogether)
        {
            // Taller than a whole region: its content is laid as a plain run.
            Run(box.Children);
            return;
        }
        var container = new ContainerNode(box.Children, DeviceGray.White, inset, style.Radius, 1, 0, 0);
        var saved = _style;
        _style = inner;
        // The inner style is restored even if laying the container throws.
        try
        {
            LayContainer(container, style.HasPaint ? style : null, box.Split == BoxSplit.Open);
        }
        finally
        {
            _style = saved;
        }
    }

    // Measures the block a list marker introduces, so the marker takes that block's
    // first baseline and keeps with the block's start.
    private ListMarker MeasureFirstBlock(ListMarker marker)
    {
        if (_runs.Count == 0)
        {
            return marker;
        }
        // The block after the marker in the run being laid.
        var (run, index) = _runs[^1];
        // With no block after the marker, the marker keeps what it was given.
        if (index + 1 >= run.Count)
        {
            return marker;
        }
        var node = run[index + 1] as IndentNode;
        // An indent node's first child is the block measured.
        var next = node?.Children is [var inside, ..] ? inside : run[index + 1];
        double width = Math.Max(0, _region.Width - _indent - _rightInset);
        double? baseline = DrawnBounds.Baselines(Measure([next], width, double.PositiveInfinity, _region.Page,
            _path, null, _style, 0, atTop: _atTop).Items).First;
        // Content with no baseline keeps the estimate the marker was given.
        baseline ??= marker.Baseline;
        double keep = marker.Keep;
        if (next is BoxNode panel)
        {
            keep = Measure([panel], width, double.PositiveInfinity, _region.Page, _path, null, _style, 0, atTop: true).Height;
        }
        else if (next is TableNode table)
        {
            double tableWidth = node is null ? width : Math.Max(0, width - IndentOf(node));
            keep = MeasureTableStart(table, tableWidth, _region.Page, _path, _style, _atTop);
        }
        return marker.Measured(baseline, keep);
    }

    // Places an element, styled by the text around it; one that cannot fit a region is
    // split into pieces placed one after another.
    private void LayElement(ElementNode node)
    {
        IElement element = node.Element is ListMarker { MeasuresFirstBlock: true } lead ? MeasureFirstBlock(lead) : node.Element;
        element = element switch
        {
            ListMarker list when list.Classes is { } classes =>
                list.Styled(_style.Apply(_region.Page.Text.Styles.Classes(classes, Path)),
                    _region.Page.Text.Styles.Classes(classes, Path)),
            IStyledElement bare => bare.Styled(_style),
            _ => element,
        };
        for (IElement? current = element; current is not null;)
        {
            var remaining = current;
            IElement? rest = null;
            PlaceBlock<object?>(width =>
            {
                // The measure may run again after a move, so a split from an earlier attempt is
                // undone.
                remaining = current;
                rest = null;
                var area = new Size(width, _region.Bottom - _y);
                var measured = remaining.Measure(area);
                if (!measured.Fits && _host.CanBreak && !IsEmptyPage && TallerThanRegion(remaining as ISplittableElement, width))
                {
                    // Only a block taller than a whole region splits here: a short one
                    // that asks too much moves to the next region whole.
                    if ((remaining as ISplittableElement)?.Split(area) is { } pieces)
                    {
                        remaining = pieces.First;
                        rest = pieces.Rest;
                        measured = remaining.Measure(area);
                    }
                }
                if (!measured.Fits && IsEmptyPage && _host.CanBreak)
                {
                    // Taller than the content area of an empty page: split at the
                    // place it would have crossed, or compressed when it won't split.
                    if (remaining is ISplittableElement splittable && splittable.Split(area) is { } pieces)
                    {
                        rest = pieces.Rest;
                        remaining = pieces.First;
                        measured = remaining.Measure(area);
                    }
                    else if (remaining is IShrinkableElement shrinkable)
                    {
                        try
                        {
                            measured = shrinkable.MeasureShrunk(area);
                        }
                        catch (LayoutOverflowException e) when (e.ElementPath.Length == 0)
                        {
                            throw new LayoutOverflowException(e.Message, Path);
                        }
                    }
                }
                // NaN height tells PlaceBlock the element cannot fit.
                return measured.Fits ? (measured.Height, measured.Width, null) : (double.NaN, 0.0, null);
            }, (rect, _) =>
            {
                _region.Items.Add(new ElementPaint(rect, remaining, node.Describe()));
            });
            // The pieces left after a split are placed in turn until none remain.
            current = rest;
        }
    }

    private bool TallerThanRegion(ISplittableElement? element, double width) =>
        !double.IsPositiveInfinity(_region.Bottom) && element is not null &&
        !element.Measure(new Size(width, _region.Bottom - _region.Top)).Fits;

    // Places one block at the first free slot of the current column, narrowed by any
    // floating object, so its text wraps around it rather than drawing under it. Moves
    // down until the slot clears the object and still fits the height, then to the next
    // region.
    private void PlaceBlock<T>(Func<double, (double Height, double Width, T Value)> measure,
        Action<Rect, T> place, Func<T, IReadOnlyList<Drawn>>? content = null)
    {
        double shelf, free, height, ink;
        T value;
        List<FieldSpec>? pending;
        NotePlan reservation;
        while (true)
        {
            Step();
            (shelf, free) = FindSlot(0, MinimumWidth());
            (height, ink, value) = measure(free);
            if (!double.IsNaN(height))
            {
                var (low, high) = FreeInterval(_y, _y + height);
                // The exclusions along the block's full height leave less room than at its top. It
                // is measured again at the narrower width, or moved below them when that width is
                // under the minimum.
                if (high + Epsilon < free)
                {
                    if (high >= MinimumWidth())
                    {
                        shelf = low;
                        free = high;
                        (height, ink, value) = measure(free);
                    }
                    else
                    {
                        _y = BelowExclusions(_y, _y + height);
                        continue;
                    }
                }
            }
            // NaN means the measure could not fit the block at all.
            if (!(!double.IsNaN(height) && _y + height <= _region.Bottom + Epsilon))
            {
                if (IsEmptyPage || TallerThanPage(height) || !_host.CanBreak)
                {
                    // Moving on would not help: the page is empty, the block is taller
                    // than a page, or the host cannot break.
                    if (_host.CanBreak)
                    {
                        throw new LayoutOverflowException(
                            "This content is taller than the content area of an empty page, so it cannot move to the next page either. Make it smaller, let it break (a box and KeepTogether never break), or use a master with more room.",
                            Path);
                    }
                    // The block is placed past the bottom and flagged; a block with no height is
                    // dropped.
                    MarkOverflow();
                    if (double.IsNaN(height))
                    {
                        return;
                    }
                }
                else
                {
                    LeavePage();
                    continue;
                }
            }
            // Notes this block anchors go in the foot it is about to land in: the notes
            // its drawing reads are taken now, so the ones further down do not join in.
            pending = double.IsNaN(height) ? null
                : PendingNotes(content?.Invoke(value) ?? (value as Measured)?.Items ?? []);
            reservation = default;
            if (pending is not null)
            {
                if (PlanNotes(pending, _y + height) is { } plan)
                {
                    reservation = plan;
                    break;
                }
                // The notes do not fit with the block, so the block moves on and is placed again
                // there.
                LeavePage();
            }
            else
            {
                break;
            }
        }
        var rect = new Rect(shelf, _y, free, height);
        if (pending is not null)
        {
            TakeNotes(pending, reservation);
        }
        place(rect, value);
        UsedWidth = Math.Max(UsedWidth, shelf - _region.Left + ink);
        _y += height;
        Placed();
    }

    // Takes over the absolute items and overlays that a measured group carried.
    private void Commit(Measured inner)
    {
        _region.Absolute.AddRange(inner.Absolute);
        _region.Overlays.AddRange(inner.Overlays);
    }
}
