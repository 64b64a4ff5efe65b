using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Licensing;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Redaction;
using Garrarix.Pdf.Review;

namespace Garrarix.Pdf.Search;

/// <summary>
/// The results of a text search, an immutable set of
/// <see cref="PdfTextRange"/>s, operated on as one: filter, combine, group,
/// grow to enclosing regions, annotate (<see cref="Highlight"/>,
/// <see cref="Underline"/>, <see cref="AddComments(string,string,
/// System.Nullable{Graphics.PdfColor})"/>,
/// <see cref="MarkForRedaction(string,System.Nullable{Graphics.PdfColor},
/// string)"/>), <see cref="Replace(string,Redaction.PdfReplaceOptions)"/>
/// the matched text in place, or redact it
/// (<see cref="Redact(System.Nullable{Graphics.PdfColor},string,
/// Redaction.PdfRedactionOptions)"/>), link it, bookmark it
/// and export it (<see cref="ToSnippets(int, System.ValueTuple{string, string}?)" />,
/// <see cref="ToJson(bool)"/>, <see cref="ToMarkdown"/>). Queries never
/// modify the set; <see cref="Where"/>, <see cref="Distinct"/>,
/// <see cref="Except"/>, <see cref="Intersect"/> and <see cref="Union"/>
/// return a new set of the concrete result type.
/// </summary>
public abstract class PdfTextRangeSet<T, TSelf> : IReadOnlyList<T>
    where T : PdfTextRange
    where TSelf : PdfTextRangeSet<T, TSelf>
{
    private readonly IReadOnlyList<T> _items;

    /// <summary>
    /// The list is kept as passed and not copied here, so the set stays unchanged only if the
    /// caller does not change the list later.
    /// </summary>
    private protected PdfTextRangeSet(IReadOnlyList<T> items) => _items = items;

    /// <summary>
    /// Every query builds its result through this factory, so a derived set keeps its concrete
    /// type.
    /// </summary>
    private protected abstract TSelf Create(IEnumerable<T> items);
    public int Count => _items.Count;
    public T this[int index] => _items[index];

    // ---- enclosing regions -------------------------------------------

    /// <summary>Each range grown to its enclosing sentence, duplicates removed.</summary>
    public PdfTextRanges Sentences() => Expand(r => r.Sentence());

    /// <summary>Each range grown to its enclosing paragraph, duplicates removed.</summary>
    public PdfTextRanges Paragraphs() => Expand(r => r.Paragraph());

    /// <summary>Each range grown to its enclosing content block, duplicates removed.</summary>
    public PdfTextRanges Blocks() => Expand(r => r.Block());

    /// <summary>Each range grown to its enclosing line, duplicates removed.</summary>
    public PdfTextRanges Lines() => Expand(r => r.Line());

    /// <summary>
    /// Each range grown by <paramref name="before"/> words before it and
    /// <paramref name="after"/> words after it, duplicates removed.
    /// </summary>
    public PdfTextRanges Words(int before = 5, int after = 5)
        => Expand(r => r.Words(before, after));

    /// <summary>Each range grown to its enclosing table row.</summary>
    public PdfTextRanges TableRows() => Expand(r => r.TableRow());

    /// <summary>Each range grown to its enclosing table cell.</summary>
    public PdfTextRanges TableCells() => Expand(r => r.TableCell());

    /// <summary>Each range grown to its enclosing document section.</summary>
    public PdfTextRanges Sections() => Expand(r => r.Section());

    /// <summary>Each range grown to its whole page.</summary>
    public PdfTextRanges Pages() => Expand(r => r.Page());

    // ---- querying ----------------------------------------------------

    /// <summary>Keeps the ranges for which <paramref name="predicate"/> holds.</summary>
    public TSelf Where(Func<T, bool> predicate)
    {
        ArgumentNullException.ThrowIfNull(predicate);
        return Create(_items.Where(predicate));
    }

    /// <summary>
    /// Keeps the ranges on pages in <paramref name="pages"/>, <c>^1</c> being
    /// the last page.
    /// </summary>
    public TSelf OnPages(Range pages) => Create(_items.Where(r =>
    {
        // Offsets are resolved against the page count of each range's own document. The end is
        // exclusive. With 10 pages, 2..^1 gives start 2 and end 9, which keeps page indices 2 to
        // 8.
        var count = r.Index.PageCount;
        var start = pages.Start.GetOffset(count);
        var end = pages.End.GetOffset(count);
        return r.PageIndex >= start && r.PageIndex < end;
    }));

    /// <summary>
    /// Keeps the ranges whose nearest section title contains
    /// <paramref name="title"/>.
    /// </summary>
    public TSelf InSection(string title)
    {
        ArgumentNullException.ThrowIfNull(title);
        // A range with no section title never matches.
        return Create(_items.Where(r => r.SectionTitle?.Contains(
            title, StringComparison.OrdinalIgnoreCase) == true));
    }

    /// <summary>
    /// The ranges of both sets, positionally ordered and de-duplicated.
    /// </summary>
    public TSelf Union(IEnumerable<T> other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Distinct runs before sorting, so of two equal ranges the one from this set is kept. The
        // sort is by start, then by end.
        return Create(_items.Concat(other).Distinct()
            .OrderBy(r => r.Start).ThenBy(r => r.End));
    }

    /// <summary>The ranges present in both sets, in this set's order.</summary>
    public TSelf Intersect(IEnumerable<PdfTextRange> other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Membership uses PdfTextRange equality, so ranges of any derived type in other can match.
        // Duplicates within this set are kept.
        var set = new HashSet<PdfTextRange>(other);
        return Create(_items.Where(set.Contains));
    }

    /// <summary>The ranges not present in <paramref name="other"/>.</summary>
    public TSelf Except(IEnumerable<PdfTextRange> other)
    {
        ArgumentNullException.ThrowIfNull(other);
        var set = new HashSet<PdfTextRange>(other);
        return Create(_items.Where(r => !set.Contains(r)));
    }

    /// <summary>The distinct ranges of this set.</summary>
    public TSelf Distinct() => Create(_items.Distinct());

    /// <summary>
    /// The ranges of each page, pages in ascending order.
    /// </summary>
    public IReadOnlyDictionary<int, TSelf> GroupByPage()
        => new SortedDictionary<int, TSelf>(_items
            .GroupBy(r => r.PageIndex)
            .ToDictionary(g => g.Key, g => Create(g)));

    // ---- marking up --------------------------------------------------

    /// <summary>
    /// Highlights every range: one <see cref="PdfTextMarkupKind.Highlight"/>
    /// per page, hugging its glyphs.
    /// </summary>
    public IReadOnlyList<PdfComment> Highlight(
        PdfColor? color = null, string? author = null)
        => Annotate((page, quads, _) => page.Comments.AddHighlight(quads,
            color, author));

    /// <summary>
    /// Underlines every range: one <see cref="PdfTextMarkupKind.Underline"/>
    /// per page a range spans.
    /// </summary>
    public IReadOnlyList<PdfComment> Underline(
        PdfColor? color = null, string? author = null)
        => Annotate((page, quads, _) => page.Comments.AddUnderline(quads,
            color, author));

    /// <summary>
    /// Attaches a note to every range, its text from
    /// <paramref name="text"/>, one per page a range spans.
    /// </summary>
    public IReadOnlyList<PdfComment> AddComments(
        Func<T, string> text, string? author = null,
        PdfColor? color = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        return Annotate((page, quads, range) => page.Comments.AddHighlight(
            quads, color, author, text(range)));
    }

    /// <summary>Attaches the same note to every range.</summary>
    public IReadOnlyList<PdfComment> AddComments(
        string text, string? author = null, PdfColor? color = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Every range gets the same note text.
        return AddComments(_ => text, author, color);
    }

    /// <summary>
    /// Marks every range for redaction (<see cref="PdfTextMarkupKind.
    /// Redaction"/>), one per page, so it is reviewed as a visible
    /// rectangle before <see cref="Redact"/> irreversibly deletes the text
    /// it covers.
    /// </summary>
    public IReadOnlyList<PdfComment> MarkForRedaction(
        string? overlayText = null, PdfColor? fill = null, string? author = null)
        => Annotate((page, quads, range) => page.Comments.AddRedactionMark(
            quads, overlayText, fill, author, range.Text));

    // ---- actions -------------------------------------------------------

    /// <summary>
    /// Redacts every range: each becomes at least one
    /// <see cref="PdfTextMarkupKind.Redaction"/> mark, drawn over the
    /// selected words, which
    /// <see cref="PdfRedactionDocumentExtensions.ApplyRedactions"/> then
    /// irreversibly deletes. All ranges must come from the same document.
    /// </summary>
    /// <exception cref="LicenseRequiredException">The active
    /// <see cref="License"/> does not enable redaction.</exception>
    /// <param name="fill">The opaque fill drawn where the text is covered.
    /// Falls back to <see cref="PdfRedactionOptions.Fill"/>.</param>
    /// <param name="overlayText">Centred text drawn over each redacted
    /// region, falling back to <see cref="PdfRedactionOptions.OverlayText"/>.</param>
    /// <param name="options">Redaction behaviour; defaults to
    /// <see cref="PdfRedactionOptions.Default"/>.</param>
    [LicensedFeature(LicensedFeature.Redaction)]
    public PdfRedactionResult Redact(PdfColor? fill = null,
        string? overlayText = null, PdfRedactionOptions? options = null)
    {
        // The licence is checked before anything else, so an unlicensed call adds no marks.
        License.Require(LicensedFeature.Redaction);
        options ??= PdfRedactionOptions.Default;
        var documents = _items.Select(r => r.Index.Document).Distinct().ToList();
        if (documents.Count > 1)
        {
            throw new ArgumentException("Every range must come from a search of " +
                "the same document; redact each document's ranges separately.");
        }
        // This is checked before any mark is added, so an encrypted document is left untouched. An
        // empty set has no document and passes both checks.
        if (documents.Count == 1 && documents[0].File.IsEncrypted)
        {
            throw new NotSupportedException("Encrypted documents cannot be " +
                "redacted; decrypt the document first.");
        }
        var area = fill ?? options.Fill;
        // overlayText given here takes precedence over the options' overlay text.
        var marks = Annotate((page, quads, range) => page.Comments.AddRedactionMark(
            quads, overlayText ?? options.OverlayText,
            area ?? DeviceGray.Black, null, range.Text));
        if (area is null)
        {
            // Without a fill colour, clear the interior colour of each mark.
            foreach (var mark in marks)
            {
                // An empty colour array is how PDF says "no colour". The mark is first created
                // with black so it always gets a fill, and then its interior colour is cleared
                // here when neither the argument nor the options give a fill.
                mark.Dictionary[PdfName.Of("IC")] = new PdfArray();
            }
        }
        // Captured before redaction, so the verification search looks for
        // what was actually redacted.
        var targets = _items.Select(r => r.Text).ToList();
        var byDocument = marks.GroupBy(m => m.Page.Document).ToList();
        // No marks come out when the set is empty or no box has usable geometry. The result then
        // holds no redactions, and Verification is Pass when verification was requested, otherwise
        // Skipped.
        if (byDocument.Count == 0)
        {
            return new PdfRedactionResult
            {
                Verification = options.Verify
                    ? PdfRedactionVerification.NoTextRemains
                    : PdfRedactionVerification.NotVerified,
            };
        }
        // The single-document check above means there is at most one group here.
        return byDocument[0].Key.ApplyRedactions(
            byDocument[0].Select(m => m.Annotation), options, targets);
    }

    /// <summary>
    /// Replaces every range with <paramref name="replacement"/>: the matched
    /// glyphs are removed irreversibly and the replacement is set in their
    /// place.
    /// </summary>
    public PdfReplaceResult Replace(
        string replacement, PdfReplaceOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(replacement);
        return Replace(_ => replacement, options);
    }

    /// <summary>
    /// Replaces each range with the text returned by
    /// <paramref name="replacement"/> for it. <see cref="Replace(string,
    /// Redaction.PdfReplaceOptions)"/> for the semantics.
    /// </summary>
    public PdfReplaceResult Replace(
        Func<T, string> replacement, PdfReplaceOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(replacement);
        options ??= PdfReplaceOptions.Default;
        var targets = new List<(PdfDocument Document, ReplaceTarget Target)>();
        foreach (var range in _items)
        {
            // Only boxes on the range's start page that have positive area are kept. A range that
            // crosses pages is replaced only on its first page.
            var marks = range.Boxes
                .Where(b => b.PageIndex == range.PageIndex &&
                    b.Rectangle.Width > 0 && b.Rectangle.Height > 0)
                .Select(b => b.Rectangle).ToList();
            // A null from the delegate becomes an empty string, so that range's text is removed
            // with nothing put in its place.
            var target = new ReplaceTarget(range.PageIndex, marks, range.Text,
                replacement(range) ?? string.Empty)
            {
                SpansLines = range.SpansPages || marks.Count > 1,
            };
            targets.Add((range.Index.Document, target));
        }
        // Each document is rewritten independently; their results merge.
        var replacements = new List<PdfTextReplacement>();
        var invalidates = false;
        // Unlike Redact, ranges from several documents are allowed here. Each document is
        // rewritten once, with all of its targets together.
        foreach (var document in targets.GroupBy(t => t.Document))
        {
            var result = TextReplacer.Replace(
                document.Key, [.. document.Select(t => t.Target)], options);
            replacements.AddRange(result.Replacements);
            // The merged result invalidates signatures if any one document's rewrite does.
            invalidates |= result.InvalidatesSignatures;
        }
        return new PdfReplaceResult(replacements, invalidates);
    }

    /// <summary>
    /// Adds a <see cref="PdfLink"/> to
    /// <paramref name="from"/> for every range, at the area
    /// <paramref name="area"/> returns, targeting the range's page at its
    /// top.
    /// </summary>
    public IReadOnlyList<PdfLink> AddLinks(
        PdfPage from, Func<T, int, PdfRectangle> area)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(area);
        // Every range is checked before any link is added, so a mismatch leaves the page
        // unchanged.
        if (_items.Any(r => r.Index.Document != from.Document))
        {
            throw new ArgumentException(
                "Every range must come from a search of the document the " +
                "page belongs to.", nameof(from));
        }
        // One link is made per range, in set order.
        var links = new List<PdfLink>(_items.Count);
        for (var i = 0; i < _items.Count; i++)
        {
            var range = _items[i];
            var target = from.Document.Pages[range.PageIndex];
            // The index passed to area is the range's position in this set. With no boxes, top is
            // null and the destination has no vertical position.
            links.Add(from.Links.Add(area(range, i), PdfDestination.At(
                target, top: range.Boxes.Count > 0 ? range.Boxes[0].Rectangle.Top : null)));
        }
        return links;
    }

    /// <summary>
    /// Adds a <see cref="PdfOutlineItem"/> for every range on
    /// <paramref name="parent"/>, or at the top level when it is
    /// <see langword="null"/>, each targeting the range's page at its
    /// top. <paramref name="title"/> supplies the entry's name; when it is
    /// <see langword="null"/>, or returns <see langword="null"/>, the
    /// entry takes the range's <see cref="PdfTextRange.Snippet"/>.
    /// </summary>
    public IReadOnlyList<PdfOutlineItem> AddBookmarks(
        Func<T, string>? title = null, PdfOutlineItem? parent = null)
    {
        var items = new List<PdfOutlineItem>();
        foreach (var range in _items)
        {
            var document = range.Index.Document;
            var target = document.Pages[range.PageIndex];
            var destination = PdfDestination.At(
                target, top: range.Boxes.Count > 0 ? range.Boxes[0].Rectangle.Top : null);
            // A null title function or a null return falls back to a five-word snippet with empty
            // markers.
            var name = title?.Invoke(range)
                ?? range.Snippet(5, (string.Empty, string.Empty));
            // Without a parent, each entry goes to the top level of its range's own document
            // outline.
            items.Add(parent is null
                ? document.Outline.Add(name, destination)
                : parent.Add(name, destination));
        }
        return items;
    }

    /// <summary>
    /// One snippet per run of ranges whose snippet windows overlap, each a
    /// window of <paramref name="words"/> words around the run with the
    /// ranges inside marked (Markdown emphasis by default, replaceable).
    /// Ranges sharing a window produce one snippet marking them all, so the
    /// same text is never printed twice; windows from different searches
    /// never join.
    /// </summary>
    public IReadOnlyList<string> ToSnippets(
        int words = 8, (string Open, string Close)? mark = null)
    {
        var (open, close) = mark ?? ("**", "**");
        var windows = _items
            .Select(r => (zone: r.SnippetWindow(words), range: (PdfTextRange)r))
            .OrderBy(w => w.zone.Start)
            .ToList();
        var snippets = new List<string>();
        for (var i = 0; i < windows.Count; i++)
        {
            // Following windows that start inside this one join the run.
            var window = windows[i].zone;
            var marked = new List<PdfTextRange> { windows[i].range };
            var j = i + 1;
            // A window joins the run only if it starts at or before the run's current end and
            // comes from the same index instance. For example, windows [0,20] and [15,30] join
            // into [0,30], and a following [31,40] starts a new snippet.
            while (j < windows.Count
                && windows[j].zone.Start <= window.End
                && ReferenceEquals(windows[j].zone.Index, window.Index))
            {
                // Max keeps the end from shrinking when a later window lies wholly inside the run.
                window = window.Create(window.Start,
                    PdfTextPosition.Max(window.End, windows[j].zone.End));
                marked.Add(windows[j].range);
                j++;
            }
            snippets.Add(PdfTextRanges.RenderSnippet(window, marked, (open, close)));
            // The loop's own increment then resumes at j, the first window that did not join.
            i = j - 1;
        }
        return snippets;
    }

    // ---- output --------------------------------------------------------

    /// <summary>
    /// The ranges as a JSON array, one object each:
    /// <c>page</c> (1-based), <c>label</c>, <c>start</c>, <c>end</c>,
    /// <c>endPage</c> (only when the range crosses pages), <c>text</c> and
    /// <c>boxes</c> (<c>[left, bottom, right, top]</c> per line). A
    /// <see cref="PdfSearchHit"/> adds <c>term</c>, <c>match</c> and
    /// <c>score</c>, and, where the search had them, <c>font</c>,
    /// <c>fontSize</c> and <c>structure</c>.
    /// </summary>
    public string ToJson(bool indented = true)
    {
        var buffer = new ArrayBufferWriter<byte>();
        // A fixed "\n" newline makes indented output identical on every platform.
        using (var json = new Utf8JsonWriter(buffer, new JsonWriterOptions
        {
            Indented = indented,
            NewLine = "\n",
        }))
        {
            json.WriteStartArray();
            foreach (var range in _items)
            {
                json.WriteStartObject();
                json.WriteNumber("page", range.PageNumber);
                json.WriteString("label", range.PageLabel);
                json.WriteNumber("start", range.StartOffset);
                json.WriteNumber("end", range.EndOffset);
                if (range.SpansPages)
                {
                    // This is 1-based, matching "page".
                    json.WriteNumber("endPage", range.End.PageIndex + 1);
                }
                json.WriteString("text", range.Text);
                if (range is PdfSearchHit hit)
                {
                    json.WriteString("term", hit.Term);
                    // This is the enum member name in lower case.
                    json.WriteString("match", hit.MatchKind.ToString().ToLowerInvariant());
                    json.WriteNumber("score", hit.Score);
                    if (hit.Font is { } font)
                    {
                        json.WriteString("font", font.Name);
                        // Rounded to two decimals, like the box coordinates.
                        json.WriteNumber("fontSize", Math.Round(hit.FontSize, 2));
                    }
                    if (hit.StructureType is { } structure)
                    {
                        json.WriteString("structure", structure);
                    }
                }
                json.WriteStartArray("boxes");
                foreach (var box in range.Boxes)
                {
                    json.WriteStartArray();
                    json.WriteNumberValue(Math.Round(box.Rectangle.Left, 2));
                    json.WriteNumberValue(Math.Round(box.Rectangle.Bottom, 2));
                    json.WriteNumberValue(Math.Round(box.Rectangle.Right, 2));
                    json.WriteNumberValue(Math.Round(box.Rectangle.Top, 2));
                    json.WriteEndArray();
                }
                json.WriteEndArray();
                json.WriteEndObject();
            }
            json.WriteEndArray();
        }
        // The writer's using block has already ended, so everything written is flushed to the
        // buffer before it is decoded.
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>
    /// The ranges as a Markdown table, one row each:
    /// page, text, then match kind and score for a
    /// <see cref="PdfSearchHit"/>.
    /// </summary>
    public string ToMarkdown()
    {
        var text = new StringBuilder();
        // Whether the table gets the Match and Score columns depends only on the first range.
        var scored = _items.Count > 0 && _items[0] is PdfSearchHit;
        text.AppendLine(scored
            ? "| Page | Text | Match | Score |"
            : "| Page | Text |");
        text.AppendLine(scored ? "| --- | --- | --- | ---: |" : "| --- | --- |");
        foreach (var range in _items)
        {
            // Pipes are escaped and newlines become spaces, so each range stays in one table cell
            // on one row.
            var cell = range.Text.Replace("|", "\\|", StringComparison.Ordinal)
                .Replace('\n', ' ');
            text.Append(CultureInfo.InvariantCulture,
                $"| {range.PageLabel} | {cell} |");
            if (range is PdfSearchHit hit)
            {
                text.Append(CultureInfo.InvariantCulture,
                    $" {hit.MatchKind.ToString().ToLowerInvariant()} | {hit.Score:0.##} |");
            }
            text.AppendLine();
        }
        return text.ToString();
    }

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        => GetEnumerator();

    /// <summary>
    /// OfType drops the nulls the expansion returns, so a range with no enclosing region
    /// contributes nothing.
    /// </summary>
    private PdfTextRanges Expand(Func<T, PdfTextRange> expand)
        => new(PdfTextRanges.Merge(_items.Select(expand).OfType<PdfTextRange>()));

    /// <summary>
    /// Draws one markup annotation per page a range spans, from that page's
    /// quads: boxes without area or without a usable quad are left out, so
    /// every drawn annotation carries real geometry.
    /// </summary>
    private List<PdfComment> Annotate(
        Func<PdfPage, List<PdfTextQuad>, T, PdfComment> add)
    {
        var comments = new List<PdfComment>();
        foreach (var range in _items)
        {
            // Boxes with no area or an unusable quad are dropped before grouping. A range whose
            // boxes are all dropped adds nothing, so the returned list can be shorter or longer
            // than Count.
            foreach (var pageBoxes in range.Boxes
                .Where(b => b.Rectangle.Width > 0 && b.Rectangle.Height > 0 &&
                    b.Quad.IsUsable())
                .GroupBy(b => b.PageIndex))
            {
                // The page comes from the range's own document, so ranges from different documents
                // annotate their own pages.
                var page = range.Index.Document.Pages[pageBoxes.Key];
                comments.Add(add(page,
                    pageBoxes.Select(b => b.Quad).ToList(), range));
            }
        }
        return comments;
    }
}
