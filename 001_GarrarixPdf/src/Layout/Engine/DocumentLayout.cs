/*
 * Lays out a whole document into pages and reports what the layout found. Run installs fresh font
 * and report collectors for one run and restores the earlier ones afterwards. It tries a single
 * streamed pass when asked; otherwise it settles the layout through repeated passes. Passes
 * repeats LayOut until the page count and field values match what the pass was laid out for, and
 * Settle repeats Passes until the areas excluded by avoid marks and the footnote room reservations
 * stop changing. LayOut walks the parts in order, and sections, fixed pages, spreads and imports
 * each open their pages through StartPage and Decorate, with SectionHost feeding flow pages to the
 * Layouter.
 */
namespace Garrarix.Pdf.Layout.Engine;

internal static class DocumentLayout
{
    /// <summary>
    /// Limit on relayouts in Settle. The counter starts at 1 and rises after each relayout, so the
    /// limit is reached after the first layout plus eight relayouts.
    /// </summary>
    private const int MaxAvoidRounds = 8;
    /// <summary>
    /// Caps the pages LaySection adds after a flow's content ends, only to carry notes that are
    /// still running; the counter starts again for each section.
    /// </summary>
    private const int MaxNotePages = 10_000;

    /// <summary>The most blank pages a document may add.</summary>
    internal const int MaxBlankPages = 10_000;

    /// <summary>
    /// Runs one complete layout. The static collectors on LayoutFonts and LayoutReports are
    /// replaced by new ones for the length of the call and put back in the finally block, so each
    /// run gathers only its own findings; the extension scope entered from spec.Extensions is
    /// disposed there as well. When streaming is given, SinglePass is tried first, and a null from
    /// it sends the document through Settle. Diagnostics are then appended to run.Result in a fixed
    /// order, each only when its producer returns one; while Result is null every append is
    /// skipped.
    /// </summary>
    public static LayoutRun Run(DocumentSpec spec, bool reportStandard = false, string? visibilityStandard = null, IReadOnlyList<LayerItem>? overlay = null, LayoutStreaming? streaming = null)
    {
        var estimate = 0;
        FieldSnapshot? previous = null;
        // Taken once and passed to every FieldEvaluator, so all passes and rounds evaluate with
        // the same moment.
        var now = spec.Clock.GetLocalNow();
        // For a tagged document, the first pass of each Passes call is laid out without a
        // structure tree. Passes clears its own copy of the flag after that pass.
        var measuring = spec.Tagged;
        // The collectors in place before this run are saved here and restored in the finally
        // block, even when layout throws.
        var savedMissing = LayoutFonts.Missing;
        var savedSynthesized = LayoutFonts.Synthesized;
        var savedUnknown = LayoutFonts.Unknown;
        var savedStandard = LayoutFonts.Standard;
        var savedUnshaped = LayoutFonts.Unshaped;
        var savedReports = LayoutReports.Current;
        LayoutReports.Current = new();
        LayoutFonts.Missing = new();
        LayoutFonts.Unshaped = new(StringComparer.Ordinal);
        // Null unless reportStandard is set, so the fallback list below stays empty and
        // StandardFallback is left as it was.
        LayoutFonts.Standard = reportStandard ? new() : null;
        LayoutFonts.Synthesized = new(StringComparer.Ordinal);
        // Unknown font names are compared ignoring case, so names that differ only in case are
        // recorded once; the other sets compare ordinally.
        LayoutFonts.Unknown = new(StringComparer.OrdinalIgnoreCase);
        var scope = spec.Extensions.Enter();
        try
        {
            // A null from SinglePass means the document needs the finished page list, and Settle
            // then lays it out from scratch. Without an overlay, both paths use an empty list.
            var run = streaming == null ? null : SinglePass(spec, now, overlay ?? [], streaming);
            run ??= Settle(spec, estimate, previous, now, measuring, overlay ?? []);
            // A diagnostic left on the streaming object is appended before the footnote and font
            // diagnostics.
            if (streaming?.Diagnostic is { } streamed)
                run.Result = run.Result?.With(streamed);
            if (run.Result is not null) run.Result = run.Result.With(Footnotes.Diagnostics(run));
            if (LayoutFonts.Diagnostic(LayoutFonts.Missing) is { } missing)
                run.Result = run.Result?.With(missing);
            if (LayoutFonts.SyntheticDiagnostic(LayoutFonts.Synthesized) is { } synthesized)
                run.Result = run.Result?.With(synthesized);
            if (LayoutFonts.UnknownDiagnostic(LayoutFonts.Unknown) is { } unknown)
                run.Result = run.Result?.With(unknown);
            if (LayoutFonts.UnshapedDiagnostic(LayoutFonts.Unshaped) is { } unshaped)
                run.Result = run.Result?.With(unshaped);
            var fallback = LayoutFonts.Standard;
            if (fallback is { Count: > 0 })
            {
                // Sorted by code point and then by font name, so the list and its diagnostic are
                // the same whatever order the glyphs were met in.
                run.StandardFallback = [.. fallback.OrderBy(f => f.CodePoint).ThenBy(f => f.Font, StringComparer.Ordinal)];
                if (LayoutFonts.StandardDiagnostic(run.StandardFallback) is { } diagnostic)
                    run.Result = run.Result?.With(diagnostic);
            }
            // Building the report diagnostics can throw LayoutOverflowException. The run is
            // disposed before rethrowing, since the caller never receives it.
            if (run.Result is not null) try { run.Result = run.Result.With(LayoutReports.Current.Diagnostics()); }
            catch (LayoutOverflowException) { run.Dispose(); throw; }
            // An explicit visibilityStandard takes precedence over the one on the spec; with
            // neither, no visibility check runs.
            var standards = visibilityStandard ?? spec.VisibilityStandard;
            if (standards is not null && VisibilityDiagnostic(run.Pages, standards) is { } lost)
                run.Result = run.Result?.With(lost);
            if (run.Result is not null) run.Result = run.Result.With(spec.Structure.Diagnostics);
            return run;
        }
        finally
        {
            LayoutReports.Current = savedReports;
            LayoutFonts.Missing = savedMissing;
            LayoutFonts.Synthesized = savedSynthesized;
            LayoutFonts.Unknown = savedUnknown;
            LayoutFonts.Standard = savedStandard;
            LayoutFonts.Unshaped = savedUnshaped;
            scope.Dispose();
        }
    }

    /// <summary>
    /// Settles the layout across rounds. Each round runs Passes, collects the exclusion areas of
    /// every avoid mark, and compares them with the areas the round was laid out around. If they
    /// match and MoreNoteRoom changed nothing, the run is returned. Otherwise the next round starts
    /// from the last page count and field snapshot, with the new areas and the updated noteRoom.
    /// noteRoom is the same dictionary in every round, and MoreNoteRoom changes it between rounds.
    /// </summary>
    private static LayoutRun Settle(DocumentSpec spec, int estimate, FieldSnapshot? previous, DateTimeOffset now, bool measuring, IReadOnlyList<LayerItem> overlay)
    {
        // Page index mapped to the notes that get room reserved on that page; every pass reads it
        // through LayoutRun.NoteRoom.
        var noteRoom = new Dictionary<int, HashSet<FieldSpec>>();
        // The first round is laid out with no avoid areas.
        var run = Passes(spec, estimate, previous, now, measuring, [], noteRoom, overlay);
        // Notes that once had room reserved on a page but then landed elsewhere. They get no room
        // on that page again, so a reservation cannot be added and removed on every round.
        var misplaced = new Dictionary<int, HashSet<FieldSpec>>();
        var rounds = 1;
        while (true)
        {
            AvoidMarks(run);

            // Sorting by page, then Y, X and width gives this list the same order as run.Avoid,
            // which came from the same sort in the round before, so SameAreas can compare the two
            // item by item.
            var areas = run.Avoided.OrderBy(a => a.PageIndex).ThenBy(a => a.Area.Y).ThenBy(a => a.Area.X).ThenBy(a => a.Area.Width).ToList();
            var same = SameAreas(areas, run.Avoid);
            var moreNoteRoom = MoreNoteRoom(run, noteRoom, misplaced);
            // Settled: the areas match those this round was laid out with, to within 0.01 pt, and
            // no note room changed.
            if (same && !moreNoteRoom) break;
            if (rounds > MaxAvoidRounds)
            {
                // At the limit, matching areas still end the loop even when note room changed, and
                // the last run is returned; only areas that keep moving throw.
                if (same) break;
                run.Dispose();
                throw new LayoutReferenceException($"Content placed relative to elements with avoid: true does not settle: after {MaxAvoidRounds} layouts it still moves, because the flow that wraps around it moves the elements it is placed at. Place it relative to an element above the text it pushes aside, or without avoid.");
            }
            // The next round starts from this run's page count and field snapshot, so its first
            // pass is laid out for the values just measured.
            var pages = run.Pages.Count;
            var fields = run.Snapshot;
            run.Dispose();
            run = Passes(spec, pages, fields, now, measuring, areas, noteRoom, overlay);
            rounds++;
        }

        return run;
    }

