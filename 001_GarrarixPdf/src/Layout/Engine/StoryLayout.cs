using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Arranges paragraph content on fixed pages: named story frames and footnotes.
/// </summary>
/// <remarks>
/// A story is described once and runs through the frames placed for it, filling each column of a frame
/// (<see cref="Frame.Columns"/>) before moving on. Between frames on different pages the story can carry
/// "continued from" / "continued on" lines. A page break inside a story moves to its next column or frame.
/// Footnotes referenced by a story take room at the foot of the page they land on, so a story's frames are cut
/// short above them.
/// </remarks>
internal static class StoryLayout
{
    /// <summary>How many trial placings footnote estimation runs before it keeps the last one.</summary>
    const int NoteForecasts = 4;

    public static void Lay(DocumentSpec spec, LayoutRun run)
    {
        foreach (var (name, placed) in run.Frames)
        {
            if (!spec.Stories.ContainsKey(name))
            {
                // The known names are sorted ordinally, so the message is the same from run to
                // run.
                var known = spec.Stories.Count == 0 ? "none" : string.Join(", ", spec.Stories.Keys.Order(StringComparer.Ordinal).Select(k => $"'{k}'"));
                throw new InvalidOperationException($"A frame on page {placed[0].PageIndex + 1} belongs to the story '{name}', but there is no story with that name. Describe it with d.Story(\"{name}\", s => ...) or use one of the known stories: {known}.");
            }
        }

        var runs = new List<(StorySpec Story, List<PlacedFrame> Frames)>(spec.Stories.Count);
        foreach (var story in spec.Stories.Values)
        {
            // Every described story needs at least one frame. Frames naming unknown stories were
            // rejected above.
            if (!run.Frames.TryGetValue(story.Name, out var placed))
            {
                throw new InvalidOperationException($"The story '{story.Name}' has no frames to run through. Add one to a fixed page with p.Frame(\"{story.Name}\", at: (x, y), width: w, height: h).");
            }
            runs.Add((story, placed));
        }

        var room = NoteRoom.Find(spec, run, runs);
        foreach (var (story, placed) in runs)
        {
            // This final placing is not a trial, so lines and continuation notes are written into
            // the pages.
            Run(story, placed, room, false);
        }
    }

    static List<(LaidOutPage Page, int Index, List<Drawn> Items)> Run(StorySpec story, List<PlacedFrame> frames, NoteRoom? room, bool trial)
    {
        var host = new StoryHost(story, frames, room, trial);

        var layouter = new Layouter(host, host.First(), [$"Story '{story.Name}'"]);
        // The host reads Inner's ContentBottom and Path while breaking, so Inner must be set
        // before Run starts.
        host.Inner = layouter;
        layouter.Run(story.Content);
        // Filled is only filled on trial placings. A final placing returns an empty list.
        return host.Filled;
    }

    /// <summary>How far down each page story frames may reach, leaving room for the footnotes that page carries.</summary>
    private sealed class NoteRoom
    {
        readonly Dictionary<LaidOutPage, List<NotePage>> _targets;
        readonly Dictionary<LaidOutPage, double> _caps;

        private NoteRoom(Dictionary<LaidOutPage, List<NotePage>> targets, Dictionary<LaidOutPage, double> caps)
        {
            _targets = targets;
            _caps = caps;
        }

