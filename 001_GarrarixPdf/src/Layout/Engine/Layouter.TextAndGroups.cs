/*
 * Lays out one paragraph into the current region and decides whether keep-with-next runs, inline
 * markers and footnotes still fit there. LayText resolves the style, can shrink the font to fit,
 * and sets the per-paragraph layouter fields (indents, marker list, line budget). It then feeds
 * each hard line to LayLines or places empty lines itself, places the remaining markers and clears
 * that state. KeepWithNext uses Group, LinesHeight, Lead and MeasureGroup to measure a kept run
 * plus the start of what follows, and leaves the page when they do not fit. PlanNotes and
 * DeferNotes decide how much footnote space to reserve below the body, and whether to split or
 * defer notes.
 */
using System.Globalization;

namespace Garrarix.Pdf.Layout.Engine;

internal sealed partial class Layouter
{
    void LayText(TextNode node)
    {
        var context = _region.Page.Text;
        var style = ResolveStyle(node.Style);
        var resolvedStyle = Typesetter.Highlighted(_style, style);
        // The rebased style is the one read below for SpaceBefore, SpaceAfter, TextIndent and
        // IndentFirst.
        style = Relative(style, resolvedStyle.Size);
        var entry = _region.Page.Fields?.Structure.Entry(node);
        IReadOnlyList<TextSpan> spans = node.Spans;
        // A structure prefix is prepended as its own span, so it is typeset, shrunk and measured
        // together with the paragraph text.
        if (entry is { Prefix.Length: > 0 })
            spans = [new TextSpan(entry.Prefix), .. node.Spans];
        var runs = Typesetter.Runs(spans, resolvedStyle, context, _region.Page, Path);

        // Shrinking applies only to horizontal text. The measured width is that of the widest hard
        // line.
        if (node.Shrink is { } shrink && !resolvedStyle.IsVertical)
        {
            var width = 0.0;
            foreach (var hardLine in Typesetter.Prepare(runs, resolvedStyle, context))
                width = Math.Max(width, LineWidth(hardLine));
            // Negative room is clamped to zero, so Fit never sees a negative target. For example,
            // region width 100, indent 80 and inset 30 give 0, not -10.
            var available = Math.Max(0, _region.Width - _indent - _rightInset);
            var size = shrink.Fit(resolvedStyle.Size, width, available);
            // Runs are rebuilt only when Fit returns a smaller size. Width is re-measured only for
            // referenced nodes, because only they record a TextFitting.
            if (size < resolvedStyle.Size)
            {
                resolvedStyle = resolvedStyle with { Size = size };
                runs = Typesetter.Runs(spans, resolvedStyle, context, _region.Page, Path);
                if (node.Refs != null)
                {
                    width = 0.0;
                    foreach (var hardLine in Typesetter.Prepare(runs, resolvedStyle, context))
                        width = Math.Max(width, LineWidth(hardLine));
                }
            }
            if (node.Refs != null)
                OpenOf(node)?.Fitted = new TextFitting(resolvedStyle.Size, available, width);
        }

        // Endnotes are registered with the enclosing non-artifact tag scope, so the note knows
        // which structure element owns it.
        if (TagScope.Current is { IsArtifact: false, Index: { } notes } noteScope)
            foreach (var span in spans)
                if (span.Field is { Kind: FieldKind.Endnote } note)
                    notes.RegisterNoteOwner(note, noteScope);

        var justified = resolvedStyle.Align == Align.Justify;
        var lang = resolvedStyle.Lang;
        // The language is set on the enclosing scope only when it differs from the root language
        // and that scope has none yet, so the first differing paragraph wins.
        if (lang is { Length: > 0 } && !Typesetter.SameLanguage(lang, context.Root.Lang)
            && TagScope.Current is { IsArtifact: false, Parent: not null } languageScope
            && languageScope.Lang == null)
            languageScope.Lang = Typesetter.LanguageTag(lang);

        // A title is kept only for headings with at least one span whose field is not a marker.
        // Text from non-marker runs is joined, and whitespace runs collapse to single spaces, so
        // "A\t\nB  C" becomes "A B C".
        _headingTitle = node.HeadingLevel <= 0 || !node.Spans.Any(static span => span.Field is { IsMarker: false }) ? null
            : string.Join(' ', string.Concat(runs.Where(static run => run.Marker == null).Select(static run => run.Text))
                .Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries));

