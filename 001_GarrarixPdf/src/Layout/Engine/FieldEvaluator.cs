using System.Globalization;

namespace Garrarix.Pdf.Layout.Engine;

// Counts and formats the fields (Rulebook § 16.14).
//
// Fields the layout reads, those its blocks use. They are evaluated per page
// iteration, with the page's own numbers and what the index holds so far.
internal sealed class FieldEvaluator
{
    /// <summary>
    /// Replaced only by the constructor; every field below is per pass, so a new pass needs a new
    /// evaluator.
    /// </summary>
    private DocumentSpec _spec;
    private FieldSnapshot? _previous;
    private int _countEstimate;
    private DateTimeOffset _now;
    private readonly List<(FieldSpec Field, FieldPage Page, string Text)> _shown = [];
    private readonly CultureInfo _culture;
    private HashSet<FieldSpec>? _cutFootnotes;
    private IReadOnlyDictionary<FieldSpec, int>? _footnoteNumbers;
    private Dictionary<int, HashSet<FieldSpec>>? _unforeseen;
    private Dictionary<int, LastPageGuess>? _lastPages;
    private bool _resolving;

    public FieldEvaluator(DocumentSpec spec, FieldSnapshot? previous,
        int countEstimate, DateTimeOffset now)
    {
        _spec = spec;
        _previous = previous;
        _countEstimate = countEstimate;
        _now = now;
        // The culture is fixed here, so a field without its own culture formats with the document
        // language for the whole pass.
        _culture = DocumentCulture(_spec.Info?.Lang);
    }

    public CultureInfo Culture => _culture;

    public IReadOnlyList<(FieldSpec Field, FieldPage Page, string Text)> Shown => _shown;

    public DocumentStructure Structure => _spec.Structure;

    public FieldSnapshot? Previous => _previous;

    // The notes a page's columns did not foresee, those its committed layouts
    // found (§ 16.12).
    public IReadOnlyDictionary<int, HashSet<FieldSpec>>? Unforeseen => _unforeseen;

    public void NotForeseen(int page, IEnumerable<FieldSpec> notes)
    {
        // The map is created on the first report, so Unforeseen stays null on a pass where every
        // note was foreseen.
        FieldSnapshot.Merge(_unforeseen ??= new Dictionary<int, HashSet<FieldSpec>>(), page, notes);
    }

    // The notes the columns of a page were told to foresee: those the previous
    // pass marked.
    public HashSet<FieldSpec>? NotesToForesee(int page)
        => _previous?.UnforeseenNotes.GetValueOrDefault(page);

    // The notes the line limits cut off (Rulebook § 16.12), as the previous
    // snapshot placed them.
    private HashSet<FieldSpec> CutFootnotes
        => _cutFootnotes ??= Structure.CutFootnotes(_previous?.Footnotes);

    // The number the books show a note.
    public string FootnoteLabel(FieldSpec footnote)
        => Structure.FootnoteLabel(footnote, Numbers);

    // The numbers of the cut notes, by the pages the previous snapshot gave
    // them (Rulebook § 16.12).
    private IReadOnlyDictionary<FieldSpec, int> Numbers
        => _footnoteNumbers ??= Structure.FootnoteNumbers(CutFootnotes, _previous?.FootnotePages);

    // Whether a page is the last of its section, by the guess the previous
    // snapshot holds for the part; with no snapshot there is none.
    public bool IsLastOfSection(int part, int sectionPage)
    {
        // The guess is cached per part on first ask, so every page of this pass sees the same
        // guess and Unsettled pins only the parts that were asked about.
        _lastPages ??= new Dictionary<int, LastPageGuess>();
        if (!_lastPages.TryGetValue(part, out var guess))
        {
            // With no previous snapshot or no entry for the part, the default guess has no hint
            // and no page counts as the last.
            _lastPages[part] = guess = _previous?.LastPages.GetValueOrDefault(part) ?? default;
        }
        return guess.Hint is { } hint && sectionPage >= hint;
    }

    // The evaluation of every field the layout of this pass showed, and on
    // which page (Rulebook § 16.14): what it gave is compared to what the
    // layout afterwards reads about where a field falls and what its columns
    // foresaw, and a difference leaves the loop to iterate once more.
    public string Show(FieldSpec field, FieldPage page)
    {
        // During layout this pass's own pages are not known yet, so the field is worked out from
        // the previous snapshot and the page-count estimate.
        var text = Evaluate(field, page, _previous, _countEstimate);
        _shown.Add((field, page, text));
        return text;
    }

