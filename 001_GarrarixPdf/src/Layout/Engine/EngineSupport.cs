using System.Buffers;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>What one page looked like, for header and footer fields.</summary>
internal readonly record struct SnapshotPage(string Label, int Part, PageSize Size, string Master);

/// <summary>What is known about a part's last page, growing estimate aside.</summary>
internal readonly record struct LastPageGuess(int? Hint, int? Ceiling)
{
    /// <summary>
    /// Takes in the page count a round measured, and says whether the guess has settled. It has when the
    /// count matches the hint, or when it reaches a known ceiling; otherwise the hint moves to the count,
    /// and a count below the hint also caps the ceiling at the old hint.
    /// </summary>
    public (LastPageGuess Whether, bool Otherwise) After(int count)
    {
        if (Hint is not { } lower)
        {
            return (this with { Hint = count }, false);
        }

        if (count == lower)
        {
            return (this, true);
        }

        if (count < lower)
        {
            // A smaller count becomes the hint, and the old hint becomes an upper bound unless a
            // lower one is known. Hint 12 with no ceiling and a count of 10 gives (10, 12); with
            // ceiling 11 it gives (10, 11).
            return (new LastPageGuess(count, Math.Min(Ceiling ?? lower, lower)), false);
        }

        // Between the hint and a known ceiling the hint follows the count; at or above the ceiling
        // the guess settles with the old hint kept. With hint 10 and ceiling 12, a count of 11
        // gives hint 11, unsettled, while a count of 12 settles at 10.
        return Ceiling is not { } upper || count < upper ? (this with { Hint = count }, false) : (this, true);
    }
}

/// <summary>
/// Everything a field can say about the laid-out document, gathered as the positioned drawing runs: their
/// page numbers, the searchable text in them, the figures a tally field added there. Fields are laid out
/// once all of this is known, each of them on its own, with whatever it needed fixed at the guess of where
/// the previous round left them.
/// </summary>
internal sealed class FieldSnapshot
{
    private int _pageCount;

    /// <summary>
    /// A tally's page total, plus one more page's amount. A sum that cannot be held is reported as a
    /// <see cref="LayoutOverflowException"/>.
    /// </summary>
    internal static decimal Add(string key, decimal a, decimal b)
    {
        // Decimal addition is always checked and throws on overflow whatever the checked context,
        // so this catch is how the limit is reached.
        try
        {
            return a + b;
        }
        catch (OverflowException e)
        {
            throw new LayoutOverflowException(
                $"The amounts of the tally '{key}' add up to more than the largest total a tally holds (about 7.9e28). Use smaller amounts.",
                e);
        }
    }

    /// <summary>
    /// The result is built once on first read. The fragment lists are handed over as they are, not
    /// copied.
    /// </summary>
    public LayoutResult Result => _result ??= new LayoutResult(
        [.. Pages.Select((p, i) => new PageInfo(i + 1, Pages.Count, p.Size, p.Master))],
        Fragments.ToDictionary(p => p.Key, p => (IReadOnlyList<LayoutFragment>)p.Value),
        Elements,
        []);

    private LayoutResult? _result;

    /// <summary>
    /// An existing layout, read back as its fields would have seen it: the single round, at its own numbers.
    /// </summary>
    public static FieldSnapshot From(LayoutRun run)
    {
        // From sets the full count before any page is recorded, so tally arrays are sized once.
        // When filled page by page, the count grows and the arrays may be resized.
        var snapshot = new FieldSnapshot { _pageCount = run.Pages.Count };
        for (var i = 0; i < run.Pages.Count; i++)
        {
            snapshot.AddPage(run.Pages[i], i);
        }

        snapshot.End(run);
        return snapshot;
    }

    /// <summary>An empty snapshot, filled page by page as a round is drawn.</summary>
    public static FieldSnapshot Begin() => new();

    /// <summary>One more page of this round, in the order the laid-out document has it.</summary>
    public void AddPage(LaidOutPage page, int i)
    {
        _pageCount = Math.Max(_pageCount, i + 1);
        Pages.Add(new SnapshotPage(page.Label, page.Part, page.Size, page.Master));
        PartPageCounts[page.Part] = PartPageCounts.GetValueOrDefault(page.Part) + 1;
        foreach (var list in new[] { page.Under, page.Decoration, page.Body, page.Absolute, page.Over })
        {
            foreach (var drawn in list)
            {
                // Only the Body and Absolute layers count as body, so entries and fields in other
                // layers are ignored, while anchors in any layer still make fragments.
                Walk(drawn, page, i, LayoutAffine.Identity, ReferenceEquals(list, page.Body) || ReferenceEquals(list, page.Absolute));
            }
        }
    }

