using System.Runtime.InteropServices;
using System.Xml.Linq;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Places one flow region's worth of each host's content.</summary>
internal sealed partial class Layouter
{
    private sealed partial record SlicePage(Region Region, double Top, double X, Cols Cols,
        double Reserve, double CarriedX, Block? Carried);

    private sealed partial class TableRun
    {
        private Layouter _owner;
        private TableSpec _spec;
        private PreparedTable _table;

        public TableRun(Layouter owner, TableSpec spec, PreparedTable table)
        {
            _owner = owner; _spec = spec; _table = table;
            string? appearanceClasses = _spec.Classes;
            _mirrored = (appearanceClasses is null
                ? _owner._style
                : _owner._style.Apply(_owner._region.Page.Text.Styles.Resolve(
                    new StyleRequest(null, appearanceClasses, StyleProps.None), _owner.Path)))
                .Direction == Direction.RightToLeft;
            _segments = new List<Segment>();
            _running = TableRunning.For(_spec, _table);
            // The width starts as NaN, which equals no width, so the first call to Columns always
            // resolves the columns.
            _cols = new Cols(double.NaN, Array.Empty<double>(), Array.Empty<double>());
            // NaN marks the minimum width as not yet computed. MinimumWidth fills it in once and
            // reuses it after that.
            _fixedWidth = double.NaN;
            _natural = new NaturalPart[5];
            _sliceNotes = new List<double>();
        }

        /// <summary>A cell's x within the table's columns, mirrored for right-to-left tables.</summary>
        private double CellX(Cols cols, double x, double width)
            => !_mirrored ? x : cols.Width - x - width;

        /// <summary>The cells' pending tags — built by the host once, so the engine's many column layouts of a cell share them — or null.</summary>
        public CellTags? Cells { get; init; }

        public bool Named { get; init; }

        /// <summary>Enters table part <paramref name="part"/>'s cell <paramref name="index"/>, or restores nothing when the cell has no tag or the current scope is an artifact.</summary>
        private TagScope.Restore EnterCell(TablePart part, int index)
        {
            // A tag is entered only outside artifact scopes. Otherwise the default Restore is
            // returned, and it undoes nothing.
            if (Cells?.For(part, index) is { } tag && TagScope.Current is { IsArtifact: false })
                return TagScope.Enter(tag);
            return default;
        }

        /// <summary>What the table's body rows take at the table's width on this page.</summary>
        public double BodyHeight()
        {
            // Calling Columns re-resolves _cols and can drop the cached head, so measuring here
            // changes the state that later placement reads.
            double width = PageColumns() is (_, var pageWidth) ? pageWidth : _owner.FindSlot(0, MinimumWidth()).Item2;
            Columns(width);
            return _table.Body.RowCount == 0 ? 0 : Measure(PartKind.Body, _table.Body, 0, _table.Body.RowCount - 1).Height;
        }

        /// <summary>What the top of the table occupies: the head with the first body row group, or the head alone.</summary>
        public double StartHeight()
        {
            double width = PageColumns() is (_, var pageWidth) ? pageWidth : _owner.FindSlot(0, MinimumWidth()).Item2;
            TablePart body = _table.Body;
            if (body.RowCount > 0)
                return MeasureAt(PartKind.Body, body, 0, body.GroupEnd[0],
                    width, withHead: _table.Head.RowCount > 0).Height;
            return _table.Head.RowCount > 0
                ? MeasureAt(PartKind.Head, _table.Head, 0, _table.Head.RowCount - 1,
                    width, withHead: false).Height
                : 0;
        }

        /// <summary>The metadata header this run stands for, or null.</summary>
        private TableRunning? _running;

        public void Run()
        {
            _table.StartRun(string.Join(" › ", _owner._path));
            // FreeHolds runs even when a kept group throws LayoutOverflowException partway
            // through.
            try { RunParts(); }
            finally { FreeHolds(); }
        }

