namespace Garrarix.Pdf.Text;

/// <summary>
/// Where Thai text may be broken inside a word, and where it may not, without a dictionary of the language: the
/// points between two Thai characters where a syllable begins.
/// </summary>
/// <remarks>
/// A leading vowel is written before its consonant and begins the syllable; a mark or a following vowel never
/// begins one, and a consonant begins one when a vowel is written upon or after it and the syllable before it is
/// closed.
/// </remarks>
internal static class ThaiSyllables
{
    private const char SaraA = 'ะ';
    private const char SaraAa = 'า';
    private const char SaraAm = 'ำ';
    private const char LakkhangYao = 'ๅ';
    private const char Repeat = 'ๆ';
    private const char Abbreviation = 'ฯ';
    private const char Thanthakhat = '์';
    private const char RoRua = 'ร';
    private const char LoLing = 'ล';
    private const char WoWaen = 'ว';

    public static bool HasThai(ReadOnlySpan<char> text)
    {
        foreach (var c in text)
            if (IsThaiLetter(c)) return true;
        return false;
    }

    /// <summary>Marks every point between two characters of Thai where the syllable ends.</summary>
    public static void AddBreaks(ReadOnlySpan<char> text, Span<BreakOpportunity> breaks)
    {
        // breaks[i - 1] is the point between text[i - 1] and text[i]. A point already marked is
        // left as it is, and only points between two Thai letters are considered.
        for (var i = 1; i < text.Length; i++)
            if (breaks[i - 1] is BreakOpportunity.None && IsThaiLetter(text[i - 1]) && IsThaiLetter(text[i]) && BreaksBefore(text, i))
                breaks[i - 1] = BreakOpportunity.Allowed;
    }

    internal static bool BreaksBefore(ReadOnlySpan<char> text, int i)
    {
        var c = text[i];
        var before = text[i - 1];
        // The rules that forbid a break are tested first, so that no later rule can allow one. A
        // character after a leading vowel always belongs to that vowel's syllable.
        if (IsMark(c) || IsFollowingVowel(c) || c is Abbreviation or Repeat || IsLeadingVowel(before)) return false;
        if (IsLeadingVowel(c)) return true;
        if (!IsConsonant(c)) return false;

        // These characters end a syllable, so a consonant after them begins a new one even without
        // a vowel of its own.
        if (before is Abbreviation or SaraA or SaraAm or Repeat or Thanthakhat) return true;

        // A consonant that carries a vowel begins a syllable after a vowel or a mark, or after a consonant that
        // closes the syllable before it; not when it is the second consonant of a cluster spoken as one.
        if (!HasVowel(text, i)) return false;
        if (IsVowelMark(before) || IsToneMark(before) || before is SaraAa or LakkhangYao) return true;
        // The i >= 2 test guards text[i - 2]. A consonant after a consonant begins a syllable only
        // when the one two back is a vowel or a tone mark, and never as the second letter of a
        // cluster.
        return IsConsonant(before) && i >= 2 && (IsVowelMark(text[i - 2]) || IsToneMark(text[i - 2]) || text[i - 2] is SaraAa)
                                            && !(c is RoRua or LoLing or WoWaen && IsClusterHead(before));
    }

    private static bool HasVowel(ReadOnlySpan<char> text, int i)
    {
        // Tone marks between the consonant and its vowel are skipped, so a vowel written after a
        // tone mark still counts.
        var j = i + 1;
        while (j < text.Length && IsToneMark(text[j])) j++;
        // Reaching the end of the text counts as having no vowel.
        return j < text.Length && (IsVowelMark(text[j]) || IsFollowingVowel(text[j]));
    }

    // The Thai letters and marks, from ko kai to yamakkan; the digits are not among them.
    internal static bool IsThaiLetter(char c) => c is >= '\u0E01' and <= '\u0E4E';

    private static bool IsConsonant(char c) => c is >= 'ก' and <= 'ฮ';

    // เ, แ, โ, ใ and ไ: written before the consonant they are spoken after.
    internal static bool IsLeadingVowel(char c) => c is >= 'เ' and <= 'ไ';

    // The vowels written after their consonant: sara a, sara aa, sara am and lakkhang yao.
    private static bool IsFollowingVowel(char c) => c is SaraA or SaraAa or SaraAm or LakkhangYao;

    // The vowels written above or below their consonant, the phinthu and the maitaikhu.
    private static bool IsVowelMark(char c) => c is '\u0E31' or >= '\u0E34' and <= '\u0E3A' or '\u0E47';

    // The four tone marks.
    private static bool IsToneMark(char c) => c is >= '\u0E48' and <= '\u0E4B';

    /// <summary>
    /// Marks are the vowel marks and everything from the first tone mark to U+0E4E, thanthakhat
    /// among them.
    /// </summary>
    private static bool IsMark(char c) => IsVowelMark(c) || c is >= '\u0E48' and <= '\u0E4E';

    // The initial letters of the clusters that are spoken as one: the ก, ข, ค, ด, ต, ท, บ, ป, ผ, พ and ฟ before the
    // ร, ล or ว that follow them.
    private static bool IsClusterHead(char c) => c is 'ก' or 'ข' or 'ค' or 'ด' or 'ต' or 'ท' or 'บ' or 'ป' or 'ผ' or 'พ' or 'ฟ';
}
