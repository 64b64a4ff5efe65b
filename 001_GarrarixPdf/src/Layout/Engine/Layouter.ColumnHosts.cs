using System.Diagnostics.CodeAnalysis;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

internal sealed partial class Layouter
{
    /// <summary>Content placed above what its keep side promises to later pages.</summary>
    private sealed partial record LeadBlock(Node Node, double After);

    private readonly record struct NotePlan(
        double Room,
        NoteSplit Split,
        List<FieldSpec>? Deferred = null);

    /// <summary>
    /// A box fragment waiting for its turn to carry the bottom border and
    /// padding. Every fragment is remembered, so a break before the next one
    /// settles this one's closing edge and a shift moves them all.
    /// </summary>
    private sealed class OpenFragment(Node node, double indent, double rightInset)
    {
        public Node Node { get; } = node;

        public double Indent { get; } = indent;

        public double RightInset { get; } = rightInset;

        public int Start { get; set; }

        public double Top { get; set; }

        public bool Emitted { get; set; }

        public bool? FirstLineIndented { get; set; }

        public TextFitting? Fitted { get; set; }
    }

    /// <summary>
    /// One element that strokes or fills its own slab. Nested elements share
    /// the order: paint emitted before a box belongs to what is around it,
    /// while a child's begin opens its own.
    /// </summary>
    private sealed class ContainerState(
        ContainerNode node,
        double outerLeft,
        double outerRight)
    {
        public ContainerNode Node { get; } = node;

        public double OuterLeft { get; } = outerLeft;

        public double OuterRight { get; } = outerRight;

        public BoxStyle? Box { get; init; }

        public bool Open { get; init; }

        public int PathDepth { get; init; }

        /// <summary>
        /// Halves of its own delivered so far. Zero while the box is pushed,
        /// so a page that coincides with the box is not a continuation.
        /// </summary>
        public int Parts { get; set; }

        /// <summary>
        /// What the continuation gave up above this fragment. Input to the
        /// later fragments, not to this one: measuring it as this fragment's
        /// own would boot the maximum bottom slack and stop the border's
        /// bottom from lining up with the page's.
        /// </summary>
        public double TopPadding { get; set; }

        /// <summary>
        /// Room saved for the border and padding that close the fragment.
        /// Zero on a box whose bottom a continuation has already settled:
        /// stylists pay it once, and this half's floats still get to use the
        /// room it would have lost.
        /// </summary>
        public double Reserved { get; set; }

        /// <summary>
        /// A box is the element that strokes a slab. Link shares this type
        /// only for pagination and must not stroke its content flow.
        /// </summary>
        public bool IsOpenBox => Open && Box != null;

        public Region Region { get; set; } = null!;

        public int StartIndex { get; set; }

        public double Top { get; set; }

        public double Bottom { get; set; }

        public bool HasContent { get; set; }
    }

    private sealed class NoBreakHost : IRegionHost
    {
        public static readonly NoBreakHost Instance = new();

        public bool CanBreak => false;

        public bool ReservesNotes => false;

        public Region Next(string? master) => throw new InvalidOperationException("This region cannot break.");

        public Region Restart(string? master) => throw new InvalidOperationException("This region cannot break.");
    }

    /// <summary>One column's worth of the region. Filled once, then drawn N times per page.</summary>
    private sealed class ColumnSegment
    {
        public required PageContext Page { get; init; }

        public required double Left { get; init; }

        public required double Top { get; init; }

        public required double Bottom { get; set; }

        public required double ColumnWidth { get; init; }

        public required double Gap { get; init; }

        public required int Count { get; init; }

        public required IReadOnlyList<Rect> Exclusions { get; init; }

        /// <summary>
        /// True when the region's height is finite. A paginated document region is
        /// infinite and breaks between pages, so its columns own their width only;
        /// a banner's last fragment, a table cell's column, or a fixed-height box owns
        /// both: there the user asked for that much height, or asked for that
        /// amount of space and let its non-breakable parts decide how much they
        /// could take.
        /// </summary>
        public required bool Whole { get; init; }

        public required List<Drawn> Items { get; init; }

        // One absolute stream for the whole segment: every column sees the same
        // document-space mapping and the bands union, so an element straddling
        // two columns is lifted once for both.
        public required List<Drawn> Absolute { get; init; }

