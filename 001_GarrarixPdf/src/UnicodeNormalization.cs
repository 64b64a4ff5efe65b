using System.Text;

namespace Garrarix.Pdf;

/// <summary>The Unicode normalization forms (UAX #15) the library needs, over the platform's normalizer.</summary>
internal static class UnicodeNormalization
{
    /// <summary>The text in form C (canonical composition).</summary>
    public static string NormalizeC(string text) => text.Normalize(NormalizationForm.FormC);

    /// <summary>
    /// The text in form C, with a map from each offset of the result (its length included) to the
    /// offset of <paramref name="text"/> it comes from; null, with no map, when the text is
    /// already in form C. Each base character is composed with the marks that follow it.
    /// </summary>
    public static string? NormalizeC(ReadOnlySpan<char> text, out int[]? map)
    {
        map = null;
        if (text.IsNormalized(NormalizationForm.FormC))
            return null;
        var result = new StringBuilder(text.Length);
        var offsets = new List<int>(text.Length + 1);
        var start = 0;
        while (start < text.Length)
        {
            var end = start + Step(text, start);
            while (end < text.Length && Continues(text, end))
                end += Step(text, end);
            var cluster = text[start..end].ToString().Normalize(NormalizationForm.FormC);
            result.Append(cluster);
            for (var i = 0; i < cluster.Length; i++)
                offsets.Add(start);
            start = end;
        }
        offsets.Add(text.Length);
        map = [.. offsets];
        return result.ToString();

        static int Step(ReadOnlySpan<char> text, int at) =>
            char.IsHighSurrogate(text[at]) && at + 1 < text.Length && char.IsLowSurrogate(text[at + 1]) ? 2 : 1;

        // Marks and the vowel and final jamo of Hangul compose with what comes before them.
        static bool Continues(ReadOnlySpan<char> text, int at)
        {
            if (Rune.DecodeFromUtf16(text[at..], out var rune, out _) != System.Buffers.OperationStatus.Done)
                return false;
            if (rune.Value is >= 0x1160 and <= 0x11FF)
                return true;
            return Rune.GetUnicodeCategory(rune) is System.Globalization.UnicodeCategory.NonSpacingMark
                or System.Globalization.UnicodeCategory.SpacingCombiningMark
                or System.Globalization.UnicodeCategory.EnclosingMark;
        }
    }

    /// <summary>The text in form D (canonical decomposition).</summary>
    public static string NormalizeD(string text) => text.Normalize(NormalizationForm.FormD);

    /// <summary>The text in form KC (compatibility composition).</summary>
    public static string NormalizeKC(string text) => text.Normalize(NormalizationForm.FormKC);

    /// <summary>
    /// Normalizes <paramref name="text"/> to form KC into a buffer from <paramref name="rent"/>,
    /// so a secret is never left in a string the caller cannot clear. Returns the length of the
    /// result; <paramref name="normalized"/> stays null when the text is already in form KC.
    /// </summary>
    public static int NormalizeKC(ReadOnlySpan<char> text, Func<int, char[]> rent, out char[]? normalized)
    {
        normalized = null;
        if (text.IsNormalized(NormalizationForm.FormKC))
            return text.Length;
        var length = text.Length * 18 + 16;
        while (true)
        {
            var buffer = rent(length);
            if (text.TryNormalize(buffer, out var written, NormalizationForm.FormKC))
            {
                normalized = buffer;
                return written;
            }
            Array.Clear(buffer);
            length *= 2;
        }
    }
}
