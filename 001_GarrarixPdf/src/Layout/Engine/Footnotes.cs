using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Lays out footnotes: at the bottom of the page the note's reference falls on, continued at the bottom of the next pages when they do not fit.</summary>
internal static class Footnotes
{
    /// <summary>The room the rule above the notes takes.</summary>
    public const double Separator = 10.0;

    /// <summary>The room between two notes.</summary>
    public const double Between = 2.0;

    /// <summary>Below this room, no plan is kept for a note's split.</summary>
    private const double PlanRoom = 1.0;

    private static readonly string[] Path = ["Footnote"];

    /// <summary>The room the notes on a page take above its bottom margin, when any of them is on it.</summary>
    public static double Room(IReadOnlyList<FieldSpec> notes, PageContext page) =>
        notes.Count == 0 ? 0 : Height(notes, page, page.Page.BodyArea.Width) + (page.Page.ReservedNotes.Count == 0 ? Separator : Between);

    /// <summary>The height the notes take, laid out in the given width.</summary>
    public static double Height(IReadOnlyList<FieldSpec> notes, PageContext page, double width)
    {
        double height = 0;
        for (int i = 0; i < notes.Count; i++)
        {
            // The gap goes between notes only, never before the first: notes 12 and 8 high give 12
            // + 2 + 8 = 22.
            height += Measure(notes[i], page, width).Height + (i > 0 ? Between : 0);
        }
        return height;
    }

    /// <summary>The structure node of a note's own paragraph, nested under the reference text it came from.</summary>
    internal static StructNode Footnote(StructNode owner, FieldSpec note)
    {
        StructNode node = owner.Child(new ReferenceKey(note), "FENote");
        node.NoteType ??= "Footnote";
        return node;
    }

    /// <summary>Lays out a note's paragraph at the given width.</summary>
    public static Measured Measure(FieldSpec note, PageContext page, double width)
    {
        // The height is unlimited, so the whole note is measured in one region and never breaks.
        return Layouter.Measure([Paragraph(note, page)], width, double.PositiveInfinity, page, Path, null, null, 0, true);
    }
    internal static TextNode Paragraph(FieldSpec note, PageContext page)
    {
        // When the page has no fields, or they give no label, the note is labelled "*".
        string label = page.Fields?.FootnoteLabel(note) ?? "*";
        // The label stays a span of its own, marked as a note label, whichever form the note's
        // text takes; a space follows it.
        var body = note.Spans is IReadOnlyList<TextSpan> spans
            ? new[] { new TextSpan(label) { IsNoteLabel = true }, new TextSpan(" ") }.Concat(spans).ToArray()
            : [new TextSpan(label) { IsNoteLabel = true }, new TextSpan(" " + (note.Text ?? ""))];
        return new TextNode(body, new StyleRequest("footnote"), "Footnote");
    }

    /// <summary>The note laid out at one width in regions of the given heights, with a region of unlimited height after them: the items and height of each.</summary>
    public static List<(List<Drawn> Items, double Height)> Slices(
        FieldSpec note, PageContext page, double width, IReadOnlyList<double> rooms, TextNode paragraph = null) =>
        Slices(note, page, [width], rooms, null, paragraph);

    /// <summary>The note laid out in regions of the given widths and heights, then in regions of the given height; the paragraph may be passed in when the caller has it already.</summary>
    public static List<(List<Drawn> Items, double Height)> Slices(
        FieldSpec note, PageContext page, IReadOnlyList<double> widths, IReadOnlyList<double> rooms,
        double? then, TextNode paragraph = null)
    {
        var regions = new NoteHost(page, widths, rooms, then);
        var engine = new Layouter(regions, regions.Next(null), Path, null);
        engine.Run(new[] { paragraph ?? Paragraph(note, page) });
        var slices = new List<(List<Drawn> Items, double Height)>(regions.Regions.Count);
        for (int i = 0; i < regions.Regions.Count; i++)
        {
            // Only the last slice is measured by where its content ends, clamped to 0. Earlier
            // slices take the full height of their region. When then is null, the regions past
            // rooms are unbounded, so only the last slice can lie past rooms.
            bool last = i == regions.Regions.Count - 1;
            slices.Add((regions.Regions[i].Items,
                last ? System.Math.Max(0, engine.ContentBottom) : i < rooms.Count ? rooms[i] : then.GetValueOrDefault()));
        }
        return slices;
    }