        // Drop-caps drawn after the column loop, so their ink is not claimed by
        // a later column's wraps: every column mapping converts the same
        // stream, and the copies must not share backing stats after conversion.
        public required List<Drawn> Overlays { get; init; }

        public required int StartIndex { get; init; }

        public List<double> Ends { get; } = [];

        public double GridStep { get; init; }

        public double GridOrigin { get; init; }

        /// <summary>
        /// Bottom room held back, per column, while notes this one still quotes
        /// may yet land in it. PageFragment only reconciles notes at the end, so
        /// a quote placed as a column fills is guaranteed only the page's step
        /// of its fragment, and a wrap near that floor would outlive the note it
        /// points at.
        /// </summary>
        public double NoteRoom { get; set; }

        public double ColumnLeft(int k) => Left + (k * (ColumnWidth + Gap));

        public Region Column(int k) => new()
        {
            Left = ColumnLeft(k),
            Width = ColumnWidth,
            Top = Top,
            Bottom = Bottom,
            Page = Page,
            Exclusions = Exclusions,
            Items = Items,
            Absolute = Absolute,
            Overlays = Overlays,
            GridStep = GridStep,
            GridOrigin = GridOrigin
        };

        public bool StartedWithContent { get; init; }

        public ColumnSegment Trial(double? bottom = null, bool startedWithContent = false) => new()
        {
            StartedWithContent = startedWithContent,
            Page = Page,
            Left = Left,
            Top = Top,
            Bottom = bottom ?? Bottom,
            ColumnWidth = ColumnWidth,
            Gap = Gap,
            Count = Count,
            Exclusions = Exclusions,
            Whole = Whole,
            Items = [],
            Absolute = [],
            Overlays = [],
            StartIndex = 0,
            GridStep = GridStep,
            GridOrigin = GridOrigin
        };
    }

    /// <summary>
    /// The hosts stack: a host that reports a break calls the one beneath it
    /// with the innermost region's bottom and waits for the bottommost page to
    /// finish placing. The page draws from the bottom, so Layouter never pauses
    /// a frame, and host objects never accumulate between documents.<para/>
    ///
    /// Columns replace the region's lower neighbor with a flow of segments:
    /// every column break inside them is served here, so a float reaching the
    /// region's bottom stops shortening the columns and becomes fixed at the
    /// segment's floor. A page break beneath Columns serves whatever is still
    /// pending: overflow columns, and, when balancing, the rest of the
    /// document.
    /// </summary>
    private abstract class ColumnHostBase : IRegionHost
    {
        protected int CurrentColumn { get; set; }

        protected int ColumnStart { get; set; }

        protected virtual bool VerticalJustify => false;

        public abstract bool ReservesNotes { get; }

        public Layouter Inner { get; set; } = null!;

        public bool CanBreak => true;

        protected abstract Layouter.ColumnSegment Current { get; }

        public bool IsWholeRegion => Current.Whole;

        protected abstract Layouter.ColumnSegment NextSegment();

