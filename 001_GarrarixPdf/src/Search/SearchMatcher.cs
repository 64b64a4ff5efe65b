using System.Text.RegularExpressions;

namespace Garrarix.Pdf.Search;

/// <summary>
/// Turns one query into hits on one page. The query compiles to one
/// <see cref="Term" /> per alternative; a term matches spans of the page text.
/// What a span is depends on the mode: a run of words for the word modes and a
/// run of characters for exact text and regular expressions.
/// </summary>
internal sealed class SearchMatcher
{
    private readonly PdfSearchQuery query;
    private readonly List<Term> terms;
    private readonly bool regex;

    public SearchMatcher(PdfSearchQuery query, PdfSearchOptions options)
    {
        this.query = query;
        Options = options;

        if (query.Pattern is { } pattern)
        {
            // Compile once and reuse the pattern on every page.
            terms = [new Term(pattern.ToString(), options with { Mode = PdfSearchMode.Regex }, pattern)];
        }
        else
        {
            terms = query.Terms.Select(t => new Term(t, options)).ToList();
        }

        regex = query.Pattern is not null;
    }

    public PdfSearchOptions Options { get; }

    /// <summary>
    /// The hits on one page, in reading order, with repeated hits merged.
    /// </summary>
    public List<PdfSearchHit> Match(PdfSearchIndex index, SearchPage page)
    {
        var raw = new List<(int Start, int End, string Matched, PdfMatchKind Kind, double Score)>();

        // A proximity query looks for the left alternative and the right
        // alternative, and keeps the pair when a word of one can reach a word
        // of the other. The result is a stretch of document, not two.
        if (query.Distance is { } distance)
        {
            // This requires at least two alternatives. Any beyond the second are not used.
            var left = MatchTerm(page, terms[0]);
            var right = MatchTerm(page, terms[1]);
            // Every proximity hit carries the whole query text as its matched string.
            raw.AddRange(Near(page, left, right, distance, query.ToString()));
        }
        else
        {
            foreach (var term in terms)
            {
                raw.AddRange(MatchTerm(page, term));
            }
        }

        // After sorting, identical spans sit next to each other, so the loop below only compares
        // each hit with the previous one.
        raw.Sort((a, b) => a.Start != b.Start ? a.Start.CompareTo(b.Start) : a.End.CompareTo(b.End));

        var hits = new List<PdfSearchHit>(raw.Count);
        (int Start, int End) last = (-1, -1);

        foreach (var (start, end, matched, kind, score) in raw)
        {
            // List.Sort is not stable, so when two alternatives hit the same span, which kind and
            // score survive is not fixed.
            if (start == last.Start && end == last.End)
            {
                continue;
            }

            last = (start, end);
            hits.Add(new PdfSearchHit(
                index,
                new PdfTextPosition(page.Index, start),
                new PdfTextPosition(page.Index, end),
                matched,
                kind,
                score));
        }

        return hits;
    }

    // ---------------------------------------------------------------- Proximity

