using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Garrarix.Pdf.Layout.Engine;

internal sealed class DocumentStructure
{
    /// <summary>
    /// Number n takes symbol (n-1) mod 5, repeated (n-1)/5+1 times: 1 gives "*", 6 gives "**", 7
    /// gives "††", 11 gives "***".
    /// </summary>
    private static readonly string[] Symbols = { "*", "†", "‡", "§", "¶" };

    private readonly Dictionary<TextNode, StructureEntry> _entries = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Keys compare by reference: two equal footnote fields are numbered separately, and one
    /// instance reached twice is numbered once.
    /// </summary>
    private readonly Dictionary<FieldSpec, int> _footnotes = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// This holds footnotes in walk order with each one's run, and is the source for renumbering.
    /// </summary>
    private readonly List<(FieldSpec footnote, int run)> _footnoteOrder = [];

    // footnotes inside a paragraph limited to some lines: the ones the filter
    // does not report as placed are cut afterwards, renumbering the ones after.
    private readonly HashSet<FieldSpec> _limitedFootnotes = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<FieldSpec, int> _endnotes = new(ReferenceEqualityComparer.Instance);

    private readonly Dictionary<Node, IReadOnlyList<FieldSpec>> _endnoteLists =
        new(ReferenceEqualityComparer.Instance);

    private readonly Dictionary<Node, IReadOnlyList<StructureEntry>> _lists =
        new(ReferenceEqualityComparer.Instance);

    private readonly Dictionary<ElementRef, TextCounts> _scopes = [];
    /// <summary>
    /// There is one entry per part, in order, with zero counts for a part that has no content.
    /// </summary>
    private readonly List<TextCounts> _parts = [];

    private readonly Dictionary<ElementRef, StructureEntry> _named = [];

    // diagnostics found while building the structure — facts about the finished
    // document rather than any one page, reported once. guarded by a lock beside
    // the list: the structure is built alone, but the list may be read while it is.
    private readonly List<LayoutDiagnostic> _diagnostics = [];
    private readonly HashSet<string> _reported = new(StringComparer.Ordinal);

    public List<StructureEntry> Headings { get; } = [];
    public List<StructureEntry> Captions { get; } = [];
    public List<IndexKey> IndexTerms { get; } = [];

    /// <summary>Counts of all content.</summary>
    public TextCounts Totals { get; private set; }

    /// <summary>Some content could arrive later: released rows, uncertain feeds.</summary>
    public bool Partial { get; private set; }

    /// <summary>Grouping key of an index term: its first letter, or "#".</summary>
    public static string IndexGroup(string term) => IndexKeyComparer.Group(term);

    public StructureEntry? Entry(TextNode node) =>
        _entries.GetValueOrDefault(node);

    public StructureEntry? Entry(ElementRef element) =>
        _named.GetValueOrDefault(element);

    public int FootnoteNumber(FieldSpec footnote) =>
        _footnotes.GetValueOrDefault(footnote);

    /// <summary>
    /// This also counts cut footnotes and those inside side notes.
    /// </summary>
    public bool HasFootnotes => _footnotes.Count > 0;

    /// <summary>
    ///     Footnotes inside line-limited paragraphs that the filter did not report
    ///     as placed; they are left out of the numbering and labelled "*".
    /// </summary>
    public HashSet<FieldSpec> CutFootnotes(IReadOnlySet<FieldSpec>? placed)
    {
        HashSet<FieldSpec> cut = new(ReferenceEqualityComparer.Instance);
        if (placed == null)
            return cut; // nothing reported, nothing cut

        // Only footnotes of line-limited paragraphs outside side notes can be cut.
        foreach (FieldSpec footnote in _limitedFootnotes)
            if (!placed.Contains(footnote))
                cut.Add(footnote);

        return cut;
    }

