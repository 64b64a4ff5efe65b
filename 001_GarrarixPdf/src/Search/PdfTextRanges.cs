using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Garrarix.Pdf.Search;

/// <summary>
/// A set of text positions: character ranges of a document, optionally together with the
/// relevance <see cref="PdfSearchHit.Score">score</see> of each one.
///
/// All sets share what makes ranges useful as queries: unions, complements and intersections of
/// positions can be taken over results of completely different kinds - a full-text search, a search
/// under a sound-based equivalence, a page selection in one index, text selections stored somewhere
/// else - and a result knows the index it belongs to.
/// </summary>
public sealed class PdfTextRanges : PdfTextRangeSet<PdfTextRange, PdfTextRanges>
{
    internal PdfTextRanges(IReadOnlyList<PdfTextRange> items) : base(items) { }

    /// <summary>
    /// Materializes the sequence once, so a lazy query passed in is evaluated here and not on each
    /// later read.
    /// </summary>
    private protected override PdfTextRanges Create(IEnumerable<PdfTextRange> items)
    {
        var list = new List<PdfTextRange>();
        list.AddRange(items);
        return new PdfTextRanges(new RangeList<PdfTextRange>(list));
    }

    /// <summary>
    /// Merges ranges of one index that overlap, touch or are separated only by whitespace into the
    /// smallest possible list of ranges, sorted by position.
    /// </summary>
    internal static List<PdfTextRange> Merge(IEnumerable<PdfTextRange> ranges)
    {
        // Among ranges with the same start, the longest comes first, so any later one with that
        // start lies inside it and only the end check below matters.
        var sorted = ranges.OrderBy(r => r.Start).ThenByDescending(r => r.End).ToList();
        var merged = new List<PdfTextRange>(sorted.Count);
        foreach (var range in sorted)
        {
            // Ranges of different indexes are never merged, even at equal positions.
            var at = merged.FindLastIndex(m => m.Index == range.Index);
            if (at >= 0 && Touches(merged[at], range))
            {
                var last = merged[at];
                // A range that ends inside the last merged one leaves it unchanged.
                if (range.End > last.End) merged[at] = last.Create(last.Start, range.End);
            }
            else merged.Add(range);
        }
        return merged;
    }

    /// <summary>
    /// Renders a context range around hits. Where nothing but punctuation or whitespace separates
    /// the context from the start or end of its paragraph, the context is extended to it; otherwise
    /// an ellipsis marks the cut.
    /// </summary>
    internal static string RenderSnippet(PdfTextRange window, IReadOnlyList<PdfTextRange> marked,
        (string Start, string End) marker)
    {
        var first = window.Index.Page(window.Start.PageIndex);
        var lastPage = window.Index.Page(window.End.PageIndex);
        // The nearest paragraph of the first page that starts at or before the window start.
        var paragraphStart = first.Paragraphs.FindLast(p => p.Start <= window.Start.Offset).Start;
        // The first paragraph of the last page that ends at or after the window end.
        var paragraphEnd = lastPage.Paragraphs.Find(p => p.End >= window.End.Offset).End;
        if (window.End.Offset < paragraphEnd)
        {
            // Only punctuation or whitespace is left up to the paragraph end: take it in.
            if (!HasWord(lastPage.Text.AsSpan(window.End.Offset, paragraphEnd - window.End.Offset)))
                window = window.Create(window.Start, new PdfTextPosition(window.End.PageIndex, paragraphEnd));
        }

        if (window.Start.Offset > paragraphStart)
        {
            // Likewise at the start: text without letters or digits back to the paragraph start is
            // taken in.
            if (!HasWord(first.Text.AsSpan(paragraphStart, window.Start.Offset - paragraphStart)))
                window = window.Create(new PdfTextPosition(window.Start.PageIndex, paragraphStart), window.End);
        }

        var result = new StringBuilder();
        window.ForEachPage((page, start, end) =>
        {
            // A hit spanning pages is clipped to this page: its part on another page is replaced
            // by the window bound on this page.
            var hits = marked.Where(m => m.Start.PageIndex <= page.Index && m.End.PageIndex >= page.Index)
                .Select(m => new TextSpan(m.Start.PageIndex == page.Index ? m.Start.Offset : start,
                                          m.End.PageIndex == page.Index ? m.End.Offset : end)).ToList();
            // Pages are joined with a single space.
            if (result.Length > 0) result.Append(' ');
            result.Append(page.Display(start, end, hits, marker));
        });
        // The snippet is always a single line.
        var text = result.ToString().Replace('\n', ' ');
        // This runs after the extensions above, so a window extended to a paragraph bound gets no
        // ellipsis on that side.
        if (window.Start.Offset > paragraphStart) text = "…" + text;
        if (window.End.Offset < paragraphEnd) text += "…";
        return text;
    }