    /// <summary>Whether a note splits at the given room with at least one line before the split.</summary>
    public static bool Splits(FieldSpec note, PageContext page, double width, double room)
    {
        // With no room there is nothing to split into; no layout is run.
        if (room <= 0)
        {
            return false;
        }
        var slices = Slices(note, page, width, [room]);
        // More than one slice means the note broke. The first slice must also hold a line, or the
        // break put nothing before it.
        return slices.Count > 1 && slices[0].Items.Exists(static i => i is TextLine);
    }

    /// <summary>The room a note's split takes on a page, at most the given room, with whether the note goes on past it.</summary>
    public static (double Room, bool Continues) Rest(NoteSplit split, PageContext page, double most)
    {
        most = System.Math.Max(0, most);
        double width = page.Page.BodyArea.Width;
        // This is the number of pages the split has filled so far, and so the index of this page's
        // slice.
        int from = split.Rooms.Count;
        NotePlan plan = split.Plan;
        // A kept plan is used again only when it was measured at the same room and width, from
        // this page or an earlier one.
        if (plan is null || plan.Room != most || plan.Width != width || plan.From > from)
        {
            // A room this small is laid out once as one more fixed region, and no plan is kept for
            // it.
            if (most < PlanRoom)
            {
                var grown = Slices(split.Note, page, split.Widths(width), RepeatList.Append(split.Rooms, most), null);
                // At most from + 1 slices means the note ends on this page, taking the height of
                // its last slice. Otherwise it fills the whole room and goes on.
                return grown.Count <= from + 1 ? (grown[grown.Count - 1].Height, false) : (most, true);
            }
            // Every region after the recorded rooms gets the same room, so one plan serves all
            // later pages that give that room.
            var slices = Slices(split.Note, page, split.Widths(width), split.Rooms, most);
            plan = new NotePlan(from, most, width, slices.ConvertAll(static s => s.Height));
        }
        // The plan is kept against the split without keeping the split alive; Continue carries it
        // to the next page's split.
        Plans.AddOrUpdate(split, plan);
        return plan.Heights.Count <= from + 1 ? ((double Room, bool Continues))(plan.Heights[plan.Heights.Count - 1], false) : (most, true);
    }

    /// <summary>The note's split continued on its next page, carrying the filling it measured so the pages do not measure it again.</summary>
    public static NoteSplit Continue(NoteSplit split, double room, double width) =>
        Plans.TryGetValue(split, out NotePlan plan) ? (split with { Plan = plan }).Then(room, width) : split.Then(room, width);