        /// <summary>The caps footnotes impose on story frames, or <see langword="null"/> when no page has any.</summary>
        /// <remarks>
        /// Where a story's notes fall depends on the caps, and the caps depend on the notes. The stories that hold footnotes
        /// are placed on trial, the caps are taken from the notes that landed on each page, and this repeats until two
        /// placings agree on the notes each page carries or the forecasts run out. On the last forecast the notes of the
        /// earlier placing are kept alongside the new ones.
        /// </remarks>
        public static NoteRoom? Find(DocumentSpec spec, LayoutRun run, List<(StorySpec Story, List<PlacedFrame> Frames)> stories)
        {
            var targets = new Dictionary<LaidOutPage, List<NotePage>>(ReferenceEqualityComparer.Instance);
            foreach (var (_, placed) in stories)
            {
                foreach (var frame in placed)
                {
                    var page = frame.Page.Page;
                    if (!targets.ContainsKey(page))
                    {
                        // Targets are worked out once per page. Every frame on the same page
                        // shares them.
                        targets[page] = Targets(run, page, frame.PageIndex);
                    }
                }
            }

            var own = new Dictionary<LaidOutPage, List<FieldSpec>>(ReferenceEqualityComparer.Instance);
            foreach (var (page, notePages) in targets)
            {
                Own(page, notePages, own);
            }

            // Only stories that hold footnotes are placed on trial. When there are none, the loop
            // never runs and the caps from the pages' own notes stand.
            var idle = stories.Where(s => (StructureCheck.Find(s.Story.Content) & StructureContent.Footnotes) != 0).ToList();
            // The first caps come from the pages' own notes only. The first trial placing
            // therefore already respects notes that do not come from stories.
            var room = new NoteRoom(targets, Caps(spec, run, targets, own, new Dictionary<LaidOutPage, List<FieldSpec>>()));

            var landed = new Dictionary<LaidOutPage, List<FieldSpec>>(ReferenceEqualityComparer.Instance);
            for (var cycle = 0; cycle < NoteForecasts && idle.Count > 0; cycle++)
            {
                var forecast = new Dictionary<LaidOutPage, List<FieldSpec>>(ReferenceEqualityComparer.Instance);
                // This set is shared by every story in one cycle. A note referenced from two
                // stories is counted once, on the first page it lands on.
                var seen = new HashSet<FieldSpec>(ReferenceEqualityComparer.Instance);
                foreach (var (story, placed) in idle)
                {
                    room.Landed(Run(story, placed, room, true), forecast, seen);
                }

                // Compared as sets: the order notes were collected in does not matter.
                if (Same(forecast, landed))
                {
                    break;
                }

                // Last permitted placing: keep the earlier placing's notes alongside it.
                if (cycle == NoteForecasts - 1)
                {
                    // Taking the union means the final caps leave room for the notes of both of
                    // the last two placings, whichever way the final placing falls.
                    foreach (var (page, notes) in landed)
                    {
                        foreach (var note in notes)
                        {
                            Add(forecast, page, note);
                        }
                    }
                }

                landed = forecast;
                // The caps are rebuilt from this forecast, and the next cycle places the stories
                // against them.
                room = new NoteRoom(targets, Caps(spec, run, targets, own, landed));
            }

            // A null room lets Column skip capping entirely.
            return room._caps.Count == 0 ? null : room;
        }

        /// <summary>The lowest body bottom allowed by the notes of the pages a column on <paramref name="page"/> lies over.</summary>
        public double Cap(LaidOutPage page, double x, double width)
        {
            var limit = double.PositiveInfinity;
            if (!_targets.TryGetValue(page, out var notePages))
            {
                return limit;
            }

            foreach (var target in notePages)
            {
                // A column that only overlaps a page's span still counts for that page.
                if (x < target.To - 1e-6 && x + width > target.From + 1e-6 && _caps.TryGetValue(target.Page, out var cap))
                {
                    limit = Math.Min(limit, cap);
                }
            }

            return limit;
        }

        /// <summary>The pages a story frame laid on <paramref name="page"/> (at <paramref name="index"/>) places footnotes on, and the horizontal span on each.</summary>
        /// <remarks>
        /// A frame on a wide spread page lies over two pages split at the spine, so the notes it references collect on the
        /// foot of both.
        /// </remarks>
        static List<NotePage> Targets(LayoutRun run, LaidOutPage page, int index)
        {
            if (index < run.Pages.Count && ReferenceEquals(run.Pages[index], page))
            {
                return [new NotePage(page, index, double.NegativeInfinity, double.PositiveInfinity)];
            }

            // A wide spread page is shared by the pages at index and index + 1. The left page's
            // span ends at the spine's left edge, and the right page's span starts at its right
            // edge.
            if (index + 1 < run.Pages.Count && run.Pages[index].Spread is { Wide: var wide } && ReferenceEquals(wide, page)
                && run.Pages[index + 1].Spread is { Wide: var next } && ReferenceEquals(next, page))
            {
                var (left, right) = Spreads.Spine(run.Pages[index]);
                return [new NotePage(run.Pages[index], index, double.NegativeInfinity, left),
                    new NotePage(run.Pages[index + 1], index + 1, right, double.PositiveInfinity)];
            }

            // This is neither a plain page nor a spread, so there is no note page. Cap then
            // returns infinity for it.
            return [];
        }