    /// <summary>
    /// Pairs every left match with every right match whose nearest words are
    /// apart by no more than the distance, in either order. The right matches
    /// are sorted by their first and by their last word, so the candidates come
    /// out by word index, and each stretch is reported once.
    /// </summary>
    private static IEnumerable<(int Start, int End, string Matched, PdfMatchKind Kind, double Score)> Near(
        SearchPage page,
        List<(int Start, int End, string Matched, PdfMatchKind Kind, double Score)> left,
        List<(int Start, int End, string Matched, PdfMatchKind Kind, double Score)> right,
        int distance,
        string label)
    {
        if (left.Count == 0 || right.Count == 0)
        {
            yield break;
        }

        var words = page.Words;

        // Each right match is reduced to the words it starts and ends on.
        (int First, int Last, int Start, int End, double Score)[] normal = new (int, int, int, int, double)[right.Count];

        for (var i = 0; i < right.Count; i++)
        {
            var (start, end, _, _, score) = right[i];
            // The end uses end - 1 because End is exclusive. A character in a gap counts for the
            // following word.
            normal[i] = (WordAt(words, start), WordAt(words, end - 1), start, end, score);
        }

        var byFirst = ((int First, int Last, int Start, int End, double Score)[])normal.Clone();
        Array.Sort(byFirst, (a, b) => a.First.CompareTo(b.First));
        // Sorting normal in place works only because byFirst was copied from it first. Both arrays
        // must stay sorted for the binary searches and the loop exits below.
        var byLast = normal;
        Array.Sort(byLast, (a, b) => a.Last.CompareTo(b.Last));

        var firsts = Array.ConvertAll(byFirst, r => r.First);
        var lasts = Array.ConvertAll(byLast, r => r.Last);
        var seen = new HashSet<(int Start, int End)>();

        foreach (var l in left)
        {
            // The left match occupies the words from the one its first
            // character falls on to the one its last character falls on. Gaps
            // are counted in words between the two matches: a distance of 0
            // allows no words in between and a distance of 1 allows one.
            var lFirst = WordAt(words, l.Start);
            var lLast = WordAt(words, l.End - 1);

            // Right matches that start after the left match, at most the
            // distance in words past its last word.
            var high = lLast + 1L + distance;
            // This finds the first right match that starts after the left match's last word. Right
            // matches that overlap the left match are reached by neither loop, so they are never
            // paired.
            var i = LowerBound(firsts, lLast + 1);

            while (i < byFirst.Length && byFirst[i].First <= high)
            {
                var (rFirst, _, rStart, rEnd, rScore) = byFirst[i];
                var start = Math.Min(l.Start, rStart);
                var end = Math.Max(l.End, rEnd);

                // A stretch reached from several pairs is yielded once, with the score of the pair
                // that reached it first.
                if (seen.Add((start, end)))
                {
                    yield return (start, end, label, PdfMatchKind.Near, (l.Score + rScore) / 2);
                }

                i++;
            }

            // Right matches that end before the left match.
            var low = lFirst - 1L - distance;
            // This is the last right match ending before lFirst. The loop walks down through ever
            // smaller last words and stops once one falls below low.
            i = LowerBound(lasts, lFirst) - 1;

            while (i >= 0 && byLast[i].Last >= low)
            {
                var (_, rLast, rStart, rEnd, rScore) = byLast[i];
                var start = Math.Min(l.Start, rStart);
                var end = Math.Max(l.End, rEnd);

                if (seen.Add((start, end)))
                {
                    yield return (start, end, label, PdfMatchKind.Near, (l.Score + rScore) / 2);
                }

                i--;
            }
        }
    }

    /// <summary>The word a character offset falls on, or the one after when it falls in the gap.</summary>
    internal static int WordAt(List<TextSpan> words, int offset)
    {
        var low = 0;
        var high = words.Count;

        while (low < high)
        {
            // This returns the first word whose End lies past the offset. With words [0,3) and
            // [4,7), offset 3 gives 1 and offset 7 gives 2, which equals words.Count.
            var middle = low + (high - low) / 2;
            if (words[middle].End > offset)
            {
                high = middle;
            }
            else
            {
                low = middle + 1;
            }
        }

        return low;
    }

    /// <summary>
    /// This returns the index of the first element not less than value, or the length when all are
    /// smaller. The array must be sorted ascending.
    /// </summary>
    private static int LowerBound(int[] sorted, int value)
    {
        var low = 0;
        var high = sorted.Length;

        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (sorted[middle] < value)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        return low;
    }

    // ---------------------------------------------------------------- Matching

    /// <summary>
    /// Matches one alternative. When the page has hyphens at line ends, a second
    /// pass keeps them, so a phrase hyphenated across a line break is found
    /// too; the hits of both passes are merged.
    /// </summary>
    private List<(int Start, int End, string Matched, PdfMatchKind Kind, double Score)> MatchTerm(
        SearchPage page,
        Term term)
    {
        var hits = MatchTerm(page, term, keepHyphens: false);

        // Without line-end hyphens, both passes would see the same text, so the second is skipped.
        if (!page.HasLineEndHyphens)
        {
            return hits;
        }

        // The second pass can find spans the first already has, so only new ones are added. The
        // list is sorted again because they were appended at the end.
        var seen = new HashSet<(int Start, int End)>(hits.Select(r => (r.Start, r.End)));

        foreach (var hit in MatchTerm(page, term, keepHyphens: true))
        {
            if (seen.Add((hit.Start, hit.End)))
            {
                hits.Add(hit);
            }
        }

        hits.Sort((a, b) => a.Start != b.Start ? a.Start.CompareTo(b.Start) : a.End.CompareTo(b.End));
        return hits;
    }