    /// <summary>Places the notes laid out on their pages: the notes a page takes at its bottom margin, and the rule above them.</summary>
    public static void Place(DocumentSpec spec, LayoutRun run)
    {
        // Notes are told apart by instance, so two notes with equal content stay separate.
        var slices = new Dictionary<FieldSpec, (StructNode Owner, TextNode Node, List<(List<Drawn> Items, double Height)> Slices)>(ReferenceEqualityComparer.Instance);
        var owners = new Dictionary<FieldSpec, StructNode>(ReferenceEqualityComparer.Instance);
        for (int pageIndex = 0; pageIndex < run.Pages.Count; pageIndex++)
        {
            LaidOutPage page = run.Pages[pageIndex];
            // Imported pages get no notes; their note areas are not gathered either.
            if (page.Imported is not null)
            {
                continue;
            }
            var starting = new List<(FieldSpec Note, StructNode Owner)>();
            var seen = new HashSet<FieldSpec>(ReferenceEqualityComparer.Instance);
            if (page.NoteContinued is { } continued)
            {
                // The note continued here is marked seen, so a reference to it drawn on this page
                // does not start it again.
                seen.Add(continued.Note);
            }
            if (page.NotesStarting is { } begun)
            {
                foreach (var note in begun)
                {
                    seen.Add(note);
                    // The owner is the one kept when the note was deferred, or null when none was
                    // kept.
                    starting.Add((note, owners.GetValueOrDefault(note)));
                }
            }
            // Only notes collected after this index may be dropped as deferred; the ones the page
            // starts with always stay.
            int starts = starting.Count;
            // The notes referred to by what the page draws follow the ones the page starts with.
            foreach (Drawn drawn in page.Body.Concat(page.Absolute).Concat(page.Placed))
            {
                Collect(drawn, starting, seen);
            }
            // A note deferred to a later page is not placed here; its owner is kept for the page that starts it.
            if (page.NotesDeferred is { Count: > 0 } deferred)
            {
                // The walk goes backwards, so RemoveAt does not shift entries still to be checked.
                for (int i = starting.Count - 1; i >= starts; i--)
                {
                    if (deferred.Contains(starting[i].Note, System.Collections.Generic.ReferenceEqualityComparer.Instance))
                    {
                        // TryAdd keeps the owner from the first page that deferred the note.
                        owners.TryAdd(starting[i].Note, starting[i].Owner);
                        starting.RemoveAt(i);
                    }
                }
            }
            // The areas absolutely placed content reserves are gathered, so notes reaching over them can be reported.
            foreach (Drawn drawn in page.Absolute)
            {
                NoteAreas(drawn, 0, 0, page.NoteAreas);
            }
            if (starting.Count == 0 && page.NoteContinued is null)
            {
                continue;
            }
            var context = new PageContext(page, page.Info, page.ContentArea, spec.Text, run.Fields, pageIndex);
            Rect body = page.BodyArea;
            var parts = new List<(List<Drawn> Items, double Height)>(starting.Count + 1);
            if (page.NoteContinued is { } passed)
            {
                // The part comes from the slices recorded where the note started, or the note is laid out again over its regions.
                if (slices.TryGetValue(passed.Note, out var recorded) && passed.Rooms.Count < recorded.Slices.Count)
                {
                    // Slice n belongs to the page that continues the note after n earlier pages.
                    parts.Add(recorded.Slices[passed.Rooms.Count]);
                }
                else
                {
                    using TagScope.Restore skip = TagScope.EnterArtifact();
                    // The page's own onward split holds the rooms of this page as well, so it is
                    // used when it is for the same note.
                    var whole = page.NoteContinues is { } cont && cont.Note == passed.Note ? cont : passed;
                    parts.Add(Slices(passed.Note, context, whole.Widths(body.Width), whole.Rooms, null)[passed.Rooms.Count]);
                }
            }
            foreach (var (note, owner) in starting)
            {
                // The note's node goes under the reference text it was declared on.
                using TagScope.Restore scope = owner is null || owner.IsArtifact ? default : TagScope.Enter(Footnote(owner, note));
                if (page.NoteContinues is { } beginning && beginning.Note == note)
                {
                    // The note goes on over later pages: it is laid out once over the regions of all its pages, and the slices
                    // after the first are kept for them.
                    var node = Paragraph(note, context);
                    // The split from the last page holds the rooms of every page, so one layout
                    // yields a slice for each.
                    var last = Last(run, pageIndex, beginning, out double width);
                    var laid = Slices(note, context, last.Widths(width), last.Rooms, null, node);
                    slices[note] = (owner, node, laid);
                    parts.Add(laid[0]);
                    continue;
                }
                var measured = Measure(note, context, body.Width);
                parts.Add((measured.Items, measured.Height));
            }
            // The notes end on the bottom of the body area, below a rule a third of the body width long, or the full width on a page
            // that continues a note.
            double total = parts.Sum(static m => m.Height) + Between * (parts.Count - 1);
            // The notes stack downwards from here and end on the body bottom. With a bottom of 700
            // and parts of 30 and 20, the total is 52 and top is 648.
            double top = body.Bottom - total;
            // The rule's room counts as part of the notes when checking for overlap.
            Check(run, page, pageIndex, starting, top - Separator);
            double rule = page.NoteContinued is null ? body.Width / 3 : body.Width;
            // The rule is drawn 5 above the notes, in the middle of the separator room.
            page.Body.Add(new RulePaint(body.X, top - 5, body.X + rule, top - 5, Garrarix.Pdf.Graphics.DeviceGray.Black, 0.5)
            {
                Tag = TagScope.Decoration
            });
            foreach (var part in parts)
            {
                page.Body.Add(new Group(part.Items, body.X, top));
                top += part.Height + Between;
            }
        }
    }

    /// <summary>The split over the last page the note continues on, with that page's body width.</summary>
    private static NoteSplit Last(LayoutRun run, int index, NoteSplit split, out double width)
    {
        int at = index;
        // The walk goes forward while the following pages continue the same note.
        while (at + 1 < run.Pages.Count && run.Pages[at + 1].NoteContinued is { } next && next.Note == split.Note)
        {
            at++;
        }
        LaidOutPage page = run.Pages[at];
        width = page.BodyArea.Width;
        // When the last page passes the note on further, its onward split is used; otherwise it is
        // the split that page continued.
        return at == index ? split : page.NoteContinues is { } more && more.Note == split.Note ? more : page.NoteContinued;
    }

    /// <summary>The areas reserved for notes by a drawing or its children.</summary>
    private static void NoteAreas(Drawn drawn, double dx, double dy, List<Rect> areas)
    {
        if (drawn is NoteAreaMark mark)
        {
            areas.Add(mark.Area.Offset(dx, dy));
            return;
        }
        // Only groups that are not scaled or rotated are searched, so their offsets can simply be
        // added.
        if (drawn is Group { Scale: 1, Rotation: 0 } group)
        {
            foreach (Drawn item in group.Items)
            {
                NoteAreas(item, dx + group.Dx, dy + group.Dy, areas);
            }
        }
    }

