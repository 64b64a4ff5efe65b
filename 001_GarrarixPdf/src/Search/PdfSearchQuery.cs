using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Garrarix.Pdf.Search;

/// <summary>
/// The query side of a search: one or more terms, two terms near each other,
/// or a regular expression.
/// <para>
/// A proximity query: <c>Near("court", "control", 10)</c> finds
/// the word <c>court</c> with <c>control</c> within ten words of it, in either
/// order.
/// </para>
/// <para>
/// An implicit conversion from <see langword="string"/> keeps the common case
/// down to a bare term.
/// </para>
/// <para>
/// <see cref="ToString"/> is what <see cref="Parse"/> reads, so a text query
/// round-trips. A regex query's <c>ToString</c> quotes its pattern, which
/// <see cref="Parse"/> would read back as plain text.
/// </para>
/// </summary>
public sealed class PdfSearchQuery {
    private PdfSearchQuery(IReadOnlyList<string> terms, int? distance,
        Regex? pattern = null) {
        Terms = terms;
        Distance = distance;
        Pattern = pattern;
    }

    /// <summary>The terms — the alternatives for <c>Any</c> and for
    /// <c>Parse</c>; both terms of a <c>Near</c>.</summary>
    public IReadOnlyList<string> Terms { get; }

    /// <summary>The proximity, in words; <see langword="null"/> means the terms
    /// are a choice, not a pair.</summary>
    public int? Distance { get; }

    /// <summary>The pattern, for regular expression queries.</summary>
    public Regex? Pattern { get; }

    /// <summary>Lets a plain string stand for the query it spells.</summary>
    public static implicit operator PdfSearchQuery(string term) => For(term);

    /// <summary>The query for a single term — what a bare string means.</summary>
    public static PdfSearchQuery For(string term) => Any(term);

    /// <summary>Any of the given terms.</summary>
    public static PdfSearchQuery Any(params IEnumerable<string> terms) {
        ArgumentNullException.ThrowIfNull(terms);
        // The sequence is copied once, so later changes to the caller's collection do not reach
        // the query.
        var list = terms.ToArray();
        if (list.Length == 0 || Array.Exists(list, string.IsNullOrWhiteSpace))
            throw new ArgumentException("A query needs at least one term, and no " +
                "term may be empty.", nameof(terms));
        return new PdfSearchQuery(list, null);
    }

    /// <summary>One that is a regular expression rather than text.</summary>
    public static PdfSearchQuery Regex(Regex pattern) {
        ArgumentNullException.ThrowIfNull(pattern);
        return new PdfSearchQuery([pattern.ToString()], null, pattern);
    }

    /// <summary>Both terms, within <paramref name="words"/> words of each other,
    /// in either order — <c>NEAR/10</c> in the text form.</summary>
    public static PdfSearchQuery Near(string first, string second, int words) {
        ArgumentException.ThrowIfNullOrWhiteSpace(first);
        ArgumentException.ThrowIfNullOrWhiteSpace(second);
        ArgumentOutOfRangeException.ThrowIfNegative(words);
        return new PdfSearchQuery([first, second], words);
    }

    /// <summary>
    /// The smallest useful query language: terms, <c>OR</c> between them, and
    /// <c>NEAR/n</c> between two. Text without quotes is taken whole as one term.
    /// </summary>
    public static PdfSearchQuery Parse(string query) {
        ArgumentException.ThrowIfNullOrWhiteSpace(query);

        string text = query.Trim();
        // Without any quote the whole trimmed text is a single term, spaces, OR and NEAR/n
        // included. Those keywords only act once some term is quoted.
        if (!text.Contains('"', StringComparison.Ordinal))
            return For(text);

        var terms = new List<string>();
        int? near = null;
        int i = 0;
        while (i < text.Length) {
            if (char.IsWhiteSpace(text[i])) { i++; continue; }

            if (text[i] == '"') {
                // The closing quote is looked for after the opening one. An empty pair adds an
                // empty term, which Any or Near then rejects.
                int close = text.IndexOf('"', i + 1);
                if (close < 0)
                    throw new ArgumentException("A quote in the query is not closed.",
                        nameof(query));
                terms.Add(text[(i + 1)..close]);
                i = close + 1;
                continue;
            }

            int start = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '"') i++;
            string word = text[start..i];

            // OR is the default relation and carries no information.
            if (word.Equals("OR", StringComparison.OrdinalIgnoreCase)) continue;

            // NumberStyles.None accepts digits only. So NEAR/, NEAR/-3, NEAR/+3 or a count past
            // int.MaxValue fails the parse and is kept as an ordinary term.
            if (word.StartsWith("NEAR/", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(word.AsSpan(5), NumberStyles.None,
                    CultureInfo.InvariantCulture, out int distance))
                near = distance;
            else terms.Add(word);
        }

        // A later NEAR/n replaces an earlier one, and OR words are dropped. So "a" OR "b" NEAR/3
        // "c" yields three terms and is rejected.
        if (near is { } words) {
            if (terms.Count != 2)
                throw new ArgumentException("NEAR/n joins exactly two terms.",
                    nameof(query));
            return Near(terms[0], terms[1], words);
        }
        return Any(terms);
    }

    /// <inheritdoc/>
    public override string ToString() {
        var sb = new StringBuilder();
        for (int i = 0; i < Terms.Count; i++) {
            if (i > 0)
                sb.Append(Distance is { } words
                    ? FormattableString.Invariant($" NEAR/{words} ")
                    : " OR ");
            // Each term is quoted as it stands, so Parse reads a term with spaces back as one
            // term.
            sb.Append('"').Append(Terms[i]).Append('"');
        }
        return sb.ToString();
    }
}