        public Region Next(string? master)
        {
            // Any master name is refused, even one naming the current master; only a null master
            // can move to the next column.
            if (master != null)
            {
                // A page cannot change between columns of the same fragment: the
                // break is the element's own.
                throw new InvalidOperationException(
                    $"A page break inside Columns moves to the next column, so it cannot switch to master '{master}'; break the page before or after the columns instead. Element: {Inner.Path}. See {"https://www.vendor.example/products-garrarix-pdf/docs/layout/compose.html#when-content-does-not-fit"}");
            }

            // Finish the column before anything else reads the segment: EndColumn may lower
            // segment.Bottom and appends the end that SpreadLines and Close use.
            var segment = Current;
            EndColumn(segment);

            // Vertical justification spreads the finished column's lines down
            // to its bottom, except where an exclusion crosses the column: the
            // lines there were already placed around it.
            if (VerticalJustify
                && !Inner._region.Exclusions.Any(e =>
                    e.OverlapsBand(segment.Top, segment.Bottom)
                    && e.Right > Inner._region.Left
                    && e.X < Inner._region.Right))
            {
                SpreadLines(segment.Items, ColumnStart, segment.Top, segment.Ends[^1],
                    segment.Bottom, segment.GridStep);
            }

            // Advance to the next column only if one remains and the segment counts as started: it
            // is whole, a trial said it already had content, or items were drawn since its
            // StartIndex. An empty column in a partial segment goes to a fresh segment instead of
            // using up the next column.
            if ((segment.Whole
                 || segment.StartedWithContent
                 || DrawnBounds.HasContent(segment.Items, segment.StartIndex))
                && CurrentColumn + 1 < segment.Count)
            {
                CurrentColumn++;
                // Later justification of this column starts at the items drawn from here on.
                ColumnStart = segment.Items.Count;
                return segment.Column(CurrentColumn);
            }

            // Overflow continues in the next segment, from its top.
            CurrentColumn = 0;
            var next = NextSegment();
            ColumnStart = next.Items.Count;
            return next.Column(0);
        }

        public Region Restart(string? master) => throw new InvalidOperationException(
            $"A page break inside Columns cannot switch to master '{master}'; break the page before or after the columns instead.");

        protected void EndColumn(ColumnSegment segment)
        {
            // The inner region may have been shortened while the column
            // filled; the difference joins the note room, and the segment's
            // bottom follows it.
            var actual = Inner._region.Bottom;
            // Only a shortening of more than Epsilon counts, so rounding noise neither grows
            // NoteRoom nor moves the bottom.
            if (actual < segment.Bottom - Epsilon)
            {
                segment.NoteRoom += segment.Bottom - actual;
                segment.Bottom = actual;
            }

            // The end is clamped to the segment: with Top 100 and Bottom 500, a ContentBottom of
            // 620 records 500 and one of 80 records 100.
            segment.Ends.Add(Math.Max(segment.Top, Math.Min(Inner.ContentBottom, segment.Bottom)));
        }
    }