    /// <summary>Records the page each note is placed on, and reports notes that reach into the flow above them or cover areas reserved on the page.</summary>
    private static void Check(LayoutRun run, LaidOutPage page, int index, List<(FieldSpec Note, StructNode Owner)> notes, double top)
    {
        foreach (var (note, owner) in notes)
        {
            // Every note's page is recorded, even when it is reported below.
            run.NotePages[note] = index;
        }
        // The 1e-6 allows for rounding, so notes that only touch the flow are not reported.
        if (page.FlowBottom > top + 1e-6)
        {
            foreach (var (note, _) in notes)
            {
                // Notes whose room was reserved on the page are not reported.
                if (!page.ReservedNotes.Contains(note))
                {
                    FieldSnapshot.Merge(run.Unroomed, index, [note]);
                }
            }
        }
        if (page.NoteAreas.Exists(a => a.Bottom > top + 1e-6))
        {
            run.Covered.Add(index);
        }
    }

    /// <summary>Reserves room on a page for the notes it has not reserved yet, when they take at most half its body height: the room reserved, or 0.</summary>
    public static double Foresee(HashSet<FieldSpec> notes, LaidOutPage page, PageContext context)
    {
        if (notes is null)
        {
            return 0;
        }
        // Room counts the separator only when the page has no reserved notes yet.
        var specs = notes.Where(n => !page.ReservedNotes.Contains(n)).ToList();
        double room = Room(specs, context);
        // Notes that would take more than half the body height reserve nothing; the page gets 0.
        if (specs.Count == 0 || room > page.BodyArea.Height / 2d)
        {
            return 0;
        }
        foreach (FieldSpec note in specs)
        {
            page.ReservedNotes.Add(note);
        }
        return room;
    }
    /// <summary>The diagnostics for pages whose notes reach into their content or cover content placed on them.</summary>
    public static System.Collections.Generic.List<LayoutDiagnostic> Diagnostics(LayoutRun run)
    {
        var result = new System.Collections.Generic.List<LayoutDiagnostic>();
        var element = ElementRef.Anonymous("Footnote");
        foreach (int index in System.Linq.Enumerable.Order(run.Unroomed.Keys))
        {
            var notes = run.Unroomed[index].Count;
            result.Add(new LayoutDiagnostic(LayoutDiagnosticKind.PageOverflow, element,
                $"The notes of {notes} footnote(s) on page {index + 1} reach into the content above them: their references stand in content placed at a fixed position, relative to an element or on a fixed page, and the page has no room for the notes below its content. Shorten the content of the page or the notes, or move the reference into the flow."));
        }
        foreach (int index in run.Covered)
        {
            result.Add(new LayoutDiagnostic(LayoutDiagnosticKind.PageOverflow, element,
                $"Content placed on page {index + 1} refers to footnotes, and their notes at the bottom of the page cover it. Place the content higher on the page, or make the notes shorter."));
        }
        return result;
    }