        /// <summary>The footnotes a page's own output holds, listed once.</summary>
        static void Own(LaidOutPage page, List<NotePage> notePages, Dictionary<LaidOutPage, List<FieldSpec>> own)
        {
            if (notePages.Count == 1)
            {
                // A plain page owns everything it drew. A spread's own output is split between its
                // halves, and each half also keeps its own drawings.
                own[page] = Collect(page.Body.Concat(page.Absolute).Concat(page.Placed));
            }
            else if (notePages.Count == 2)
            {
                // Share the spread's output between its two pages the same way the footnotes are shared.
                var (leftBody, rightBody) = Spreads.ShareOut(notePages[0].Page, page.Body);
                var (leftFlow, rightFlow) = Spreads.ShareOut(notePages[0].Page, page.Absolute);
                own[notePages[0].Page] = Collect(notePages[0].Page.Body.Concat(notePages[0].Page.Absolute).Concat(notePages[0].Page.Placed).Concat(leftBody).Concat(leftFlow));
                own[notePages[1].Page] = Collect(notePages[1].Page.Body.Concat(notePages[1].Page.Absolute).Concat(notePages[1].Page.Placed).Concat(rightBody).Concat(rightFlow));
            }
        }

        static List<FieldSpec> Collect(IEnumerable<Drawn> items)
        {
            var list = new List<FieldSpec>();
            var seen = new HashSet<FieldSpec>(ReferenceEqualityComparer.Instance);
            foreach (var drawn in items)
            {
                Footnotes.Collect(drawn, list, seen);
            }
            return list;
        }

        /// <summary>Adds the notes a trial story placing has drawn, split across the pages its frames lie over.</summary>
        void Landed(List<(LaidOutPage Page, int Index, List<Drawn> Items)> filled, Dictionary<LaidOutPage, List<FieldSpec>> landed, HashSet<FieldSpec> seen)
        {
            foreach (var (page, _, items) in filled)
            {
                if (!_targets.TryGetValue(page, out var notePages) || notePages.Count == 0)
                {
                    continue;
                }

                if (notePages.Count == 1)
                {
                    AddAll(landed, notePages[0].Page, items, seen);
                }
                else
                {
                    // Spread items are split the same way as in Own, so landed notes go to the
                    // half page their text lies on.
                    var (left, right) = Spreads.ShareOut(notePages[0].Page, items);
                    AddAll(landed, notePages[0].Page, left, seen);
                    AddAll(landed, notePages[1].Page, right, seen);
                }
            }
        }

        static void AddAll(Dictionary<LaidOutPage, List<FieldSpec>> landed, LaidOutPage page, List<Drawn> items, HashSet<FieldSpec> seen)
        {
            var into = new List<FieldSpec>();
            foreach (var drawn in items)
            {
                Footnotes.Collect(drawn, into, seen);
            }

            foreach (var note in into)
            {
                Add(landed, page, note);
            }
        }

        static void Add(Dictionary<LaidOutPage, List<FieldSpec>> notes, LaidOutPage page, FieldSpec note)
        {
            if (!notes.TryGetValue(page, out var list))
            {
                notes[page] = list = [];
            }
            // A note is kept once per page, however many items reference it.
            if (!list.Contains(note, ReferenceEqualityComparer.Instance))
            {
                list.Add(note);
            }
        }

        static bool Same(Dictionary<LaidOutPage, List<FieldSpec>> left, Dictionary<LaidOutPage, List<FieldSpec>> right)
        {
            // The lists never hold a note twice, because Add skips duplicates. So equal counts
            // plus containment mean equal sets. Two empty forecasts also count as the same, so a
            // story that lands no notes ends the loop after its first placing.
            return left.Count == right.Count && left.All(p => right.TryGetValue(p.Key, out var other) && other.Count == p.Value.Count
                && p.Value.All(n => other.Contains(n, ReferenceEqualityComparer.Instance)));
        }