        private void RunParts()
        {
            bool headPending = _table.Head.RowCount > 0;
            TablePart part = _table.Body;
            while (true)
            {
                // GroupEnd[g] is the last row of the group that starts at g, so g always steps
                // from one group start to the next.
                for (int g = 0; g < part.RowCount;)
                {
                    int last = part.GroupEnd[g];
                    // Multi-row groups are non-breakable; a single row follows its own
                    // keepTogether, else the table's.
                    bool keep = last > g || (part.Rows[g]?.KeepTogether ?? _spec.KeepRowsTogether);
                    PlaceGroup(PartKind.Body, part, g, last, keep, ref headPending);
                    g = last + 1;
                }

                // Each further body part the table yields is placed the same way. The running
                // header is extended to cover it.
                TablePart? next = _table.NextBody();
                if (next is null)
                    break;
                part = next;
                _running?.Extend(next);
            }

            // If no head was drawn yet, headPending is still true, and the foot carries the head
            // as its lead. A table with only head and foot therefore still shows both.
            if (_table.Foot.RowCount > 0)
            {
                PlaceGroup(PartKind.Foot, _table.Foot, 0, _table.Foot.RowCount - 1, keep: true, ref headPending);
            }
            else if (headPending)
            {
                // A table with no body or foot rows is just its head.
                PlaceGroup(PartKind.Head, _table.Head, 0, _table.Head.RowCount - 1, keep: true, ref headPending);
            }

            Finish();
        }

