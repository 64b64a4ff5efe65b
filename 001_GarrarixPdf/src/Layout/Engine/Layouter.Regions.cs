
/*
 * Moves the flow from one region to another, either onward with NextRegion or by restarting the
 * current page as a fresh region that carries its content along with RestartRegion. Break and
 * AddBlankPage check that the host has pages to add, then pick between the two from how empty the
 * page is and what parity is wanted. Open fragments, elements that span a break, are closed before
 * a move and reopened after, so each region gets its own bounds mark for them. Groups of moved
 * marks are tracked by reference, so content restarted more than once is regrouped rather than
 * nested.
 */
namespace Garrarix.Pdf.Layout.Engine;

internal sealed partial class Layouter
{
    private void Break(string? master, BreakTo to = BreakTo.Next,
        bool suppressMasterContent = false, bool newSection = false)
    {
        if (!_host.CanBreak)
            throw new InvalidOperationException(
                "PageBreak only works in a flow or section, where there are pages to break; " +
                "here the content stays on one page or in one box. Element: " + Path +
                ". See https://docs.example/pdf/docs/layout/compose.html#when-content-does-not-fit");
        // Breaking to the other parity where there are no pages left to add behaves as Next.
        if (!_host.CanAddBlankPages)
            to = BreakTo.Next;

        var trace = LayoutTrace.Current;
        // A pending trace reason is cleared only if this call set it, even when the break throws.
        var next = trace?.Pend(PageStartReason.PageBreak, Path) ?? false;
        try
        {
            BreakRegion(master, to, suppressMasterContent, newSection);
        }
        finally
        {
            if (next)
                trace!.ClearPending();
        }
    }

    private void BreakRegion(string? master, BreakTo to, bool suppressMasterContent, bool newSection)
    {
        // On a page with nothing on it for a plain break, or nothing at all for a parity break, no
        // new page is taken; the region is only restarted when a new section or a master is asked
        // for.
        if (to == BreakTo.Next ? IsUntouchedPage : IsEmptyOfAnything)
        {
            // A new section restarts the empty page as the section's first page instead of adding
            // a page.
            if (newSection && _host.CanAddBlankPages)
                RestartRegion(() => _host.NewSection(master, true));
            else if (master is not null)
                RestartRegion(() => _host.Restart(master));
        }
        else if (newSection && _host.CanAddBlankPages)
            NextRegion(master, () => _host.NewSection(master, false));
        else
            NextRegion(master);
        // If the page reached has the wrong parity, a blank page is put in before it by restarting
        // the region.
        if (to != BreakTo.Next && _region.Page.Info.IsOdd != (to == BreakTo.Right))
            RestartRegion(() => _host.InsertBlank(null, suppressMasterContent));
    }

    private void AddBlankPage(string? master, bool suppressMasterContent)
    {
        if (!_host.CanBreak || !_host.CanAddBlankPages)
            throw new InvalidOperationException(
                "A blank page only works in the page flow of a section, not inside columns, a table, a story, a note, a box or a fixed page. Element: " + Path +
                ". See https://docs.example/pdf/docs/layout/compose.html#when-content-does-not-fit");
        // A page already holding something is left first, so the blank page never replaces
        // content.
        if (!IsEmptyOfAnything)
            NextRegion(null);
        RestartRegion(() => _host.InsertBlank(master, suppressMasterContent));
        // Recorded so EndsRightAfterBlankPage can tell whether the flow ended on the page right
        // after the blank.
        _afterBlankPage = _region.Page.Page;
    }

    private void MoveMarks(Drawn[] marks, Region region, double dx, double dy)
    {
        var kept = new List<Drawn>(marks.Length);
        foreach (var item in marks)
        {
            // A group made by an earlier AddMarks is unwrapped with its offset added to this
            // move's, so marks moved twice end up in one group.
            if (item is Group group && _restartGroups is not null && _restartGroups.Remove(group))
                AddMarks(region, group.Items, group.Dx + dx, group.Dy + dy);
            else
                kept.Add(item);
        }
        AddMarks(region, kept, dx, dy);
    }

    private void AddMarks(Region region, IReadOnlyList<Drawn> marks, double dx, double dy)
    {
        if (marks.Count == 0)
            return;
        // Every group made here is registered by reference so a later move can unwrap it.
        var group = new Group(marks, dx, dy);
        (_restartGroups ??= new HashSet<Group>(ReferenceEqualityComparer.Instance)).Add(group);
        region.Items.Add(group);
    }

    /// <summary>
    /// Untouched means still at top with no drawn content from the first item on.
    /// </summary>
    private bool IsUntouchedPage => _atTop && !DrawnBounds.HasContent(_region.Items, 0);

    private bool IsEmptyOfAnything => IsUntouchedPage &&
        _region.Absolute.Count == _absoluteAtStart && _region.Overlays.Count == _overlaysAtStart;

    public bool EndsRightAfterBlankPage => ReferenceEquals(_region.Page.Page, _afterBlankPage)
        && IsEmptyOfAnything && _region.Items.Count == 0;