    /// <summary>Reserves room on a page for the notes the previous page passed on: the rest of a note that continues, then the deferred notes that fit. The room taken with the rule, or 0.</summary>
    public static double ContinueOn(LaidOutPage previous, LaidOutPage page, PageContext context, double regionHeight)
    {
        // Notes on a following page take at most half the region less the rule: a region of 800
        // leaves 390.
        double height = regionHeight / 2 - Separator;
        double used = 0;
        bool placed = false;
        // A page takes over a continuing note only once.
        if (previous.NoteContinues is { } continuing && page.NoteContinued is null)
        {
            (used, bool continues) = Rest(continuing, context, height);
            page.NoteContinued = continuing;
            page.ReservedNotes.Add(continuing.Note);
            placed = true;
            // When the note goes on, its rest continues on the next page, with the notes still deferred.
            if (continues)
            {
                page.NoteContinues = Continue(continuing, used, page.BodyArea.Width);
                // A page that already carries deferred notes keeps them.
                page.NotesDeferred ??= previous.NotesDeferred;
                // No deferred note starts on a page where a note still goes on.
                return used + Separator;
            }
        }
        // Deferred notes are placed only on a page that has neither started nor deferred notes
        // yet.
        if (previous.NotesDeferred is { Count: > 0 } deferred && page.NotesStarting is null && page.NotesDeferred is null)
        {
            // The deferred notes go one under another while they fit; the first that does not may split over the room left,
            // when the page continues no note yet. The rest stay deferred.
            var layed = new List<FieldSpec>();
            double width = page.BodyArea.Width;
            int index = 0;
            for (; index < deferred.Count; index++)
            {
                FieldSpec note = deferred[index];
                // The gap is needed only when a note is already placed above.
                double gap = placed ? Between : 0;
                double noteHeight = Measure(note, context, width).Height;
                if (used + gap + noteHeight <= height + 1e-6)
                {
                    layed.Add(note);
                    used += gap + noteHeight;
                    placed = true;
                    continue;
                }
                double room = height - used - gap;
                // A page holds at most one split note.
                if (page.NoteContinues is null && Splits(note, context, width, room))
                {
                    layed.Add(note);
                    page.NoteContinues = new NoteSplit(note, width, [room]);
                    // The split fills the rest of the room.
                    used = height;
                    placed = true;
                    // The split note moves past the index, so it does not stay deferred.
                    index++;
                    break;
                }
                break;
            }
            foreach (FieldSpec note in layed)
            {
                page.ReservedNotes.Add(note);
            }
            // Nothing fits, not even a continuing note, so deferring again would never end.
            if (!placed)
            {
                throw new LayoutOverflowException(
                    "The note of a footnote cannot start on the pages after its reference: not one line of it, or fewer than its orphans setting asks for, fits in half the body area. Make the text of the footnote class smaller or the body area of the pages larger.", "Footnote");
            }
            page.NotesStarting = layed;
            page.NotesDeferred = index < deferred.Count ? deferred.GetRange(index, deferred.Count - index) : null;
        }
        return placed ? used + Separator : 0;
    }

    /// <summary>Whether a drawing refers to any note.</summary>
    internal static bool Refers(Drawn drawn)
    {
        var found = new List<FieldSpec>();
        Collect(drawn, found, new HashSet<FieldSpec>(ReferenceEqualityComparer.Instance));
        return found.Count > 0;
    }

    /// <summary>The notes referred to under a drawing, in the order they were met.</summary>
    internal static void Collect(Drawn drawn, List<FieldSpec> notes, HashSet<FieldSpec> seen)
    {
        var found = new List<(FieldSpec, StructNode)>();
        Collect(drawn, found, seen);
        foreach (var (note, _) in found)
        {
            notes.Add(note);
        }
    }

    private static void Collect(Drawn drawn, List<(FieldSpec Note, StructNode Owner)> notes, HashSet<FieldSpec> seen)
    {
        if (drawn is Group group)
        {
            for (int i = 0; i < group.Items.Count; i++)
            {
                Collect(group.Items[i], notes, seen);
            }
            return;
        }
        // seen.Add fails for a note already met, so a note referred to twice is listed once, with
        // the first owner.
        if (drawn is FieldMark { Field.Kind: FieldKind.Footnote } mark && seen.Add(mark.Field))
        {
            notes.Add((mark.Field, mark.Tag));
        }
    }

    /// <summary>A region host whose regions are as wide and as high as each one is given to it.</summary>
    private sealed class NoteHost : IRegionHost
    {
        private readonly PageContext page;
        private readonly IReadOnlyList<double> widths;
        private readonly IReadOnlyList<double> rooms;
        private readonly double? then;

        public NoteHost(PageContext page, IReadOnlyList<double> widths, IReadOnlyList<double> rooms, double? then)
        {
            this.page = page;
            this.widths = widths;
            this.rooms = rooms;
            this.then = then;
            Regions = [];
        }

        public List<Region> Regions { get; }

        public bool CanBreak => true;

        /// <summary>A note's paragraph is laid out in the space that is left for it; it does not reserve room for what comes after it.</summary>
        public bool ReservesNotes => false;

        /// <summary>
        /// Every region after the first is a whole region.
        /// </summary>
        public bool IsWholeRegion => Regions.Count > 1;

        public Region Next(string master)
        {
            int index = Regions.Count;
            var region = new Region
            {
                Left = 0,
                Width = System.Math.Max(0, widths[System.Math.Min(index, widths.Count - 1)]),
                Top = 0,
                Bottom = index < rooms.Count ? System.Math.Max(0, rooms[index]) : then.GetValueOrDefault(double.PositiveInfinity),
                Page = page,
                Items = [],
                Absolute = [],
                Overlays = []
            };
            Regions.Add(region);
            return region;
        }

        public Region Restart(string master)
        {
            throw new System.InvalidOperationException("A note cannot switch masters.");
        }
    }

    /// <summary>The filling measured for a note's split, kept for its continuation on the next page.</summary>
    private static readonly ConditionalWeakTable<NoteSplit, NotePlan> Plans = new();
}
