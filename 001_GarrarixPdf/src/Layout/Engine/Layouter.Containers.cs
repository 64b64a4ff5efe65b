
/*
 * Tracks the open containers (padded blocks, optionally painted as boxes) while their children are
 * laid, and paints each container once per region it spans. LayContainer pushes a ContainerState,
 * narrows the indents by the padding, runs the children and then paints the final fragment. When
 * the flow changes region, SwitchRegion ends every open container's fragment in the old region and
 * begins a new one in the next. BeginFragment lowers the region's Bottom by the reserved bottom
 * padding and EndFragment adds it back, so the two must always pair. FreeBands cuts a background
 * around exclusion rectangles, and the small helpers record whether anything was placed on the
 * current page.
 */
namespace Garrarix.Pdf.Layout.Engine;

internal sealed partial class Layouter
{
    /// <summary>
    /// Ends fragments innermost first (end of the list), so each inner container's bottom plus its
    /// kept padding becomes a baseline pushing the outer ones down: an inner part ending at 500
    /// that keeps 6 pt gives an outer container whose Bottom is 480 a content bottom of 506.
    /// </summary>
    private void SwitchRegion(Func<Region> next, bool discardOld)
    {
        var baseline = 0.0;
        for (var i = _containers.Count - 1; i >= 0; i--)
        {
            var container = _containers[i];
            var contentBottom = Math.Max(container.Bottom, baseline);
            var countBefore = container.Region.Items.Count;
            // The paint goes in at the container's StartIndex, so it sits behind the content laid
            // after the fragment began.
            var keep = EndFragment(container, discardOld, contentBottom);
            if (_traceFrom is not null
                && LayoutTrace.Current is { } trace
                && container.Region.Items.Count > countBefore)
                trace.Tag(container.Region.Items, container.StartIndex,
                    container.Region.Items.Count - countBefore,
                    string.Join(" › ", _path.Take(container.PathDepth)));
            // Only a container that drew something pushes the containers around it down.
            if (container.HasContent)
                baseline = contentBottom + keep;
        }
        _region = next();
        // Trace start indices are moved to the new region's item count, so later tagging covers
        // only items added after the switch.
        if (_traceFrom is { Count: > 0 } from)
            for (var i = 0; i < from.Count; i++)
                from[i] = _region.Items.Count;
        // These baselines let IsEmptyOfAnything and RestartRegion tell which absolute and overlay
        // drawings were added in this region.
        _absoluteAtStart = _region.Absolute.Count;
        _overlaysAtStart = _region.Overlays.Count;
        _y = _region.Top;
        _floatBottom = 0;
        // Begins the new fragments outermost first, because each one adds its top padding to _y in
        // list order.
        foreach (var container in _containers)
            BeginFragment(container);
    }

    /// <summary>
    /// Starts a fragment at the current _y in the current region. An open box continuing after a
    /// painted part takes no top padding, and an open box reserves no bottom padding. Reserved is
    /// taken off the region's Bottom so content stops above the padding: bottom padding 10 turns a
    /// Bottom of 700 into 690 until EndFragment returns it.
    /// </summary>
    private void BeginFragment(ContainerState container)
    {
        container.Region = _region;
        container.StartIndex = _region.Items.Count;
        container.Top = _y;
        container.HasContent = false;
        container.Bottom = _y;
        var padding = container.Node.Padding;
        container.TopPadding = container.IsOpenBox && container.Parts > 0 ? 0 : padding.Top;
        container.Reserved = container.IsOpenBox ? 0 : padding.Bottom;
        _region.Bottom -= container.Reserved;
        _y += container.TopPadding;
    }

