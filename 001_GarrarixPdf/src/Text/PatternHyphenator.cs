using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;

namespace Garrarix.Pdf.Text;

/// <summary>A hyphenator fed the published hyphenation patterns of Liang, 1983.</summary>
public sealed class PatternHyphenator : IHyphenator
{
    /// <summary>The bundled hyphenators, each loaded once for its language.</summary>
    private static readonly ConcurrentDictionary<string, PatternHyphenator> Bundled = new(StringComparer.Ordinal);

    /// <summary>The languages hyphenation patterns are bundled for, as the ISO codes given to <see cref="ForLanguage"/>.</summary>
    public static IReadOnlyList<string> BundledLanguages { get; } = ["de", "en-GB", "en-US", "es", "fr", "pt"];
    private readonly Dictionary<string, byte[]>.AlternateLookup<ReadOnlySpan<char>> _lookup;
    private readonly int _maxPatternLength;

    private readonly Dictionary<string, byte[]> _patterns = new(StringComparer.Ordinal);

    private readonly Dictionary<string, int[]> _exceptions = new(StringComparer.Ordinal);

    /// <summary>
    /// A hyphenator fed hyphenation patterns as published by Liang, 1983, and their exceptions, as the file of
    /// hyphenation patterns distributed with TeX is published: patterns separated by white space, where a digit is a
    /// weight in a position between letters and an exception is a word with its hyphenation points marked by
    /// hyphens.
    /// </summary>
    /// <param name="patterns">The patterns, each of letters and the weights between them.</param>
    /// <param name="exceptions">The exceptions, each a word with the hyphens at its allowed points, and null when there are none.</param>
    /// <param name="leftMin">The fewest letters that must precede a point for it to count.</param>
    /// <param name="rightMin">The fewest letters that must follow a point for it to count.</param>
    public PatternHyphenator(string patterns, string? exceptions = null, int leftMin = 2, int rightMin = 3)
    {
        ArgumentNullException.ThrowIfNull(patterns);
        // At 1 or more, no hyphenation point can fall at the very start or end of a word.
        ArgumentOutOfRangeException.ThrowIfLessThan(leftMin, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(rightMin, 1);
        LeftMin = leftMin;
        RightMin = rightMin;

        // A pattern is letters and the digits between them, a weight for the point before each.
        foreach (var token in patterns.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)) AddPattern(token);
        if (exceptions is not null)
            foreach (var token in exceptions.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)) AddException(token);