        private void PlaceGroup(PartKind kind, TablePart part, int first, int last, bool keep, ref bool headPending)
        {
            // Set after a page break. A group that fails on a fresh page and is taller than the
            // page will fail on every page, so it is split or reported instead of breaking again.
            bool freshPage = false;
            while (true)
            {
                _owner.Step();
                // What a column needs for its slots at least.
                double minimumWidth = MinimumWidth();
                var pageColumns = PageColumns();
                (double x, double width) = pageColumns ?? _owner.FindSlot(0, minimumWidth);
                // The head is only a lead for other parts. A head part placed alone is its own
                // block.
                bool withHead = headPending && kind != PartKind.Head;
                var (lead, block, height) = MeasureAt(kind, part, first, last, width, withHead);
                if (pageColumns is not null)
                {
                    // The part keeps the columns it already has on this page; where an
                    // area the flow avoids cuts into them, it moves below that area.
                    var (freeX, freeWidth) = _owner.FreeInterval(_owner._y, _owner._y + height);
                    if (freeX > x + Epsilon || freeX + freeWidth + Epsilon < x + width)
                    {
                        double below = _owner.BelowExclusions(_owner._y, _owner._y + height);
                        // If nothing lies below the cut, the part is placed where it is. Moving
                        // would not change y, and the loop would never end.
                        if (below > _owner._y + Epsilon)
                        {
                            _owner._y = below;
                            continue;
                        }
                    }
                }
                else
                {
                    // Beside an area the flow avoids, the table's columns narrow for what
                    // is free there, or the part goes below the area when too little is.
                    var (freeX, freeWidth) = _owner.FreeInterval(_owner._y, _owner._y + height);
                    if (freeWidth + Epsilon < width)
                    {
                        if (freeWidth + Epsilon < minimumWidth)
                        {
                            // Too little is free beside the area for even the fixed tracks, so
                            // narrowing cannot help.
                            _owner._y = _owner.BelowExclusions(_owner._y, _owner._y + height);
                            continue;
                        }
                        x = freeX;
                        width = freeWidth;
                        (lead, block, height) = MeasureAt(kind, part, first, last, width, withHead);
                    }
                    // This narrows again for the rows that follow on the page, so later groups on
                    // this page can keep these columns.
                    var (sliceX, sliceWidth) = PageWidth(kind, part, first, last,
                        x, width, minimumWidth, withHead);
                    if (sliceWidth + Epsilon < width)
                    {
                        x = sliceX;
                        width = sliceWidth;
                        (lead, block, height) = MeasureAt(kind, part, first, last, width, withHead);
                    }
                }
                // The rows carried forward are placed below what is being placed, so the
                // room the flow leaves is settled with them in place.
                double foot = kind == PartKind.Body
                    ? CarriedHeightBelow(_owner._y + height, x) : 0;
                bool fits = _owner._y + height + foot <= _owner._region.Bottom + Epsilon;
                // A host that cannot break takes the group anyway. The overflow is recorded
                // instead of starting a new page.
                if (!fits && !_owner._host.CanBreak)
                {
                    _owner.MarkOverflow();
                    fits = true;
                }
                List<FieldSpec>? notes = fits && _owner.LooksForNotes
                    ? _owner.PendingNotes(Content(lead, block)) : null;
                NotePlan plan = default;
                if (notes is not null)
                {
                    // Notes that cannot be planned below the group make the group not fit, and it
                    // goes to the next page like any other misfit.
                    if (_owner.PlanNotes(notes, _owner._y + height + foot) is { } made)
                        plan = made;
                    else
                        fits = false;
                }

                if (fits)
                {
                    if (notes is not null)
                        _owner.TakeNotes(notes, plan);
                    // Lead adds one gap when this group continues rows already on the region. With
                    // a lead, the gaps come after each lead block instead.
                    double leadAt = _owner._y + Lead(_owner._region, lead.Count > 0);
                    foreach (Block head in lead)
                    {
                        DrawBlock(head, _owner._region, x, leadAt);
                        leadAt += head.Height + _spec.GapY;
                    }
                    // The head counts as drawn only when it was really in the lead.
                    if (lead.Count > 0 && withHead)
                        headPending = false;
                    // Brought-forward rows go on top of only the first group placed on a page.
                    _broughtPending = false;
                    DrawBlock(block, _owner._region, x, leadAt);
                    if (kind == PartKind.Head)
                        headPending = false;
                    // RowOffset makes the count run across all body parts, not just the current
                    // one.
                    if (kind == PartKind.Body)
                        _placedRows = part.RowOffset + last + 1;
                    _owner.UsedWidth = Math.Max(_owner.UsedWidth, ContentWidth(width));
                    _owner._y = leadAt + block.Height;
                    // Later groups on this region reuse these columns through PageColumns.
                    _pageColumns = (_owner._region, x, width);
                    _owner.Placed();
                    return;
                }

                if (_owner.IsEmptyPage
                    || (freshPage && _owner.TallerThanPage(height + foot)))
                {
                    if (keep)
                    {
                        // This is the total height of the lead blocks, each with its following
                        // gap, and no width.
                        double width2 = lead.Sum(b => b.Height + _spec.GapY);
                        // For example, a 700 pt region with a 40 pt head and a 6 pt gap, plus 50
                        // pt of carried rows, leaves 700 − 46 − 50 = 604 pt.
                        double room = _owner._region.Bottom - _owner._region.Top - width2 - foot;
                        string below = lead.Count == 0 ? string.Empty : " below the head";
                        throw new LayoutOverflowException(
                            kind == PartKind.Body && CarriedCause(foot, room, block.Height)
                                ? $"Table row {part.RowOffset + first + 1} is {block.Height:0.##} pt tall and kept together, but the carried-forward rows below it take {foot:0.##} pt and leave room for {Math.Max(0, room):0.##} pt{below}. Make the carried-forward rows shorter, or use a master with more room."
                            : kind == PartKind.Body
                                ? $"Table row {part.RowOffset + first + 1} is {block.Height:0.##} pt tall and kept together, but the page has room for {room:0.##} pt{below}. Let it break (keepTogether: false, no rowSpan, no keepWithNext), make it shorter, or use a master with more room."
                                : $"The table {kind.ToString().ToLowerInvariant()} rows are {block.Height:0.##} pt tall, but the page has room for {room:0.##} pt{below}. Make them shorter or use a master with more room.",
                            _owner.Path);
                    }

                    // Split draws the lead it is given, so the head needs no further placing.
                    Split(part, first, x, width, lead);
                    headPending = false;
                    return;
                }

                // The carried rows close the page that is being left, before the break.
                CarryForward();
                _owner.LeavePage();
                NewPage();
                freshPage = true;
                // Continuation pages repeat the head only when the spec asks for it.
                headPending = _table.Head.RowCount > 0 && (headPending || _spec.RepeatHead);
            }
        }