    // Paints the part that just ended and hands its room back.
    private static double EndFragment(ContainerState container, bool discard, double contentBottom,
        bool last = false)
    {
        var node = container.Node;
        var region = container.Region;
        region.Bottom += container.Reserved;
        // A closed container always keeps its full bottom padding; an open box keeps padding only
        // on its last part, clamped to the room left: with 4 pt left and padding 10 it keeps 4.
        // Earlier open parts keep 0.
        var keep = !container.IsOpenBox ? node.Padding.Bottom
               : last ? Math.Clamp(region.Bottom - contentBottom, 0, node.Padding.Bottom)
               : 0;
        // A discarded or empty fragment paints nothing and does not count as a part, but its kept
        // padding is still returned.
        if (discard || !container.HasContent)
            return keep;
        // The paint spans from the region's left plus the outer left inset to its right minus the
        // outer right inset, and from Top down to the content bottom plus kept padding; width and
        // height clamp at 0.
        var left = region.Left + container.OuterLeft;
        var right = Math.Max(0, region.Right - container.OuterRight - left);
        var y = new Rect(left, container.Top, right, Math.Max(0, contentBottom + keep - container.Top));
        // OpenTop and OpenBottom flag the edges where an open box continues from or into another
        // region.
        if (container.Box is { } box)
            region.Items.Insert(container.StartIndex,
                new BoxPaint(y, box) { OpenTop = container.Open && container.Parts > 0, OpenBottom = container.Open && !last });
        else
        {
            // A plain background is split around exclusions; if the split leaves just the whole
            // rect it is painted once with its radius, otherwise each band is painted with radius
            // 0.
            var bands = Crosses(region.Exclusions, y) ? FreeBands(region.Exclusions, y) : null;
            if (bands is null || (bands.Count == 1 && bands[0] == y))
                region.Items.Insert(container.StartIndex,
                    new ContainerPaint(y, node.Background, node.Radius, node.Opacity));
            else
                region.Items.InsertRange(container.StartIndex, bands.ConvertAll<Drawn>(band =>
                    new ContainerPaint(band, node.Background, 0, node.Opacity)));
        }
        // Parts drives the next fragment's TopPadding and OpenTop.
        container.Parts++;
        return keep;
    }

    // The part of a rect left over once the exclusions over it are taken out: one band
    // per maximal free strip, split where a column's width changes.
    internal static List<Rect> FreeBands(IReadOnlyList<Rect> exclusions, Rect rect)
    {
        if (!Crosses(exclusions, rect))
            return [rect];
        // Cut points are the rect's top and bottom plus each crossing exclusion's top and bottom
        // clipped into the rect; the sorted set drops duplicates and orders them.
        var edges = new SortedSet<double> { rect.Y, rect.Bottom };
        foreach (var e in exclusions)
            if (e.OverlapsBand(rect.Y, rect.Bottom) && e.Right > rect.X && e.X < rect.Right)
            {
                edges.Add(Math.Max(rect.Y, e.Y));
                edges.Add(Math.Min(rect.Bottom, e.Bottom));
            }
        if (edges.Count == 2)
            return [rect];
        var bands = new List<Rect>();
        double? last = null;
        foreach (var edge in edges)
        {
            // Each strip between consecutive cut points taller than Epsilon becomes one band.
            if (last is { } from && edge > from + Epsilon)
            {
                var left = rect.X;
                var right = rect.Right;
                foreach (var e in exclusions)
                {
                    if (!e.OverlapsBand(from, edge) || e.Right <= left || e.X >= right)
                        continue;
                    // An exclusion is cut off from whichever side leaves the wider part: in a rect
                    // from 0 to 100, an exclusion from 60 to 80 leaves a left gap of 60 against a
                    // right gap of 20, so the band becomes 0 to 60.
                    if (e.X - left >= right - e.Right)
                        right = e.X;
                    else
                        left = e.Right;
                }
                var band = new Rect(left, from, Math.Max(0, right - left), edge - from);
                // A strip with the same x and width as the band just above it extends that band's
                // height; a strip narrowed to zero width is dropped.
                if (bands.Count > 0 && Math.Abs(bands[^1].Bottom - band.Y) < Epsilon
                    && Math.Abs(bands[^1].X - band.X) < Epsilon
                    && Math.Abs(bands[^1].Width - band.Width) < Epsilon)
                    bands[^1] = bands[^1] with { Height = bands[^1].Height + band.Height };
                else if (band.Width > Epsilon)
                    bands.Add(band);
            }
            last = edge;
        }
        return bands;
    }

