namespace Garrarix.Pdf.Text;

internal static class LanguageTag
{
    // a tag is subtags of one to eight ASCII letters or digits joined by hyphens, and its
    // first subtag is letters only
    public static bool IsValid (string text)
    {
        // An empty text or a leading, trailing or doubled hyphen gives an empty part and fails;
        // "en-US" passes, "1en" fails.
        var parts = text.Split('-');
        return parts.All(static p => p.Length is > 0 and <= 8 && p.All(char.IsAsciiLetterOrDigit))
            && parts[0].All(char.IsAsciiLetter);
    }
}