    private static bool HasWord(ReadOnlySpan<char> text)
    {
        foreach (var c in text) if (char.IsLetterOrDigit(c)) return true;
        return false;
    }

    /// <summary>
    /// Overlapping and touching ranges belong together. Ranges with a gap are only joined if they
    /// are on the same page and the gap contains nothing but whitespace.
    /// </summary>
    private static bool Touches(PdfTextRange left, PdfTextRange right)
    {
        // Since the ranges are sorted by start, a right start at or before the left end means
        // overlap or touch.
        if (right.Start <= left.End) return true;
        // A gap across a page break is never joined, because offsets are per page.
        if (right.Start.PageIndex != left.End.PageIndex) return false;
        // Example: left ends at 10, right starts at 12, and the text from 10 to 12 is two spaces,
        // so they are joined.
        return left.Index.Page(left.End.PageIndex).Text.AsSpan(left.End.Offset, right.Start.Offset - left.End.Offset).IsWhiteSpace();
    }
}

/// <summary>
/// A set of search hits: ranges that additionally carry a relevance score. Everything a
/// <see cref="PdfTextRanges"/> can do can also be done with these.
/// </summary>
public sealed class PdfSearchHits : PdfTextRangeSet<PdfSearchHit, PdfSearchHits>
{
    internal PdfSearchHits(IReadOnlyList<PdfSearchHit> items) : base(items) { }

    /// <summary>
    /// Keeps the hits that have another range of the same page within <paramref name="words"/>
    /// words. Touching and overlapping count as 0.
    /// </summary>
    public PdfSearchHits Near(IEnumerable<PdfTextRange> other, int words = 10)
    {
        ArgumentNullException.ThrowIfNull(other);
        // With 0, only hits that touch or overlap another range are kept.
        ArgumentOutOfRangeException.ThrowIfNegative(words);

        // Offsets are comparable only within one page of one index, so candidates are grouped by
        // both.
        var groups = new Dictionary<(PdfSearchIndex? Index, int Page), NearCandidates>();
        foreach (var group in other.GroupBy(o => (o.Index, o.PageIndex)))
            groups[group.Key] = new NearCandidates(group.ToArray());

        // A hit whose page has no other ranges is dropped.
        return Where(h => groups.TryGetValue((h.Index, h.PageIndex), out var near) && near.AnyWithin(h, words));
    }

    /// <summary>
    /// The other ranges pooled with these ones, sorted by position; identical ranges appear once.
    /// The scores of the hits are dropped.
    /// </summary>
    public PdfTextRanges Union(IEnumerable<PdfTextRange> other)
    {
        ArgumentNullException.ThrowIfNull(other);
        var list = new List<PdfTextRange>();
        list.AddRange(this.Cast<PdfTextRange>().Concat(other).Distinct().OrderBy(r => r.Start).ThenBy(r => r.End));
        return new PdfTextRanges(new RangeList<PdfTextRange>(list));
    }

    /// <summary>The other hits pooled with these ones.</summary>
    public PdfSearchHits Union(IEnumerable<PdfSearchHit> other) => base.Union(other);

    /// <summary>Most relevant first.</summary>
    public PdfSearchHits OrderByScore() =>
        Create(this.OrderByDescending(h => h.Score));

    public PdfSearchHits OrderByPosition() =>
        Create(this.OrderBy(h => h.Start).ThenBy(h => h.End));