    public List<string> Unsettled(FieldSnapshot own)
    {
        List<string> messages = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (var (field, page, text) in _shown)
        {
            // The same field is worked out again from this pass's own snapshot and its real page
            // count; any textual difference means the layout must repeat.
            var now = Evaluate(field, page, own, own.Pages.Count);
            if (!string.Equals(now, text, StringComparison.Ordinal))
            {
                var message = string.Create(CultureInfo.InvariantCulture,
                    $"{field.Name} on page {page.Info.Number}: shows '{text}', " +
                    $"the layout gives '{now}'");
                // The same field shown twice on one page with the same text gives one message, not
                // two.
                if (seen.Add(message))
                {
                    messages.Add(message);
                }
            }
        }

        // Notes the columns did not foresee (Rulebook § 16.12): left to stand
        // they are set and read where they fall, the books would not agree,
        // and the loop reruns once with them marked.
        foreach (var (page, notes) in _unforeseen ?? new Dictionary<int, HashSet<FieldSpec>>())
        {
            // A note the previous pass already marked for this page, as unforeseen or as
            // misplaced, is not counted again, so it does not rerun the loop a second time.
            var due = notes.Count(n => !FieldSnapshot.Holds(_previous?.UnforeseenNotes, page, n)
                && !FieldSnapshot.Holds(_previous?.MisplacedNotes, page, n));
            if (due > 0)
            {
                messages.Add(string.Create(CultureInfo.InvariantCulture,
                    $"Footnotes in columns on page {page + 1}: {due} note(s) " +
                    $"the columns did not foresee"));
            }
        }

        // Notes placed in a region their reference did not run through (Rulebook
        // § 16.13): the page's band was sized for its own notes, the same pass
        // asks a little more room, and the books would not agree.
        var room = own.MisplacedNotes.Sum(p => p.Value.Count);
        // Only growth over the previous pass is reported; an equal or smaller count of misplaced
        // notes settles.
        if (room > (_previous?.MisplacedNotes.Sum(p => p.Value.Count) ?? 0))
        {
            messages.Add(string.Create(CultureInfo.InvariantCulture,
                $"Footnotes in columns: the columns made room for " +
                $"{room} note(s) on a page their reference left"));
        }

        // The last page of a flow or a section, laid out for one page and
        // ending on another (Rulebook § 16.12): the guess is pinned for the
        // next pass, and a guess that did not settle is reported.
        foreach (var (part, guess) in _lastPages ?? new Dictionary<int, LastPageGuess>())
        {
            var ended = own.PartPageCounts.GetValueOrDefault(part);
            var (pinned, moved) = guess.After(ended);
            // Unsettled writes into own here: the pinned guess is what the next pass reads through
            // Previous.
            own.LastPages[part] = pinned;
            if (!moved)
            {
                messages.Add(string.Create(CultureInfo.InvariantCulture,
                    $"The last page of a flow or section: laid out for " +
                    $"page {guess.Hint?.ToString(CultureInfo.InvariantCulture) ?? "none"} " +
                    $"of it, the layout gives page {ended}"));
            }
        }

        // The notes a line limit cuts, and with numbering per page their
        // numbers, must match those the pass was numbered with (Rulebook § 16.12).
        var cut = Structure.CutFootnotes(own.Footnotes);
        // Per-page numbers are compared only when the cut set matches; a different cut set is
        // already one message.
        if (!cut.SetEquals(CutFootnotes))
        {
            messages.Add(string.Create(CultureInfo.InvariantCulture,
                $"Footnote numbers: a line limit cuts " +
                $"{cut.Count} footnote(s), the pass was numbered for " +
                $"{CutFootnotes.Count}"));
        }
        else if (Structure.Numbering == FootnoteNumbering.Page)
        {
            var numbers = Structure.FootnoteNumbers(cut, own.FootnotePages);
            foreach (var note in own.Footnotes)
            {
                if (numbers.GetValueOrDefault(note)
                    != Numbers.GetValueOrDefault(note))
                {
                    messages.Add(string.Create(CultureInfo.InvariantCulture,
                        $"Footnote '{note.Text}' on page " +
                        $"{own.FootnotePages.GetValueOrDefault(note) + 1}: shows " +
                        $"{Numbers.GetValueOrDefault(note)}, the layout gives " +
                        $"{numbers.GetValueOrDefault(note)}"));
                }
            }
        }
        return messages;
    }

