using System;
using System.Text;

namespace Garrarix.Pdf.Search;

/// <summary>
/// Phonetic encodings: words pronounced alike get the same code. Cologne phonetics (Kölner
/// Phonetik) for German wording, Double Metaphone (<see cref="DoubleMetaphone"/>) for English
/// wording, and rule-based encodings for French, Portuguese and Spanish (<see cref="Romance"/>).
/// </summary>
public static class PdfPhonetics
{
    /// <summary>
    /// Kölner Phonetik: German words pronounced alike get the same code - Müller/Mueller both 657.
    /// Diacritics are folded to their plain letters; non-letters in the input are ignored.
    /// </summary>
    public static string Cologne(string word)
    {
        ArgumentNullException.ThrowIfNull(word);

        const string Vowel = "0";
        // Letters yields only A-Z, so the '\0' standing for a missing neighbour never matches a
        // case below.
        var letters = Letters(word);
        var raw = new StringBuilder(letters.Length * 2);
        for (var i = 0; i < letters.Length; i++)
        {
            var c = letters[i];
            var before = i > 0 ? letters[i - 1] : '\0';
            var after = i + 1 < letters.Length ? letters[i + 1] : '\0';
            // H yields no code, so the codes on both sides of it are adjacent in the collapse
            // below.
            var code = c switch
            {
                'A' or 'E' or 'I' or 'O' or 'U' or 'J' or 'Y' => Vowel,
                'H' => string.Empty,
                'B' => "1",
                'P' => after == 'H' ? "3" : "1",
                'D' or 'T' => after is 'C' or 'S' or 'Z' ? "8" : "2",
                'F' or 'V' or 'W' => "3",
                'G' or 'K' or 'Q' => "4",
                'C' => i == 0
                    ? after is 'A' or 'H' or 'K' or 'L' or 'O' or 'Q' or 'R' or 'U' or 'X' ? "4" : "8"
                    : before is 'S' or 'Z' ? "8"
                    : after is 'A' or 'H' or 'K' or 'O' or 'Q' or 'U' or 'X' ? "4"
                    : "8",
                'X' => before is 'C' or 'K' or 'Q' ? "8" : "48",
                'L' => "5",
                'M' or 'N' => "6",
                'R' => "7",
                'S' or 'Z' => "8",
                _ => string.Empty,
            };
            raw.Append(code);
        }

        // Collapse consecutive repetitions, then drop every 0 but a leading one.
        var deduped = new StringBuilder(raw.Length);
        for (var i = 0; i < raw.Length; i++)
        {
            // Repetitions are checked on raw with vowels still in it. Equal codes separated by a
            // vowel both stay, so 5 0 5 gives 55, while the LL of Müller gives one 5.
            if (i > 0 && raw[i] == raw[i - 1]) continue;
            // A 0 survives only as the first code of the result.
            if (raw[i] == '0' && deduped.Length > 0) continue;
            deduped.Append(raw[i]);
        }

        return deduped.ToString();
    }

    /// <summary>
    /// Double Metaphone's primary and alternate codes.
    /// </summary>
    public static (string Primary, string Alternate) DoubleMetaphone(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        return Metaphone.Encode(Letters(word));
    }

    /// <summary>
    /// Rule-based sound encoding for French ("fr"), Portuguese ("pt") and Spanish ("es") wording:
    /// both words go through the same encoding, so matching is by equality. Other languages are
    /// rejected.
    /// </summary>
    public static string Romance(string word, string language)
    {
        ArgumentNullException.ThrowIfNull(word);
        ArgumentNullException.ThrowIfNull(language);

        // Patterns are lowercase and replacements uppercase, so a later rule never rewrites an
        // earlier output: ce becomes SE before c becomes K.
        var text = word.ToLowerInvariant();
        // Only the first two characters count, so a tag like fr-CA uses the French rules.
        var rules = Prefix(language) switch
        {
            "es" => SpanishRules,
            "fr" => FrenchRules,
            "pt" => PortugueseRules,
            _ => throw new ArgumentException("The language must be es, fr or pt.", nameof(language)),
        };
        // Each rule runs over the whole text in list order, so a pattern must come before any
        // shorter pattern it contains, e.g. eaux before aux and au.
        foreach (var (pattern, replacement) in rules)
            text = text.Replace(pattern, replacement, StringComparison.Ordinal);

        // What is left is folded to uppercase A-Z, and everything else is dropped.
        var letters = Letters(text);

        // French silent end consonants: trailing S, T, X, D, Z and P are dropped.
        if (Prefix(language) == "fr") letters = letters.TrimEnd(FrenchSilentEnd.ToCharArray());

        // Collapse consecutive repetitions and drop every vowel but a leading one, which is coded A.
        var result = new StringBuilder(letters.Length);
        for (var i = 0; i < letters.Length; i++)
        {
            var c = letters[i];
            var vowel = c is 'A' or 'E' or 'I' or 'O' or 'U';
            // This compares with the previous input letter, not the output, so a vowel between
            // equal consonants keeps both. H is dropped after the first letter, but Y and W are
            // kept.
            if (i > 0 && (c == letters[i - 1] || c is 'A' or 'E' or 'H' or 'I' or 'O' or 'U')) continue;
            // Example, French petit: PETIT loses its final T to PETI, then the vowels go, giving
            // PT.
            result.Append(vowel && i == 0 ? 'A' : c);
        }

        return result.ToString();
    }

