/*
 * Strips inflectional suffixes from an already-folded word, using a small rule set per language
 * chosen from the language prefix. Within each tier the first matching rule wins, and every
 * removal is guarded by a minimum length. Spanish, French and Portuguese match accented suffixes
 * first and only then pass the result through TextFolding to drop case and diacritics. German and
 * English return unfolded text.
 */
using System.Buffers;

namespace Garrarix.Pdf.Search;

/// <summary>Light Unicode suffix stemming. Removal is length bounded, never creates
/// an empty token, and uses only named rules.</summary>
public static class PdfStemmer
{
    /// <summary>
    /// Vowel set for the English rules; y counts as a vowel.
    /// </summary>
    private static readonly SearchValues<char> Vowels =
        SearchValues.Create("aeiouy".AsSpan());

    /// <summary>The language prefix's stemmer, applied to an already-folded token;
    /// unknown languages return the token unchanged.</summary>
    public static string Stem(string word, string language)
    {
        ArgumentNullException.ThrowIfNull(word);
        return PdfPhonetics.Prefix(language) switch
        {
            "de" => German(word),
            "en" => English(word),
            "es" => Spanish(word),
            "fr" => French(word),
            "pt" => Portuguese(word),
            _ => word,
        };
    }

    private static string German(string word)
    {
        string value = word.Replace('ä', 'a').Replace('ö', 'o').Replace('ü', 'u')
            .Replace("ß", "ss", StringComparison.Ordinal);
        // Example: "lehrerinnen" (11 chars) ends in "nen" and becomes "lehrerin"; only one German
        // tier applies to a word.
        if (value.Length > 5 && value.EndsWith("nen", StringComparison.Ordinal))
            return value[..^3];
        if (value.Length > 4 && (value.EndsWith("en", StringComparison.Ordinal)
            || value.EndsWith("se", StringComparison.Ordinal)
            || value.EndsWith("es", StringComparison.Ordinal)
            || value.EndsWith("er", StringComparison.Ordinal)
            || value.EndsWith("em", StringComparison.Ordinal)))
            return value[..^2];
        // The fallback drops a single final e, n, r or s from words of four or more characters.
        return value.Length > 3 && value[^1] is 'e' or 'n' or 'r' or 's'
            ? value[..^1] : value;
    }

    private static string English(string word)
    {
        string value = word.Replace('’', '\'');
        if (value.EndsWith("'s", StringComparison.Ordinal))
            value = value[..^2];
        // For example, "studies" becomes "study"; words ending in "eies" or "aies" are left to the
        // later rules.
        if (value.Length > 4 && value.EndsWith("ies", StringComparison.Ordinal)
            && !value.EndsWith("eies", StringComparison.Ordinal)
            && !value.EndsWith("aies", StringComparison.Ordinal))
        {
            value = value[..^3] + "y";
        }
        else if (value.Length > 3 && value.EndsWith("es", StringComparison.Ordinal)
            && (value.EndsWith("sses", StringComparison.Ordinal)
                || value.EndsWith("xes", StringComparison.Ordinal)
                || value.EndsWith("ches", StringComparison.Ordinal)
                || value.EndsWith("shes", StringComparison.Ordinal)
                || value.EndsWith("zes", StringComparison.Ordinal)))
        {
            value = value[..^2];
        }
        else if (value.Length > 3 && value[^1] == 's'
            && value[^2] is not ('s' or 'i' or 'u'))
        {
            // Words ending in ss, is or us, such as "basis", keep their s.
            value = value[..^1];
        }
        if (value.Length > 5 && value.EndsWith("ing", StringComparison.Ordinal)
            && HasVowel(value[..^3]))
        {
            // For example, "running" gives "runn", which Undouble turns into "run"; the vowel
            // check keeps a word like "string" whole.
            value = Undouble(value[..^3]);
        }
        else if (value.Length > 4 && value.EndsWith("ed", StringComparison.Ordinal)
            && HasVowel(value[..^2]) && !value.EndsWith("eed", StringComparison.Ordinal))
        {
            value = Undouble(value[..^2]);
        }
        // "make" and "making" both end as "mak", because the final e is dropped after the ing rule
        // has left "mak".
        return value.Length > 3 && value[^1] == 'e' ? value[..^1] : value;
    }