    private sealed class ColumnHost(
        Layouter outer, ColumnsNode node, IReadOnlyList<Node> nodes, bool balance,
        double width, double gap) : ColumnHostBase
    {
        private const int NoteForecasts = 4;

        private readonly List<ColumnSegment> _segments = [];

        private double? _total;

        private double _consumed;

        private ColumnCheckpoint? _checkpoint;

        // Whether notes are an element anywhere below: nothing else reserves
        // their room, so that one scan also keeps a note-free document off
        // the per-segment scan it would otherwise pay in every element.
        private bool? _hasNotes;

        public void Checkpoint(int index)
        {
            var current = Current;
            var inner = Inner._region;
            // Saves the flow state at the given node, so trial layouts can restart from here
            // instead of from the first node.
            _checkpoint = new(index, _segments.Count - 1, CurrentColumn, Inner._y,
                Inner._atTop, Inner._floatBottom, inner.Bottom, [.. inner.Exclusions],
                current.Whole || DrawnBounds.HasContent(current.Items, current.StartIndex));
        }

        public bool EarlierColumnReaches(double bottom)
        {
            var ends = Current.Ends;
            // Only columns before the current one are checked, and never more than have recorded
            // an end.
            for (var k = 0; k < CurrentColumn && k < ends.Count; k++)
            {
                if (ends[k] > bottom + Epsilon) return true;
            }

            // Nested Columns also ask the enclosing column host, so an earlier column at any level
            // counts.
            return outer._host is ColumnHost outer2 && outer2.EarlierColumnReaches(bottom);
        }

        // Columns reserve note room exactly when the host they sit in does.
        public override bool ReservesNotes => outer._host.ReservesNotes;

        protected override bool VerticalJustify => node.VerticalJustify;

        protected override Layouter.ColumnSegment Current => _segments[^1];

        public Region Begin()
        {
            var first = Open();
            ColumnStart = first.StartIndex;
            return first.Column(0);
        }

        public void Finish()
        {
            EndColumn(Current);
            Close(Current);
        }

        protected override Layouter.ColumnSegment NextSegment()
        {
            Close(Current);

            // The break descends to the next page only when Columns can reach
            // one: the innermost region, or a noted note body that continues
            // from its anchor. An ordinary quote column has neither, so it
            // must stop where its host ends instead of walking the layout.
            if (outer._host.CanBreak)
            {
                outer.Step();
                outer.NextRegion(null, null);
            }
            else
            {
                outer.MarkOverflow();
            }

            // Open runs on both paths, so a segment always follows the one just closed.
            return Open();
        }

        private ColumnSegment Open()
        {
            var region = outer._region;
            var segment = new ColumnSegment
            {
                Page = region.Page,
                Left = Math.Min(region.Left + outer._indent,
                    region.Right - outer._rightInset),
                Top = outer._y,
                Bottom = region.Bottom,
                ColumnWidth = width,
                Gap = gap,
                Count = node.Count,
                Exclusions = [.. region.Exclusions],
                Whole = outer.IsEmptyPage || double.IsPositiveInfinity(region.Bottom),
                Items = region.Items,
                Absolute = region.Absolute,
                Overlays = region.Overlays,
                StartIndex = region.Items.Count,
                GridStep = region.GridStep,
                GridOrigin = region.GridOrigin
            };

            _segments.Add(segment);
            // Notes are reserved before balancing, so the bisection works within the bottom the
            // note room leaves.
            ReserveNotes(segment);

            if (balance)
            {
                Balance(segment);
            }

            return segment;
        }

        // Ladder column floors leave a row of quotes under the columns; every
        // segment fills against the floor the smaller of the footnote area
        // above and this row heights allow, re-measured until it holds still
        // (the row height depends on how many notes land on a page). A note a
        // column quotes but no column lands reserves its own minimum step, so
        // a quote a later page's body ladder will answer is not stranded.
        private void ReserveNotes(ColumnSegment segment)
        {
            // A region without a floor has no bottom to keep room at.
            if (!ReservesNotes || !double.IsFinite(segment.Bottom))
            {
                return;
            }

            // The footnote scan runs once per host and its answer is kept in _hasNotes.
            if (!(_hasNotes ??= (StructureCheck.Find(nodes) & StructureContent.Footnotes) != 0))
            {
                return;
            }

            var page = segment.Page;

            // A note that flowed from an earlier page's body has its rows
            // waiting there; this column's floor stays with the note area, so
            // a column never grows by the height of a ladder that is not its
            // own.
            if (page.Page.NotesDeferred is { Count: > 0 })
            {
                return;
            }

            var foreseen = page.Fields?.NotesToForesee(page.FieldPage.Index)
                                    .Where(n => !page.Page.ReservedNotes.Contains(n))
                                    .ToList()
                                    ?? [];
            var notes = foreseen;

            // A node's floor is the deepest any segment needed, so a column
            // reserves at least the room this node's own minimum ladder
            // needs; without it a column with a note but no quote under its
            // floor would collapse the room to zero.
            var room = NoteRoom(notes, page);

            // At most NoteForecasts passes. Each one lays the flow out above the current room,
            // collects the notes that land and re-measures the room for them.
            for (var pass = 0; pass < NoteForecasts; pass++)
            {
                // Stop when the room would leave the segment no height at all.
                if (segment.Bottom - room <= segment.Top + Epsilon)
                {
                    break;
                }

                TryLayout(segment.Bottom - room, out var filled);
                // Only the last trial frame's items are searched, and notes an earlier segment
                // reserved are dropped.
                var landed = LandedNotes(filled.Items, page.Page.ReservedNotes);

                // A note this column quotes is a note one body below: the
                // ladder will land it even when the forward walk has not
                // reached that body yet, so it counts against the room too.
                landed.AddRange(foreseen.Where(n => !landed.Contains(n, ReferenceEqualityComparer.Instance)));

                // Stop once the landed notes are exactly the notes the room was measured for,
                // compared by reference.
                if (landed.Count == notes.Count
                    && landed.All(n => notes.Contains(n, ReferenceEqualityComparer.Instance)))
                {
                    break;
                }

                // An oscillating forecast (rows that nothing reserved are
                // cheaper) must not become a cleanup pass that revises this
                // node's floors every transaction.
                if (pass == NoteForecasts - 1)
                {
                    // On the final pass the two sets are merged, so the room only grows and the
                    // forecast settles instead of swinging back and forth.
                    landed = [.. notes.Union<FieldSpec>(landed, ReferenceEqualityComparer.Instance)];
                }

                notes = landed;
                room = NoteRoom(notes, page);
            }

            // With no notes, or with room that would swallow the segment, the bottom is left as it
            // is.
            if (notes.Count == 0 || segment.Bottom - room <= segment.Top + Epsilon)
            {
                return;
            }

            // The room moves from the segment's bottom into NoteRoom. The notes are marked
            // reserved so later segments on this page do not count them again.
            segment.Bottom -= room;
            segment.NoteRoom += room;
            foreach (var note in notes)
            {
                page.Page.ReservedNotes.Add(note);
            }
        }

        private static double NoteRoom(List<FieldSpec> notes, PageContext page) =>
            Footnotes.Room(notes, page);

        private static List<FieldSpec> LandedNotes(
            List<Drawn> items, HashSet<FieldSpec> reserved)
        {
            var landed = new List<FieldSpec>();
            var seen = new HashSet<FieldSpec>(ReferenceEqualityComparer.Instance);
            foreach (var drawn in items)
            {
                Footnotes.Collect(drawn, landed, seen);
            }

            landed.RemoveAll(reserved.Contains);
            return landed;
        }

        private void Close(ColumnSegment segment)
        {
            // With no ended column the segment used nothing, so used equals Top.
            var used = segment.Ends.Count == 0 ? segment.Top : segment.Ends.Max();

            // Rules need a color, a positive width and some height used. One rule goes between
            // each pair of columns that recorded an end, so a column the flow never reached gets
            // none.
            if (node.Rule is { } color && node.RuleWidth > 0 && used > segment.Top + Epsilon)
            {
                for (var k = 1; k < segment.Ends.Count; k++)
                {
                    // The rule sits in the middle of the gap: with Left 50, width 200 and gap 20,
                    // column 1 starts at 270 and the rule falls at 260.
                    var x = segment.ColumnLeft(k) - (segment.Gap / 2);
                    // A straight vertical line: bottom edge = top + height.
                    segment.Items.Add(new RulePaint(x, segment.Top, x, used, color,
                        node.RuleWidth)
                    {
                        Style = node.RuleStyle
                    });
                }
            }

            // What the region lent to a ladder ends where the content does:
            // below it the page is free again, exactly like an exclusion
            // running off the segment's floor.
            outer._region.Bottom -= segment.NoteRoom;

            foreach (var end in segment.Ends)
            {
                // Every column's filled height adds to _consumed, which Balance subtracts from the
                // total flow height.
                _consumed += end - segment.Top;
            }

            outer._y = Math.Max(outer._y, used);
            // The width used runs to the last column's right edge even when fewer columns were
            // filled.
            outer.UsedWidth = Math.Max(outer.UsedWidth,
                segment.ColumnLeft(segment.Count - 1) + segment.ColumnWidth - outer._region.Left);

            if (used > segment.Top + Epsilon)
            {
                // Only what was actually drawn counts; an empty flow set must
                // not erase the keep run and vertical alignment.
                outer.Placed();
            }
        }

        /// <summary>
        /// Shortens the segment so each column holds an equal share of the
        /// content, found by bisection over whether the whole content fits.
        /// </summary>
        private void Balance(ColumnSegment segment)
        {
            // The total flow height is measured only once per host; later segments reuse it.
            var total = _total ??= TotalHeight(segment);
            var region = segment.Bottom - segment.Top;
            var room = region;

            if (double.IsFinite(total))
            {
                // A simple measure that is skipped when the remaining flow is
                // clearly larger than the columns can hold keeps those layouts
                // linear.
                if (double.IsFinite(region) && total - _consumed > (1.5 * segment.Count * region) + 1)
                {
                    return;
                }

                // One unit of slack above the total, so a bisection bound equal to the content
                // height still fits.
                room = Math.Min(region, total + 1);
            }

            // An unmeasurable flow in a floorless region, or no room at all, leaves the bottom
            // unchanged.
            if (!double.IsFinite(room) || room <= 0)
            {
                return;
            }

            // The Columns-alone document region is infinite, so its node's
            // balanced height repeats for every page of the same kind: every
            // page that overflows into a continuation would otherwise pay the
            // bisection's hundreds of trial layouts, emasculating the run.
            // Attempt-chain columns stay out: their heights feed flow runs
            // whose exclusions are not part of the key.
            var cacheable = _segments.Count == 1 && _checkpoint == null
                            && segment.Exclusions.Count == 0 && double.IsFinite(total);
            // Inside nested trials only cacheable segments are balanced, so nested bisections do
            // not multiply the trial layouts.
            if (!cacheable && _trialDepth > 1)
            {
                return;
            }

            double balanced;
            if (cacheable)
            {
                // The cache key uses total + 1 as its room, the same room BalancedHeight receives,
                // so the stored height belongs to that room.
                var key = new BalanceKey(node, nodes[0], outer._style, width, total + 1,
                    segment.GridStep, GridPhase(segment), segment.Whole);
                if (!segment.Page.Balances.TryGetValue(key, out balanced))
                {
                    balanced = BalancedHeight(segment, total + 1);
                    segment.Page.Balances[key] = balanced;
                }

                // A region too small for the probe re-answers for every small
                // segment the same way.
                if (balanced > region + Epsilon)
                {
                    return;
                }
            }
            else
            {
                balanced = BalancedHeight(segment, room);
            }

            // NaN means the flow does not fit even at full room, and the bottom stays where it
            // was.
            if (!double.IsNaN(balanced))
            {
                segment.Bottom = segment.Top + balanced;
            }
        }

        /// <summary>
        /// The phase is wrapped into [0, step) even when Top lies below the origin: origin 10, Top
        /// 35 and step 12 give -25 % 12 = -1, then (-1 + 12) % 12 = 11. A zero, negative or NaN
        /// step gives 0.
        /// </summary>
        private static double GridPhase(ColumnSegment segment) =>
            !(segment.GridStep > 0) ? 0 : ((segment.GridOrigin - segment.Top) % segment.GridStep + segment.GridStep) % segment.GridStep;

        private double BalancedHeight(ColumnSegment segment, double room)
        {
            // A region whose vertical extent already fits the content needs
            // no trial, and even then equal division can beat the need: a
            // popup must not box its paragraph to one line.
            var keepAtTop = Fits(segment.Top + room, true);
            if (!keepAtTop && !Fits(segment.Top + room))
            {
                return double.NaN;
            }

            var fits = 0d;
            var fill = room;

            // fill always holds a height known to fit and fits one known not to. Halving stops at
            // half a unit, so a room of 400 takes about ten trial layouts.
            while (fill - fits > .5)
            {
                var mid = (fits + fill) / 2;
                if (Fits(segment.Top + mid, keepAtTop))
                {
                    fill = mid;
                }
                else
                {
                    fits = mid;
                }
            }

            return fill;
        }

        private double TotalHeight(ColumnSegment segment)
        {
            // Keyed by value rather than by the host: a fresh ColumnHost for
            // the same columns would otherwise measure the same flow again.
            var key = new BalanceKey(node, nodes[0], outer._style, width,
                double.NaN, segment.GridStep, GridPhase(segment), whole: true);
            if (!segment.Page.Balances.TryGetValue(key, out var balanced))
            {
                balanced = MeasureTotal(segment);
                segment.Page.Balances[key] = balanced;
            }

            return balanced;
        }

        private double MeasureTotal(ColumnSegment segment)
        {
            // One column of the columns' width and unlimited height: its floor
            // is the height of the whole flow.
            var whole = new ColumnSegment
            {
                Page = segment.Page,
                Left = segment.Left,
                Top = 0,
                Bottom = double.PositiveInfinity,
                ColumnWidth = width,
                Gap = 0,
                Count = 1,
                Exclusions = [],
                Whole = true,
                Items = [],
                Absolute = [],
                Overlays = [],
                StartIndex = 0,
                GridStep = segment.GridStep,
                GridOrigin = segment.GridOrigin - segment.Top
            };

            var host = new TrialHost([whole], 0);
            var layouter = new Layouter(host, whole.Column(0), outer._path, outer._style);
            host.Inner = layouter;

            _trialDepth++;
            try
            {
                layouter.Run(nodes);
                return layouter.ContentBottom;
            }
            catch (Exception x) when (x is TrialOverflowException or LayoutOverflowException)
            {
                // Overflow makes the total infinite, which makes Balance fall back to the whole
                // region as its room.
                return double.PositiveInfinity;
            }
            finally
            {
                _trialDepth--;
            }
        }

        private bool Fits(double bottom, bool keepAtTop = false) => TryLayout(bottom, out _, keepAtTop);

        private bool TryLayout(double bottom, out ColumnSegment last,
            bool keepAtTop = false)
        {
            // Trial hosts mirror the real hosts' frames; without this every
            // bisection layouts the whole document again per frame, and a
            // nested balance would start the whole search over from scratch.
            var checkpoint = _checkpoint
                             ?? new(0, 0, 0, double.NaN, true, 0, double.NaN, null,
                                 false);
            var frames = new List<ColumnSegment>(_segments.Count - checkpoint.Segment);
            for (var index = checkpoint.Segment; index < _segments.Count; index++)
            {
                // Only the last frame gets the trial bottom. The first one carries whether it had
                // already drawn content, so the column-advance rule in Next behaves as it did for
                // real.
                frames.Add(_segments[index].Trial(
                    index == _segments.Count - 1 ? bottom : null,
                    index == checkpoint.Segment && checkpoint.HadContent));
            }

            last = frames[^1];

            // The trial host answers its single page with the trial flow, so
            // frames the host never drew from stay unplaced.
            var host = new TrialHost(frames, checkpoint.Column) { KeepsAtTop = keepAtTop };
            var region = frames[0].Column(checkpoint.Column);
            if (checkpoint.Exclusions is { } exclusions)
            {
                // The starter boxes' band exclusions must stay in the
                // exclusion reset's vocabulary, or a nested Columns under the
                // starter re-exposes the jump, the rewind, and the fitting
                // memo that exist to serve them.
                region = new Region
                {
                    Left = region.Left, Width = region.Width, Top = region.Top,
                    Bottom = frames.Count == 1
                        ? Math.Min(checkpoint.Bottom, bottom) : checkpoint.Bottom,
                    Page = region.Page, Exclusions = exclusions, Items = region.Items,
                    Absolute = region.Absolute, Overlays = region.Overlays,
                    GridStep = region.GridStep, GridOrigin = region.GridOrigin
                };
            }

            var layouter = new Layouter(host, region, outer._path, outer._style);
            host.Inner = layouter;

            // Everything above the fragment's top was measured outside: flow
            // position and the attempt chain's column exclusions.
            if (!double.IsNaN(checkpoint.Y))
            {
                layouter._y = checkpoint.Y;
                layouter._atTop = checkpoint.AtTop;
                layouter._floatBottom = checkpoint.FloatBottom;
            }

            _trialDepth++;
            try
            {
                // Nodes placed before the checkpoint are not laid out again.
                IReadOnlyList<Node> remaining = checkpoint.Node == 0
                    ? nodes
                    : [.. nodes.Skip(checkpoint.Node)];
                layouter.Run(remaining);
                return true;
            }
            catch (Exception x) when (x is TrialOverflowException or LayoutOverflowException)
            {
                return false;
            }
            finally
            {
                _trialDepth--;
            }
        }
    }