        /// <summary>The cap each page's notes impose: the bottom of its body area less the height of the notes and a gap.</summary>
        static Dictionary<LaidOutPage, double> Caps(DocumentSpec spec, LayoutRun run, Dictionary<LaidOutPage, List<NotePage>> targets,
            Dictionary<LaidOutPage, List<FieldSpec>> own, Dictionary<LaidOutPage, List<FieldSpec>> landed)
        {
            var caps = new Dictionary<LaidOutPage, double>(ReferenceEqualityComparer.Instance);
            foreach (var target in targets.Values.SelectMany(t => t))
            {
                var page = target.Page;
                if (caps.ContainsKey(page))
                {
                    continue;
                }

                // The page's own notes, then those the story placings landed on it.
                var notes = new List<FieldSpec>(own.TryGetValue(page, out var mine) ? mine : []);
                if (landed.TryGetValue(page, out var onLanded))
                {
                    foreach (var note in onLanded)
                    {
                        if (!notes.Contains(note, ReferenceEqualityComparer.Instance))
                        {
                            notes.Add(note);
                        }
                    }
                }

                if (notes.Count == 0)
                {
                    continue;
                }

                var area = page.BodyArea;
                var context = new PageContext(page, page.Info, page.ContentArea, spec.Text, run.Fields, target.Index);
                // The cap is the body bottom less the notes' height and a fixed 10-point gap. For
                // example, a body bottom of 800 with 60 points of notes gives 730. Story columns
                // on this page then end at 730 or higher.
                caps[page] = area.Bottom - Footnotes.Height(notes, context, area.Width) - 10d;
            }
            return caps;
        }
    }

    /// <summary>
    /// This host feeds a story's regions column by column, then frame by frame. On trial it writes
    /// into throwaway lists, so pages are left untouched.
    /// </summary>
    sealed class StoryHost : IRegionHost
    {
        private StorySpec _story;
        private List<PlacedFrame> _frames;
        private NoteRoom? _room;
        private bool _trial;
        private int _frame;
        private int _column;
        private bool _overflowed;
        private Region? _current;
        private int _start;

        public StoryHost(StorySpec story, List<PlacedFrame> frames, NoteRoom? room, bool trial)
        {
            _story = story;
            _frames = frames;
            _room = room;
            _trial = trial;
            Filled = [];
        }

        public Layouter Inner { get; set; } = null!;

        public List<(LaidOutPage Page, int Index, List<Drawn> Items)> Filled { get; }

        public bool CanBreak => true;

        public bool ReservesNotes => false;

        public bool IsWholeRegion => _overflowed;

        public Region First() => Column(0, 0);

        public Region Next(string? master)
        {
            if (master is not null)
            {
                throw new InvalidOperationException($"A page break inside the story '{_story.Name}' moves to its next frame or column, so it cannot switch to master '{master}'.");
            }
            // Once the story is clipped, every further break returns another discarded region. The
            // rest of the text goes nowhere.
            if (_overflowed)
            {
                return Discard();
            }

            // A vertically justified story spreads the lines of the column it leaves over that column's height.
            if (_story.VerticalJustify && _current is { Exclusions.Count: 0 } filling)
            {
                // This only spreads items added since this column opened, starting at _start.
                // Columns with exclusions are left as laid.
                Layouter.SpreadLines(filling.Items, _start, filling.Top, Math.Min(Inner.ContentBottom, filling.Bottom), filling.Bottom, filling.GridStep);
            }

            var frame = _frames[_frame];
            // The columns of a frame fill before the story moves to the next frame.
            if (_column + 1 < frame.Spec.Columns)
            {
                _column++;
                return Column(_frame, _column);
            }

            if (_frame + 1 < _frames.Count)
            {
                // Continuation lines appear only where consecutive frames sit on different pages.
                if (ContinuesElsewhere(_frame))
                {
                    // A story can say where it goes on, at the foot of the frame it leaves.
                    if (_story.ContinuedOn is { } onward)
                    {
                        // The line goes under the last column, flush with the frame's bottom.
                        // Column already took the same height off that column at the same width,
                        // so text and line do not overlap.
                        var (nextFrame, lastColumn) = (_frames[_frame + 1], ColumnX(frame, frame.Spec.Columns - 1));
                        var tail = Line("continued-on", onward, nextFrame, frame.Page, lastColumn.Width);
                        if (!_trial)
                        {
                            frame.Page.Page.Body.Add(new Group(tail.Items, lastColumn.X, frame.Bounds.Bottom - tail.Height));
                        }
                    }
                }

                _frame++;
                _column = 0;
                return Column(_frame, 0);
            }

            // The last frame is full. Clip drops the rest, and anything else is an error.
            if (_story.Overflow == Overflow.Clip)
            {
                _overflowed = true;
                return Discard();
            }

            throw new LayoutOverflowException($"The story '{_story.Name}' does not fit in its {_frames.Count} frame(s). Add another frame with p.Frame(\"{_story.Name}\", ...), make the frames larger, or pass overflow: Overflow.Clip to leave out the rest.", Inner.Path);
        }