        /// <summary>The region, x and width <see cref="PlaceGroup"/> last placed a group at.</summary>
        private (Region Region, double X, double Width)? _pageColumns;

        /// <summary>
        /// This caps the move-or-narrow passes in FitCarried and FitCarriedAtBottom. When the cap
        /// is reached, the rows go below or above every area at their original columns.
        /// </summary>
        private const int MaxCarriedPasses = 8;

        /// <summary>The x and width the part was last placed at, when that was on the current region.</summary>
        private (double X, double Width)? PageColumns()
            => _pageColumns is (var region, var x, var width) && ReferenceEquals(region, _owner._region)
                ? (x, width) : null;

        /// <summary>
        /// The widest the part can be placed at in the free band from the current
        /// position down, narrowing wherever other content sits beside it.
        /// </summary>
        private (double X, double Width) PageWidth(PartKind kind, TablePart part, int first, int last,
            double x, double width, double minimum, bool withHead)
        {
            if (_owner._region.Exclusions.Count == 0)
                return (x, width);
            // Bounded: more rounds than this find only thinner bands.
            for (int trial = 0; trial < 4; trial++)
            {
                // Narrower columns make rows taller, so the band is measured again at each trial
                // width.
                var (_, _, height) = MeasureAt(kind, part, first, last, width, withHead);
                double room = _owner._region.Bottom - _owner._y;
                double span = height;
                // The body rows that follow, and the foot, belong to the band as well,
                // as far as the page reaches.
                if (kind == PartKind.Body)
                {
                    TablePart body = _table.Body;
                    for (int g = last + 1; g < body.RowCount && span < room; g++)
                    {
                        _owner.Step();
                        int end = body.GroupEnd[g];
                        span += Measure(PartKind.Body, body, g, end).Height + _spec.GapY;
                        // Set to the group's end, so the loop's g++ lands on the next group's
                        // start.
                        g = end;
                    }
                    // While the page still has room, the band depends on body rows that have not
                    // been streamed yet.
                    if (span < room && _table.MoreBody)
                        throw new InvalidOperationException(
                            "This asynchronous table runs beside areas the flow avoids, which narrow its columns for the rows still to come on the page, but under StrictStreaming in an untagged document those rows have not come yet. Move the table below those areas, or stream without StrictStreaming. Element: " + string.Join(" › ", _owner._path) + ".");
                    if (span < room && _table.Foot.RowCount > 0)
                        span += Measure(PartKind.Foot, _table.Foot, 0, _table.Foot.RowCount - 1).Height + _spec.GapY;
                }
                // The band never reaches past the region's bottom.
                var (free, freeWidth) = _owner.FreeInterval(_owner._y, _owner._y + Math.Min(span, room));
                // A band as wide as the current width needs no change. One narrower than the
                // minimum keeps the previous width.
                if (freeWidth + Epsilon >= width || freeWidth + Epsilon < minimum)
                    break;
                x = free;
                width = freeWidth;
            }
            return (x, width);
        }

        /// <summary>The drawn content of every cell in <paramref name="lead"/> and <paramref name="block"/>, for the notes the group may owe.</summary>
        private static List<Drawn> Content(List<Block> lead, Block block)
        {
            var items = new List<Drawn>();
            foreach (var part in lead.Append(block))
                foreach (MeasuredCell cell in part.Cells)
                    if (cell.Content is { } content)
                        items.AddRange(content.Items);
            return items;
        }

        private void NewPage()
        {
            _pageStartRows = _placedRows;
            // Brought-forward rows open a page only when some body rows were already placed on an
            // earlier page.
            _broughtPending = _table.Brought.RowCount > 0 && _placedRows > 0;
            // The preceding pages' table rules.
            if (PageRelease.Current is not null)
                foreach (var segment in _segments)
                    if (!ReferenceEquals(segment.Region.Page.Page, _owner._region.Page.Page))
                        AddRules(segment);
        }