    /// <summary>
    /// True when any exclusion overlaps the rect's height and strictly overlaps its width; edges
    /// that merely touch do not count.
    /// </summary>
    private static bool Crosses(IReadOnlyList<Rect> exclusions, Rect rect)
    {
        for (var i = 0; i < exclusions.Count; i++)
        {
            var e = exclusions[i];
            if (e.OverlapsBand(rect.Y, rect.Bottom) && e.Right > rect.X && e.X < rect.Right)
                return true;
        }
        return false;
    }

    private void LayContainer(ContainerNode node)
    {
        // The node resolves against the width between the current indents, clamped at 0, and is
        // laid without a box style.
        LayContainer(node.Resolve(Math.Max(0, _region.Width - _indent - _rightInset), _style.Size), null, false);
    }

    private void LayContainer(ContainerNode node, BoxStyle? box, bool open)
    {
        // The start region and y allow an empty container to be undone completely.
        var startRegion = _region;
        var startY = _y;
        AddSpace(node.SpaceBefore);
        // PathDepth keeps how much of the path names this container, for trace labels.
        var state = new ContainerState(node, _indent, _rightInset) { Box = box, Open = open, PathDepth = _path.Count };
        _containers.Add(state);
        _indent += node.Padding.Left;
        _rightInset += node.Padding.Right;
        // Edges are set to the padded indents for the children; the finally block restores them,
        // the indents and the container list even when laying throws.
        var (edgeLeft, edgeRight) = (_edgeLeft, _edgeRight);
        (_edgeLeft, _edgeRight) = (_indent, _rightInset);
        BeginFragment(state);
        try
        {
            Run(node.Children);
        }
        finally
        {
            _indent -= node.Padding.Left;
            _rightInset -= node.Padding.Right;
            (_edgeLeft, _edgeRight) = (edgeLeft, edgeRight);
            _containers.Remove(state);
        }
        if (state.HasContent)
        {
            // The final fragment ends at the lower of the last placed content and the current y,
            // and _y moves past the padding it keeps.
            var bottom = Math.Max(state.Bottom, _y);
            _y = bottom + EndFragment(state, false, bottom, last: true);
            Placed();
        }
        else
        {
            // Nothing laid: give the room back.
            _region.Bottom += state.Reserved;
            _y = state.Top;
            if (ReferenceEquals(_region, startRegion))
            {
                _y = startY;
                return;
            }
        }
        AddSpace(node.SpaceAfter);
    }

    /// <summary>
    /// The page counts as empty while at top and y is no lower than the top padding of the
    /// containers opened in this region.
    /// </summary>
    private bool IsEmptyPage => _atTop && _host.IsWholeRegion && _y <= _region.Top + OpenPadding() + Epsilon;

    private double OpenPadding()
    {
        var open = 0.0;
        foreach (var c in _containers)
            if (ReferenceEquals(c.Region, _region))
                open += c.TopPadding;
        return open;
    }

    private bool TallerThanPage(double height) =>
        _host.IsWholeRegion && height > _region.Bottom - _region.Top + Epsilon;

    /// <summary>
    /// Marks every open container as filled down to the region's Bottom.
    /// </summary>
    private void FilledToBottom()
    {
        foreach (var container in _containers)
        {
            container.HasContent = true;
            container.Bottom = _region.Bottom;
        }
    }

    /// <summary>
    /// Clears the at-top flag and the skipped-page count, and moves every open container's bottom
    /// to the current y.
    /// </summary>
    private void Placed()
    {
        _atTop = false;
        _skippedPages = 0;
        foreach (var container in _containers)
        {
            container.HasContent = true;
            container.Bottom = _y;
        }
        PlacedInTransforms();
    }

    private void LeavePage()
    {
        if (_atTop)
        {
            // Counts consecutive page changes made without placing anything; the ninth in a row
            // throws.
            if (++_skippedPages > 8)
                throw new LayoutOverflowException("The areas this flow avoids leave no room for this content on 8 pages in a row. Make the avoided areas smaller, limit them to some pages with when:, or make the content smaller.", Path);
        }
        NextRegion(null);
    }

    private void MarkOverflow()
    {
        Overflowed = true;
        // An infinite Bottom means nothing laid after this point finds the region full.
        _region.Bottom = double.PositiveInfinity;
    }
}