    /// <summary>
    ///     The document footnotes in order, skipping the cut ones and renumbering
    ///     the rest — restarting per chapter when it says so, or per page at the
    ///     pages the filter reports. Per chapter the run is the footnote's own (run
    ///     0 before the first chapter heading, so its numbers carry through).
    /// </summary>
    public IReadOnlyDictionary<FieldSpec, int> FootnoteNumbers(
        IReadOnlySet<FieldSpec> cut,
        IReadOnlyDictionary<FieldSpec, int>? pages = null)
    {
        // Page numbering without a page report falls back to the run numbering below.
        bool restart = Numbering == FootnoteNumbering.Page && pages != null;
        // This returns the live whole-document numbering, not a copy. With chapter numbering it
        // already restarts per chapter, since the walk resets its counter at each chapter heading.
        if (cut.Count == 0 && !restart)
            return _footnotes; // the common path: nothing to filter, nothing to restart

        Dictionary<FieldSpec, int> numbers = new(ReferenceEqualityComparer.Instance);
        Dictionary<int, int>? counters = restart ? new Dictionary<int, int>() : null;
        // -1 matches no run, so the first kept footnote always starts at 1.
        int run = -1;
        int count = 0;
        foreach ((FieldSpec footnote, int footRun) in _footnoteOrder)
        {
            if (cut.Contains(footnote))
                continue;

            if (counters != null)
            {
                // A footnote the filter placed on no page counts under key -1, so all such
                // footnotes share one sequence. pages is not null here because restart requires
                // it.
                int page = pages!.TryGetValue(footnote, out int p) ? p : -1;
                counters[page] = counters.GetValueOrDefault(page) + 1;
                numbers.Add(footnote, counters[page]);
            }
            else
            {
                // Runs only grow along _footnoteOrder, so the count restarts once per chapter.
                // Runs 0, 0, 1, 1 with the second footnote cut are numbered 1, -, 1, 2.
                if (footRun != run)
                {
                    run = footRun;
                    count = 0;
                }

                numbers.Add(footnote, ++count);
            }
        }

        return numbers;
    }

    /// <summary>How footnotes are numbered.</summary>
    public FootnoteNumbering Numbering { get; private set; }

    /// <summary>Symbol callouts instead of numbers.</summary>
    public bool FootnoteSymbols { get; private set; }

    /// <summary>The callout of a footnote in the whole-document numbering.</summary>
    public string FootnoteLabel(FieldSpec footnote) =>
        FootnoteLabel(footnote, _footnotes);

    /// <summary>The callout of a footnote in the given numbering.</summary>
    public string FootnoteLabel(FieldSpec footnote, IReadOnlyDictionary<FieldSpec, int> numbers)
    {
        int number = numbers.GetValueOrDefault(footnote);
        // A footnote missing from the given numbering reads as 0 and lands here too.
        if (number <= 0)
            return "*"; // cut by a region that does not fully fit

        if (!FootnoteSymbols)
            return number.ToString(CultureInfo.InvariantCulture);

        // cycle through the symbols, doubling and tripling.
        return string.Concat(Enumerable.Repeat(Symbols[(number - 1) % Symbols.Length],
            (number - 1) / Symbols.Length + 1));
    }

    public int EndnoteNumber(FieldSpec endnote) =>
        _endnotes.GetValueOrDefault(endnote);

    /// <summary>The endnotes gathered by an endnote list — empty for any other node.</summary>
    public IReadOnlyList<FieldSpec> Endnotes(Node node) =>
        _endnoteLists.GetValueOrDefault(node) ?? [];

    /// <summary>The captured entries a list shows — empty for any other node.</summary>
    public IReadOnlyList<StructureEntry> ListEntries(Node node) =>
        _lists.GetValueOrDefault(node) ?? [];

    /// <summary>Counts within a scope — or of all content when it is null.</summary>
    public TextCounts Counts(ElementRef? scope) =>
        scope == null ? Totals : _scopes.GetValueOrDefault(scope);

    /// <summary>Counts within a part (1-based) — or zero counts if there is no such part.</summary>
    public TextCounts PartCounts(int part) =>
        part >= 1 && part <= _parts.Count ? _parts[part - 1] : default;

    /// <summary>Diagnostics found while building the structure, reported once for the document.</summary>
    public IReadOnlyList<LayoutDiagnostic> Diagnostics
    {
        get
        {
            // The copy is taken under the lock, so callers never see the list change.
            lock (_diagnostics)
                return [.. _diagnostics];
        }
    }