        /// <summary>The room the carried-forward rows take below <paramref name="top"/>, starting their columns at <paramref name="x"/> — zero when there are none.</summary>
        private double CarriedHeightBelow(double top, double x)
        {
            if (_table.Carried.RowCount == 0)
                return 0;
            var (at, _, block) = FitCarried(top, x, _cols);
            // This includes the gap above the rows and any drop below areas the flow avoids, not
            // just their block height.
            return at + block.Height - top;
        }

        /// <summary>The carried-forward rows placed at or below <paramref name="top"/>: the first top where the free band holds their columns, narrowed to what the page offers there, or below all of the areas if there is none.</summary>
        private (double Top, double X, Block Block) FitCarried(double top, double x, Cols cols)
        {
            // Measure works from _cols, so the trial columns are swapped in here and the caller's
            // columns come back in finally.
            Cols saved = _cols;
            try
            {
                _cols = cols;
                Block carried = Measure(PartKind.Carried, _table.Carried, 0, _table.Carried.RowCount - 1);
                double at = top + _spec.GapY;
                if (_owner._region.Exclusions.Count == 0)
                    return (at, x, carried);
                double minimum = MinimumWidth();
                double original = x;
                bool free = false;
                // Bounded: each pass moves the band below an exclusion or narrows it.
                for (int trial = 0; trial < MaxCarriedPasses && !free; trial++)
                {
                    _owner.Step();
                    var (freeX, freeWidth) = _owner.FreeInterval(at - _spec.GapY, at + carried.Height);
                    // The rows fit when the free band covers their full column span at x.
                    if (freeX <= x + Epsilon && freeX + freeWidth + Epsilon >= x + _cols.Width)
                        free = true;
                    else if (freeWidth + Epsilon < minimum)
                    {
                        double below = _owner.BelowExclusions(at - _spec.GapY, at + carried.Height);
                        // Free only if nothing lay below. Otherwise the rows move down and the
                        // next pass checks again.
                        free = below <= at + Epsilon;
                        at = Math.Max(at, below);
                    }
                    else
                    {
                        x = freeX;
                        // The rows narrow to the free band and are measured again at that width.
                        _cols = Resolve(freeWidth);
                        carried = Measure(PartKind.Carried, _table.Carried, 0, _table.Carried.RowCount - 1);
                    }
                }
                if (!free)
                {
                    at = Math.Max(at, _owner.BelowExclusions(at - _spec.GapY, at + carried.Height));
                    x = original; _cols = cols;
                    carried = Measure(PartKind.Carried, _table.Carried, 0, _table.Carried.RowCount - 1);
                }
                return (at, x, carried);
            }
            finally { _cols = saved; }
        }

        /// <summary>The carried-forward rows placed at the page's bottom edge, over the bottom band their columns fit in: the room they take there, their x and their block — or nothing when there are no such rows.</summary>
        private (double Foot, double X, Block? Block) FitCarriedAtBottom(double x, Cols cols)
        {
            if (_table.Carried.RowCount == 0)
                return (0, x, null);
            Cols saved = _cols;
            try
            {
                _cols = cols;
                Block carried = Measure(PartKind.Carried, _table.Carried, 0, _table.Carried.RowCount - 1);
                // Where the band's bottom edge falls — on the page's bottom when nothing
                // is beside it, up over an area the columns do not fit beside.
                double bottom = _owner._region.Bottom;
                if (_owner._region.Exclusions.Count > 0)
                {
                    double minimum = MinimumWidth();
                    double original = x;
                    bool free = false;
                    // The same bound as FitCarried with the opposite sense.
                    for (int trial = 0; trial < MaxCarriedPasses && !free; trial++)
                    {
                        _owner.Step();
                        // The top of the band, counting the gap above the rows.
                        double at = bottom - carried.Height - _spec.GapY;
                        var (freeX, freeWidth) = _owner.FreeInterval(at, bottom);
                        if (freeX <= x + Epsilon && freeX + freeWidth + Epsilon >= x + _cols.Width)
                            free = true;
                        else if (freeWidth + Epsilon < minimum)
                        {
                            double above = _owner.AboveExclusions(at, bottom);
                            // Free only if the bottom edge did not move. Otherwise it rises above
                            // the area and the next pass checks again.
                            free = above >= bottom - Epsilon;
                            bottom = Math.Min(bottom, above);
                        }
                        else
                        {
                            x = freeX;
                            _cols = Resolve(freeWidth);
                            carried = Measure(PartKind.Carried, _table.Carried, 0, _table.Carried.RowCount - 1);
                        }
                    }
                    if (!free)
                    {
                        bottom = Math.Min(bottom, _owner.AboveExclusions(bottom - carried.Height - _spec.GapY, bottom));
                        x = original; _cols = cols;
                        carried = Measure(PartKind.Carried, _table.Carried, 0, _table.Carried.RowCount - 1);
                    }
                }
                // The room taken is the distance the bottom edge moved up, plus the rows, plus the
                // gap. With Bottom 800, bottom 760, height 30 and gap 4, that is 40 + 30 + 4 = 74.
                return (_owner._region.Bottom - bottom + carried.Height + _spec.GapY, x, carried);
            }
            finally { _cols = saved; }
        }