        public Region Restart(string? master) => throw new InvalidOperationException($"A page break inside the story '{_story.Name}' cannot switch to master '{master}'.");

        private bool ContinuesElsewhere(int index) => index + 1 < _frames.Count && _frames[index + 1].PageIndex != _frames[index].PageIndex;

        /// <summary>The left edge and width of a column in a frame, once the gaps between the columns are taken out and the rest divided between them.</summary>
        private static (double X, double Width) ColumnX(PlacedFrame frame, int column)
        {
            // The gaps come out first, then the rest is shared equally. For example, width 300, 3
            // columns and gap 12 give (300 − 24) / 3 = 92. Column 2 then starts at X + 2 × 104 = X
            // + 208. Gaps wider than the frame give width 0.
            var width = Math.Max(0d, (frame.Bounds.Width - (frame.Gap * (frame.Spec.Columns - 1))) / frame.Spec.Columns);
            return (frame.Bounds.X + (column * (width + frame.Gap)), width);
        }

        Region Column(int index, int column)
        {
            var frame = _frames[index];
            var (x, width) = ColumnX(frame, column);
            var top = frame.Bounds.Y;
            var bottom = frame.Bounds.Bottom;

            // A "continued from" line heads only the first column of a frame whose previous frame
            // is on another page. It pushes that column's top down by its height.
            if (column == 0 && index > 0 && _frames[index - 1].PageIndex != frame.PageIndex && _story.ContinuedFrom is { } from)
            {
                var head = Line("continued-from", from, _frames[index - 1], frame.Page, width);
                if (!_trial)
                {
                    frame.Page.Page.Body.Add(new Group(head.Items, x, top));
                }
                top += head.Height;
            }

            // Only the last column of a frame that continues on another page gives up room for the
            // "continued on" line.
            if (column == frame.Spec.Columns - 1 && ContinuesElsewhere(index) && _story.ContinuedOn is { } on)
            {
                bottom -= Line("continued-on", on, _frames[index + 1], frame.Page, width).Height;
            }

            var target = frame.Page.Page;
            if (_room is not null)
            {
                // Footnote caps can only shorten a column, never extend it.
                bottom = Math.Min(bottom, _room.Cap(target, x, width));
            }

            // Bottom is never above Top, so a cap that reaches past the top gives an empty column
            // rather than a negative one. Trial regions get fresh lists, so nothing reaches the
            // page.
            _current = new Region
            {
                Left = x,
                Width = width,
                Top = top,
                Bottom = Math.Max(top, bottom),
                Page = frame.Page,
                Exclusions = frame.Exclusions,
                Items = _trial ? [] : target.Body,
                Absolute = _trial ? [] : target.Absolute,
                Overlays = _trial ? [] : target.Over,
                GridStep = target.GridStep,
                GridOrigin = target.ContentArea.Y,
            };
            // This remembers where this column's items begin, for vertical justification when it
            // is left.
            _start = _current.Items.Count;
            if (_trial)
            {
                // Each trial column records its items together with the page and index, so its
                // notes can be shared out later.
                Filled.Add((target, frame.PageIndex, _current.Items));
            }

            return _current;
        }

        /// <summary>A cut that keeps nothing: the rest of the story is left out, and what was already placed stays put.</summary>
        Region Discard()
        {
            // The region has an unbounded bottom, so whatever remains fits in it and is dropped.
            // Its width is that of the last frame's first column.
            var frame = _frames[^1];
            _current = null;
            return new Region { Left = 0, Width = Math.Max(0d, ColumnX(frame, 0).Width), Top = 0, Bottom = double.PositiveInfinity, Page = frame.Page, Items = [], Absolute = [], Overlays = [] };
        }

        /// <summary>A short line of text, such as a "continued from/on" note, laid on its own.</summary>
        private static Measured Line(string cls, string text, PlacedFrame other, PageContext page, double width)
        {
            // "{page}" becomes the other frame's page label: the next frame for "continued on",
            // the previous one for "continued from".
            return Layouter.Measure([new TextNode([new TextSpan(text.Replace("{page}", other.Page.Page.Label, StringComparison.Ordinal))], new StyleRequest(cls), "Continued")], width, double.PositiveInfinity, page, ["Continued"]);
        }
    }

    /// <summary>A page that footnotes from a story frame land on, and the horizontal span of the frame that belongs to it.</summary>
    private sealed record NotePage(LaidOutPage Page, int Index, double From, double To);

}