        var spaceBefore = style.SpaceBefore ?? 0.0;
        AddSpace(spaceBefore);
        _heading = node.HeadingLevel > 0 ? node : null;
        // Base defaults apply only when the node has no built-in style. Otherwise StyleProps.None
        // makes the indent fall back to 0.
        var defaults = node.Style.BuiltIn == null ? Relative(context.Styles.BaseProps, resolvedStyle.Size) : StyleProps.None;
        var indent = node.HeadingLevel > 0 ? 0.0 : style.TextIndent ?? defaults.TextIndent ?? 0.0;
        // When the node style sets TextIndent, its own IndentFirst is used even if null. Otherwise
        // the base default fills the gap.
        var indentFirst = style.TextIndent.HasValue ? style.IndentFirst : style.IndentFirst ?? defaults.IndentFirst;
        // true means the first line is indented, false means a positive indent was suppressed, and
        // null means there was no positive indent. Only a non-null value is stored on the area
        // fragment.
        bool? reversed = indent > 0 ? true : null;
        // After a heading or break, or when indenting is off, a positive first-line indent is
        // dropped unless IndentFirst asks for it.
        if (indent > 0 && (_noIndent || _afterBreak) && !(indentFirst ?? false))
        {
            indent = 0;
            reversed = false;
        }
        if (reversed.HasValue
            && node.Refs != null
            && OpenOf(node) is { } areaFragment)
            areaFragment.FirstLineIndented = reversed;
        _afterBreak = node.HeadingLevel > 0;
        _baseIndent = _indent;
        // A positive indent applies to the first line and a negative one to the rest. An indent of
        // -12 gives first 0 and rest 12, which is a hanging indent.
        _firstIndent = Math.Max(0.0, indent);
        _restIndent = Math.Max(0.0, -indent);
        _entry = entry;
        // The list is allocated only if some run carries a marker; Prepare fills it with marker
        // positions.
        _markers = runs.Exists(r => r.Marker != null) ? new() : null;
        _nextMarker = 0;
        _openAreas = null;
        _lineAreas = null;
        _paragraphLines = 0;
        _linesRegion = null;
        _budgetRegion = null;
        _maxLines = node.MaxLines;
        _keptEnd = 0;

        // Vertical text is placed by LayVertical, and the hard-line list stays empty, so the loop
        // below is skipped.
        if (resolvedStyle.IsVertical)
            LayVertical(runs, resolvedStyle);

        var lines = resolvedStyle.IsVertical ? new() : Typesetter.Prepare(runs, resolvedStyle, context, _markers);
        _hardLines = lines;
        _justify = justified;
        for (var h = 0; h < lines.Count; h++)
        {
            // The MaxLines budget counts placed lines across hard lines. The loop stops once it is
            // used up.
            if (_maxLines is { } budget && _paragraphLines >= budget) break;
            var hardLine = lines[h];
            _hardIndex = h;
            _moreLines = h < lines.Count - 1;
            if (hardLine.Fragments.Count == 0)
            {
                var lineHeight = Typesetter.EmptyLine(resolvedStyle).Height;
                // An empty line that is the last one the budget allows, while more lines follow,
                // is drawn as an ellipsis line instead of left blank.
                var ellipsize = _maxLines is { } emptyBudget && _paragraphLines == emptyBudget - 1 && _moreLines;
                if (ellipsize)
                    LineIndent();
                var (lineX, lineWidth) = FindSlot(lineHeight, MinimumWidth());
                // If the line does not fit, the layouter moves to the next page or region and
                // looks for a slot again there.
                if (!MayPlaceLine(null, 0, resolvedStyle))
                {
                    LeavePage();
                    (lineX, lineWidth) = FindSlot(lineHeight, MinimumWidth());
                }
                if (ellipsize)
                {
                    var ellipsis = Typesetter.Ellipsis(hardLine, resolvedStyle);
                    var emptyOffset = Offset(hardLine, resolvedStyle, ellipsis, true, lineWidth);
                    _region.Items.Add(new TextLine(lineX + emptyOffset, _y + ellipsis.Baseline, ellipsis.Runs, ellipsis.Width));
                    UsedWidth = Math.Max(UsedWidth, lineX - _region.Left + ellipsis.Ink);
                }
                _y += lineHeight;
                Placed();
                _paragraphLines++;
                // The kept-end index is set just past this line, so markers up to it count as
                // placed when the budget cuts the paragraph.
                _keptEnd = hardLine.End + 1;
                CountRegionLine();
            }
            else LayLines(hardLine, resolvedStyle, justified);
        }
        _hardLines = null;