        /// <summary>Whether the carried-forward rows, taking <paramref name="reserve"/>, are what makes a part needing <paramref name="needed"/> not fit in <paramref name="room"/>.</summary>
        private static bool CarriedCause(double reserve, double room, double needed)
            => reserve > 0 && room < needed && room + reserve >= needed;

        /// <summary>Draws the carried-forward rows below the last segment placed on this page, when rows were placed on it.</summary>
        private void CarryForward()
        {
            // Rows are carried only from a page that placed body rows of this table, below its
            // last segment there.
            if (_table.Carried.RowCount == 0 || _placedRows <= _pageStartRows || _segments.Count == 0)
                return;
            var last = _segments[^1];
            if (!ReferenceEquals(last.Region, _owner._region))
                return;
            double at = last.Bottom;
            var pageColumns = PageColumns();
            (double x, double width) = pageColumns ?? _owner.FreeInterval(at, at + _spec.GapY);
            (at, x, Block block) = FitCarried(at, x, Resolve(width));
            // Even below the areas the flow avoids, the rows can still end past the bottom. That
            // is reported, not drawn.
            if (at + block.Height > _owner._region.Bottom + Epsilon)
                throw new LayoutOverflowException(
                    $"The carried-forward rows are {block.Height:0.##} pt tall, but beside and below the areas the flow avoids they would end {at + block.Height - _owner._region.Bottom:0.##} pt below the bottom of the page. Make the carried-forward rows shorter, move the avoided area, or use a master with more room.",
                    _owner.Path);
            DrawBlock(block, _owner._region, x, at);
            _owner._y = at + block.Height;
            _owner.Placed();
        }

        /// <summary>The smallest width that holds the table's fixed tracks and gaps, or NaN until computed.</summary>
        private double _fixedWidth;
        private readonly bool _mirrored;

        [ThreadStatic] private static int _fieldAutoDepth;

        private readonly List<Segment> _segments;
        private Cols _cols;
        private (Region Region, Block Block)? _head;
        private bool _headDrawn;
        private int _placedRows;
        private int _pageStartRows;
        private bool _broughtPending;
        private readonly NaturalPart[] _natural;
        private const int SliceNoteTrials = 3;
        private readonly List<double> _sliceNotes;

        private double MinimumWidth()
        {
            if (double.IsNaN(_fixedWidth))
            {
                // Gaps and fixed tracks take what they take; percentages take what is
                // left of the whole after those, so the smallest whole that still
                // places them all is the fixed parts over the remaining share.
                double fixedSum = _spec.GapX * Math.Max(0, _table.Columns - 1);
                double percent = 0;
                foreach (var track in _table.Tracks)
                {
                    if (track.Kind == TrackKind.Length) fixedSum += track.Value;
                    else if (track.Kind == TrackKind.Percent) percent += track.Value;
                }

                // For example, 200 pt of fixed tracks and gaps with 50% in percentages gives 200 /
                // 0.5 = 400 pt. At 100% or more, no width holds the fixed parts, so the result is
                // infinity. The Min below then clamps it to the width on offer.
                _fixedWidth = fixedSum <= 0 ? 0
                    : percent < 100 ? fixedSum / (1 - percent / 100)
                    : double.PositiveInfinity;
            }

            // Never wider than the region less indent and inset, so even an infinite need yields a
            // finite width.
            return Math.Min(
                Math.Max(0, _owner._region.Width - _owner._indent - _owner._rightInset),
                Math.Max(_owner.MinimumWidth(), _fixedWidth));
        }