    private List<(int Start, int End, string Matched, PdfMatchKind Kind, double Score)> MatchTerm(
        SearchPage page,
        Term term,
        bool keepHyphens)
    {
        // A query built from a pattern always runs as a regular expression. Options still holds
        // the caller's mode, which would otherwise choose the matcher.
        if (regex)
        {
            return Pattern(page, term, keepHyphens);
        }

        return Options.Mode switch
        {
            PdfSearchMode.Exact => Exact(page, term, keepHyphens),
            PdfSearchMode.Regex => Pattern(page, term, keepHyphens),
            _ => Words(page, term, keepHyphens),
        };
    }

    private List<(int Start, int End, string Matched, PdfMatchKind Kind, double Score)> Exact(
        SearchPage page,
        Term term,
        bool keepHyphens)
    {
        var hits = new List<(int Start, int End, string Matched, PdfMatchKind Kind, double Score)>();

        // IndexOf with an empty string matches at every position without advancing, so the loop
        // below would never end.
        if (term.Folded.Length == 0)
        {
            return hits;
        }

        var (folded, words) = page.Folded(Options.Flags, keepHyphens);
        var text = folded.Text;
        var position = 0;

        while ((position = text.IndexOf(term.Folded, position, StringComparison.Ordinal)) >= 0)
        {
            var end = position + term.Folded.Length;

            if (Options.WholeWords && !IsBoundary(words, position, end))
            {
                // Stepping by one rather than to end means an occurrence starting inside a
                // rejected one is still tried.
                position++;
                continue;
            }

            // Offsets are mapped back through the Start and End maps, because folding may change
            // the text length. The end uses end - 1 since the maps are indexed by character and
            // end is exclusive.
            hits.Add((folded.Start[position], folded.End[end - 1], term.Text, PdfMatchKind.Exact, 1));
            // Matching resumes after the hit, so hits never overlap: "aa" in "aaa" is found once,
            // at 0.
            position = end;
        }

        return hits;
    }

    /// <summary>
    /// A regular expression, run over the page text without folding. Empty
    /// matches are skipped.
    /// </summary>
    private List<(int Start, int End, string Matched, PdfMatchKind Kind, double Score)> Pattern(
        SearchPage page,
        Term term,
        bool keepHyphens)
    {
        var hits = new List<(int Start, int End, string Matched, PdfMatchKind Kind, double Score)>();

        // No folding is applied, so the pattern sees the text as extracted. Case is left to
        // RegexOptions.IgnoreCase.
        var (plain, plainWords) = page.Folded(FoldFlags.None, keepHyphens);

        // Matches is evaluated lazily, so a timeout surfaces as a RegexMatchTimeoutException
        // inside this loop.
        foreach (Match match in term.Regex!.Matches(plain.Text))
        {
            if (match.Length == 0)
            {
                continue;
            }

            if (Options.WholeWords && !IsBoundary(plainWords, match.Index, match.Index + match.Length))
            {
                continue;
            }

            hits.Add((plain.Start[match.Index], plain.End[match.Index + match.Length - 1], term.Text, PdfMatchKind.Regex, 1));
        }

        return hits;
    }