    /// <summary>Lays the document out in a single pass when nothing in it needs the
    /// finished page list. A document that does is handed back as null, with the
    /// reason set on <paramref name="streaming"/>; with a sink, pages are written as
    /// they are released.</summary>
    private static LayoutRun? SinglePass(DocumentSpec spec, DateTimeOffset now, IReadOnlyList<LayerItem> overlay, LayoutStreaming streaming)
    {
        // Scan looks at the spec and overlay before anything is laid out. A reason set here makes
        // the method return null, and Run falls back to Settle. ThrowIfStrict is called right
        // after each reason is set, before any such fallback.
        streaming.Reason = LayoutStreaming.Scan(spec, overlay);
        streaming.ThrowIfStrict();
        if (streaming.Reason is not null) return null;
        // Laid out once with a count estimate of 0 and no previous snapshot. The real count is
        // written into every page's Info afterwards, which is why content that reads the count
        // rules a single pass out.
        var run = new LayoutRun
        {
            CountEstimate = 0,
            Fields = new FieldEvaluator(spec, null, 0, now),
            Structure = spec.Tagged ? StructNode.CreateRoot(spec.TagCellParagraphs) : null,
            Avoid = [],
            NoteRoom = new Dictionary<int, HashSet<FieldSpec>>(),
            Overlay = overlay,
        };
        var sink = streaming.Sink;
        // With a sink, ReleasePass writes pages as it goes. Without one, the whole document is
        // laid out in memory and checked afterwards.
        if (sink != null) return ReleasePass(spec, run, streaming, sink);

        using var readable = TagScope.Enter(run.Structure);
        try
        {
            FieldSnapshot snapshot;
            string? reliance;
            // The watch covers LayOut, side note placement and the snapshot. Read afterwards tells
            // whether the page count was read inside them.
            using (PageCountWatch.Start())
            {
                LayOut(spec, run);
                SideNotes.Place(spec, run);
                snapshot = FieldSnapshot.From(run);
                reliance = PageCountWatch.Read ? "content that reads the page count (PageInfo.Count or IsLast, such as a when: condition or Dynamic content)" : null;
            }

            // Reasons are tried in order: a read of the page count, a shown field that needs
            // pages, footnotes in the structure, a field whose value differs from the snapshot,
            // avoid marks, and notes that found no room. The first one found is kept.
            var settling = run.Fields.Shown.Select(s => s.Field).FirstOrDefault(LayoutStreaming.NeedsPages);
            streaming.Reason = reliance ?? (settling != null ? LayoutStreaming.Describe(settling) : spec.Structure.HasFootnotes ? "a footnote" : null);
            var unsettled = run.Fields.Unsettled(snapshot);
            if (streaming.Reason == null && unsettled is { Count: >= 1 }) streaming.Reason = $"a field that settles only in a later pass ({unsettled[0]})";
            // AvoidMarks fills run.Avoided, which the next line reads; it runs only while no
            // reason is known yet.
            if (streaming.Reason == null) AvoidMarks(run);
            streaming.Reason ??= run.Avoided.Count > 0 ? "content placed with avoid: true" : run.Unroomed.Count > 0 ? "a footnote" : null;

            if (streaming.Reason is not null)
            {
                // The run is disposed before ThrowIfStrict, so it is released whether that call
                // throws or the method returns null for Run to fall back on.
                run.Dispose();
                streaming.ThrowIfStrict();
                return null;
            }

            // Pages were numbered with a count of 0. Each PageInfo is copied with the real count
            // through a with expression and stored back on its page.
            foreach (var page in run.Pages)
            {
                var info = page.Info;
                info = info with { Count = run.Pages.Count };
                page.Info = info;
            }

            // References and footnotes are placed after the counts are set, in the same order as
            // in a settled pass of Passes.
            run.Snapshot = snapshot;
            ReferenceResolver.Resolve(spec, run);
            Footnotes.Place(spec, run);
            return run;
        }
        catch
        {
            run.Dispose();
            throw;
        }
    }

    /// <summary>A single pass that hands every page to the sink as soon as
    /// <see cref="PageRelease"/> lets it go, and then drops what the page holds. A
    /// document that needs the finished page list is refused.</summary>
    private static LayoutRun? ReleasePass(DocumentSpec spec, LayoutRun run, LayoutStreaming streaming, IPageSink sink)
    {
        // The snapshot is built page by page through Begin, AddPage and End rather than with
        // From(run), because a released page's drawn lists are cleared right after it is written.
        var snapshot = FieldSnapshot.Begin();
        var resolver = ReferenceResolver.Begin(spec, run);
        // The release in place before this call is put back in the finally block.
        var outerRelease = PageRelease.Current;

        using var readable = TagScope.Enter(run.Structure);
        try
        {
            run.Snapshot = snapshot;
            sink.Begin(run);
            // Called with the index of a page that PageRelease lets go. Everything that reads the
            // page's drawn content runs first: the overlay, guides, field snapshot, reference
            // collection and avoid marks. Only then does the sink write the page, after which its
            // lists are emptied.
            var release = new PageRelease(index =>
            {
                var page = run.Pages[index];
                DocumentOverlay.LayPage(spec, run, index);
                Guides.AddPage(page);
                snapshot.AddPage(page, index);
                resolver.CollectPage(index);
                AvoidMarks(run, index);
                var outer = LayoutReports.Current;
                // The sink writes with no report collector installed; the run's collector is
                // restored even if Write throws.
                LayoutReports.Current = null;
                try { using (TableRunning.Enter(null, 0)) sink.Write(page, index); }
                finally { LayoutReports.Current = outer; }

                // Everything a released page needs to know about the pages after it was
                // consumed while deciding that the page could go, so what is left can be
                // dropped.
                foreach (var items in new List<Drawn>[] { page.Under, page.Decoration, page.Body, page.Absolute, page.Over, page.Placed })
                {
                    items.Clear();
                    // TrimExcess gives back the lists' capacity as well as their items.
                    items.TrimExcess();
                }
            });
            // Both run.Release and PageRelease.Current point at this release during layout.
            // StartPage and LayImport call Offer through run.Release before each new page, and
            // LayOut offers the pages still held at the end.
            run.Release = release;
            PageRelease.Current = release;

            string? reliance;
            using (PageCountWatch.Start())
            {
                LayOut(spec, run);
                // Check runs after LayOut, against the full page list.
                release.Check(run.Pages);
                snapshot.End(run);
                reliance = PageCountWatch.Read ? "content that reads the page count (PageInfo.Count or IsLast, such as a when: condition or Dynamic content)" : null;
            }

            var settling = run.Fields.Shown.Select(s => s.Field).FirstOrDefault(LayoutStreaming.NeedsPages);
            streaming.Reason = reliance ?? (settling != null ? LayoutStreaming.Describe(settling) : spec.Structure.HasFootnotes ? "a footnote" : null);
            var unsettled = run.Fields.Unsettled(snapshot);
            if (streaming.Reason == null && unsettled is { Count: >= 1 }) streaming.Reason = $"a field that settles only in a later pass ({unsettled[0]})";
            // Unlike SinglePass, run.Avoided was already filled page by page inside the release
            // callback, and notes without room are not consulted here.
            streaming.Reason ??= run.Avoided.Count > 0 ? "content placed with avoid: true" : null;

            // Pages have already gone to the sink, so a reason found at this point cannot fall
            // back to Settle and throws instead.
            streaming.ThrowIfStrict();
            if (streaming.Reason is not null)
                throw new InvalidOperationException($"A streamed layout that writes its pages as it goes needs one pass, but {streaming.Reason} needs the finished page list.");

            foreach (var page in run.Pages)
            {
                var info = page.Info;
                info = info with { Count = run.Pages.Count };
                page.Info = info;
            }

            // References left open are resolved once every page has been written.
            resolver.Complete();
            return run;
        }
        catch
        {
            run.Dispose();
            throw;
        }
        finally
        {
            // Restored on success and on failure, so the outer release is current again and the
            // run keeps no release.
            PageRelease.Current = outerRelease;
            run.Release = null;
        }
    }