    /// <summary>Report structure that the document assembles dynamically.</summary>
    public void CheckDynamic(IReadOnlyList<Node> built)
    {
        // Unlike headers and footers, dynamically built content is not checked for side notes,
        // marks or tallies.
        StructureContent found = StructureCheck.Find(built) & (StructureContent.Footnotes |
                                                               StructureContent.Endnotes |
                                                               StructureContent.IndexTerms |
                                                               StructureContent.Headings |
                                                               StructureContent.Captions |
                                                               StructureContent.Lists |
                                                               StructureContent.EndnoteLists);
        if (found != StructureContent.None)
            Report(ElementRef.Anonymous("Dynamic"), StructureCheck.Dynamic(found));
    }

    private void Report(ElementRef element, string message)
    {
        lock (_diagnostics)
        {
            // Reports are deduplicated by message text, so a second element with the same message
            // is not reported.
            if (_reported.Add(message)) // one occurrence is enough
                _diagnostics.Add(new LayoutDiagnostic(LayoutDiagnosticKind.UnsupportedStructure,
                    element, message));
        }
    }

    /// <summary>Build the structure before arrangement, counting each part on its own.</summary>
    public static DocumentStructure Build(DocumentSpec spec)
    {
        DocumentStructure structure = new() { FootnoteSymbols = spec.FootnoteSymbols, Numbering = spec.FootnoteNumbering };
        new Walker(structure, spec).Run();

        // repeated header and footer content cannot carry structure
        structure.CheckMaster(spec.DefaultMaster);
        foreach (MasterSpec master in spec.Masters.Values)
            structure.CheckMaster(master);
        return structure;
    }

    private void CheckMaster(MasterSpec master)
    {
        // every variant of a slot is checked
        CheckRepeated("header", ElementRef.Header, master, [master.HeaderFirst, master.HeaderOdd,
            master.HeaderEven, master.HeaderLast]);
        CheckRepeated("footer", ElementRef.Footer, master, [master.FooterFirst, master.FooterOdd,
            master.FooterEven, master.FooterLast]);
    }

    private void CheckRepeated(string slot, ElementRef element, MasterSpec master, IReadOnlyList<Node>?[] contents)
    {
        StructureContent found = StructureContent.None;
        foreach (IReadOnlyList<Node>? content in contents)
            found |= content == null ? StructureContent.None : StructureCheck.Find(content);

        found &= StructureContent.Footnotes | StructureContent.Endnotes | StructureContent.SideNotes |
                 StructureContent.IndexTerms | StructureContent.Headings | StructureContent.Captions |
                 StructureContent.Lists | StructureContent.EndnoteLists | StructureContent.Marks |
                 StructureContent.Tallies;
        if (found != StructureContent.None)
            Report(element, StructureCheck.Repeated(slot, master.Name, found));
    }

    /// <summary>Walks the content in order, keeping everything per-part.</summary>
    private sealed class Walker(DocumentStructure structure, DocumentSpec spec)
    {
        private readonly NumberingSpec? _numbering = spec.Numbering;
        /// <summary>
        /// Indexed directly by heading level, 1 to 6.
        /// </summary>
        private readonly int[] _counters = new int[7];
        private readonly Dictionary<CaptionKind, int> _captionCounters = [];
        /// <summary>
        /// HeadingIndex is the position of the last heading before the toc, or -1 if there is none.
        /// After the walk, a chapter-scoped toc lists the later headings of its chapter at levels 2
        /// to Depth+1 (with Depth 2, levels 2 and 3). A whole-document toc lists every heading up
        /// to Depth, before or after it. A caption toc lists the captions of its kind. All of them
        /// keep only entries marked InToc.
        /// </summary>
        private readonly List<(Node, TocSpec, int HeadingIndex, int Chapter)> _tocs = [];
        private readonly HashSet<IndexKey> _terms = [];
        private readonly List<ElementRef> _openScopes = [];

        // a story is walked once, however many frames link it
        private readonly HashSet<string> _stories = new(StringComparer.Ordinal);
        private List<FieldSpec> _pendingEndnotes = [];
        private readonly List<TextCounts> _scopeCounts = [];
        private bool _appendix;
        /// <summary>
        /// This stays -1 until the first level-1 heading; entries before it carry chapter -1, and a
        /// chapter-scoped toc there lists nothing.
        /// </summary>
        private int _chapter = -1;
        private bool _chapterNumbered;
        private int _relative; // inside a side-note column