    /// <summary>
    /// Identifies a balancing measurement by the columns, their first node,
    /// the style and the geometry, so a page reuses an answer it has already
    /// found.
    /// </summary>
    internal readonly partial struct BalanceKey(
        ColumnsNode columns, Node first, TextStyle style, double width,
        double room, double gridStep, double gridPhase, bool whole) : IEquatable<BalanceKey>
    {
        private readonly ColumnsNode _columns = columns;

        private readonly Node _first = first;

        private readonly TextStyle _style = style;

        private readonly double _width = width;

        private readonly double _room = room;

        private readonly double _gridStep = gridStep;

        private readonly double _gridPhase = gridPhase;

        private readonly bool _whole = whole;

        /// <summary>
        /// Nodes and style compare by reference, so equal-looking but distinct objects never share
        /// a cached height.
        /// </summary>
        public bool Equals(BalanceKey other) => ReferenceEquals(_columns, other._columns)
                                                && ReferenceEquals(_first, other._first)
                                                && ReferenceEquals(_style, other._style)
                                                && _width.Equals(other._width)
                                                && _room.Equals(other._room)
                                                && _gridStep.Equals(other._gridStep)
                                                && _gridPhase.Equals(other._gridPhase)
                                                && _whole == other._whole;

        public override bool Equals(object? obj) => obj is BalanceKey other && Equals(other);
    }
}