    /// <summary>
    /// Whether two words are pronounced alike under <paramref name="language"/>'s rules: Cologne
    /// phonetics for German, Double Metaphone's two codes for English, <see cref="Romance"/> for
    /// French, Portuguese and Spanish, and both Cologne phonetics and Double Metaphone when the
    /// language is unknown. Words are alike when any of their non-empty encodings are equal.
    /// </summary>
    public static bool SoundsAlike(string a, string b, string? language = null)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        return new PhoneticKey(a, language).Matches(new PhoneticKey(b, language));
    }

    /// <summary>
    /// Digraphs come before their single letters: qu, ce and ci must match before c becomes K.
    /// </summary>
    private static readonly (string, string)[] SpanishRules =
    [
        ("ch", "X"),
        ("ll", "Y"),
        ("qu", "K"),
        ("gue", "GE"),
        ("gui", "GI"),
        ("ge", "JE"),
        ("gi", "JI"),
        ("ce", "SE"),
        ("ci", "SI"),
        ("ñ", "N"),
        ("c", "K"), ("z", "S"),
        ("v", "B"), ("w", "B"),
        ("h", string.Empty), ("x", "KS"),
    ];

    /// <summary>
    /// Longer vowel groups come first, so that au doesn't split eaux or eau.
    /// </summary>
    private static readonly (string, string)[] FrenchRules =
    [
        ("eaux", "O"), ("eau", "O"), ("aux", "O"), ("ault", "O"), ("aud", "O"), ("au", "O"),
        ("ph", "F"),
        ("qu", "K"),
        ("ch", "X"),
        ("gn", "N"),
        ("ç", "S"),
        ("ce", "SE"), ("ci", "SI"), ("cy", "SI"),
        ("ge", "JE"), ("gi", "JI"),
        ("ai", "E"), ("ei", "E"),
        ("c", "K"),
        ("z", "S"),
        ("w", "V"), ("y", "I"),
        ("h", string.Empty),
    ];

    /// <summary>
    /// Portuguese phoneme rules, applied in order.
    /// </summary>
    private static readonly (string, string)[] PortugueseRules =
    [
        ("ch", "X"),
        ("lh", "L"),
        ("nh", "N"),
        ("ph", "F"),
        ("qu", "K"),
        ("ç", "S"),
        ("ce", "SE"), ("ci", "SI"),
        ("ge", "JE"), ("gi", "JI"),
        ("ss", "S"),
        ("c", "K"),
        ("z", "S"),
        ("w", "V"), ("y", "I"),
        ("h", string.Empty),
    ];

    private const string FrenchSilentEnd = "STXDZP";

    /// <summary>
    /// Null or anything shorter than two characters yields an empty string, which Romance rejects
    /// and PhoneticKey treats as unknown.
    /// </summary>
    internal static string Prefix(string language) =>
        language is { Length: >= 2 } ? language[..2].ToLowerInvariant() : string.Empty;

    /// <summary>Folds a word to its A-Z letters: diacritics to their plain version, ß to S, everything else dropped.</summary>
    internal static string Letters(string word)
    {
        var result = new StringBuilder(word.Length);
        foreach (var c in word)
        {
            var upper = char.ToUpperInvariant(c);
            // ß has no single-letter uppercase, so it is still ß here.
            if (upper is >= 'A' and <= 'Z') { result.Append(upper); continue; }
            if (upper == 'ß') { result.Append('S'); continue; }
            // One character may fold to several, and only those landing in A-Z are kept.
            var folded = TextFolding.Map(upper, FoldFlags.Diacritics);
            foreach (var f in folded)
            {
                var u = char.ToUpperInvariant(f);
                if (u is >= 'A' and <= 'Z') result.Append(u);
            }
        }
        return result.ToString();
    }
}

/// <summary>One or more sound encodings of a word (the rules <see cref="PdfPhonetics.SoundsAlike"/> applies) filled in once, compared after.</summary>
internal readonly struct PhoneticKey
{
    private readonly string _a;
    private readonly string _b;
    private readonly string _c;

    public PhoneticKey(string word, string? language)
    {
        // A null language takes the default branch.
        switch (PdfPhonetics.Prefix(language ?? string.Empty))
        {
            case "de":
                _a = PdfPhonetics.Cologne(word);
                // Unused slots stay empty, and Same never matches an empty slot.
                _b = _c = string.Empty;
                break;
            case "en":
                var (primary, alternate) = PdfPhonetics.DoubleMetaphone(word);
                (_a, _b, _c) = (primary, alternate, string.Empty);
                break;
            case "es" or "fr" or "pt":
                // The language is non-null here, because a null language gives an empty prefix.
                _a = PdfPhonetics.Romance(word, language!);
                _b = _c = string.Empty;
                break;
            default:
                _a = PdfPhonetics.Cologne(word);
                var (primaryD, alternateD) = PdfPhonetics.DoubleMetaphone(word);
                (_b, _c) = (primaryD, alternateD);
                // The prefix keeps these codes from equalling a Cologne code; an empty code
                // becomes a bare "en:", which Same rejects. Keys built with "en" hold unprefixed
                // codes, so keys only compare under the same language, as SoundsAlike ensures.
                _b = "en:" + _b;
                _c = "en:" + _c;
                break;
        }
    }

    public bool Matches(PhoneticKey other)
    {
        // Every pair of slots is tried, so one word's primary code may match the other's
        // alternate.
        ReadOnlySpan<string> mine = [_a, _b, _c];
        ReadOnlySpan<string> theirs = [other._a, other._b, other._c];
        foreach (var a in mine)
            foreach (var b in theirs)
                if (Same(a, b)) return true;
        return false;
    }

    /// <summary>Equal non-empty encodings; a bare "en:" prefix, left by an empty code, matches nothing.</summary>
    private static bool Same(string x, string y) =>
        x.Length > 0 && x != "en:" && string.Equals(x, y, StringComparison.Ordinal);
}