        /// <summary>The element path of a placed cell: the table's path, the part's name and the cell's one-based row and column.</summary>
        private string[] CellPath(PartKind kind, PlacedCell placed)
            => [.. _owner._path, PartName(kind), $"Cell({BodyOffset(kind) + placed.Row + 1}, {placed.Column + 1})"];

        private int BodyOffset(PartKind kind)
            => kind != PartKind.Body ? 0 : _table.Body.RowOffset;

        private static string PartName(PartKind kind) => kind switch
        {
            PartKind.Head => "Head",
            PartKind.Body => "Body",
            PartKind.Foot => "Foot",
            PartKind.Carried => "Carried",
            _ => "Brought",
        };

        /// <summary>The gap above a group that continues rows already placed on <paramref name="region"/> without a lead of its own.</summary>
        private double Lead(Region region, bool withHead)
        {
            // One gap is added when the last segment on this region placed rows and this group has
            // no lead.
            if (!withHead && _segments.Count > 0
                && ReferenceEquals(_segments[^1].Region, region)
                && _segments[^1].Rows > 0)
                return _spec.GapY;
            return 0;
        }

        /// <summary>The group's lead blocks (head, brought-forward rows), its own block and the height of all of them at <paramref name="width"/>.</summary>
        private (List<Block> Lead, Block Block, double Height) MeasureAt(PartKind kind, TablePart part, int first, int last,
            double width, bool withHead)
        {
            Columns(width);
            bool brought = _broughtPending && kind != PartKind.Head;
            // NoLead is shared, so it is never added to. A new list is made whenever something
            // will be added.
            List<Block> lead = withHead || brought ? new List<Block>(2) : NoLead;
            if (withHead)
                lead.Add(Head());
            if (brought)
                lead.Add(Measure(PartKind.Brought, _table.Brought, 0, _table.Brought.RowCount - 1));
            Block block = Measure(kind, part, first, last);
            double height = Lead(_owner._region, lead.Count > 0) + block.Height;
            foreach (Block item in lead)
                height += item.Height + _spec.GapY;
            return (lead, block, height);
        }

        /// <summary>The head rows measured on the current region at the current columns, reused while both stay the same.</summary>
        private Block Head()
        {
            // The cache holds only while the region and the resolved Cols object stay the same.
            // Columns clears it whenever the width changes.
            if (_head is (var region, var cached)
                && ReferenceEquals(region, _owner._region)
                && ReferenceEquals(cached.Cols, _cols))
                return cached;
            Block head = Measure(PartKind.Head, _table.Head, 0, _table.Head.RowCount - 1);
            _head = (_owner._region, head);
            return head;
        }

        private void Columns(double width)
        {
            // Exact equality is enough here, because the same width always comes back unchanged
            // from the same sources.
            if (width == _cols.Width)
                return;
            _cols = Resolve(width);
            _head = null;
        }

        /// <summary>The width the table's content uses of <paramref name="width"/>.</summary>
        private double ContentWidth(double width)
        {
            // A table that fills or is justified across its width counts the whole width as used.
            if (_table.FillsWidth || _spec.Justify != default)
                return width;
            Cols cols = Resolve(width);
            int lastColumn = cols.Widths.Length - 1;
            // The right edge of the last column, never past the width. A table with no columns
            // uses nothing.
            return lastColumn >= 0
                ? Math.Min(width, cols.Xs[lastColumn] + cols.Widths[lastColumn])
                : 0;
        }
    }
}