    private static string Spanish(string word)
    {
        string value = word;
        if (value.Length > 5 && value.EndsWith("iones", StringComparison.Ordinal))
            value = value[..^2];
        else if (value.Length > 4 && value.EndsWith("ces", StringComparison.Ordinal))
            value = value[..^3] + "z";
        else if (value.Length > 4 && value.EndsWith("es", StringComparison.Ordinal)
            && !IsVowel(value[^3]))
        {
            // For example, "papeles" loses "es" after the consonant l; "luces" was already turned
            // into "luz" by the ces rule.
            value = value[..^2];
        }
        else if (value.Length > 3 && value[^1] == 's')
            value = value[..^1];
        // Gender vowels come next, so "casas" becomes "casa" and then "cas".
        if (value.Length > 3 && value[^1] is 'a' or 'e' or 'o')
            value = value[..^1];
        return Fold(value);
    }

    private static string French(string word)
    {
        string value = word;
        // For example, "chevaux" becomes "cheval"; otherwise a single final s or x is dropped.
        if (value.Length > 4 && value.EndsWith("aux", StringComparison.Ordinal))
            value = value[..^3] + "al";
        else if (value.Length > 3 && value[^1] is 's' or 'x')
            value = value[..^1];
        // Feminine and final-e endings: "amies" has already lost its s here and becomes "ami".
        if (value.Length > 4 && value.EndsWith("ée", StringComparison.Ordinal))
            value = value[..^2];
        else if (value.Length > 3 && value[^1] is 'e' or 'é')
            value = value[..^1];
        if ((value.Length > 4) && value.EndsWith("ie", StringComparison.Ordinal))
            value = value[..^1];
        return Fold(value);
    }

    private static string Portuguese(string word)
    {
        string value = word;
        // Plural rules, first match only: "animais" becomes "animal" and "homens" becomes "homem".
        if (value.Length > 4 && (value.EndsWith("ões", StringComparison.Ordinal)
            || value.EndsWith("ães", StringComparison.Ordinal)))
        {
            // For example, "lições" becomes "lição" here; the final o is then dropped and Fold
            // yields "lica".
            value = value[..^3] + "ão";
        }
        else if (value.Length > 4 && value.EndsWith("ais", StringComparison.Ordinal))
            value = value[..^2] + "l";
        else if (value.Length > 3 && value.EndsWith("ns", StringComparison.Ordinal))
            value = value[..^2] + "m";
        else if (value.Length > 4 && value.EndsWith("res", StringComparison.Ordinal))
            value = value[..^2];
        else if (value.Length > 3 && value[^1] == 's')
            value = value[..^1];
        if (value.Length > 3 && value[^1] is 'a' or 'e' or 'o')
            value = value[..^1];
        return Fold(value);
    }

    private static string Fold(string word) =>
        TextFolding.Fold(word, FoldFlags.Case | FoldFlags.Diacritics).Text;

    private static bool HasVowel(string word) => word.AsSpan().IndexOfAny(Vowels) >= 0;

    private static bool IsVowel(char c) =>
        c is 'a' or 'e' or 'i' or 'o' or 'u' or 'á' or 'é' or 'í' or 'ó' or 'ú';

    /// <summary>
    /// Drops a repeated final letter unless it is l, s or z, so "hopp" becomes "hop" but "fall"
    /// stays.
    /// </summary>
    private static string Undouble(string word) =>
        word.Length > 2 && word[^1] == word[^2] && word[^1] is not ('l' or 's' or 'z')
            ? word[..^1] : word;
}