        // When the budget truncated the paragraph, markers at or beyond the last kept line are not
        // placed. Otherwise every marker is eligible.
        var cutBeforeMarkers = _maxLines is { } limit && _paragraphLines >= limit ? _keptEnd : int.MaxValue;
        _maxLines = null;
        EndBand();
        // The indent is restored here, so the next node does not inherit the hanging or first-line
        // offsets.
        if (_firstIndent != 0 || _restIndent != 0)
        {
            _indent = _baseIndent;
            _firstIndent = _restIndent = 0;
        }
        PlaceMarkers(cutBeforeMarkers);
        _heading = null;
        _entry = null;
        _markers = null;
        _openAreas = null;
        _lineAreas = null;

        var spaceAfter = style.SpaceAfter ?? 0.0;
        AddSpace(spaceAfter);
    }

    void KeepWithNext(IReadOnlyList<Node> nodes, int index, bool atTop = false)
    {
        // No keeping is done in an unbounded region, or for a node that does not keep with its
        // successor.
        if (double.IsPositiveInfinity(_region.Bottom) || !KeepsWithNext(nodes[index])) return;
        // When the index lies strictly inside a group already accepted in this same region and
        // bottom, the group was already checked.
        if (_keptGroup is { } current && ReferenceEquals(current.Nodes, nodes) && index > current.Start && index < current.End
            && ReferenceEquals(current.Region, _region) && current.Bottom == _region.Bottom) return;
        _keptGroup = null;

        var width = Math.Max(0d, _region.Width - _indent - _rightInset);
        var group = Group(nodes, index, width);
        var end = group.End;
        // At the end of the sibling list, the node to keep with is looked up outside the enclosing
        // containers.
        var next = end < nodes.Count ? nodes[end] : AfterContainers();
        var lead = next == null ? null : Lead(next);
        if (lead == null) return;
        // Prefix sums exist only for groups of eight or more nodes. They allow a quick check
        // without a full trial layout.
        if (group.Lines != null)
        {
            // Lines[k] holds the height of the first k nodes from Start, so this is the height
            // from index to the group end. With [0,20,50,90] and index one past Start, it is
            // 90-20=70.
            var beforeFollowing = group.Lines[^1] - group.Lines[index - group.Start];
            // A run taller than a page cannot be kept, so keeping is abandoned rather than pushing
            // content forward forever.
            if (!atTop && TallerThanPage(beforeFollowing)) return;
            if ((atTop || !_host.IsWholeRegion) && _y + beforeFollowing > _region.Bottom + Epsilon)
            {
                LeaveGroup(nodes, index, atTop);
                return;
            }
        }
        var following = new List<Node>(end - index + 1);
        for (var body = index; body < end; body++)
            following.Add(nodes[body]);
        double headHeight;
        // The trial measurements run as artifacts, so they register no structure tags.
        using (TagScope.EnterArtifact())
        {
            var spacing = nodes[index] is TextNode nodeText ? Spacing(nodeText).Before : 0;
            // The following block has no trimmable start (tables, indents, containers,
            // unsplittable boxes). The group is measured alone, plus two lines of the current
            // style.
            if (lead.Node == null)
            {
                var lines = Measure(following, width, double.PositiveInfinity, _region.Page, _path, null, _style, 0, true);
                var head = lines.Height + 2 * _style.Size * _style.LineHeight;
                // If that estimate fits, or the next node is a streaming table, it is used.
                // Otherwise it is reduced to the real height of the group with the next node, when
                // that is smaller.
                headHeight = spacing + (_y + spacing + head <= _region.Bottom + Epsilon || Streams(next!) ? head : Math.Min(MeasureGroup(following, next!, width), head));
            }
            else
            {
                var blockHeight = MeasureGroup(following, lead.Node, width);
                // The lead's space after is subtracted, since only the lead itself must fit, not
                // the gap after it.
                headHeight = spacing + blockHeight - lead.After;
            }
        }
        if (_y + headHeight <= _region.Bottom + Epsilon)
        {
            // The accepted group is remembered, so later nodes inside it skip this check in the
            // same region.
            _keptGroup = new KeptGroup(nodes, index, end, _region, _region.Bottom);
            return;
        }
        if (!atTop && TallerThanPage(headHeight)) return;
        LeaveGroup(nodes, index, atTop);
    }

    /// <summary>
    /// In trial mode at the top, an overflow is raised instead of leaving the page again. After a
    /// move, a trial host that keeps at top re-checks once in that mode.
    /// </summary>
    void LeaveGroup(IReadOnlyList<Node> nodes, int index, bool atTop)
    {
        if (atTop)
            throw new TrialOverflowException();
        LeavePage();
        if (_atTop && _host is TrialHost { KeepsAtTop: true })
            KeepWithNext(nodes, index, atTop: true);
    }

    /// <summary>
    /// The run extends over spacing, relative and appendix nodes and over text or box nodes that
    /// keep with the next one. End is the first node outside it. The cache serves any index
    /// strictly inside the cached run at the same width.
    /// </summary>
    GroupRun Group(IReadOnlyList<Node> nodes, int index, double width)
    {
        var cached = _groupRun;
        if (cached != null && ReferenceEquals(cached.Nodes, nodes) && index > cached.Start && index < cached.End && cached.Width == width)
            return cached;

        var end = index + 1;
        while (end < nodes.Count && (nodes[end] is SpaceNode or RelativeNode or AppendixNode or TextNode or BoxNode)
            && (nodes[end] is not (TextNode or BoxNode) || KeepsWithNext(nodes[end])))
            end++;
        // Runs shorter than eight nodes carry no prefix sums, and KeepWithNext then skips its
        // quick height check.
        if (end - index < 8)
            return new GroupRun(nodes, index, end, width, null);

        // prefix[k] is the summed height of the first k nodes. Non-text nodes add zero.
        var prefix = new double[end - index + 1];
        for (var node = index; node < end; node++)
            prefix[node - index + 1] = prefix[node - index] + LinesHeight(nodes[node], width);
        return _groupRun = new GroupRun(nodes, index, end, width, prefix);
    }

    double LinesHeight(Node node, double width)
    {
        if (node is not TextNode text) return 0;
        _linesHeights ??= new(ReferenceEqualityComparer.Instance);
        if (_linesHeights.TryGetValue(text, out var found) && found.Width == width) return found.Height;
        double height;
        using (TagScope.EnterArtifact())
        {
            var (before, after) = Spacing(text);
            height = Math.Max(0, Measure([text], width, double.PositiveInfinity, _region.Page, _path, null, _style, 0, true).Height - before - after);
        }
        _linesHeights[text] = (width, height);
        return height;
    }

    double MeasureGroup(List<Node> group, Node next, double width)
    {
        // next is appended only for the measurement, and the finally block removes it, so the
        // caller's list is left unchanged even if Measure throws.
        group.Add(next);
        try { return Measure(group, width, double.PositiveInfinity, _region.Page, _path, null, _style, 0, true).Height; }
        finally { group.RemoveAt(group.Count - 1); }
    }

    bool KeepsWithNext(TextNode node)
        => _region.Page.Text.Styles.Resolve(node.Style, Path).KeepWithNext == true;

    /// <summary>
    /// The last meaningful child is followed down through boxes, indents and containers, skipping
    /// trailing spacing nodes. Empty containers and nesting deeper than 64 levels count as not
    /// keeping.
    /// </summary>
    bool KeepsWithNext(Node node)
    {
        for (var depth = 0; depth < 64; depth++)
        {
            IReadOnlyList<Node> children;
            switch (node)
            {
                case TextNode text:
                    return KeepsWithNext(text);
                case BoxNode box:
                    children = box.Children;
                    break;
                case IndentNode indent:
                    children = indent.Children;
                    break;
                case ContainerNode container:
                    children = container.Children;
                    break;
                default:
                    return false;
            }
            var last = children.Count - 1;
            while (last >= 0 && children[last] is SpaceNode or RelativeNode or AppendixNode)
                last--;
            if (last < 0) return false;
            node = children[last];
        }
        return false;
    }

    (double Before, double After) Spacing(TextNode node)
    {
        var style = _region.Page.Text.Styles.Resolve(node.Style, Path);
        style = Relative(style, _style.Apply(style).Size);
        return (style.SpaceBefore ?? 0, style.SpaceAfter ?? 0);
    }

    /// <summary>
    /// Returns the part of the following node that must fit next to the kept run, along with the
    /// space after it. Null means nothing can be kept with it.
    /// </summary>
    LeadBlock? Lead(Node node)
    {
        if (node is TextNode text)
        {
            var textStyle = _style.Apply(_region.Page.Text.Styles.Resolve(text.Style, Path));
            var orphans = textStyle.Orphans;
            var widows = textStyle.Widows;
            var after = Spacing(text).After;
            if (orphans <= 1 && widows <= 1) return new LeadBlock(Trim(text, 1), after);
            // A paragraph with fewer lines than orphans plus widows cannot split, so all of it (up
            // to that count) is the lead. Otherwise only the first orphans lines are. For example,
            // orphans 2 and widows 2 with a 3-line paragraph give the whole paragraph.
            var possible = Trim(text, orphans + widows);
            var width = Math.Max(0d, _region.Width - _indent - _rightInset);
            var lines = Measure([possible], width, double.PositiveInfinity, _region.Page, _path, null, _style, 0, true).Items;
            return new LeadBlock(lines.Count(i => i is TextLine) < orphans + widows ? possible : Trim(text, orphans), after);
        }
        if (node is ElementNode) return new LeadBlock(node, 0);
        // A box that never splits gets a null node, so KeepWithNext falls back to measuring the
        // whole group with it.
        if (node is BoxNode box) return box.Split != BoxSplit.Never ? new LeadBlock(node, 0) : new LeadBlock(null, 0);
        if (node is LeaderNode leader) return new LeadBlock(node, _region.Page.Text.Styles.Resolve(leader.Style, Path).SpaceAfter ?? 0);
        if (node is TableNode or IndentNode or ContainerNode) return new LeadBlock(null, 0);
        return null;
    }

    bool Streams(Node node) => node is TableNode { Spec: { Feed.Releases: true } } table && table.Prepare(Path).MoreBody;

    static TextNode Trim(TextNode text, int lines) => new(text.Spans, text.Style, name: "Text")
    {
        HeadingLevel = text.HeadingLevel,
        Numbered = text.Numbered,
        InToc = text.InToc,
        TocTitle = text.TocTitle,
        Caption = text.Caption,
        MaxLines = text.MaxLines is { } max ? Math.Min(max, lines) : lines,
        Margins = text.Margins
    };

    /// <summary>
    /// Non-inline markers before limit are emitted and _nextMarker advances past them. Inline marks
    /// are skipped here because PlaceInlineMarks handles them per line.
    /// </summary>
    void PlaceMarkers(int limit)
    {
        while (_markers != null && _nextMarker < _markers.Count && _markers[_nextMarker].Index < limit)
        {
            var spec = _markers[_nextMarker].Spec;
            if (spec.Kind != FieldKind.InlineMark)
                _region.Items.Add(spec.Kind == FieldKind.SideNote
                    ? new SideNoteMark(spec, _y) : new FieldMark(spec));
            _nextMarker++;
        }
    }

    /// <summary>
    /// _nextMarker is not advanced here; only PlaceMarkers consumes markers. Start edges open an
    /// area and end edges close it, emitting a mark clipped to this line. Other marks become
    /// zero-width anchors. Areas still open afterwards are emitted up to the line end, so an area
    /// spanning lines gets one mark per line.
    /// </summary>
    void PlaceInlineMarks(HardLine line, LinePlan plan, bool justify, int limit, double lineX, ComposedLine composed)
    {
        var lineStart = line.Fragments[plan.First].Start;
        var lineEnd = Math.Min(line.Fragments[plan.Last].End, limit);
        for (var marker = _nextMarker; _markers != null && marker < _markers.Count && _markers[marker].Index < limit; marker++)
        {
            var (index, spec) = _markers[marker];
            if (spec.Kind != FieldKind.InlineMark || spec.Target is not { } target) continue;
            if (spec.AreaEdge == InlineAreaEdge.Start)
                (_openAreas ??= []).Add((target, index));
            else if (spec.AreaEdge == InlineAreaEdge.End)
            {
                // The most recent open start for the same target is paired with the end, so nested
                // areas for one target close innermost first.
                var previous = _openAreas?.FindLastIndex(candidate => ReferenceEquals(candidate.Target, target)) ?? -1;
                if (previous >= 0)
                {
                    PlaceInlineArea(line, plan, justify, lineX, composed, target, Math.Max(_openAreas![previous].From, lineStart), Math.Min(index, lineEnd));
                    _openAreas.RemoveAt(previous);
                }
            }
            else
            {
                var position = lineX + Typesetter.Position(line, plan, justify, index);
                var point = new Rect(position, _y, 0, composed.Height);
                var baseline = _y + composed.Baseline;
                _region.Items.Add(new AnchorMark(new[] { target }, point, point, baseline, baseline, spec));
                if (TagScope.Current is { IsArtifact: false, Index: { } tags } tagScope)
                    tags.Register(new[] { target }, tagScope);
            }
        }

        if (_openAreas is not { Count: > 0 }) return;
        foreach (var (target, start) in _openAreas)
            PlaceInlineArea(line, plan, justify, lineX, composed, target, Math.Max(start, lineStart), lineEnd);
    }

    void PlaceInlineArea(HardLine line, LinePlan plan, bool justify, double lineX, ComposedLine composed, ElementRef target, int from, int to)
    {
        // Empty or reversed ranges, and ranges with no measurable extent on this line, produce no
        // mark.
        if (to <= from || Typesetter.Extent(line, plan, justify, from, to) is not { } extent) return;
        var (start, end) = extent;
        var bounds = new Rect(lineX + start, _y, Math.Max(0, end - start), composed.Height);
        var baseline = _y + composed.Baseline;
        _region.Items.Add(new AnchorMark(new[] { target }, bounds, bounds, baseline, baseline, null));
        (_lineAreas ??= []).Add(new LineArea(target, start, Math.Max(start, end)));
    }

    /// <summary>
    /// Collects footnotes among the unplaced markers before limit that the page has not reserved
    /// yet, without reference duplicates.
    /// </summary>
    List<FieldSpec>? PendingNotes(int limit)
    {
        List<FieldSpec>? result = null;
        for (var value = _nextMarker; _markers != null && value < _markers.Count && _markers[value].Index < limit; value++)
        {
            var spec = _markers[value].Spec;
            if (spec.Kind == FieldKind.Footnote && !_region.Page.Page.ReservedNotes.Contains(spec) && (result == null || !result.Contains(spec, ReferenceEqualityComparer.Instance)))
                (result ??= []).Add(spec);
        }
        return result;
    }

    bool LooksForNotes => _host.ReservesNotes && _region.Page.Fields?.Structure.HasFootnotes == true;

    List<FieldSpec>? PendingNotes(IReadOnlyList<Drawn> items)
    {
        // Reserved notes are removed after collection, and null is returned when none are left, so
        // callers test only for null.
        if (!LooksForNotes) return null;
        var notes = new List<FieldSpec>();
        var seen = new HashSet<FieldSpec>(ReferenceEqualityComparer.Instance);
        for (var index = 0; index < items.Count; index++)
            Footnotes.Collect(items[index], notes, seen);
        notes.RemoveAll(_region.Page.Page.ReservedNotes.Contains);
        return notes.Count == 0 ? null : notes;
    }

    /// <summary>
    /// Returns the height to reserve, an optional split of one note, and the notes to defer. Null
    /// means the notes cannot be placed with this content here.
    /// </summary>
    NotePlan? PlanNotes(List<FieldSpec> notes, double bottom)
    {
        var context = _region.Page;
        // Once notes are deferred on this page, later ones are deferred too and reserve no height.
        if (context.Page.NotesDeferred is { Count: > 0 })
            return new NotePlan(0, null, notes);
        var width = context.Page.BodyArea.Width;
        // The gap is 10 before the first note on a page and 2 between later notes.
        var gap = context.Page.ReservedNotes.Count == 0 ? 10.0 : 2.0;
        var height = Footnotes.Height(notes, context, width) + gap;
        if (_host is ColumnHost column && column.EarlierColumnReaches(Math.Max(_region.Bottom - height, bottom)))
        {
            context.Fields?.NotForeseen(context.FieldPage.Index, notes);
            return null;
        }
        // All notes fit above the region bottom after the content ending at bottom.
        if (bottom <= _region.Bottom - height + Epsilon)
            return new NotePlan(height, null, null);
        if (_host.CanBreak && context.Page.NoteContinues == null && double.IsFinite(_region.Bottom))
        {
            var first = notes[^1];
            // The last note is tried as a split. The earlier notes keep full height plus a 2 gap.
            // With region bottom 700, content bottom 600, gap 10 and 40 for the preceding notes,
            // 50 is left for the piece.
            var preceding = notes.Count > 1 ? Footnotes.Height(notes.GetRange(0, notes.Count - 1), context, width) + 2 : 0.0;
            var pieceAvailable = _region.Bottom - bottom - gap - preceding;
            if (Footnotes.Splits(first, context, width, pieceAvailable))
                return new NotePlan(_region.Bottom - bottom, new NoteSplit(first, width, [pieceAvailable]), null);
        }
        // On an empty page, where content cannot move further, notes that overflow are split or
        // deferred instead of refused.
        if (IsEmptyPage && _host.CanBreak && double.IsFinite(_region.Bottom) && height > _region.Bottom - bottom + Epsilon)
            return DeferNotes(notes, _region.Bottom - bottom, gap, width);
        return IsEmptyPage ? new NotePlan(height, null, null) : null;
    }

    NotePlan DeferNotes(List<FieldSpec> notes, double available, double lead, double width)
    {
        var context = _region.Page;
        var first = 0;
        var height = 0.0;
        // Whole notes are taken while they fit, but the loop stops before the last one. The last
        // note is always split or deferred. Each added note after the first costs its height plus
        // a gap of 2.
        while (first < notes.Count - 1)
        {
            var next = height + (first > 0 ? 2 : 0) + Footnotes.Measure(notes[first], context, width).Height;
            if (lead + next > available + Epsilon) break;
            height = next;
            first++;
        }
        var firstHeight = first > 0 ? lead + height : 0;
        if (context.Page.NoteContinues == null)
        {
            // The next note may start in the space left after the whole notes, if it can split
            // there and no note already continues on this page.
            var split = available - lead - height - (first > 0 ? 2 : 0);
            if (Footnotes.Splits(notes[first], context, width, split))
                return new(available, new NoteSplit(notes[first], width, [split]), first + 1 < notes.Count ? notes.GetRange(first + 1, notes.Count - first - 1) : null);
        }
        // Nothing fits on an empty page, so the layout cannot go on.
        if (first == 0 && context.Page.NoteContinues == null)
            throw new LayoutOverflowException(string.Create(CultureInfo.InvariantCulture, $"The footnotes of this line do not fit below it: {available:0.#} pt are left on an empty page, and the first note cannot start there (not one line fits, or fewer than its orphans setting asks for). Make the text of the footnote class smaller or the body area of the pages larger."), Path);
        // Only the whole notes are reserved (with the lead gap), and the rest, from first onward,
        // are deferred.
        return new(firstHeight, null, notes.GetRange(first, notes.Count - first));
    }
}