    // The fields the pass showed whose target the layout did not place or the
    // structure does not hold (Rulebook § 16.12): one per target.
    public IEnumerable<(FieldSpec Field, ElementRef Target)> Missing(FieldSnapshot own)
    {
        HashSet<ElementRef> seen = new();
        foreach (var (field, _, _) in _shown)
        {
            if (field.Kind is FieldKind.PageOf or FieldKind.LastPageOf
                && field.Target is { } target
                && !own.Fragments.ContainsKey(target)
                && seen.Add(target))
            {
                yield return (field, target);
            }

            if (field.Kind is FieldKind.NumberOf or FieldKind.TitleOf or FieldKind.Reference
                && field.Target is { } entry
                && Structure.Entry(entry) is null
                && seen.Add(entry))
            {
                yield return (field, entry);
            }
        }
    }

    private string Evaluate(FieldSpec field, FieldPage page, FieldSnapshot? data, int count)
    {
        var culture = field.Culture ?? _culture;
        var structure = _spec.Structure;
        switch (field.Kind)
        {
            case FieldKind.PageNumber:
                return (field.Style ?? page.Style).Format(page.LogicalNumber);
            case FieldKind.PhysicalPageNumber:
                return Number(page.Info.Number, field, culture);
            case FieldKind.PageLabel:
                return page.Label;
            case FieldKind.PageCount:
                // A count of 0 means no estimate, so the field shows its reserve instead of a page
                // count of zero.
                return count != 0 ? Number(count, field, culture) : Unknown(field, "0");
            case FieldKind.SectionPageNumber:
                return (field.Style ?? page.Style).Format(page.SectionPage);
            case FieldKind.SectionPageCount:
                if (data is null || !data.PartPageCounts.TryGetValue(page.Part, out var sectionCount))
                {
                    return Unknown(field, "0");
                }
                return Number(sectionCount, field, culture);
            case FieldKind.SectionFirstPage:
            case FieldKind.SectionLastPage:
                if (data is null)
                {
                    return Unknown(field, "0");
                }
                // The first page of the part stops the scan; for the last page the scan runs to
                // the end and keeps the last match.
                int found = -1;
                for (var index = 0; index < data.Pages.Count; index++)
                {
                    if (data.Pages[index].Part != page.Part)
                    {
                        continue;
                    }
                    found = index;
                    if (field.Kind == FieldKind.SectionFirstPage)
                    {
                        break;
                    }
                }
                return found < 0 ? Unknown(field, "0") : Label(data, found);
            case FieldKind.PageOf:
            case FieldKind.LastPageOf:
                if (data is null)
                {
                    return Unknown(field, "0");
                }
                // An unplaced target shows "??" rather than its reserve; Missing lists these
                // fields once per target.
                if (!data.Fragments.TryGetValue(field.Target!, out var strands) || strands.Count == 0)
                {
                    return "??";
                }
                // PageOf takes the first fragment as recorded, LastPageOf the highest page index
                // of any fragment.
                var pageIndex = field.Kind == FieldKind.PageOf
                    ? strands[0].PageIndex
                    : strands.Max(f => f.PageIndex);
                return Label(data, pageIndex);
            case FieldKind.PageOfEntry:
                return data is not null && data.Entries.TryGetValue(field.Entry, out var anchor)
                    ? Label(data, anchor.Item1)
                    : Unknown(field, "0");
            case FieldKind.IndexPages:
                return data is not null && data.IndexPages.TryGetValue(field.Term!.Value, out var pages)
                    ? Ranges(data, pages)
                    : Unknown(field, "0");
            case FieldKind.NumberOf:
                // An entry the structure lacks shows empty text; Missing reports it.
                return structure.Entry(field.Target!)?.Number ?? string.Empty;
            case FieldKind.TitleOf:
                return structure.Entry(field.Target!)?.Title ?? string.Empty;
            case FieldKind.Reference:
                return structure.Entry(field.Target!)?.ListNumber ?? string.Empty;
            case FieldKind.RunningHeading:
                return data is not null ? Running(data, field, page.Index) : Unknown(field, string.Empty);
            case FieldKind.FirstMark:
                return data is not null && data.Marks.TryGetValue((field.Key!, page.Index), out var first)
                    ? first.Item1 : string.Empty;
            case FieldKind.LastMark:
                return data is not null && data.Marks.TryGetValue((field.Key!, page.Index), out var last)
                    ? last.Item2 : string.Empty;
            case FieldKind.PageSum:
            case FieldKind.CarriedSum:
            case FieldKind.RunningSum:
            case FieldKind.Sum:
                return data is not null
                    ? Amount(Sum(data, field, page.Index), field, culture)
                    : Unknown(field, "0");
            case FieldKind.WordCount:
                return Number(Counts(field, page).Words, field, culture);
            case FieldKind.CharacterCount:
            {
                var counts = Counts(field, page);
                return Number(field.WithSpaces
                    ? counts.Characters : counts.CharactersWithoutSpaces, field, culture);
            }
            case FieldKind.ReadingTime:
            {
                var minutes = (Counts(field, page).Words + field.WordsPerMinute - 1)
                    / field.WordsPerMinute;
                return Number(minutes, field, culture);
            }
            case FieldKind.Date:
                return Formatted(field, () => _now.ToString(
                    field.Format ?? "d", culture));
            case FieldKind.Metadata:
                return Metadata(field.Key!, page, data, count);
            case FieldKind.Computed:
                {
                    var info = page.Info;
                    // The computed field sees the same page count as the other fields of this
                    // evaluation.
                    info = info with { Count = count };
                    var context = new FieldContext(info, data?.Result, culture, structure.Totals.Words);
                    return field.Compute!(context)
                        ?? string.Empty;
                }
        }
        return string.Empty;
    }