    /// <summary>All of this round laid: each tally's carry-through, each fragment's share of its reference.</summary>
    public void End(LayoutRun run)
    {
        // The keys are copied first because the loop replaces values in the dictionary it walks.
        foreach (var key in Tallies.Keys.ToList())
        {
            var carried = Tallies[key];
            // Slot 0 stays zero and slot p + 1 holds page index p, so after the running sum slot n
            // is the total through page n. Amounts 5 on page 0 and 3 on page 2 of three pages turn
            // [0,5,0,3] into [0,5,5,8].
            if (carried.Length < _pageCount + 1)
            {
                Array.Resize(ref carried, _pageCount + 1);
                Tallies[key] = carried;
            }

            for (var page = 1; page < carried.Length; page++)
            {
                carried[page] = Add(key, carried[page], carried[page - 1]);
            }
        }

        foreach (var list in Fragments.Values)
        {
            for (var index = 0; index < list.Count; index++)
            {
                // Each fragment learns its place among all appearances of its element, in page
                // order.
                list[index].Index = index;
                list[index].Count = list.Count;
            }
        }

        // Footnote bookkeeping is carried forward only when the run has a field evaluator.
        if (run.Fields is { } evaluator)
        {
            Foresee(evaluator.Previous, evaluator.Unforeseen);
        }
    }

    /// <summary>
    /// Carries the footnote bookkeeping forward from the previous round. Notes the previous round expected
    /// on a page but which this round placed elsewhere (or not at all) are recorded as misplaced for that
    /// page; the unforeseen notes of the previous round and of this one are combined, and any misplaced
    /// note is then removed from the unforeseen ones of the same page.
    /// </summary>
    private void Foresee(FieldSnapshot? previous, IReadOnlyDictionary<int, HashSet<FieldSpec>>? unforeseen)
    {
        Merge(MisplacedNotes, previous?.MisplacedNotes);
        foreach (var (page, notes) in previous?.UnforeseenNotes ?? [])
        {
            foreach (var note in notes)
            {
                // A note with no page this round also counts as misplaced.
                if (!FootnotePages.TryGetValue(note, out var placed) || placed != page)
                {
                    Merge(MisplacedNotes, page, [note]);
                }
            }
        }

        Merge(UnforeseenNotes, previous?.UnforeseenNotes);
        Merge(UnforeseenNotes, unforeseen);
        // This runs after both merges, so a note found misplaced on a page never stays among that
        // page's unforeseen notes.
        foreach (var (page, notes) in MisplacedNotes)
        {
            if (UnforeseenNotes.TryGetValue(page, out var placed))
            {
                placed.ExceptWith(notes);
            }
        }
    }

    /// <summary>
    /// Adds notes to the set kept for a page, creating the set on first use. Notes are compared by
    /// reference, so a note counts once per page.
    /// </summary>
    internal static void Merge(Dictionary<int, HashSet<FieldSpec>> into, int page, IEnumerable<FieldSpec> notes)
    {
        if (!into.TryGetValue(page, out var placed))
        {
            // Identity comparison keeps two notes with equal content apart.
            into[page] = placed = new HashSet<FieldSpec>(ReferenceEqualityComparer.Instance);
        }

        placed.UnionWith(notes);
    }

    /// <summary>Whether a page of a round names a note, as one of its notes.</summary>
    internal static bool Holds(IReadOnlyDictionary<int, HashSet<FieldSpec>>? notes, int page, FieldSpec note)
    {
        return notes != null && notes.TryGetValue(page, out var held) && held.Contains(note);
    }

    private static void Merge(Dictionary<int, HashSet<FieldSpec>> into, IReadOnlyDictionary<int, HashSet<FieldSpec>>? from)
    {
        if (from == null)
        {
            return;
        }

        foreach (var (page, notes) in from)
        {
            Merge(into, page, notes);
        }
    }