    /// <summary>Reports print-only and screen-only content, which the given standards
    /// cannot keep apart.</summary>
    internal static LayoutDiagnostic? VisibilityDiagnostic(IReadOnlyList<LaidOutPage> pages, string standards)
    {
        // Lists at most eight numbers in the invariant culture and counts the rest. For example,
        // twelve pages give "pages 1, 2, 3, 4, 5, 6, 7, 8 and 4 more", and a single page gives
        // "page 3".
        string Pages(List<int> numbers)
        {
            var listed = string.Join(", ", numbers.Take(8).Select(n => n.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            var extra = numbers.Count > 8 ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $" and {numbers.Count - 8} more") : string.Empty;
            return numbers.Count == 1 ? $"page {listed}" : $"pages {listed}{extra}";
        }

        var printOnly = new List<int>();
        var screenOnly = new List<int>();
        for (var i = 0; i < pages.Count; i++)
        {
            var printOnlyHere = false;
            var screenOnlyHere = false;
            foreach (var items in new List<Drawn>[] { pages[i].Under, pages[i].Decoration, pages[i].Body, pages[i].Absolute, pages[i].Over, pages[i].Placed })
                Collect(items, ref printOnlyHere, ref screenOnlyHere);
            if (printOnlyHere) printOnly.Add(i + 1);
            if (screenOnlyHere) screenOnly.Add(i + 1);
        }

        if (printOnly.Count == 0 && screenOnly.Count == 0) return null;
        var lost = new List<string>();
        if (printOnly.Count > 0) lost.Add($"print-only content on {Pages(printOnly)} will no longer print, so readers neither show nor print it");
        if (screenOnly.Count > 0) lost.Add($"screen-only content on {Pages(screenOnly)} will also print");
        return new LayoutDiagnostic(
            LayoutDiagnosticKind.LostVisibility,
            ElementRef.Anonymous("Layer"),
            $"The document will be {standards}, which allows no /AS entry in an optional content configuration and no other way to switch content for printing. The conversion removes it, so {string.Join(", and ", lost)}. Use Visibility.Always for content that must show on paper and on screen, or declare PDF/A-4, which keeps /AS.");
    }

    /// <summary>Finds print-only and screen-only groups, nested ones included.</summary>
    private static void Collect(IReadOnlyList<Drawn> items, ref bool printOnly, ref bool screenOnly)
    {
        // Only groups are inspected, and their items are searched recursively. The flags are only
        // ever set with |=, so a page stays marked once any of its lists has such a group.
        foreach (var drawn in items)
        {
            if (drawn is not Group group) continue;
            printOnly |= group.Visibility == Visibility.PrintOnly;
            screenOnly |= group.Visibility == Visibility.ScreenOnly;
            Collect(group.Items, ref printOnly, ref screenOnly);
        }
    }

    /// <summary>Fills <c>Avoided</c> from the avoid marks drawn on every page.</summary>
    private static void AvoidMarks(LayoutRun run)
    {
        // Indexes every page in turn; ReleasePass calls the single-page overload as each page is
        // released.
        for (var i = 0; i < run.Pages.Count; i++) AvoidMarks(run, i);
    }

    /// <summary>Adds the exclusion areas of one page's avoid marks, including those
    /// inside groups that are moved but neither scaled nor rotated.</summary>
    private static void AvoidMarks(LayoutRun run, int index)
    {
        // Page sizes are taken from each page's Info, so a page's exclusions reach its own edges.
        var page = (index: index, size: run.Pages[index].Info.Size);
        var marks = new List<AvoidAreaMark>();
        // An avoid mark is recorded, shifted by the summed offsets of the groups it sits in. A
        // group is entered only when its Scale is 1 and its Rotation is 0, because an offset alone
        // would not place marks inside a scaled or rotated group. For example, a mark inside a
        // group with Dx 5, which itself sits in a group with Dx 10 and Dy 20, is moved by (15,
        // 20).
        static void Marks(Drawn drawn, double dx, double dy, List<AvoidAreaMark> marks)
        {
            if (drawn is AvoidAreaMark mark)
                marks.Add(dx == 0 && dy == 0 ? mark : new AvoidAreaMark(mark.Area.Offset(dx, dy), mark.Wrap));
            else if (drawn is Group { Scale: 1, Rotation: 0 } group)
                foreach (var item in group.Items) Marks(item, dx + group.Dx, dy + group.Dy, marks);
        }
        // Only the Absolute and Over lists are searched; marks in Under, Decoration, Body or
        // Placed are not collected.
        foreach (var drawn in run.Pages[index].Absolute.Concat(run.Pages[index].Over)) Marks(drawn, 0, 0, marks);
        foreach (var mark in marks)
        {
            // One mark can give several exclusion bands, each stored with the page index and its
            // Split flag.
            foreach (var exclusion in Exclusions(mark.Area, mark.Wrap, page.size))
                run.Avoided.Add((page.index, exclusion.Area, exclusion.Split));
        }
    }

    /// <summary>The exclusion areas of content placed with a text wrap: a full-width
    /// band for top and bottom, the box widened by the gap for a plain rectangle, and
    /// otherwise the bands of its shape, reaching to the page edge for a one-sided wrap.</summary>
    internal static IEnumerable<(Rect Area, bool Split)> Exclusions(Rect area, FlowWrap wrap, PageSize size)
    {
        // Worked examples with a 4 pt gap on a page 595 pt wide: TopAndBottom around an area with
        // Y 100 and height 50 gives (0, 96, 595, 58). Largest with a rectangle at (50, 100, 200,
        // 50) gives (46, 96, 208, 58).
        var gap = wrap.Gap;
        if (wrap.Wrap == TextWrap.TopAndBottom)
        {
            yield return (new Rect(0, area.Y - gap, size.Width, area.Height + 2 * gap), false);
            yield break;
        }
        if (wrap.Wrap == TextWrap.Largest && wrap.Shape == FloatShape.Rectangle)
        {
            yield return (new Rect(area.X - gap, area.Y - gap, area.Width + 2 * gap, area.Height + 2 * gap), false);
            yield break;
        }
        // For any other case, each band of the shape is widened according to the wrap. Left runs
        // from the band to the right page edge, and Right runs from the left page edge to the
        // band's right side, with both widths kept at 0 or more. Both keeps the band and flags it
        // Split. Any other wrap keeps the band unflagged.
        foreach (var band in Layouter.ShapeBands(area, wrap.Shape, wrap.Outline, gap, true))
        {
            yield return wrap.Wrap switch
            {
                TextWrap.Left => (new Rect(band.X, band.Y, Math.Max(0, size.Width - band.X), band.Height), false),
                TextWrap.Right => (new Rect(0, band.Y, Math.Max(0, band.Right), band.Height), false),
                TextWrap.Both => (band, true),
                _ => (band, false),
            };
        }
    }

    /// <summary>
    /// The lists must match in length and order. Each pair must have the same page and Split flag,
    /// and each coordinate must lie within 0.01 pt, so sub-hundredth jitter between rounds does not
    /// count as movement.
    /// </summary>
    private static bool SameAreas(List<(int Page, Rect Area, bool Split)> a, IReadOnlyList<(int Page, Rect Area, bool Split)> b)
    {
        if (a.Count != b.Count) return false;
        const double epsilon = 0.01;
        for (var i = 0; i < a.Count; i++)
        {
            var (page, area, split) = a[i];
            var (otherPage, otherArea, otherSplit) = b[i];
            if (page != otherPage || split != otherSplit || Math.Abs(area.X - otherArea.X) > epsilon || Math.Abs(area.Y - otherArea.Y) > epsilon
                || Math.Abs(area.Width - otherArea.Width) > epsilon || Math.Abs(area.Height - otherArea.Height) > epsilon) return false;
        }

        return true;
    }

    /// <summary>
    /// Returns whether the note room reservations changed. The first loop takes away room from
    /// notes that now sit on another page and records them in misplaced. The second loop reserves
    /// room for notes that found none on a flow page. For example, a note given room on page 3 that
    /// the new numbering moved to page 4 loses its page-3 room and is never given room on page 3
    /// again.
    /// </summary>
    private static bool MoreNoteRoom(LayoutRun run, Dictionary<int, HashSet<FieldSpec>> noteRoom, Dictionary<int, HashSet<FieldSpec>> misplaced)
    {
        var changed = false;
        foreach (var (page, fields) in noteRoom)
        {
            // A note that the new numbering moved to another page gets nothing
            // from room on this page: leave that room to the note behind it.
            var onOtherPage = fields.Where(n => !run.NotePages.TryGetValue(n, out var placed) || placed != page).ToList();
            if (onOtherPage.Count == 0) continue;

            // A note missing from NotePages counts as moved as well. The sets are changed in
            // place, so Passes sees the change in the next round.
            fields.ExceptWith(onOtherPage);
            FieldSnapshot.Merge(misplaced, page, onOtherPage);
            changed = true;
        }

        // Notes that found no room on a flow page get room reserved there in the
        // next round, unless they were moved off that page before.
        foreach (var (page, fields) in run.Unroomed)
        {
            // Only pages that exist in this run and whose Flows is set get reservations.
            if (page >= run.Pages.Count || !run.Pages[page].Flows) continue;
            foreach (var field in fields)
                if (!FieldSnapshot.Holds(misplaced, page, field) && !FieldSnapshot.Holds(noteRoom, page, field))
                {
                    FieldSnapshot.Merge(noteRoom, page, [field]);
                    changed = true;
                }
        }

        return changed;
    }

    /// <summary>
    /// Repeats layout until a pass agrees with what it was laid out for. Each pass takes the
    /// previous pass's page count as its estimate and the previous field snapshot. A pass whose
    /// page count equals its estimate and whose fields all match the snapshot gets references
    /// resolved and footnotes placed, and is returned. If no pass agrees within spec.MaxPasses, the
    /// method throws.
    /// </summary>
    private static LayoutRun Passes(DocumentSpec spec, int estimate, FieldSnapshot? previous, DateTimeOffset now, bool measuring, IReadOnlyList<(int, Rect, bool)> avoid, IReadOnlyDictionary<int, HashSet<FieldSpec>> noteRoom, IReadOnlyList<LayerItem> overlay)
    {
        var pass = 1;
        while (true)
        {
            // A structure tree is built only for a tagged document outside the measuring pass.
            var run = new LayoutRun
            {
                CountEstimate = estimate,
                Fields = new FieldEvaluator(spec, previous, estimate, now),
                Structure = spec.Tagged && !measuring ? StructNode.CreateRoot(spec.TagCellParagraphs) : null,
                Avoid = avoid,
                NoteRoom = noteRoom,
                Overlay = overlay
            };
            FieldSnapshot fields;
            List<string> unsettled;
            // Declared inside the loop body, so the tag scope ends with every pass, including one
            // that continues.
            using var tags = TagScope.Enter(run.Structure);
            try
            {
                LayOut(spec, run);

                // After every page exists, so a note may refer to a later page.
                SideNotes.Place(spec, run);

                fields = FieldSnapshot.From(run);
                unsettled = run.Fields.Unsettled(fields);
            }
            catch
            {
                run.Dispose();
                throw;
            }
            var measured = run.Pages.Count;
            // The first pass settled but has no structure tree. It is discarded and laid out
            // again, with the same estimate and snapshot but now with a tree, and the pass counter
            // does not rise.
            if (measured == estimate && unsettled.Count == 0 && measuring)
            {
                run.Dispose();
                measuring = false;
                continue;
            }

            // Only the first pass can be a measuring one; every later pass builds the tree.
            measuring = false;
            // Settled: the snapshot that the pass was checked against is kept on the run, and then
            // references and footnotes are placed.
            if (measured == estimate && unsettled.Count == 0)
            {
                try
                {
                    run.Snapshot = fields;
                    ReferenceResolver.Resolve(spec, run);
                    Footnotes.Place(spec, run);
                }
                catch
                {
                    run.Dispose();
                    throw;
                }

                return run;
            }

            // A page count mismatch is reported first. Only when the count agrees are the fields
            // named: the first five are listed and the rest are counted, so eight unsettled fields
            // give five names followed by "; and 3 more".
            if (pass >= spec.MaxPasses)
            {
                run.Dispose();
                if (measured != estimate)
                    throw new InvalidOperationException($"The page count does not settle: after {pass} layout passes the document has {measured} pages, but the last pass was laid out for {estimate}. Content that depends on the page count ({{Page.Count}}, IsLast or a when: condition) changes how many pages there are; make it take the same room either way.");
                var fields2 = string.Join("; ", unsettled.Take(5)) + (unsettled.Count > 5 ? $"; and {unsettled.Count - 5} more" : string.Empty);
                throw new LayoutFieldException($"The field values do not settle (an oscillating field): after {pass} layout passes, {fields2}. Showing the value moves the content it refers to; give the field a reserve width (reserve: \"999\"), keep the referring text and its target apart, or allow more passes with d.LayoutPasses(...).") { Fields = unsettled };
            }

            run.Dispose();
            // For example, a first pass laid out for 0 pages that measures 12 lays the next pass
            // out for 12; if a "page x of 12" then takes more room and gives 13, the third pass is
            // laid out for 13.
            estimate = measured;
            previous = fields;
            pass++;
        }
    }

    /// <summary>
    /// Lays every part in order onto run.Pages, setting the 1-based Part and its first page index
    /// PartStart for each. A part that has Numbering restarts page numbering from the next page.
    /// StoryLayout.Lay and Spreads.Split run once, after all parts. Overlay and guides are then
    /// laid on every page, unless the run is streamed.
    /// </summary>
    private static void LayOut(DocumentSpec spec, LayoutRun run)
    {
        for (var p = 0; p < spec.Parts.Count; p++)
        {
            run.Part = p + 1;
            run.PartStart = run.Pages.Count;
            if (spec.Parts[p].Numbering is { } restart)
            {
                run.Numbering = restart;
                run.NumberingStart = run.Pages.Count;
                run.HasPageNumbering = true;
            }

            // A part of any type not listed here adds no pages.
            switch (spec.Parts[p])
            {
                case SectionSpec section: LaySection(spec, run, section, p + 1); break;
                case FixedPageSpec fixedPage: LayFixedPage(spec, run, fixedPage, p + 1); break;
                case SpreadSpec spread: LaySpread(spec, run, spread, p + 1); break;
                case ImportSpec import: LayImport(run, import); break;
            }
        }

        StoryLayout.Lay(spec, run);
        Spreads.Split(run);

        // A streamed run lays the overlay and the guides page by page as it
        // releases them; here the pages still held are offered.
        if (run.Release is { } release)
        {
            // Streamed run: the overlay and guides for these pages are laid by the release
            // callback instead.
            release.Offer(run.Pages, 0);
            return;
        }

        DocumentOverlay.Lay(spec, run);
        Guides.Add(run);
    }

    /// <summary>
    /// Lays one flow part. SectionHost supplies pages and regions, the Layouter pours the content
    /// through them, and End records where the content stopped on the last page. The trailing pages
    /// are then adjusted for notes.
    /// </summary>
    private static void LaySection(DocumentSpec spec, LayoutRun run, SectionSpec section, int index)
    {
        var name = section.Master == null ? $"Flow (part {index})" : $"Section '{section.Master}' (part {index})";
        var host = new SectionHost(spec, run, section.Master, section.Rules, name, section.Background);
        var region = host.Next();
        var layouter = new Layouter(host, region, new[] { name });
        layouter.Run(section.Content);
        host.End(layouter.ContentBottom);

        // A trailing blank page that carries no note is dropped; notes still
        // running at the end of the flow get further pages.
        if (layouter.EndsRightAfterBlankPage && run.Pages[^1].NoteContinued == null && run.Pages[^1].NotesStarting?.Count is null or 0)
            run.Pages.RemoveAt(run.Pages.Count - 1);
        var extra = 0;
        // Each extra page is started by Next and ended at the top of its body, so it carries only
        // notes. The loop stops once the last page neither continues a note nor defers any.
        while (run.Pages[^1].NoteContinues != null || run.Pages[^1].NotesDeferred?.Count > 0)
        {
            if (extra++ >= MaxNotePages)
                throw new LayoutOverflowException($"The notes at the end of this flow go on for more than {MaxNotePages} pages. Make the notes shorter or the body area taller.", name);
            host.Next();
            host.End(run.Pages[^1].BodyArea.Y);
        }
    }

    /// <summary>
    /// Creates a page and appends it to run.Pages. It is numbered with the current count estimate;
    /// its margins are mirrored and overridden as asked; its content area is computed and checked;
    /// master regions are recorded; and the page is decorated. Exclusions returns the areas the
    /// flow must avoid on this page, from its layers and from run.Avoid entries for its index. The
    /// out context is what content on the page is laid out with.
    /// </summary>
    private static LaidOutPage StartPage(DocumentSpec spec, LayoutRun run, MasterSpec? master, PageSize size, Margins margins, bool decorate, bool firstOfSection, string name, out PageContext context, out IReadOnlyList<Rect> exclusions, IReadOnlyList<LayerItem>? background = null, bool swapFacing = true, PrintMarksSpec? marks = null, bool draw = true, (double? Top, double? Right, double? Bottom, double? Left) sides = default, bool lastOfSection = false, bool blank = false)
    {
        var page = new LaidOutPage(size, master?.Name);
        // In a streamed run, the pages already held are offered for release before this one is
        // added.
        run.Release?.Offer(run.Pages, 1);
        run.Pages.Add(page);
        // The page number is its 1-based position in run.Pages, and the count is only this pass's
        // estimate until a pass settles.
        var info = new PageInfo(run.Pages.Count, run.CountEstimate, size, master?.Name);
        page.Info = info;
        LayoutTrace.Current?.PageStarted(page, run.Pages.Count, firstOfSection, blank ? PageStartReason.BlankPage : null);
        page.Marks = marks ?? master?.Marks;
        page.Slug = page.Marks?.Slug is { } slug ? PrintMarks.SlugLine(slug, spec.Text.Root) : null;
        page.Fold = master?.Fold;
        page.FirstOfSection = firstOfSection;
        page.LetterGuides = firstOfSection ? master?.LetterGuides : null;
        page.ShownGrid = master is { ShowBaselineGrid: true } ? master.BaselineGrid : 0;
        page.GridStep = master?.BaselineGrid ?? 0;

        run.Number(page);

        // A master with Facing() mirrors its margins on an even-numbered page.
        if (swapFacing && master is { Facing: true } && info.IsEven)
            margins = margins with { Left = margins.Right, Right = margins.Left };
        // Side overrides replace single margins after the facing swap, so they stay where they are
        // set. For example, margins with L 36 and R 54 on an even facing page become L 54 and R
        // 36; with sides.Left set to 72, the result is L 72 and R 36.
        margins = new Margins(sides.Top ?? margins.Top, sides.Right ?? margins.Right, sides.Bottom ?? margins.Bottom, sides.Left ?? margins.Left);

        // For example, a 595 × 842 pt page with 36 pt margins gives a content area 523 × 770 pt at
        // (36, 36).
        var area = new Rect(margins.Left, margins.Top, size.Width - margins.Left - margins.Right, size.Height - margins.Top - margins.Bottom);
        if (area.Width <= 0 || area.Height <= 0)
            throw new LayoutOverflowException($"The margins leave no content area on a {size.Width:0.#} × {size.Height:0.#} pt page. Make the margins smaller or the page larger.", $"{name} › page {info.Number}");

        page.ContentArea = area;
        // A region marked FirstOfSection appears only on a section's first page. A region with no
        // When always appears; otherwise When decides, given the page info.
        foreach (var region in master?.Regions ?? [])
            if ((!region.FirstOfSection || firstOfSection) && (region.When?.Invoke(info) ?? true))
                page.Zones.Add((region.Name, region.Area));
        context = new PageContext(page, info, area, spec.Text, run.Fields, run.Pages.Count - 1);

        // Collects the exclusions that Decorate finds from placed layers first, then those that
        // earlier rounds found for this page index. Split areas are also recorded on the page.
        var avoid = new List<Rect>();
        var path = new[] { name, $"page {info.Number}" };
        Decorate(page, context, master, decorate, firstOfSection, background, avoid, path, draw, lastOfSection);
        var index = run.Pages.Count - 1;
        foreach (var (pageIndex, rect, split) in run.Avoid)
            if (pageIndex == index)
            {
                avoid.Add(rect);
                if (split) page.SplitAreas.Add(rect);
            }

        exclusions = avoid;
        return page;
    }

    /// <summary>Decorates a page: the master's own furniture, opened by any background
    /// layers, with the master's header and footer above and below it.</summary>
    private static void Decorate(LaidOutPage page, PageContext context, MasterSpec? master, bool decorate, bool firstOfSection, IReadOnlyList<LayerItem>? background, List<Rect> avoid, string[] path, bool draw = true, bool lastOfSection = false)
    {
        // Lays the page furniture as artifact content and sets HeaderArea, FooterArea and
        // BodyArea. It throws when the header and footer leave no body.
        var info = context.Info;
        var area = page.ContentArea;

        // The root of the structure tree, which layer content is attached to.
        var readable = TagScope.Current;
        while (readable?.Parent != null) readable = readable.Parent;

        // Height reserved above and below the body; a header or footer with content reserves its
        // height plus 6 pt.
        var header = 0d;
        var footer = 0d;

        // A page that is not drawn gets its furniture laid out into lists that are dropped.
        var under = draw ? page.Under : [];
        var over = draw ? page.Over : [];
        var decoration = draw ? page.Decoration : [];
        var absolute = draw ? page.Absolute : [];

        // Furniture is laid out as artifact content.
        using var furniture = TagScope.EnterArtifact();

        // A master's layers, header and footer are laid only on a decorated page that has a
        // master.
        if (decorate && master != null)
        {
            LayLayers(master.Background, context, under, avoid, path, readable);
            // Unlike the master's layers, the part's background layers go into page.Under itself,
            // so they are kept even when draw is false.
            LayLayers(background ?? [], context, page.Under, avoid, path, readable);
            LayLayers(master.Foreground, context, over, avoid, path, readable);

            // A section's first page uses HeaderFirst when it is set, a last page uses HeaderLast,
            // and any other page picks by parity. For example, page 4 that is neither first nor
            // last uses HeaderEven. The footer follows the same order.
            var headerNodes = (firstOfSection ? master.HeaderFirst : null)
                ?? (lastOfSection ? master.HeaderLast : null)
                ?? (info.IsOdd ? master.HeaderOdd : master.HeaderEven);
            var footerNodes = (firstOfSection ? master.FooterFirst : null)
                ?? (lastOfSection ? master.FooterLast : null)
                ?? (info.IsOdd ? master.FooterOdd : master.FooterEven);

            if (headerNodes is { Count: > 0 })
            {
                // Measured at the content width with no height limit, so a header is never cut;
                // its absolutes and overlays go to the page's own lists.
                var laid = Layouter.Measure(headerNodes, area.Width, double.PositiveInfinity, context, [.. path, "Header"]);
                decoration.Add(new Group(laid.Items, area.X, area.Y));
                absolute.AddRange(laid.Absolute);
                over.AddRange(laid.Overlays);
                // For example, a 20 pt header starts the body 26 pt below the content top. A
                // header that measures 0 reserves nothing and sets no HeaderArea.
                header = laid.Height > 0 ? laid.Height + 6 : 0;
                page.HeaderArea = laid.Height > 0 ? new Rect(area.X, area.Y, area.Width, laid.Height) : null;
            }

            if (footerNodes is { Count: > 0 })
            {
                var laid = Layouter.Measure(footerNodes, area.Width, double.PositiveInfinity, context, [.. path, "Footer"]);
                // The footer is placed flush with the bottom of the content area.
                decoration.Add(new Group(laid.Items, area.X, area.Bottom - laid.Height));
                absolute.AddRange(laid.Absolute);
                over.AddRange(laid.Overlays);
                footer = laid.Height > 0 ? laid.Height + 6 : 0;
                page.FooterArea = laid.Height > 0 ? new Rect(area.X, area.Bottom - laid.Height, area.Width, laid.Height) : null;
            }

            // FirstPageBodyTop is a page coordinate and only pushes the body down. With the
            // content top at 36 and bodyTop at 200, the header reserve becomes at least 164.
            if (firstOfSection && master.FirstPageBodyTop is { } bodyTop)
                header = Math.Max(header, bodyTop - area.Y);
        }

        // An undecorated page still gets its background layers.
        if (!decorate && background is { Count: > 0 })
            LayLayers(background, context, page.Under, avoid, path, readable);

        // Body area: the content area less the header and footer reserves. For example, with a 770
        // pt content height, a 26 pt header and a 20 pt footer, the body is 724 pt tall.
        page.BodyArea = new Rect(area.X, area.Y + header, area.Width, area.Height - header - footer);
        if (page.BodyArea.Height <= 0)
            throw new LayoutOverflowException($"The header and footer of {master?.Describe() ?? "this page"} leave no room for content ({header:0.##} pt + {footer:0.##} pt of {area.Height:0.##} pt). Make them smaller or the margins narrower.", string.Join(" › ", path));
    }

    /// <summary>Lays background or foreground layers on a page. A layer that is placed
    /// adds the areas the flow must wrap around to <paramref name="avoid"/>.</summary>
    private static void LayLayers(IReadOnlyList<LayerItem> items, PageContext context, List<Drawn> target, List<Rect> avoid, IEnumerable<string> path, StructNode? readable)
    {
        // Every layer that lays something is added to the target. Only layers that report placed
        // bounds add exclusions.
        foreach (var item in items)
        {
            var (laid, placed) = LayerLayout.Lay(item, context, path, true, readable);
            if (laid == null) continue;

            target.Add(laid);
            if (placed is { } bounds)
            {
                // Layers other than placed ones wrap as their rectangle.
                var wrap = item is PlaceLayerItem place ? new FlowWrap(place.Wrap ?? TextWrap.Largest, place.Shape ?? FloatShape.Rectangle, place.Outline, 4) : new(TextWrap.Largest, FloatShape.Rectangle, null, 4);
                foreach (var (Area, Split) in Exclusions(bounds, wrap, context.Info.Size))
                {
                    avoid.Add(Area);
                    if (Split) context.Page.SplitAreas.Add(Area);
                }
            }
        }
    }

    /// <summary>
    /// Size comes from the page, then its master, then the default master. Margins come from the
    /// page, then the master, and are otherwise zero. The page is decorated only when it names a
    /// master.
    /// </summary>
    private static void LayFixedPage(DocumentSpec spec, LayoutRun run, FixedPageSpec fixedPage, int index)
    {
        var master = fixedPage.Master == null ? null : spec.Master(fixedPage.Master);
        var size = fixedPage.Size ?? master?.Size ?? spec.DefaultMaster.Size;
        var margins = fixedPage.Margins ?? master?.Margins ?? default;
        var name = $"Page (part {index})";

        var page = StartPage(spec, run, master, size, margins, decorate: master != null, firstOfSection: true, name, out var context, out var exclusions, fixedPage.Layers, marks: fixedPage.Marks);
        page.Background = fixedPage.Background;
        page.Fold = fixedPage.Fold ?? page.Fold;
        FillFixedPage(run, fixedPage, page, context, exclusions, name);
        page.OwnBody = page.Body.Count;
    }

    /// <summary>
    /// Registers each story frame of the page in run.Frames along with the page index, context,
    /// rectangle and exclusions. It then lays the page's own content into the body area, with the
    /// exclusions moved into body coordinates, and lays each panel in its fold column. FlowBottom
    /// ends up at the lowest content bottom found.
    /// </summary>
    private static void FillFixedPage(LayoutRun run, FixedPageSpec fixedPage, LaidOutPage page, PageContext context, IReadOnlyList<Rect> exclusions, string name)
    {
        var area = page.BodyArea;
        var path = $"{name} › page {page.Info.Number}";
        foreach (var frameSpec in fixedPage.Frames)
        {
            // A story's frame list is created with its first frame, and frames are appended in the
            // order pages are laid.
            if (!run.Frames.TryGetValue(frameSpec.Story, out var frames))
                run.Frames[frameSpec.Story] = frames = [];
            var text = context.Text.Root.Size;
            Rect rect;
            if (frameSpec.Panel is { } panel)
            {
                var (x, width) = Fold(page, path).Panel(panel, page.Size.Width, page.Info.IsEven, path);
                // A panel frame takes the whole height of its panel.
                rect = new Rect(x, area.Y, width, area.Height);
            }
            else
            {
                // Lengths are resolved against the body area's width or height and the root text
                // size; X and Y are measured from the body area's corner.
                var x = frameSpec.X.ToPoints(area.Width, text);
                var y = frameSpec.Y.ToPoints(area.Height, text);
                var width = frameSpec.Width.ToPoints(area.Width, text);
                // Without a height the frame runs to the bottom of the body area.
                var height = frameSpec.Height?.ToPoints(area.Height, text) ?? (area.Height - y);
                // For example, in a 700 pt body a frame that starts at y 100 with no height runs
                // 600 pt. Zero, negative or non-finite sizes throw.
                if (width <= 0 || height <= 0 || !double.IsFinite(width + height + x + y))
                    throw new LayoutOverflowException($"The frame of the story '{frameSpec.Story}' is {width:0.##} by {height:0.##} pt: it starts {y:0.##} pt down a body area {area.Height:0.##} pt tall. Move it up, or give it a width and a height.", path);
                rect = new Rect(area.X + x, area.Y + y, width, height);
            }
            // A negative gap counts as none.
            frames.Add(new PlacedFrame(frameSpec, run.Pages.Count - 1, context, rect, exclusions) { Gap = Math.Max(0, frameSpec.Gap.ToPoints(rect.Width, text)) });
        }

        var local = Local(page, exclusions, area);
        var laid = Layouter.Measure(fixedPage.Content, area.Width, area.Height, context, new[] { name }, local);
        AddFixed(fixedPage, page, laid, area, name);
        // With content, FlowBottom is the body top plus the content height, capped at the body
        // height: a 900 pt tall content in a 700 pt body starting at 72 gives 772. Without content
        // it is the body top.
        page.FlowBottom = DrawnBounds.HasContent(laid.Items) ? area.Y + Math.Min(laid.Height, area.Height) : area.Y;

        // Each panel takes its fold column at full body height, and its content is laid against
        // the exclusions moved into that column.
        foreach (var p in fixedPage.Panels)
        {
            var (x, width) = Fold(page, path).Panel(p.Index, page.Size.Width, page.Info.IsEven, path);
            var rect = new Rect(x, area.Y, width, area.Height);
            var panelPath = $"{name} › Panel {p.Index}";
            var panelExclusions = Local(page, exclusions, rect);
            var panel = Layouter.Measure(p.Content, rect.Width, rect.Height, context, new[] { panelPath }, panelExclusions);
            AddFixed(fixedPage, page, panel, rect, panelPath);
            if (DrawnBounds.HasContent(panel.Items)) page.FlowBottom = Math.Max(page.FlowBottom, rect.Y + Math.Min(panel.Height, rect.Height));
        }
    }

    /// <summary>Exclusion areas given to a panel, in its own coordinates.</summary>
    private static List<Rect> Local(LaidOutPage page, IReadOnlyList<Rect> exclusions, Rect area)
    {
        // Each exclusion is shifted by the negated origin of the area. If the original is a split
        // area, its moved copy is added to page.SplitAreas too.
        var local = new List<Rect>(exclusions.Count);
        foreach (var rect in exclusions)
        {
            var moved = rect.Offset(-area.X, -area.Y);
            // One that splits a line between columns splits one between panels too.
            if (page.SplitAreas.Contains(rect)) page.SplitAreas.Add(moved);
            local.Add(moved);
        }
        return local;
    }

    private static FoldSpec Fold(LaidOutPage page, string path) => page.Fold ?? throw new LayoutOverflowException("This page has panels or panel frames, but it is not folded. Fold it with p.Fold(FoldKind.TriFold) or put it on a master with m.Fold(...).", path);

    /// <summary>
    /// Absolutes and overlays are always kept, and content that fits is placed at the area's
    /// corner. Overflowing content is clipped to the area, scaled down under ShrinkToFit, or
    /// rejected: 1000 pt of content in an 800 pt area scales by 0.8. The scale is never above 1,
    /// and a height of 0 gives 1.
    /// </summary>
    private static void AddFixed(FixedPageSpec fixedPage, LaidOutPage page, Measured laid, Rect area, string name)
    {
        page.Absolute.AddRange(laid.Absolute);
        page.Over.AddRange(laid.Overlays);
        if (!laid.Overflowed)
        {
            page.Body.Add(new Group(laid.Items, area.X, area.Y));
            return;
        }

        switch (fixedPage.Overflow)
        {
            case Overflow.Clip:
                page.Body.Add(new Group(laid.Items, area.X, area.Y) { Clip = area });
                break;
            case Overflow.ShrinkToFit:
                var scale = laid.Height > 0 ? area.Height / laid.Height : 1d;
                page.Body.Add(new Group(laid.Items, area.X, area.Y) { Scale = Math.Min(1, scale) });
                break;
            default:
                var message = $"The content of this fixed page is {laid.Height:0.##} pt tall, but its content area is {area.Height:0.##} pt. Shorten it, set .Overflow(Overflow.ShrinkToFit) or .Overflow(Overflow.Clip), or use a flow, which continues on new pages.";
                throw new LayoutOverflowException(message, $"{name} › page {page.Info.Number}");
        }
    }

    private static void LaySpread(DocumentSpec spec, LayoutRun run, SpreadSpec spread, int index)
    {
        // Lays the spread's content once on a wide page of twice the page width less the gutter,
        // takes that page out of run.Pages, and adds two normal pages that each show one half. For
        // example, 420 pt pages with a 20 pt gutter make the wide page 820 pt, and the right-hand
        // half is shifted by −400 pt.
        var side = spread.Page;
        var master = side.Master == null ? null : spec.Master(side.Master);
        var size = side.Size ?? master?.Size ?? spec.DefaultMaster.Size;
        var base1 = side.Margins ?? master?.Margins ?? default;
        var name = $"Spread (part {index})";
        // The wide page is wider than one page only while the gutter is narrower than a page.
        if (spread.Gutter >= size.Width)
            throw new LayoutOverflowException($"The gutter of this spread ({spread.Gutter:0.##} pt) is as wide as a page ({size.Width:0.##} pt) or wider. Make it smaller.", name);

        // On a facing master the wide page's left edge is the left-hand page's
        // outside, so it takes the outside margin too.
        var firstMargins = base1;
        if (master is { Facing: true })
            firstMargins = base1 with { Left = base1.Right };

        // A spread starts on an even (left-hand) page, so a blank page comes first
        // when the next page would be a right-hand one.
        if (run.Pages.Count % 2 == 0)
            StartPage(spec, run, master, size, firstMargins, decorate: false, firstOfSection: true, name, out _, out _, null, swapFacing: false, draw: true, sides: default, lastOfSection: false, blank: true);

        // The content is laid out once on an undrawn page as wide as the spread,
        // which is then cut into its two halves.
        var wideSize = new PageSize(2 * size.Width - spread.Gutter, size.Height);
        // The wide page is removed again once filled, so the first cut page takes its index, which
        // frames registered on it also carry.
        var wideIndex = run.Pages.Count;
        var wide = StartPage(spec, run, master, wideSize, firstMargins, decorate: master != null, firstOfSection: true, name, out var wideContext, out var wideExclusions, side.Layers, swapFacing: false, marks: side.Marks, draw: false);
        wide.Background = side.Background;
        var marks = wide.Marks;
        FillFixedPage(run, side, wide, wideContext, wideExclusions, name);
        wide.OwnBody = wide.Body.Count;
        run.Pages.RemoveAt(wideIndex);

        // The left-hand half takes the mirrored margins of a facing master.
        var secondMargins = master is { Facing: true }
            ? base1 with { Left = base1.Right, Right = base1.Left }
            : base1;
        // The left-hand half shows the wide page from its left edge with the gutter on its right,
        // and the right-hand half shows it shifted left by the page width less the gutter.
        Cut(spec, run, wide, size, master, 0, marks, GutterEdge.Right, secondMargins, name);
        Cut(spec, run, wide, size, master, -(size.Width - spread.Gutter), marks, GutterEdge.Left, base1, name);
    }

    /// <summary>One normal-size page of a spread, showing a band of the wide page.</summary>
    private static void Cut(DocumentSpec spec, LayoutRun run, LaidOutPage wide, PageSize size, MasterSpec? master, double dx, PrintMarksSpec? marks, GutterEdge gutter, Margins margins, string name)
    {
        // Builds the page directly instead of through StartPage, so no release is offered and no
        // avoid areas apply. The background, marks, slug, fold and grid come from the wide page,
        // and the marks record which edge is the gutter.
        var page = new LaidOutPage(size, master?.Name) { Background = Spreads.Shift(wide.Background, dx), Marks = marks is null ? null : marks with { Gutter = gutter }, Slug = wide.Slug, Fold = wide.Fold, ShownGrid = wide.ShownGrid, GridStep = wide.GridStep };
        run.Pages.Add(page);
        var info = new PageInfo(run.Pages.Count, run.CountEstimate, size, master?.Name);
        page.Info = info;
        // Only the left-hand half counts as the section's first page; the right-hand half is
        // traced as a spread page.
        LayoutTrace.Current?.PageStarted(page, run.Pages.Count, gutter == GutterEdge.Right, gutter == GutterEdge.Right ? null : PageStartReason.Spread);
        run.Number(page);
        // The drawn rectangle reaches into the bleed on every edge except the gutter. With a 9 pt
        // bleed and 420 pt pages, the left half draws (−9, −9, 429, …) and the right half draws
        // (0, −9, 429, …).
        var bleed = marks?.Bleed ?? 0;
        var drawn = gutter == GutterEdge.Right
            ? new Rect(-bleed, -bleed, size.Width + bleed, size.Height + 2 * bleed)
            : new Rect(0, -bleed, size.Width + bleed, size.Height + 2 * bleed);
        // Unlike StartPage, margins that leave no room give a zero-sized area instead of throwing.
        page.ContentArea = new Rect(margins.Left, margins.Top, Math.Max(0, size.Width - margins.Left - margins.Right), Math.Max(0, size.Height - margins.Top - margins.Bottom));
        var context = new PageContext(page, info, page.ContentArea, spec.Text, run.Fields, run.Pages.Count - 1);

        // Decorated with no part background and a list of exclusions that is discarded.
        Decorate(page, context, master, decorate: master != null, gutter == GutterEdge.Right, null, [], [name, $"page {info.Number}"]);

        // The body of the wide page, lifted into this page's own coordinates. A
        // decoration that claims the page's whole body leaves nothing behind.
        var area = Within(wide.BodyArea.Offset(dx, 0), size);
        // Keeps only the part of the band that lies inside this page's own body, vertically, so a
        // header or footer claiming the whole body leaves a height of 0.
        var top = Math.Max(area.Y, page.BodyArea.Y);
        var bottom = Math.Min(area.Bottom, page.BodyArea.Bottom);
        page.BodyArea = new Rect(area.X, top, area.Width, Math.Max(0, bottom - top));
        page.Spread = new SpreadCut(wide, dx, drawn, gutter == GutterEdge.Left);
    }

    /// <summary>A band that stays on its own page.</summary>
    private static Rect Within(Rect area, PageSize size)
    {
        // Both edges are clamped to the page, and the right edge never falls left of the left one,
        // so the width is never negative.
        var left = Math.Clamp(area.X, 0, size.Width);
        var right = Math.Clamp(area.Right, left, size.Width);
        return new(left, area.Y, right - left, area.Height);
    }

    /// <summary>Adds the chosen pages of another PDF, each at its shown size, kept
    /// within the allowed page size range.</summary>
    private static void LayImport(LayoutRun run, ImportSpec import)
    {
        // The page range is resolved against the source's page count, and the numbers from Resolve
        // are 1-based.
        var pages = PdfImport.Pages(run.Open(import.Source), import.Source);
        var (first, last) = PdfImport.Resolve(import.Pages, pages.Count, import.Source);
        for (var number = first; number <= last; number++)
        {
            var page = pages[number - 1];
            var (w, h) = PdfImport.ShownSize(page);
            // Each side is clamped between 1 and 14400 pt.
            var size = new PageSize(Math.Clamp(w, 1, 14400), Math.Clamp(h, 1, 14400));
            var laidOut = new LaidOutPage(size, null) { Imported = page, ImportSource = import.Source, ImportOptions = import.Options, ImportTagging = import.Tagging };
            // As in StartPage, the pages already held are offered for release before each imported
            // page is added.
            run.Release?.Offer(run.Pages, 1);
            run.Pages.Add(laidOut);
            laidOut.Info = new PageInfo(run.Pages.Count, run.CountEstimate, size, null);
            LayoutTrace.Current?.PageStarted(laidOut, run.Pages.Count, number == first, PageStartReason.ImportedPage);
            run.Number(laidOut);
        }
    }

    /// <summary>A pagination host that adds pages to a flow, following its section master.</summary>
    private sealed class SectionHost(DocumentSpec spec, LayoutRun run, string? master, PageMasters? rules, string name, IReadOnlyList<LayerItem>? background) : IRegionHost
    {
        /// <summary>
        /// Switch replaces this and clears _rules, so afterwards the named master applies to every
        /// page, without first, last or side rules.
        /// </summary>
        private string? _master = master;
        private PageMasters? _rules = rules;
        /// <summary>
        /// Pages started in the current section. At 0, the next page Create makes is a first page.
        /// </summary>
        private int _pagesInSection;
        private LaidOutPage? _current;

        public void End(double bottom)
        {
            if (_current != null) _current.FlowBottom = bottom;
        }

        public bool CanBreak => true;
        public bool ReservesNotes => true;

        public Region Next(string? newMaster = null)
        {
            if (newMaster != null) Switch(newMaster);
            return Create();
        }

        /// <summary>
        /// The dropped page was counted, so the count goes back by one and the new page keeps its
        /// place in the section. _current is cleared so no FlowBottom is set on the discarded page.
        /// </summary>
        public Region Restart(string newMaster)
        {
            // Drop the page just started and start it again under the new master.
            run.Pages.RemoveAt(run.Pages.Count - 1);
            _pagesInSection--;
            _current = null;
            Switch(newMaster);
            return Create();
        }

        private void Switch(string newMaster)
        {
            _master = newMaster;
            _rules = null;
        }

        public bool CanAddBlankPages => true;

        /// <summary>
        /// On restart, the page just started is removed before the new section begins. The part
        /// number comes from NextSectionPart, PartStart moves to the next page, and the section
        /// count returns to 0.
        /// </summary>
        public Region NewSection(string? newMaster, bool restart)
        {
            if (restart)
            {
                run.Pages.RemoveAt(run.Pages.Count - 1);
                _current = null;
            }

            if (newMaster != null) Switch(newMaster);
            run.Part = run.NextSectionPart();
            run.PartStart = run.Pages.Count;
            _pagesInSection = 0;
            return Create();
        }

        /// <summary>
        /// Replaces the page a row flowed onto with a blank page and then starts the flow page
        /// again. The blank page is never a first-of-section page. If the discarded page was the
        /// section's first, the page after the blank is still treated as first, through
        /// Create(firstOfSection).
        /// </summary>
        public Region InsertBlank(string? blankMaster, bool suppressMasterContent)
        {
            if (++run.BlankPages > MaxBlankPages)
                throw new LayoutOverflowException($"The document adds more than {MaxBlankPages} blank pages. Add fewer blank pages and page breaks to a right-hand or left-hand page.", name);
            // The page a row flowed onto is discarded, so drop it and decide
            // whether the flow's first page began a section on its own.
            run.Pages.RemoveAt(run.Pages.Count - 1);
            _pagesInSection--;
            var firstOfSection = _pagesInSection == 0;
            // Without a named blank master, the master the rules pick for a later page is used,
            // without asking whether it is the last page.
            var master = blankMaster == null ? Pick(first: false, out _, askLast: false) : spec.Master(blankMaster);
            _pagesInSection++;
            var page = StartPage(spec, run, master, master.Size, master.Margins, decorate: !suppressMasterContent, firstOfSection: false, name, out var context, out var exclusions, suppressMasterContent ? null : background, swapFacing: true, marks: null, draw: true, lastOfSection: false, blank: true);

            // Footnotes carry on across a blank page as across a flow page.
            if (run.Pages.Count > 1) Footnotes.ContinueOn(run.Pages[^2], page, context, page.BodyArea.Height);

            return Create(firstOfSection);
        }

        /// <summary>
        /// Picks the master for the next page. number is that page's 1-based position and
        /// sectionPage its position since PartStart. Under rules, a first page takes First, a last
        /// page takes Last, and otherwise an odd page takes Right and an even one Left. For
        /// example, with 7 pages laid, page 8 takes Left.
        /// </summary>
        private MasterSpec Pick(bool first, out bool last, bool askLast = true)
        {
            var number = run.Pages.Count + 1;
            var sectionPage = number - run.PartStart;
            bool? isLast = null;

            // Asked only when a master needs it, and at most once.
            bool LastPage() => isLast ??= askLast && (run.Fields?.IsLastOfSection(run.Part, sectionPage) ?? false);

            var chosen = _master;
            if (_rules is { } rules)
            {
                if (first && rules.First is { } first1)
                    chosen = first1;
                else if (rules.Last is { } last1 && LastPage())
                    chosen = last1;
                else if ((number % 2 == 1 ? rules.Right : rules.Left) is { } side)
                    chosen = side;
            }

            var spec1 = spec.Master(chosen);
            // last is true only when the chosen master has a last page and this page is the
            // section's last.
            last = spec1.HasLastPage && LastPage();
            return spec1;
        }

        /// <summary>
        /// Starts the next flow page and returns its region. The region's bottom is raised by the
        /// note room carried from the previous page and the room foreseen for notes reserved on
        /// this page. For example, a body ending at 770 with 40 pt carried and 30 pt foreseen gives
        /// a bottom of 700.
        /// </summary>
        private Region Create(bool? firstOfSection = null)
        {
            var first = firstOfSection ?? _pagesInSection == 0;
            var master = Pick(first, out var last);
            _pagesInSection++;

            // A first page may use its own size and margin overrides from the master.
            var size = first ? master.FirstPageSize ?? master.Size : master.Size;
            var page = StartPage(spec, run, master, size, master.Margins,
                decorate: true, firstOfSection: first, name, out var context, out var exclusions,
                background, draw: true, lastOfSection: last, sides: first ? (master.FirstPageMargins) : default);

            // A previous page whose flow never ended runs to the bottom of its body.
            if (_current is { } previous && double.IsNaN(previous.FlowBottom)) previous.FlowBottom = previous.BodyArea.Bottom;
            _current = page;
            page.Flows = true;
            // Room for notes still running from the previous page, plus room for notes that
            // NoteRoom reserves at this page's index.
            var carried = run.Pages.Count > 1 ? Footnotes.ContinueOn(run.Pages[^2], page, context, page.BodyArea.Height) : 0;
            carried += Footnotes.Foresee(run.NoteRoom.GetValueOrDefault(run.Pages.Count - 1), page, context);
            var area = page.BodyArea;
            return new Region
            {
                Left = area.X, Width = area.Width, Top = area.Y, Bottom = area.Bottom - carried,
                Page = context, Exclusions = exclusions, Items = page.Body, Absolute = page.Absolute, Overlays = page.Over,
                GridStep = master.BaselineGrid, GridOrigin = page.ContentArea.Y
            };
        }
    }
}