        // footnote numbering: a counter over the walk and its run (0 before the
        // first chapter heading; with chapter numbering each chapter heading
        // starts a new run, restarting the counter)
        private int _footnoteCount;
        private int _footnoteRun;

        public void Run()
        {
            foreach (PartSpec part in spec.Parts)
            {
                // _appendix is not cleared here, so an appendix stays in force in later parts.
                if (_numbering?.RestartPerSection == true)
                {
                    Array.Clear(_counters); // section numbering restarts in every part
                    _captionCounters.Clear();
                }

                TextCounts before = structure.Totals;
                switch (part)
                {
                    case SectionSpec s:
                        Walk(s.Content);
                        break;
                    case FixedPageSpec p:
                        WalkPage(p);
                        break;
                    case SpreadSpec sp:
                        WalkPage(sp.Page);
                        break;
                }

                // A part's counts are the totals added while walking it, including stories first
                // shown by its frames.
                structure._parts.Add(Added(before));
            }

            // the stories no frame has shown yet, each walked once
            foreach (StorySpec story in spec.Stories.Values)
            {
                // Stories no frame showed are counted in Totals and scopes but in no part.
                if (!_stories.Add(story.Name))
                    continue;
                Walk(story.Content);
            }

            // a toc lists the headings it reaches; a chapter-scoped toc, those
            // after it in its chapter
            foreach ((Node node, TocSpec toc, int headingIndex, int chapter) in _tocs)
                structure._lists[node] = toc.Kind == TocKind.Contents
                    ? toc.Scope == TocScope.Chapter
                        ? [.. structure.Headings.Where(h => h.Index > headingIndex &&
                                                            h.Chapter == chapter && chapter >= 0 &&
                                                            h.Level > 1 && h.Level <= toc.Depth + 1 &&
                                                            h.InToc)]
                        : [.. structure.Headings.Where(h => h.Level <= toc.Depth && h.InToc)]
                    : [.. structure.Captions.Where(c => c.Caption == toc.Caption && c.InToc)];

            structure.IndexTerms.AddRange(_terms.Order(IndexKeyComparer.Instance));
            for (int i = 0; i < _openScopes.Count; i++)
                structure._scopes[_openScopes[i]] = _scopeCounts[i];
        }

        private void WalkPage(FixedPageSpec page)
        {
            Walk(page.Content);
            foreach (PanelSpec panel in page.Panels)
                Walk(panel.Content);
            foreach (FrameSpec frame in page.Frames)
            {
                if (!spec.Stories.TryGetValue(frame.Story, out StorySpec? story))
                    continue;
                if (_stories.Add(story.Name))
                    Walk(story.Content);
            }
        }

        private void Walk(IReadOnlyList<Node> nodes)
        {
            // Deep nesting throws InsufficientExecutionStackException here instead of overflowing
            // the stack.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            foreach (Node node in nodes)
            {
                // A node's scope counts are the totals added over its whole subtree, footnote and
                // endnote text included.
                int[]? scopes = OpenScopes(node);
                TextCounts before = structure.Totals;
                Visit(node);
                CloseScopes(scopes, before);
            }
        }

        private int[]? OpenScopes(Node node)
        {
            List<ElementRef>? refs = node.Refs;
            if (refs is not { Count: > 0 })
                return null;
            int[] opened = new int[refs.Count];
            for (int i = 0; i < refs.Count; i++)
            {
                // _openScopes and _scopeCounts are parallel lists; a scope keeps the index it
                // first got.
                int index = _openScopes.IndexOf(refs[i]);
                if (index < 0)
                {
                    index = _openScopes.Count;
                    _openScopes.Add(refs[i]);
                    _scopeCounts.Add(default);
                }

                opened[i] = index;
            }

            return opened;
        }

        private TextCounts Added(TextCounts before) => new(
            structure.Totals.Words - before.Words,
            structure.Totals.Characters - before.Characters,
            structure.Totals.CharactersWithoutSpaces - before.CharactersWithoutSpaces);