    // A field whose value cannot be known yet shows its own length reserve
    // (Rulebook § 16.2) rather than a marker that occupies no space.
    private static string Unknown(FieldSpec field, string fallback)
        => field.Reserve ?? fallback;

    // The word and character counts a field works from (Rulebook § 16.13): the
    // target's in the whole document, or the part's own when the field asks for it.
    private TextCounts Counts(FieldSpec field, FieldPage page)
    {
        // With Partial set, no counts can be given, so the field throws instead of showing a
        // partial count.
        if (_spec.Structure.Partial)
        {
            throw new InvalidOperationException("The field {" + field.Name +
                "} counts the words or characters of the document, but a table lays out its " +
                "rows as they come and does not keep them (StrictStreaming), so they cannot " +
                "be counted. Leave the field out, or stream without StrictStreaming.");
        }
        return field.InPart
            ? _spec.Structure.PartCounts(page.Part)
            : _spec.Structure.Counts(field.Target);
    }

    /// <summary>
    /// Without a format the value is written in invariant digits whatever the culture, e.g. 1234
    /// gives "1234".
    /// </summary>
    private static string Number(int value, FieldSpec field, CultureInfo culture)
        => field.Format is { } format
            ? Formatted(field, () => value.ToString(format, culture))
            : value.ToString(CultureInfo.InvariantCulture);

    private static string Amount(decimal value, FieldSpec field, CultureInfo culture)
        => Formatted(field, () => value.ToString(field.Format ?? "G", culture));

    // A format that the culture rejects names the field: the message of the
    // library itself does not.
    private static string Formatted(FieldSpec field, Func<string> format)
    {
        try
        {
            // The check runs inside the try, so a FormatException it throws also gets the field's
            // name.
            FormatLimits.Check(field.Format);
            return format();
        }
        catch (FormatException exception)
        {
            throw new FormatException(
                $"The format '{field.Format}' of the field {field.Name} is not a valid format string: " +
                exception.Message, exception);
        }
    }

    private static string Label(FieldSnapshot data, int index)
    {
        // An index outside the snapshot's pages falls back to its one-based number, e.g. index 4
        // gives "5".
        return index >= 0 && index < data.Pages.Count
            ? data.Pages[index].Label
            : (index + 1).ToString(CultureInfo.InvariantCulture);
    }

    // A set of page indexes written as a list with ranges (Rulebook § 16.11).
    private static string Ranges(FieldSnapshot data, SortedSet<int> pages)
    {
        // Consecutive indexes merge; a run of two is written as two labels and a longer run with
        // an en dash. With labels equal to index plus one, {2, 3, 4, 7, 8, 10} gives "3–5, 8, 9,
        // 11".
        var builder = new System.Text.StringBuilder();
        int? start = null, end = null;
        void Flush()
        {
            if (start is null) return;
            if (builder.Length > 0) builder.Append(", ");
            builder.Append(Label(data, start.Value));
            if (end > start)
            {
                builder.Append(end == start + 1 ? ", " : "–")
                    .Append(Label(data, end.Value));
            }
        }
        foreach (var page in pages)
        {
            if (end is { } previous && page == previous + 1)
            {
                end = page;
            }
            else
            {
                Flush();
                start = end = page;
            }
        }
        Flush();
        return builder.ToString();
    }