    /// <summary>
    /// A word or more than one. Each query word is scored against the document
    /// word at the same place: fuzzy by edit distance within the edit limit,
    /// wildcard as a glob over the whole word, phonetic by key, stemmed by stem.
    /// </summary>
    private List<(int Start, int End, string Matched, PdfMatchKind Kind, double Score)> Words(
        SearchPage page,
        Term term,
        bool keepHyphens)
    {
        var hits = new List<(int Start, int End, string Matched, PdfMatchKind Kind, double Score)>();
        var k = term.Words.Length;

        if (k == 0)
        {
            return hits;
        }

        // Words are compared with their case folded.
        var (folded, words) = page.Folded(Options.Flags | FoldFlags.Case, keepHyphens);
        var text = folded.Text;

        // The same document word comes up at several places of a sliding
        // window. The score is a function of the query position and the word,
        // so it is computed once per pair.
        var scores = new Dictionary<(int Query, string Word), double>();

        // A window of k consecutive words slides over the page. A page with fewer than k words
        // yields nothing.
        for (var offset = 0; offset + k <= words.Count; offset++)
        {
            var total = 0.0;
            var exact = true;
            var alive = true;

            for (var word = 0; word < k && alive; word++)
            {
                var span = words[offset + word];
                var candidate = text.Substring(span.Start, span.Length);
                if (!scores.TryGetValue((word, candidate), out var score))
                {
                    score = term.Score(word, candidate);
                    scores[(word, candidate)] = score;
                }

                // One non-matching word ends the window. A matching word never scores 0, which is
                // why fuzzy scores are floored at 0.01.
                alive = score > 0;
                // Equality with the query word is checked separately, since a glob match also
                // scores 1.
                exact &= score >= 1 && string.Equals(candidate, term.Words[word], StringComparison.Ordinal);
                total += score;
            }

            if (!alive)
            {
                continue;
            }

            // A window whose words all equal the query's is reported as exact,
            // unless wildcards were asked for.
            var kind = exact && Options.Mode is not PdfSearchMode.Wildcard
                ? PdfMatchKind.Exact
                : KindOf(Options.Mode);

            hits.Add((
                folded.Start[words[offset].Start],
                folded.End[words[offset + k - 1].End - 1],
                term.Text,
                kind,
                Math.Round(total / k, 4)));
        }

        return hits;
    }

    internal static PdfMatchKind KindOf(PdfSearchMode mode)
        => mode switch
        {
            PdfSearchMode.Exact => PdfMatchKind.Exact,
            PdfSearchMode.Regex => PdfMatchKind.Regex,
            PdfSearchMode.Wildcard => PdfMatchKind.Wildcard,
            PdfSearchMode.Fuzzy => PdfMatchKind.Fuzzy,
            PdfSearchMode.Phonetic => PdfMatchKind.Phonetic,
            PdfSearchMode.Stemmed => PdfMatchKind.Stemmed,
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown search mode."),
        };

    private static bool IsBoundary(List<TextSpan> words, int start, int end)
        => WordSegmenter.IsWordEdge(words, start) && WordSegmenter.IsWordEdge(words, end);

    // ------------------------------------------------------------------ Terms

    /// <summary>One query alternative, prepared once for every page it is matched on.</summary>
    private sealed class Term
    {
        private static readonly char[] TrimPlain = ".,;:!?\"'()[]{}<>«»".ToCharArray();
        /// <summary>
        /// Unlike TrimPlain, this list has no '?', so a trailing '?' stays a one-character
        /// wildcard.
        /// </summary>
        private static readonly char[] TrimWildcard = ".,;:!\"'()[]{}<>«»".ToCharArray();
        private readonly PdfSearchOptions _options;
        private readonly PhoneticKey[] keys = [];
        private readonly string[][] stems = [];
        private readonly string[] languages = [];

