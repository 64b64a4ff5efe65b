namespace Garrarix.Pdf.Text;

/// <summary>
/// Marks the opportunities for a break inside the words of Thai, Lao, Myanmar and Khmer text, scripts written
/// without spaces between their words, as a word breaker finds them.
/// </summary>
internal static class WordBreakRuns
{
    /// <summary>Whether any of the text is in a script this covers.</summary>
    public static bool HasRuns(ReadOnlySpan<char> text)
    {
        foreach (var c in text)
            if (ScriptOf(c) is not None) return true;
        return false;
    }

    /// <summary>Marks the opportunities for a break inside a word of the text.</summary>
    public static void AddBreaks(ReadOnlySpan<char> text, Span<BreakOpportunity> breaks, IWordBreaker breaker)
    {
        // One buffer serves every word of the text and is replaced only by a longer word; it holds
        // at least 64 entries, so short words do not each allocate.
        int[]? found = null;
        var i = 0;
        while (i < text.Length)
        {
            var script = ScriptOf(text[i]);
            if (script is None) { i++; continue; }
            var start = i;
            // A run goes on through characters of the same script and through the two characters
            // matched here, so only a change of script ends a word.
            do { i++; } while (i < text.Length && (ScriptOf(text[i]) == script || text[i] is '‌' or '‍'));
            var word = text[start..i];
            // A single character has no point inside it to break at.
            if (word.Length < 2) continue;
            if (found is null || found.Length < word.Length) found = new int[Math.Max(word.Length, 64)];
            var n = breaker.FindWordBreaks(word, found.AsSpan(0, word.Length));
            for (var k = 0; k < n && k < word.Length; k++)
            {
                var b = found[k];
                // Break b falls before character b of the word, so it is stored in the slot after
                // the character before it: a word from 10 with b of 3 marks breaks[12]. A slot
                // already marked is kept.
                if (b > 0 && b < word.Length && breaks[start + b - 1] is 0) breaks[start + b - 1] = BreakOpportunity.Allowed;
            }
        }
    }

    private const int None = 0, Thai = 1, Lao = 2, Myanmar = 3, Khmer = 4;

    internal static int ScriptOf(char c) => c switch
    {
        >= '\u0E01' and <= '\u0E3A' or >= '\u0E40' and <= '\u0E4E' => Thai,
        >= '\u0E81' and <= '\u0ECF' or >= '\u0EDC' and <= '\u0EDF' => Lao,
        >= '\u1000' and <= '\u103F' or >= '\u1050' and <= '\u108F' or >= '\u109A' and <= '\u109D'
            or >= '\uA9E0' and <= '\uA9EF' or >= '\uA9FA' and <= '\uA9FE' or >= '\uAA60' and <= '\uAA7F' => Myanmar,
        >= '\u1780' and <= '\u17D3' or '\u17D7' or '\u17DC' or '\u17DD' => Khmer,
        _ => None,
    };
}