        private void CloseScopes(int[]? scopes, TextCounts before)
        {
            if (scopes == null)
                return;
            TextCounts subtree = Added(before);
            // Distinct keeps a reference listed twice on one node from being counted twice.
            foreach (int index in scopes.Distinct())
                _scopeCounts[index] += subtree;
        }

        private void Visit(Node node)
        {
            switch (node)
            {
                case TextNode text:
                    VisitText(text);
                    break;
                case BoxNode box:
                    Walk(box.Children);
                    break;
                case IndentNode indent:
                    Walk(indent.Children);
                    break;
                case ContainerNode container:
                    Walk(container.Children);
                    break;
                case PlaceNode place:
                    Walk(place.Children);
                    break;
                case ColumnsNode columns:
                    Walk(columns.Children);
                    break;
                case SpanColumnsNode span:
                    Walk(span.Children);
                    break;
                case FloatNode float_:
                    Walk(float_.Children);
                    break;
                case RotateNode rotate:
                    Walk(rotate.Children);
                    break;
                case FirstFitNode fit:
                    // The other choices are not walked: their text is not counted, and their
                    // footnotes, headings and captions get no entry.
                    Walk(fit.Choices[0]); // the first alternative is the preferred content
                    break;
                case DropCapNode drop:
                {
                    // the cap counts as characters, not as words
                    TextCounts cap = TextCounts.Of(drop.Cap);
                    // A one-letter cap adds 1 character, 1 character without spaces and 0 words.
                    structure.Totals += new TextCounts(0, cap.Characters, cap.CharactersWithoutSpaces);
                    VisitText(drop.Paragraph);
                    break;
                }
                case TableNode table:
                    // Only the known body rows are walked, so rows released later are missing from
                    // counts and structure; Partial marks that.
                    if (table.Spec.Released || table.Spec.Feed?.Releases == true)
                        structure.Partial = true;

                    foreach (RowSpec row in table.Spec.Head.Concat(table.Spec.KnownBody).Concat(table.Spec.Foot))
                    foreach (CellSpec cell in row.Cells)
                        Walk(cell.Content);
                    foreach (CellSpec cell in table.Spec.GridCells ?? [])
                        Walk(cell.Content);
                    break;
                case AppendixNode:
                    _appendix = true;
                    _counters[1] = 0; // top-level numbering restarts
                    for (int level = 2; level <= 6; level++) // and its subtree
                        _counters[level] = 0;
                    break;
                case TocNode toc:
                    // a toc inside a side-note column lists nothing
                    if (_relative == 0)
                        _tocs.Add((toc, toc.Spec, structure.Headings.Count - 1, _chapter));
                    break;
                case ShapeNode shape:
                    Walk(shape.Children);
                    break;
                case BackdropNode backdrop:
                    Walk(backdrop.Children);
                    break;
                case EndnotesNode:
                    // a side-note column gathers no endnotes
                    if (_relative == 0)
                    {
                        // A list takes every endnote since the previous list; endnotes after the
                        // last list belong to none.
                        structure._endnoteLists[node] = _pendingEndnotes;
                        // The stored list keeps this instance, so a fresh list starts the next
                        // run; clearing it instead would empty the list just stored.
                        _pendingEndnotes = [];
                    }

                    break;
                // Footnotes and endnotes are left out of this mask: inside a side note they are
                // still numbered, and endnotes are gathered with the body's.
                case RelativeNode { Spec: RelativePlaceSpec relative }:
                {
                    // a side note shares the stream with the body but not its
                    // structure, so structure inside it is reported.
                    StructureContent misplaced = StructureCheck.Find(relative.Content) &
                                          (StructureContent.SideNotes | StructureContent.IndexTerms |
                                           StructureContent.Headings | StructureContent.Captions | StructureContent.Lists |
                                           StructureContent.EndnoteLists | StructureContent.Marks |
                                           StructureContent.Tallies);
                    if (misplaced != StructureContent.None)
                        structure.Report(relative.Target, StructureCheck.Relative(relative.Describe(),
                            misplaced));
                    // This is a depth rather than a flag, so when a side note nested in another
                    // ends, the outer one's rules still hold.
                    _relative++;
                    Walk(relative.Content);
                    _relative--;
                    break;
                }
                case ElementNode:
                    break;
            }
        }

