using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// The text settings of one composition, separate from the text of any one element: the
/// style registry, the fonts, the word breaker and the hyphenation rules per language.
/// Built once when the document is laid out and passed down.
/// </summary>
internal sealed class TextContext(StyleSheet styles, string? lang,
    IReadOnlyDictionary<string, IHyphenator> hyphenators, LayoutFonts? fonts = null,
    IWordBreaker? wordBreaker = null)
{
    /// <summary>The built in context, with no global rules: the hyphenation patterns load themselves on demand.</summary>
    public static TextContext Default { get; } =
        new(new StyleSheet(), null, new Dictionary<string, IHyphenator>(), null);

    public StyleSheet Styles { get; } = styles;

    /// <summary>
    /// Never null: missing fonts become LayoutFonts.Empty, the same value Root is built with.
    /// </summary>
    public LayoutFonts Fonts { get; } = fonts ?? LayoutFonts.Empty;

    /// <summary>The text every paragraph is set with before an element's own styles.</summary>
    public TextStyle Root { get; } = styles.Root(lang!, fonts ?? LayoutFonts.Empty);

    public IWordBreaker? WordBreaker { get; } = wordBreaker;

    private readonly IReadOnlyDictionary<string, IHyphenator> _hyphenators = hyphenators;

    /// <summary>The hyphenation rules of a language: what the document registered for its full
    /// name, then for its primary subtag ("es" for "es-ES"), otherwise the built-in patterns of
    /// the language.</summary>
    public IHyphenator? Hyphenator(string lang)
    {
        // A null or empty language means no hyphenation.
        if (string.IsNullOrEmpty(lang))
            return null;
        if (_hyphenators.TryGetValue(lang, out IHyphenator? own))
            return own;
        // Keeps the text before the first '-' or '_': "es-ES" and "es_ES" give "es". A tag with
        // neither gives itself, so the second lookup repeats the first.
        string shorter = lang[..^(lang.Length - lang.Split(['-', '_'])[0].Length)];
        return _hyphenators.TryGetValue(shorter, out IHyphenator? shortest) ? shortest
            : PatternHyphenator.ForLanguage(lang);
    }
}
