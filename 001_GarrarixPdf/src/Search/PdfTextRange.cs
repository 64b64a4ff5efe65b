using System.Text;

namespace Garrarix.Pdf.Search;

/// <summary>A contiguous, half-open stretch of a <see cref="PdfSearchIndex"/>'s logical text.</summary>
/// <remarks>
/// The range is reading text: it crosses page boundaries, so a sentence or a table cell that a
/// page break falls inside is still one range, its <see cref="Boxes"/> spanning both pages.
/// Ranges compare as offsets and their <see cref="Text"/> is built from the pages they cover.
/// The structural queries — <see cref="Sentence"/>, <see cref="TableCell"/>, <see cref="Section"/>,
/// and the rest — use tagged structure when the page is tagged and the page layout otherwise.
/// </remarks>
public class PdfTextRange : IEquatable<PdfTextRange>
{
    /// <summary>
    /// Ranges never change after construction, so the text and boxes are built once and kept.
    /// </summary>
    string? _text;
    IReadOnlyList<PdfTextBox>? _boxes;

    internal PdfTextRange(PdfSearchIndex index, PdfTextPosition start, PdfTextPosition end)
    {
        Index = index;
        Start = start;
        // A reversed pair becomes an empty range at start, so End is never before Start.
        End = end < start ? start : end;
    }

    /// <summary>The index this range is into.</summary>
    public PdfSearchIndex Index { get; }

    /// <summary>Where the range begins.</summary>
    public PdfTextPosition Start { get; }
    /// <summary>Where it ends, exclusive.</summary>
    public PdfTextPosition End { get; }
    /// <summary>The index of the page the range begins on.</summary>
    public int PageIndex => Start.PageIndex;
    /// <summary>The 1-based page number of <see cref="PageIndex"/>.</summary>
    public int PageNumber => Start.PageIndex + 1;
    /// <summary>The page label of <see cref="PageIndex"/>.</summary>
    public string PageLabel => Index.Page(Start.PageIndex).Label;
    /// <summary>The range's offset on its first page.</summary>
    public int StartOffset => Start.Offset;
    /// <summary>The range's offset, exclusive, on its last page.</summary>
    public int EndOffset => End.Offset;
    /// <summary>True if the range runs onto a later page than it starts on.</summary>
    public bool SpansPages => End.PageIndex != Start.PageIndex;

    /// <summary>The range's logical text as displayed, every page it covers in reading order.</summary>
    public string Text => _text ??= BuildText();

    /// <summary>The range's stored, extraction text.</summary>
    public string RawText
    {
        get
        {
            var b = new StringBuilder();
            ForEachPage((page, start, end) =>
            {
                // The separator is added only after something has been written. ForEachPage skips
                // pages that contribute nothing.
                if (b.Length > 0) b.Append('\n');
                b.Append(page.Text, start, end - start);
            });
            return b.ToString();
        }
    }

    /// <summary>The layout boxes the range crosses, page by page in reading order.</summary>
    public IReadOnlyList<PdfTextBox> Boxes
    {
        get
        {
            if (_boxes is null)
            {
                var boxes = new List<PdfTextBox>();
                ForEachPage((page, start, end) => page.AddBoxes(start, end, boxes));
                _boxes = boxes;
            }
            return _boxes;
        }
    }