        private void VisitText(TextNode text)
        {
            // a footnote takes the next number, an endnote the next of its own
            // list, and index terms are gathered outside side notes; the text of
            // plain spans counts as content.
            foreach (TextSpan span in text.Spans)
            {
                switch (span.Field)
                {
                    case { Kind: FieldKind.Footnote } footnote:
                        // The same field instance met again keeps its first number, and its text
                        // is counted only once.
                        if (structure._footnotes.ContainsKey(footnote))
                            break;
                        structure._footnotes.Add(footnote, ++_footnoteCount);
                        structure._footnoteOrder.Add((footnote, _footnoteRun));
                        // a line-limited paragraph may not place it; which ones it
                        // placed is the filter's to report afterwards.
                        if (text.MaxLines.HasValue && _relative == 0)
                            structure._limitedFootnotes.Add(footnote);
                        // Note text is counted where its callout stands, so the part and scopes
                        // around the callout include it.
                        Count(footnote.Text ?? string.Empty);
                        break;
                    case { Kind: FieldKind.Endnote } endnote:
                        if (structure._endnotes.ContainsKey(endnote))
                            break;
                        // Endnote numbers run through the whole document and never restart.
                        structure._endnotes.Add(endnote, structure._endnotes.Count + 1);
                        _pendingEndnotes.Add(endnote);
                        Count(endnote.Text ?? string.Empty);
                        break;
                    case { Kind: FieldKind.IndexTerm } term:
                        if (_relative == 0)
                            _terms.Add(new IndexKey(term.Text, term.Key));
                        // A shown term's text is counted even inside a side note; only its index
                        // entry is skipped there.
                        if (term.ShowTerm)
                            Count(term.Text);
                        break;
                    case null:
                        Count(span.Text);
                        break;
                }
            }

            StructureEntry? entry = null;
            // Text in side notes is still counted above; only headings and captions are skipped.
            if (_relative > 0) // a side-note column works in its own structure
                return;
            // A heading level takes precedence over a caption kind.
            if (text.HeadingLevel > 0)
            {
                entry = Heading(text);
                structure.Headings.Add(entry);
            }
            else if (text.Caption is { } kind)
            {
                entry = Caption(text, kind);
                structure.Captions.Add(entry);
            }

            if (entry == null)
                return;
            structure._entries[text] = entry;
            foreach (ElementRef reference in text.Refs ?? [])
                structure._named.TryAdd(reference, entry);
        }

        private void Count(string text) => structure.Totals += TextCounts.Of(text);

        private StructureEntry Heading(TextNode text)
        {
            int level = text.HeadingLevel;
            string title = text.PlainText;
            string? number = null;
            bool numbered = text.Numbered && _numbering != null &&
                            FormatFor(level) != null;

            if (numbered)
            {
                // With counters at 2 and 3, a level-1 heading makes them 3 and 0, so the next
                // level-2 heading counts 3 and 1. Unnumbered headings leave the counters alone.
                _counters[level]++;
                for (int deeper = level + 1; deeper <= 6; deeper++)
                    _counters[deeper] = 0;

                // The styles are cloned so the appendix style set below does not overwrite the
                // shared numbering spec.
                NumberStyle[] styles = (NumberStyle[])_numbering!.Styles.Clone();
                if (_appendix)
                    styles[1] = _numbering.AppendixStyle;
                number = FormatFor(level)!.Write(_counters, styles);
            }

            // Every level-1 heading opens a chapter, numbered or not; only a numbered one lets
            // captions take the chapter prefix.
            if (level == 1)
            {
                _chapter++;
                _chapterNumbered = numbered;
                if (spec.FootnoteNumbering == FootnoteNumbering.Chapter)
                {
                    _footnoteCount = 0;
                    _footnoteRun++;
                }

                foreach (CaptionKind kind in _numbering?.Captions
                             .Where(c => c.Value.PerChapter).Select(c => c.Key) ?? [])
                    _captionCounters[kind] = 0;
            }

            string separator = _numbering?.Separator ?? " ";
            // Prefix joins the number and the separator, " " by default, as in "2.1 "; an
            // unnumbered heading has an empty Prefix and ListNumber. Index is the heading's
            // position in Headings, since it is taken before the add.
            return new StructureEntry(EntryKind.Heading, text, level)
            {
                Number = number,
                Prefix = number == null ? string.Empty : number + separator,
                ListNumber = number ?? string.Empty,
                Title = title,
                TocTitle = text.TocTitle ?? title,
                InToc = text.InToc,
                Chapter = _chapter,
                Index = structure.Headings.Count
            };
        }