    private void Walk(Drawn drawn, LaidOutPage page, int index, LayoutAffine at, bool body)
    {
        switch (drawn)
        {
            case Group group:
                // The group's transform is composed onto the one reaching it, so nested groups
                // accumulate.
                var through = at * LayoutAffine.Of(group);
                for (var i = 0; i < group.Items.Count; i++)
                {
                    Walk(group.Items[i], page, index, through, body);
                }

                break;

            case AnchorMark anchor:
                // Every appearance adds a fragment, so an element drawn on several pages has one per page.
                foreach (var element in anchor.Refs)
                {
                    if (!Fragments.TryGetValue(element, out var held))
                    {
                        held = [];
                        Fragments.Add(element, held);
                        Elements.Add(element);
                    }

                    // Fragments carry 1-based page numbers, while entries, marks, tallies,
                    // footnotes and index terms use the 0-based page index.
                    held.Add(anchor.Fragment(element, index + 1, page.Size, at));
                }

                break;

            case EntryMark entry:
                // Only body pages count, and only the first place an entry is drawn is kept; its vertical
                // position is measured through the accumulated transform.
                if (body
                    && Entries.TryAdd(entry.Entry, (index, at.Map(entry.X, entry.Y).Y))
                    && entry.Entry.Kind == EntryKind.Heading)
                {
                    // Added only when TryAdd succeeded, so a heading is listed once, at its first
                    // place.
                    Headings.Add((entry.Entry, index));
                }

                break;

            case FieldMark field:
                if (body)
                {
                    Record(field.Field, index);
                }

                break;
        }
    }

    private void Record(FieldSpec field, int page)
    {
        switch (field.Kind)
        {
            case FieldKind.Mark:
                var key = (field.Key, page);
                // The first text on a page is kept and the last is replaced by each later mark
                // under the same tag.
                Marks[key] = Marks.TryGetValue(key, out var seen) ? (seen.First, field.Text!) : (field.Text!, field.Text!);
                break;
            case FieldKind.Tally:
                if (!Tallies.TryGetValue(field.Key!, out var pages))
                {
                    pages = new decimal[_pageCount + 1];
                    Tallies.Add(field.Key!, pages);
                }
                else if (pages.Length < page + 2)
                {
                    // AddPage has already raised _pageCount to at least page + 1, so this size
                    // always leaves room for slot page + 1.
                    Array.Resize(ref pages, _pageCount + 1);
                    Tallies[field.Key!] = pages;
                }

                pages[page + 1] = Add(field.Key!, pages[page + 1], field.Amount);
                break;
            case FieldKind.Footnote:
                // Recorded wherever it lands on a body page; the first page it was seen on is kept.
                Footnotes.Add(field);
                FootnotePages.TryAdd(field, page);
                break;
            case FieldKind.IndexTerm:
                var term = new IndexKey(field.Text!, field.Key);
                if (!IndexPages.TryGetValue(term, out var pageNumbers))
                {
                    pageNumbers = [];
                    IndexPages.Add(term, pageNumbers);
                }

                // A sorted set lists pages ascending and a term repeated on one page once.
                pageNumbers.Add(page);
                break;
        }
    }

    public List<SnapshotPage> Pages { get; } = [];

    public Dictionary<int, int> PartPageCounts { get; } = [];

    public Dictionary<int, LastPageGuess> LastPages { get; } = [];

    public Dictionary<ElementRef, List<LayoutFragment>> Fragments { get; } = [];

    public List<ElementRef> Elements { get; } = [];

    public Dictionary<StructureEntry, (int Page, double Y)> Entries { get; } = new(ReferenceEqualityComparer.Instance);

    public List<(StructureEntry Entry, int Page)> Headings { get; } = [];

    /// <summary>
    /// The first and the last mark text on each page, under the tag they share, in this round's content.
    /// </summary>
    public Dictionary<(string Key, int Page), (string First, string Last)> Marks { get; } =
        new();

    public Dictionary<string, decimal[]> Tallies { get; } = new(StringComparer.Ordinal);

    public Dictionary<IndexKey, SortedSet<int>> IndexPages { get; } = [];

    public HashSet<FieldSpec> Footnotes { get; } = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// The page each footnote was first seen on in this round, a part's page as much as the main flow's.
    /// </summary>
    public Dictionary<FieldSpec, int> FootnotePages { get; } = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// The footnotes expected on each page that the evaluator had not foreseen, carried over from round to
    /// round, less those found misplaced on the same page.
    /// </summary>
    public Dictionary<int, HashSet<FieldSpec>> UnforeseenNotes { get; } = [];

    /// <summary>
    /// The notes a previous round expected on a page but which did not land there, carried over the rounds.
    /// </summary>
    public Dictionary<int, HashSet<FieldSpec>> MisplacedNotes { get; } = [];
}