    /// <summary>
    /// The <see cref="Boxes"/> as one region per page, for handing to a highlighter or zooming an
    /// image to the passage. <paramref name="margin"/>, in points, is the halo around each region.
    /// Empty for a range with no geometry.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="margin"/> is negative or not a number.</exception>
    public IReadOnlyList<PdfTextCrop> Crops(double margin = 6)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(margin);
        // NaN is tested on its own, so it is refused whatever the sign check makes of it.
        if (double.IsNaN(margin)) throw new ArgumentOutOfRangeException(nameof(margin), margin, "The margin is not a number.");
        var boxes = Boxes;
        var crops = new List<PdfTextCrop>();
        for (var p = Start.PageIndex; p <= End.PageIndex; p++)
        {
            var page = Index.Page(p);
            // A page whose boxes give no crop is skipped, so the result can be shorter than the
            // number of pages covered.
            if (PdfTextCrop.From(p, boxes, margin, page.CropBox, page.Rotation) is { } crop) crops.Add(crop);
        }
        return crops;
    }

    /// <summary>True when the range covers nothing.</summary>
    public bool IsEmpty => Start == End;

    /// <summary>
    /// Extends to whole words, thus at least <paramref name="before"/> on the left and
    /// <paramref name="after"/> on the right.
    /// </summary>
    public PdfTextRange Words(int before = 5, int after = 5)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(before);
        ArgumentOutOfRangeException.ThrowIfNegative(after);
        var first = Index.Page(Start.PageIndex);
        var last = Index.Page(End.PageIndex);

        var start = Start.Offset;
        var words = first.Words;
        // The first word ending after the start is the word holding the start, or the next word.
        // With before = 5 and the start in word 7, the range begins at word 2.
        var entered = words.FindIndex(x => x.End > start);
        if (entered >= 0) start = Math.Min(start, words[Math.Max(0, entered - before)].Start);

        var end = End.Offset;
        var wordsEnd = last.Words;
        var reached = wordsEnd.FindLastIndex(x => x.Start < end);
        // Takes the last word starting before the end and moves after words on, clamped to the
        // page's last word. If the end lies before every word, the after-th word from the page
        // start is taken instead.
        if (reached >= 0) end = Math.Max(end, wordsEnd[Math.Min(wordsEnd.Count - 1, reached + after)].End);
        else if (after > 0 && wordsEnd.Count > 0) end = Math.Max(end, wordsEnd[Math.Min(wordsEnd.Count - 1, after - 1)].End);

        return Create(new PdfTextPosition(Start.PageIndex, start), new PdfTextPosition(End.PageIndex, end));
    }

    /// <summary>
    /// Extends by whole words that lie within a margin of characters on either side of the range.
    /// </summary>
    /// <param name="before">How many characters before the range to cover at most.</param>
    /// <param name="after">How many after, at most.</param>
    public PdfTextRange Characters(int before = 40, int after = 40)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(before);
        ArgumentOutOfRangeException.ThrowIfNegative(after);
        var firstPage = Index.Page(Start.PageIndex);
        var lastPage = Index.Page(End.PageIndex);

        var start = Start.Offset;
        // With the start at 100 and before = 40, words starting in [60, 100) qualify. A word
        // straddling offset 60 is not taken.
        var left = Math.Max(0, Start.Offset - before);
        // The first word starting within the left margin; the range begins at its start.
        foreach (var word in firstPage.Words)
            if (word.Start >= left && word.Start < Start.Offset) { start = word.Start; break; }

        var end = End.Offset;
        var right = Math.Min(lastPage.Text.Length, End.Offset + after);
        // Only words that start at or after the end and finish within the margin extend the range.
        // The last such word sets the end. A word straddling the right margin is left out, and the
        // first word starting past it ends the scan.
        foreach (var word in lastPage.Words)
            if (word.Start >= End.Offset && word.End <= right) end = word.End;
            else if (word.Start >= right) break;

        return Create(new PdfTextPosition(Start.PageIndex, start), new PdfTextPosition(End.PageIndex, end));
    }

    /// <summary>The sentence the range starts in, or the union of every sentence it meets.</summary>
    public PdfTextRange Sentence() => Sentences(0, 0);

    /// <summary>
    /// Extends to whole sentences, thus at least <paramref name="before"/> sentences on the left
    /// and <paramref name="after"/> on the right, reaching across page breaks where a sentence
    /// continues on the adjoining page.
    /// </summary>
    public PdfTextRange Sentences(int before = 1, int after = 1)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(before);
        ArgumentOutOfRangeException.ThrowIfNegative(after);
        return AcrossPages(Expand(page => page.Sentences(Index.Options.Language), before, after));
    }

    // Sentences are segmented per page. Where the range ends at a page's last sentence and that
    // sentence does not end on a closing mark, the range reaches into the next page's first
    // sentence, and likewise backwards, for at most this many pages.
    const int MaxSentencePages = 4;

    PdfTextRange AcrossPages(PdfTextRange range)
    {
        var language = Index.Options.Language;
        var start = range.Start;
        var end = range.End;
        for (var reached = 0; reached < MaxSentencePages && end.PageIndex + 1 < Index.PageCount; reached++)
        {
            var page = Index.Page(end.PageIndex);
            var list = page.Sentences(language);
            // Stops unless the range reaches the end of its page's last sentence and that sentence
            // is still open. A range ending mid-page never crosses.
            if (list.Count == 0 || end.Offset < list[^1].End || EndsSentence(page.Text, list[^1])) break;
            var after = Index.Page(end.PageIndex + 1).Sentences(language);
            if (after.Count == 0) break;
            // Takes only the next page's first sentence. The loop then checks that page in turn,
            // so an unclosed sentence can run across several page breaks.
            end = new PdfTextPosition(end.PageIndex + 1, after[0].End);
        }
        for (var reached = 0; reached < MaxSentencePages && start.PageIndex > 0; reached++)
        {
            var list = Index.Page(start.PageIndex).Sentences(language);
            if (list.Count == 0 || start.Offset > list[0].Start) break;
            var before = Index.Page(start.PageIndex - 1);
            var beforeList = before.Sentences(language);
            if (beforeList.Count == 0 || EndsSentence(before.Text, beforeList[^1])) break;
            // Moves the start back to the previous page's last sentence when the range begins at
            // or before its page's first sentence and that previous sentence lacks a closing mark.
            // Like the forward pass, this stops after MaxSentencePages pages.
            start = new PdfTextPosition(start.PageIndex - 1, beforeList[^1].Start);
        }
        // Returns the same instance when nothing moved, so callers can compare by reference.
        return start == range.Start && end == range.End ? range : Create(start, end);
    }

    // Whether the sentence, trailing whitespace, closing quotes and brackets aside, ends on a
    // mark that can end one.
    static bool EndsSentence(string text, TextSpan sentence)
    {
        var end = sentence.End;
        while (end > sentence.Start && (char.IsWhiteSpace(text[end - 1]) || text[end - 1] is '"' or '\'' or '’' or '”' or ')' or ']' or '»')) end--;
        // A sentence that is only whitespace, quotes or brackets counts as open, so it is joined
        // to the adjoining page. For example, «He left.")» ends on '.' once the ')' and '"' are
        // stripped.
        return end > sentence.Start && text[end - 1] is '.' or '!' or '?' or '…' or '。' or '！' or '？' or '؟' or '।';
    }

    /// <summary>The sentence after the last one this range meets, with the same segmentation as <see cref="Sentences"/>, or null.</summary>
    public PdfTextRange? NextSentence()
    {
        var language = Index.Options.Language;
        var sentences = Index.Page(End.PageIndex).Sentences(language);
        // The sentence the range ends in, then the one after it. A range strictly inside one
        // sentence still reaches that sentence's next.
        var current = sentences.FindIndex(s => s.End >= End.Offset && s.Start < Math.Max(End.Offset, Start.Offset + 1));
        // No sentence holds the range's end, so the first one starting at or after it is taken
        // instead.
        var next = current >= 0 ? current + 1 : sentences.FindIndex(s => s.Start >= End.Offset);
        if (next >= 0 && next < sentences.Count) return Single(End.PageIndex, sentences[next]);
        // Pages with no sentences are skipped. The first sentence of the next page that has any is
        // returned.
        for (var p = End.PageIndex + 1; p < Index.PageCount; p++)
        {
            var list = Index.Page(p).Sentences(language);
            if (list.Count > 0) return Single(p, list[0]);
        }
        return null;
    }

    /// <summary>The sentence before the first one this range meets, with the same segmentation as <see cref="Sentences"/>, or null.</summary>
    public PdfTextRange? PreviousSentence()
    {
        var language = Index.Options.Language;
        var sentences = Index.Page(Start.PageIndex).Sentences(language);
        // The sentence that holds the start is the first one ending after it. If none does, the
        // start lies past every sentence, and the page's last sentence is the previous one.
        var current = sentences.FindIndex(s => s.End > Start.Offset);
        var previous = current >= 0 ? current - 1 : sentences.Count - 1;
        if (previous >= 0) return Single(Start.PageIndex, sentences[previous]);
        for (var p = Start.PageIndex - 1; p >= 0; p--)
        {
            var list = Index.Page(p).Sentences(language);
            if (list.Count > 0) return Single(p, list[^1]);
        }
        return null;
    }

    /// <summary>The line or lines the range sits on, from the start of its first to the end of its last.</summary>
    public PdfTextRange Line()
    {
        var firstLine = Index.Page(Start.PageIndex).LineAt(Start.Offset);
        // End is exclusive, so the line is found at the last covered character. A range ending
        // exactly at a line's end does not pull in the next line.
        var lastLine = Index.Page(End.PageIndex).LineAt(Math.Max(End.Offset - 1, 0));
        // Max keeps the result from ending before the range's own end.
        return Create(new PdfTextPosition(Start.PageIndex, firstLine.Start), new PdfTextPosition(End.PageIndex, Math.Max(lastLine.End, End.Offset)));
    }

    /// <summary>The paragraph the range lies in, or the union of every paragraph it meets.</summary>
    public PdfTextRange Paragraph() => Expand(static page => page.Paragraphs, 0, 0);

    /// <summary>The block the range lies in, or the union of every block it meets; larger than a paragraph.</summary>
    public PdfTextRange Block() => Expand(static page => page.Blocks, 0, 0);

    /// <summary>The whole page or pages the range covers.</summary>
    public PdfTextRange Page() => Create(new PdfTextPosition(Start.PageIndex, 0), new PdfTextPosition(End.PageIndex, Index.Page(End.PageIndex).Text.Length));

    /// <summary>
    /// The span under the heading the range lies below, from it to just before the next heading,
    /// or to the end of the document; with no heading above, from the start of the range's page.
    /// Reaches at least to the range's own end.
    /// </summary>
    public PdfTextRange Section()
    {
        var (above, below) = Index.SectionAround(Start);
        if (above is null)
        {
            // With no heading above, the section starts at the range's own page, not at the
            // document's start.
            var to = below is null ? new PdfTextPosition(Index.PageCount - 1, Index.Page(Index.PageCount - 1).Text.Length) : Index.BeforePosition(new PdfTextPosition(below.PageIndex, below.Start));
            return Create(new PdfTextPosition(Start.PageIndex, 0), PdfTextPosition.Max(to, End));
        }
        var toEnd = below is null ? new PdfTextPosition(Index.PageCount - 1, Index.Page(Index.PageCount - 1).Text.Length) : Index.BeforePosition(new PdfTextPosition(below.PageIndex, below.Start));
        return Create(new PdfTextPosition(above.PageIndex, above.Start), PdfTextPosition.Max(toEnd, End));
    }

    /// <summary>The title of the heading <see cref="Section"/> starts at, or null.</summary>
    public string? SectionTitle => Index.SectionAround(Start).Current?.Title;

    /// <summary>
    /// The cell the range starts in: the tagged table cell when the page is tagged, the layout
    /// cell otherwise. Null when off any cell at all.
    /// </summary>
    public PdfTextRange? TableCell()
    {
        // When the page is tagged and the lookup answers, that answer stands, even a null one. The
        // layout cells are not consulted.
        if (TryTagged(CellTypes, out var span))
            return span is { } c ? Single(Start.PageIndex, c) : null;
        foreach (var (_, cells) in Index.Page(Start.PageIndex).TableRows)
            foreach (var cell in cells)
                if (cell.Start <= Start.Offset && cell.End > Start.Offset)
                    return Single(Start.PageIndex, cell);
        return null;
    }

    /// <summary>
    /// The row the range starts in: the tagged row when the page is tagged, the layout row's
    /// whole extent otherwise. Null when off any row at all.
    /// </summary>
    public PdfTextRange? TableRow()
    {
        if (TryTagged(RowTypes, out var row))
            return row is { } r ? Single(Start.PageIndex, r) : null;
        foreach (var (y, cells) in Index.Page(Start.PageIndex).TableRows)
            if (cells.Exists(c => c.Start <= Start.Offset && c.End > Start.Offset))
                return Single(Start.PageIndex, y);
        return null;
    }

    /// <summary>The words around the range with the range marked: "…assisted **retrieval** of passages…".</summary>
    /// <param name="words">How many words either side.</param>
    /// <param name="mark">The strings to open and close the range with; bold in Markdown by default.</param>
    public string Snippet(int words = 8, (string Before, string After)? mark = null)
    {
        var window = SnippetWindow(words);
        return PdfTextRanges.RenderSnippet(window, new PdfTextRangeBody<PdfTextRange>(this), mark ?? ("**", "**"));
    }

    // The window the snippet shows: the surrounding words, clipped to the paragraph.
    internal PdfTextRange SnippetWindow(int words)
    {
        var window = Words(words, words);
        var paragraph = Paragraph();
        // Intersecting with the paragraph keeps the snippet from running into neighbouring
        // paragraphs.
        return Create(PdfTextPosition.Max(window.Start, paragraph.Start), PdfTextPosition.Min(window.End, paragraph.End));
    }

    /// <summary>True if the two ranges of the same index share any text; ranges on different indexes never overlap.</summary>
    public bool Overlaps(PdfTextRange other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Ranges are half-open, so ranges that only touch, such as [a,b) and [b,c), do not
        // overlap. An empty range strictly inside another does overlap it.
        return ReferenceEquals(Index, other.Index) && Start < other.End && other.Start < End;
    }

    /// <summary>True if <paramref name="other"/> lies wholly within this range.</summary>
    public bool Contains(PdfTextRange other)
    {
        ArgumentNullException.ThrowIfNull(other);
        return ReferenceEquals(Index, other.Index) && Start <= other.Start && other.End <= End;
    }

    /// <summary>True when both ranges are into the same index and cover the same stretch.</summary>
    public bool Equals(PdfTextRange? other) => other is not null && ReferenceEquals(Index, other.Index) && Start == other.Start && End == other.End;
    /// <summary>True when the other object is an equal <see cref="PdfTextRange"/>.</summary>
    public override bool Equals(object? obj) => Equals(obj as PdfTextRange);
    /// <summary>A hash of the range.</summary>
    public override int GetHashCode() => HashCode.Combine(Start, End);

    /// <summary>"p.3 [1240..1302) …", the page number, the offsets, and the text.</summary>
    public override string ToString() => $"p.{PageNumber} [{Start.Offset}..{End.Offset}) {Text}";

    /// <summary>
    /// Goes through the constructor, so a reversed pair is clamped to an empty range.
    /// </summary>
    internal PdfTextRange Create(PdfTextPosition start, PdfTextPosition end) => new(Index, start, end);

    // Each page the range crosses, in reading order, with the offsets the range covers on it.
    internal void ForEachPage(Action<SearchPage, int, int> action)
    {
        for (var p = Start.PageIndex; p <= End.PageIndex; p++)
        {
            var page = Index.Page(p);
            var from = p == Start.PageIndex ? Start.Offset : 0;
            var to = p == End.PageIndex ? End.Offset : page.Text.Length;
            // A page the range only touches adds nothing. For example, a range ending at offset 0
            // of its last page covers nothing there.
            if (to > from) action(page, from, to);
        }
    }

    // The tagged element of one of the given types at the range's start, when the page is
    // tagged. False when the page is not tagged or no tagged answer was found.
    bool TryTagged(string[] types, out TextSpan? span)
    {
        span = null;
        var page = Index.Page(Start.PageIndex);
        if (!page.IsTagged) return false;
        // A range spanning several pages is looked up only as far as the end of its starting page.
        var limit = Start.PageIndex == End.PageIndex ? End.Offset : page.Text.Length;
        span = page.TaggedSpan(Start.Offset, limit, types, out var tagged);
        return tagged;
    }

    // A single element on one page, held in full.
    PdfTextRange Single(int pageIndex, TextSpan span) => Create(new PdfTextPosition(pageIndex, span.Start), new PdfTextPosition(pageIndex, span.End));

    // The union of every element the range meets, with before and after extra elements on
    // either side.
    PdfTextRange Expand(Func<SearchPage, List<TextSpan>> spans, int before, int after)
    {
        var first = Index.Page(Start.PageIndex);
        var last = Index.Page(End.PageIndex);
        var startSpans = spans(first);
        var endSpans = spans(last);

        var start = Start.Offset;
        var entry = startSpans.FindIndex(x => x.End > Start.Offset);
        // Steps back before elements from the one holding the start, clamped at the first element.
        // Min keeps the range from ever shrinking.
        if (entry >= 0) start = Math.Min(start, startSpans[Math.Max(0, entry - before)].Start);

        var end = End.Offset;
        // The last element starting before the range's end; on an empty range, the one it starts in.
        var probe = Math.Max(End.Offset - 1, Start.PageIndex == End.PageIndex ? Start.Offset : 0);
        var exit = endSpans.FindLastIndex(x => x.Start <= probe);
        if (exit >= 0) end = Math.Max(end, endSpans[Math.Min(endSpans.Count - 1, exit + after)].End);

        return Create(new PdfTextPosition(Start.PageIndex, start), new PdfTextPosition(End.PageIndex, end));
    }

    // The displayed text for the range across its pages.
    string BuildText()
    {
        var b = new StringBuilder();
        ForEachPage((page, start, end) =>
        {
            if (b.Length > 0) b.Append('\n');
            b.Append(page.Display(start, end));
        });
        return b.ToString();
    }

    // The tag types whose elements are a table's cells and rows.
    static readonly string[] CellTypes = ["TD", "TH"];
    static readonly string[] RowTypes = ["TR"];
}