    private protected override PdfSearchHits Create(IEnumerable<PdfSearchHit> items)
    {
        var list = new List<PdfSearchHit>();
        list.AddRange(items);
        return new PdfSearchHits(new RangeList<PdfSearchHit>(list));
    }

    /// <summary>
    /// The other ranges of a page, sorted by start and by end so that the nearest one ahead of and
    /// behind a hit can be found and its distance measured in words.
    /// </summary>
    private sealed class NearCandidates
    {
        private readonly PdfTextRange[] _byStart;
        private readonly PdfTextPosition[] _starts;
        private readonly PdfTextRange[] _byEnd;
        private readonly PdfTextPosition[] _ends;
        private readonly HashSet<PdfTextPosition> _empty;

        public NearCandidates(PdfTextRange[] ranges)
        {
            // Empty ranges are only kept apart by their position.
            _byStart = ranges.OrderBy(r => r.Start).ToArray();
            _starts = Array.ConvertAll(_byStart, r => r.Start);
            // Empty ranges are left out here and looked up in _empty instead.
            _byEnd = ranges.Where(r => r.Start < r.End).OrderBy(r => r.End).ToArray();
            _ends = Array.ConvertAll(_byEnd, r => r.End);
            _empty = new HashSet<PdfTextPosition>(ranges.Where(r => r.Start == r.End).Select(r => r.Start));
        }

        public bool AnyWithin(PdfTextRange hit, int limit)
        {
            // Distances are counted in the word spans of the hit's page.
            var words = hit.Index.Page(hit.PageIndex).Words;
            // An empty range at the start of the hit counts as touching it.
            if (hit.Start < hit.End && _empty.Contains(hit.Start)) return true;

            // Ahead: the first range that starts at or after the end of the hit.
            var first = LowerBound(_starts, hit.End);
            // Overlap: a range that starts before the end of the hit and ends after its start.
            if (_byStart.Take(first).Any(r => r.End > hit.Start)) return true;
            // Looks ahead only when the hit ends on its own page, since another page's offsets
            // don't fit this page's words.
            if (first < _byStart.Length && hit.End.PageIndex == hit.PageIndex
                && Between(words, hit.End.Offset, _byStart[first].Start.Offset) <= limit) return true;

            // Behind: the last range that ends at or before the start of the hit.
            var last = LowerBound(_ends, new PdfTextPosition(hit.Start.PageIndex, hit.Start.Offset + 1)) - 1;
            // Searching below start + 1 lets a range ending exactly at the hit start count as
            // behind; last is -1 when none does.
            return last >= 0 && Between(words, _byEnd[last].End.Offset, hit.Start.Offset) <= limit;
        }

        /// <summary>Words strictly between two offsets: 0 if touching or overlapping, else 1, 2…</summary>
        private static int Between(List<TextSpan> words, int from, int to)
        {
            // The first word starting at or after from; the words must be sorted by start, with
            // their ends in the same order.
            var first = 0;
            var last = words.Count;
            while (first < last)
            {
                var middle = first + (last - first) / 2;
                if (words[middle].Start < from) first = middle + 1;
                else last = middle;
            }

            // From there, the first word ending after to. The words in between lie wholly in the
            // gap. Example: words [0,3) [4,7) [8,11), from 3, to 8 give first 1, after 2, result
            // 1.
            var after = first;
            last = words.Count;
            while (after < last)
            {
                var middle = after + (last - after) / 2;
                if (words[middle].End <= to) after = middle + 1;
                else last = middle;
            }
            return Math.Max(0, after - first);
        }

        /// <summary>
        /// The first index whose element is not less than value, or the length if every element is
        /// smaller.
        /// </summary>
        private static int LowerBound(PdfTextPosition[] sorted, PdfTextPosition value)
        {
            int lo = 0, hi = sorted.Length;
            while (lo < hi)
            {
                var mid = lo + (hi - lo) / 2;
                if (sorted[mid] < value) lo = mid + 1;
                else hi = mid;
            }
            return lo;
        }
    }
}
