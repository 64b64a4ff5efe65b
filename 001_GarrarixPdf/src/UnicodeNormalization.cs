using System.Text;

namespace Garrarix.Pdf;

/// <summary>The Unicode normalization forms (UAX #15) the library needs, over the platform's normalizer.</summary>
internal static class UnicodeNormalization
{
    /// <summary>The text in form C (canonical composition).</summary>
    public static string NormalizeC(string text) => text.Normalize(NormalizationForm.FormC);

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