        // Tested by every pattern of a great many while a word is hyphenated, so that there is not a copy of the
        // whole span of the word made to test each of them against.
        _lookup = _patterns.GetAlternateLookup<ReadOnlySpan<char>>();
        // DefaultIfEmpty keeps Max from throwing when the pattern text holds nothing, and gives 0
        // instead.
        _maxPatternLength = _patterns.Keys.Select(k => k.Length).DefaultIfEmpty(0).Max();
    }

    /// <summary>The fewest letters that must precede a point of a word for it to count as one of its hyphenation points.</summary>
    public int LeftMin { get; }

    /// <summary>The fewest letters that must follow a point of a word for it to count as one of its hyphenation points.</summary>
    public int RightMin { get; }

    /// <summary>
    /// The hyphenator for the language, by an ISO code such as a language tag; the British variants of English
    /// share their own hyphenation, the other variants take the American one, and the others resolve to the one of
    /// the language. Null when no hyphenation patterns are bundled for the language.
    /// </summary>
    public static PatternHyphenator? ForLanguage(string language)
    {
        ArgumentNullException.ThrowIfNull(language);
        // Underscores become hyphens and case is folded, so "EN_gb" is read as "en-gb" with the
        // main language "en".
        var tag = language.Replace('_', '-').ToLowerInvariant();
        var main = tag.Split('-')[0];
        var bundled = main switch
        {
            "de" or "es" or "fr" or "pt" => main,
            "en" => tag is "en-gb" or "en-ie" or "en-au" or "en-nz" or "en-za" or "en-in" ? "en-gb" : "en-us",
            _ => null,
        };
        // GetOrAdd may run Load more than once when threads race, but only one hyphenator is kept
        // per language.
        return bundled is null ? null : Bundled.GetOrAdd(bundled, Load);
    }

    /// <summary>
    /// Finds the hyphenation points of a word: an exception where the word is one, else the
    /// points whose highest weight among the matching patterns is odd, at least
    /// <see cref="LeftMin"/> letters from the start and <see cref="RightMin"/> from the end.
    /// </summary>
    /// <param name="word">The word.</param>
    /// <param name="points">Receives the points, each the count of letters before it.</param>
    /// <returns>The number of points written.</returns>
    public int Hyphenate(ReadOnlySpan<char> word, Span<int> points)
    {
        var n = word.Length;
        if (n < LeftMin + RightMin) return 0;
        Span<char> lower = n <= 128 ? stackalloc char[n + 2] : new char[n + 2];
        // The word is matched between dots, which the patterns use for its edges.
        lower[0] = '.';
        word.ToLowerInvariant(lower[1..(n + 1)]);
        lower[n + 1] = '.';
        var count = 0;
        if (_exceptions.GetAlternateLookup<ReadOnlySpan<char>>().TryGetValue(lower[1..(n + 1)], out var listed))
        {
            foreach (var point in listed)
                if (point >= LeftMin && n - point >= RightMin) points[count++] = point;
            return count;
        }
        // weights[k] is the weight of the point before character k of the dotted word.
        Span<byte> weights = n <= 128 ? stackalloc byte[n + 3] : new byte[n + 3];
        weights.Clear();
        for (var start = 0; start < n + 2; start++)
        {
            for (var length = 1; length <= _maxPatternLength && start + length <= n + 2; length++)
            {
                if (!_lookup.TryGetValue(lower.Slice(start, length), out var pattern)) continue;
                for (var k = 0; k < pattern.Length; k++)
                    if (pattern[k] > weights[start + k]) weights[start + k] = pattern[k];
            }
        }
        // The point after letter p of the word is before character p + 1 of the dotted word.
        for (var p = LeftMin; p <= n - RightMin; p++)
            if ((weights[p + 1] & 1) == 1) points[count++] = p;
        return count;
    }

    private void AddPattern(string pattern)
    {
        var letters = new System.Text.StringBuilder(pattern.Length);
        // The first weight is for the point before the first letter, and each letter adds the
        // point after it, so "a1b" gives the letters "ab" and the weights [0, 1, 0].
        var weights = new List<byte> { 0 };
        foreach (var c in pattern)
            if (c is >= '0' and <= '9')
            {
                // A second digit in a row finds the slot for this point already weighted.
                if (weights[^1] is not 0) throw new FormatException($"The hyphenation pattern '{pattern}' has two digits in a row.");
                weights[^1] = (byte)(c - '0');
            }
            else
            {
                letters.Append(char.ToLowerInvariant(c));
                weights.Add(0);
            }
        // A token of only digits adds nothing, and a repeated pattern replaces the earlier one.
        if (letters.Length > 0) _patterns[letters.ToString()] = weights.ToArray();
    }

    private void AddException(string word)
    {
        var letters = new System.Text.StringBuilder(word.Length);
        var points = new List<int>();
        foreach (var c in word)
            if (c is '-') points.Add(letters.Length);
            else letters.Append(char.ToLowerInvariant(c));
        // Each point is the count of letters before its hyphen, so "ta-ble" gives "table" with
        // [2]. Hyphens at the start or end are dropped, and a repeated word replaces the earlier
        // one.
        _exceptions[letters.ToString()] = points.Where(p => p > 0 && p < letters.Length).ToArray();
    }

    private static PatternHyphenator Load(string id)
    {
        // The resource is named by the resolved id, for example
        // "Garrarix.Pdf.Text.Hyphenation.en-gb.pat".
        using var source = typeof(PatternHyphenator).Assembly.GetManifestResourceStream("Garrarix.Pdf.Text.Hyphenation." + id + ".pat")
            ?? throw new InvalidOperationException($"The hyphenation patterns '{id}' are missing from Garrarix.Pdf.Text.");
        using var inflate = new DeflateStream(source, CompressionMode.Decompress);
        using var text = new StreamReader(inflate);
        // The first line is a header whose second and third fields are the left and right
        // minimums. The body is left whole, then split at "%exceptions" into the patterns before
        // it and the exceptions after it.
        var lines = text.ReadToEnd().Split('\n', 2);
        var header = lines[0].Split(' ');
        var body = lines[1];
        var exceptions = body.IndexOf("%exceptions", StringComparison.Ordinal);
        return new PatternHyphenator(body[..exceptions], body[(exceptions + "%exceptions".Length)..],
            int.Parse(header[1], CultureInfo.InvariantCulture), int.Parse(header[2], CultureInfo.InvariantCulture));
    }
}