        public Term(string text, PdfSearchOptions options, Regex? compiled = null)
        {
            Text = text;
            _options = options;

            // The term goes through the page's folding, or a hit could never be
            // found in a folded page text.
            Folded = TextFolding.Fold(text, options.Flags).Text;

            switch (options.Mode)
            {
                case PdfSearchMode.Exact:
                    break;

                case PdfSearchMode.Regex:
                    if (compiled is not null)
                    {
                        // A pattern taken from the query keeps its own options. IgnoreCase and
                        // RegexTimeout are not applied to it.
                        Regex = compiled;
                        break;
                    }

                    try
                    {
                        Regex = new Regex(text, RegexOptions.CultureInvariant | (options.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None), options.RegexTimeout);
                    }
                    catch (ArgumentException ex)
                    {
                        // The exception is rethrown with the pattern text so the caller sees which
                        // expression failed.
                        throw new ArgumentException($"The regular expression '{text}' is not valid: {ex.Message}", nameof(text), ex);
                    }
                    break;

                default:
                    // Case is folded here as on the page text in Words, so the query words compare
                    // ordinally with the document words.
                    Words = TextFolding.Fold(text, options.Flags | FoldFlags.Case)
                        .Text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(w => w.Trim(options.Mode == PdfSearchMode.Wildcard ? TrimWildcard : TrimPlain))
                        .Where(w => w.Length > 0)
                        .ToArray();

                    // With no language set, stems are taken for both, and a word matches if either
                    // agrees. stems[k][i] belongs to languages[i].
                    languages = options.Language is null
                        ? ["de", "en"]
                        : [options.Language];

                    if (options.Mode == PdfSearchMode.Phonetic)
                    {
                        // The key uses options.Language as it stands, also when it is null.
                        keys = Words.Select(w => new PhoneticKey(w, options.Language)).ToArray();
                    }
                    else if (options.Mode == PdfSearchMode.Stemmed)
                    {
                        stems = Words.Select(w => languages.Select(l => PdfStemmer.Stem(w, l)).ToArray()).ToArray();
                    }

                    break;
            }
        }

        public string Text { get; }
        public string Folded { get; }
        public string[] Words { get; } = [];
        public Regex? Regex { get; }

        /// <summary>
        /// The score of a document word against the query's word at the same
        /// position: 1 when they are equal, 0 when they do not match. Fuzzy
        /// scores the distance (at least 0.01), wildcard gives 1, phonetic 0.8
        /// and stemmed 0.9 on a match.
        /// </summary>
        public double Score(int k, string word)
        {
            var want = Words[k];
            if (string.Equals(want, word, StringComparison.Ordinal))
            {
                return 1;
            }

            switch (_options.Mode)
            {
                case PdfSearchMode.Wildcard:
                    return Glob(want.AsSpan(), word.AsSpan()) ? 1 : 0;

                case PdfSearchMode.Fuzzy:
                    {
                        var limit = _options.EditLimit(want.Length);
                        var distance = EditDistance.Compute(want.AsSpan(), word.AsSpan(), limit, _options.OcrTolerant);
                        if (distance > limit)
                        {
                            return 0;
                        }

                        // For example, "house" against "hose" is one edit over the longer length
                        // of 5, giving 0.8. The floor keeps a match within the limit from scoring
                        // 0 and ending the window.
                        return Math.Max(0.01, 1 - distance / (double)Math.Max(want.Length, word.Length));
                    }

                case PdfSearchMode.Phonetic:
                    return keys[k].Matches(new PhoneticKey(word, _options.Language)) ? 0.8 : 0;

                case PdfSearchMode.Stemmed:
                    for (var i = 0; i < languages.Length; i++)
                    {
                        if (string.Equals(stems[k][i], PdfStemmer.Stem(word, languages[i]), StringComparison.Ordinal))
                        {
                            return 0.9;
                        }
                    }
                    return 0;

                default:
                    return 0;
            }
        }

        /// <summary>Glob over a whole word: <c>*</c> any stretch, <c>?</c> one character.</summary>
        internal static bool Glob(ReadOnlySpan<char> pattern, ReadOnlySpan<char> text)
        {
            var p = 0;
            var t = 0;
            var star = -1;
            var resume = 0;

            while (t < text.Length)
            {
                if (p < pattern.Length && (pattern[p] == '?' || pattern[p] == text[t]))
                {
                    p++;
                    t++;
                    continue;
                }

                if (p < pattern.Length && pattern[p] == '*')
                {
                    star = p++;
                    resume = t;
                    continue;
                }

                if (star >= 0)
                {
                    p = star + 1;
                    t = ++resume;
                    continue;
                }

                return false;
            }

            // Trailing stars match the empty rest, so "ab*" matches "ab".
            while (p < pattern.Length && pattern[p] == '*')
            {
                p++;
            }

            // An empty pattern matches only an empty word.
            return p == pattern.Length;
        }
    }
}