        private NumberFormat? FormatFor(int level)
        {
            if (level == 1 && _appendix &&
                _numbering?.AppendixFormat is { } format)
                return format;
            return _numbering?.Formats[level];
        }

        private StructureEntry Caption(TextNode text, CaptionKind kind)
        {
            (string? Heading, bool Chapter, string? Separator) settings =
                _numbering?.Captions.GetValueOrDefault(kind) ?? default;

            // There is one counter per caption kind. It resets at chapter headings only for
            // chapter-scoped kinds, or per part when numbering restarts per section.
            int count = _captionCounters.GetValueOrDefault(kind) + 1;
            _captionCounters[kind] = count;

            string number = count.ToString(CultureInfo.InvariantCulture);
            // The second figure of chapter 3 gives "3.2". In an appendix the chapter counter is
            // written in AppendixStyle instead.
            if (settings.Chapter && _chapterNumbered && _counters[1] > 0) // "Figure 1.2"
            {
                NumberStyle[] styles = _numbering!.Styles;
                number = (_appendix ? _numbering.AppendixStyle : styles[1]).Format(_counters[1]) +
                         "." + number;
            }

            string label = settings.Heading ?? CaptionLabels.For(kind, spec.Info?.Lang);
            // an empty label sets the number alone — no dangling separator.
            string words = label.Length == 0 ? number : label + " " + number;
            string title = text.PlainText;
            // With label "Figure", number "3.2" and no separator set, Prefix is "Figure 3.2: " and
            // ListNumber is "Figure 3.2".
            return new StructureEntry(EntryKind.Caption, text, 0)
            {
                Caption = kind,
                Number = number,
                Prefix = words + (settings.Separator ?? ": "),
                ListNumber = words,
                Title = title,
                TocTitle = text.TocTitle ?? title,
                InToc = text.InToc,
                Chapter = _chapter
            };
        }
    }

    /// <summary>Sorts index terms ignoring case and accents, ties broken by the invariant culture, then ordinally.</summary>
    private sealed class IndexKeyComparer : IComparer<IndexKey>
    {
        public static readonly IndexKeyComparer Instance = new();

        public int Compare(IndexKey x, IndexKey y)
        {
            // The steps go folded, then invariant, then ordinal, so only identical strings tie and
            // the order never depends on the current culture.
            int order = Ordered(x.Term, y.Term);
            if (order != 0)
                return order;
            // A term with no sub-entry sorts before the same term with one: ("cat", null) comes
            // before ("cat", "breed").
            if (x.Sub == null || y.Sub == null)
                return x.Sub == null ? y.Sub == null ? 0 : -1 : 1;
            return Ordered(x.Sub, y.Sub);
        }

        public static string Group(string term)
        {
            if (term.Length == 0)
                return "#";

            // the folded first letter
            string first = Fold(term[..StringInfo.GetNextTextElementLength(term)]);
            return first.Length > 0 && char.IsLetter(first[0]) ? first.ToUpperInvariant() : "#";
        }

        private static int Ordered(string a, string b)
        {
            // After folding, "é" and "E" already compare equal here; the later steps only break
            // such ties.
            int order = string.Compare(Fold(a), Fold(b), StringComparison.OrdinalIgnoreCase);
            if (order != 0)
                return order;
            order = string.Compare(a, b, CultureInfo.InvariantCulture,
                CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
            return order != 0 ? order : string.CompareOrdinal(a, b);
        }

        // NFD splits off the combining marks that carry accents, which are then
        // dropped; pure ASCII needs no rewrite.
        private static string Fold(string text)
        {
            if (Ascii.IsValid(text.AsSpan()))
                return text;
            string decomposed = UnicodeNormalization.NormalizeD(text);
            StringBuilder builder = new(decomposed.Length);
            foreach (char c in decomposed)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    builder.Append(c);
            return builder.ToString();
        }
    }
}