    private static string Running(FieldSnapshot data, FieldSpec field, int page)
    {
        // The entry a running header announces: an entry of the level that the
        // last one at this level or above, that begins before or on the page of
        // its own. At the level of its own the one of this page counts, and
        // above it the one in force (Rulebook § 16.3).
        StructureEntry? current = null;
        // The break below relies on the headings being listed in page order.
        foreach (var (entry, entryPage) in data.Headings)
        {
            if (entry.Level > field.Level)
            {
                continue;
            }
            if (entryPage > page)
            {
                break;
            }
            // On the page itself the first entry of the field's level wins, even after a higher
            // one on the same page cleared current.
            if (entryPage == page)
            {
                if (entry.Level == field.Level)
                {
                    current = entry;
                    break;
                }
                current = null; // A page's own entry of a higher level: below it,
                                // none at this level, blank on this page.
            }
            else
            {
                // An earlier higher-level entry ends the one in force, so a new chapter blanks the
                // section heading until a section begins.
                current = entry.Level == field.Level ? entry : null;
            }
        }
        if (current is null)
        {
            return string.Empty;
        }
        // The prefix is added only when the entry has a number.
        return field.WithNumber && current.Number is not null
            ? current.Prefix + current.Title
            : current.Title;
    }

    // The sum of a register in the range of a field kind (Rulebook § 16.13).
    private static decimal Sum(FieldSnapshot data, FieldSpec field, int page)
    {
        if (!data.Tallies.TryGetValue(field.Key!, out var running))
        {
            return 0; // A register no block writes to reads empty.
        }
        // The tally holds running totals, so a range is running[to] − running[from]. With [0, 5,
        // 12, 20] and page 1: PageSum 7, CarriedSum 5, RunningSum 12, Sum 20.
        var last = running.Length - 1;
        var (from, to) = field.Kind switch
        {
            FieldKind.PageSum => (page, page + 1),
            FieldKind.CarriedSum => (0, page),
            FieldKind.RunningSum => (0, page + 1),
            _ => (0, last) // The total of the document.
        };
        (from, to) = (Math.Clamp(from, 0, last), Math.Clamp(to, 0, last));
        return to > from ? FieldSnapshot.Add(field.Key!, running[to], -running[from]) : 0;
    }

    // A text mixing static and field spans (Rulebook § 16.2, § 16.11).
    //
    // A metadata value written as a text with spans is expanded the same way,
    // but not while another text is being resolved: there the plain value of
    // the metadata is shown.
    public string Text(IReadOnlyList<TextSpan> spans, FieldPage page, FieldSnapshot data)
        => Text(spans, page, data, data.Pages.Count);

    private string Text(IReadOnlyList<TextSpan> spans, FieldPage page,
        FieldSnapshot? data, int count)
    {
        // The flag is saved and restored in finally, so a nested Text call or an exception leaves
        // the outer state as it was.
        var resolving = _resolving;
        _resolving = true;
        try
        {
            var builder = new System.Text.StringBuilder();
            foreach (var span in spans)
            {
                builder.Append(span.Field is { } field
                    ? Evaluate(field, page, data, count)
                    : span.Text);
            }
            return builder.ToString();
        }
        finally
        {
            _resolving = resolving;
        }
    }

    private string Metadata(string key, FieldPage page, FieldSnapshot? data, int count)
    {
        // A rich metadata value is expanded only at the outer level; a metadata field inside it
        // shows the plain value, which stops the expansion from recursing.
        if (!_resolving && _spec.RichMetadata(key) is { } rich)
        {
            return Text(rich, page, data, count);
        }
        // Explicit metadata wins over the document info properties.
        if (_spec.Metadata.TryGetValue(key, out var value))
        {
            return value;
        }
        var info = _spec.Info;
        // The info keys match case-insensitively, and an unknown key shows empty text.
        return key.ToUpperInvariant() switch
        {
            "TITLE" => info?.Title,
            "AUTHOR" => info?.Author,
            "SUBJECT" => info?.Subject,
            "KEYWORDS" => info?.Keywords,
            "CREATOR" => info?.Creator,
            "LANG" => info?.Lang,
            _ => null
        } ?? string.Empty;
    }

    // The culture of the fields: the document language (Rulebook § 16.2), the
    // host's when there is none or it is unknown.
    private static CultureInfo DocumentCulture(string? lang)
    {
        if (!string.IsNullOrWhiteSpace(lang))
        {
            try
            {
                // Underscore tags are accepted, e.g. "de_AT" is looked up as "de-AT"; a name the
                // platform does not know falls through to the host culture.
                return CultureInfo.GetCultureInfo(lang.Replace('_', '-'));
            }
            catch (CultureNotFoundException)
            {
            }
        }
        return CultureInfo.CurrentCulture;
    }
}