    /// <summary>
    /// Replaces the current region with a fresh one and carries the items laid so far into it,
    /// shifted by the difference between the two regions' top-left corners.
    /// </summary>
    private void RestartRegion(Func<Region> fresh)
    {
        var carried = (0, 0);
        var trace = LayoutTrace.Current;
        trace?.Tag(_region.Items, TraceFrom, Path);
        SwitchRegion(() =>
        {
            var items = _region.Items.Count > 0 ? _region.Items.ToArray() : null;
            var dx = _region.Left;
            var dy = _region.Top;
            var old = _region;
            var absolute = old.Absolute.Skip(_absoluteAtStart).ToArray();
            var overlays = old.Overlays.Skip(_overlaysAtStart).ToArray();
            var region = fresh();
            if (items is not null)
                MoveMarks(items, region, region.Left - dx, region.Top - dy);
            // Absolute and overlay drawings added since the region began are copied only when the
            // fresh region uses different lists, and the copied counts are recorded.
            if (!ReferenceEquals(old.Absolute, region.Absolute))
            {
                region.Absolute.AddRange(absolute);
                carried.Item1 = absolute.Length;
            }
            if (!ReferenceEquals(old.Overlays, region.Overlays))
            {
                region.Overlays.AddRange(overlays);
                carried.Item2 = overlays.Length;
            }
            return region;
        }, discardOld: true);
        // SwitchRegion set the baselines to the new counts, which include the carried drawings;
        // subtracting them counts those drawings as added here: 5 with 2 carried gives 3.
        _absoluteAtStart -= carried.Item1;
        _overlaysAtStart -= carried.Item2;
        Reopen();
        ReopenTransforms();
    }

    private void NextRegion(string? master, Func<Region>? next = null)
    {
        // Open fragments and transforms are closed first, so their marks land in the region being
        // left.
        foreach (var open in _open)
            Close(open, final: false);
        CloseTransforms();

        var trace = LayoutTrace.Current;
        trace?.Tag(_region.Items, TraceFrom, Path);
        // A page change in a region with exclusions is traced as an avoid-area overflow, otherwise
        // as a page break.
        var next2 = trace?.Pend(_region.Exclusions.Count > 0
            ? PageStartReason.AvoidAreaOverflow
            : PageStartReason.PageBreak, Path) ?? false;
        try
        {
            // Old fragments are not discarded, so each open container paints its part before the
            // move.
            SwitchRegion(next ?? (() => _host.Next(master)), discardOld: false);
        }
        finally
        {
            if (next2)
                trace!.ClearPending();
        }
        _atTop = true;
        Reopen();
        ReopenTransforms();
    }

    private OpenFragment? OpenOf(Node node)
    {
        // Searched from the newest, so the innermost fragment for a node is found.
        for (var i = _open.Count - 1; i >= 0; i--)
            if (ReferenceEquals(_open[i].Node, node))
                return _open[i];
        return null;
    }

    private OpenFragment Open(Node node)
    {
        // An indent node adds its own indent to the current left indent.
        var fragment = new OpenFragment(node,
            _indent + (node is IndentNode y ? IndentOf(y) : 0),
            _rightInset)
        { Start = _region.Items.Count, Top = _y };
        _open.Add(fragment);
        return fragment;
    }

    private void Reopen()
    {
        // Every open fragment restarts at the new region's item count and y.
        foreach (var f in _open)
        {
            f.Start = _region.Items.Count;
            f.Top = _y;
        }
    }

    private void Close(OpenFragment open, bool final)
    {
        // A fragment that paints nothing leaves no mark, unless it is the final one
        // and has never emitted any.
        var items = _region.Items;
        if (!DrawnBounds.HasContent(items, open.Start) && (!final || open.Emitted))
            return;
        // The right edge is clamped to the left, so the width is never negative.
        var left = _region.Left + open.Indent;
        var right = Math.Max(left, _region.Right - Math.Max(0, open.RightInset));
        // The height stops at whichever is higher, the current y or the region's bottom.
        var y = new Rect(left, open.Top, right - left, Math.Max(0, Math.Min(_y, _region.Bottom) - open.Top));
        // Text and indent nodes pass their horizontal extent to the mark and count as ink.
        var text = open.Node is TextNode or IndentNode;
        var kind = open.Node switch
        {
            TextNode or IndentNode => ContentKind.Ink,
            BoxNode => ContentKind.BoxInner,
            _ => ContentKind.Border,
        };
        var mark = DrawnBounds.Mark(open.Node.Refs, items, open.Start, kind, y,
            text ? (left, right) : null, null, open.Node);
        // Only the first mark emitted for a fragment carries its first-line indent and fitted
        // values.
        if (!open.Emitted)
        {
            mark.FirstLineIndented = open.FirstLineIndented;
            mark.Fitted = open.Fitted;
        }
        items.Add(mark);
        open.Emitted = true;
    }
}
