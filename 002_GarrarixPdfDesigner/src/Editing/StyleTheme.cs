/*
 * Builds the fixed list of themes the editor offers: Classic, Modern and Compact, each keying
 * style names such as @normal or @h1 to a small map of property settings. Themes do not all set
 * the same keys or properties. Compact has no @quote entry, and the Modern and Compact headings
 * set no Font, so code reading a theme must handle a missing key or property. All values stay
 * strings in their written form: sizes as bare numbers, spacing with pt or mm, Italic as "true"
 * and colours as hex. Whatever applies them has to parse them. The list is built once by the
 * static initializer, and every inner map comes from Settings.
 */
using System.Collections.Generic;
using System.Linq;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>A named set of style rules - the document's normal text, plus heading and quote looks.</summary>
/// <param name="Name">The theme's name.</param>
/// <param name="Description">A line saying what the theme looks like.</param>
/// <param name="Styles">The settings the theme gives each style - @normal, @h1, @h2, @h3 and @quote.</param>
public sealed record StyleTheme(
    string Name,
    string Description,
    IReadOnlyDictionary<string, IReadOnlyDictionary<StyleProperty, string>> Styles)
{
    /// <summary>The themes the editor offers.</summary>
    public static IReadOnlyList<StyleTheme> All { get; } =
    [
        new StyleTheme(
            "Classic",
            "Times for the text and the headings, as in a printed book.",
            new Dictionary<string, IReadOnlyDictionary<StyleProperty, string>>
            {
                ["@normal"] = Settings(
                    (StyleProperty.Font, "Times"),
                    (StyleProperty.Size, "10.5"),
                    (StyleProperty.LineHeight, "1.3"),
                    (StyleProperty.Color, "#1a1a1a")),

                ["@h1"] = Settings(
                    (StyleProperty.Font, "Times"),
                    (StyleProperty.Size, "20"),
                    (StyleProperty.SpaceAfter, "8pt")),

                ["@h2"] = Settings(
                    (StyleProperty.Font, "Times"),
                    (StyleProperty.Size, "15"),
                    (StyleProperty.SpaceBefore, "10pt"),
                    (StyleProperty.SpaceAfter, "4pt")),

                ["@h3"] = Settings(
                    (StyleProperty.Font, "Times"),
                    (StyleProperty.Size, "12.5"),
                    (StyleProperty.Italic, "true"),
                    (StyleProperty.SpaceBefore, "8pt")),

                ["@quote"] = Settings(
                    (StyleProperty.Italic, "true"),
                    (StyleProperty.Indent, "8mm"))
            }),

        new StyleTheme(
            "Modern",
            "Helvetica with blue headings and open line spacing.",
            new Dictionary<string, IReadOnlyDictionary<StyleProperty, string>>
            {
                ["@normal"] = Settings(
                    (StyleProperty.Font, "Helvetica"),
                    (StyleProperty.Size, "10"),
                    (StyleProperty.LineHeight, "1.45"),
                    (StyleProperty.Color, "#1f2937")),

                ["@h1"] = Settings(
                    (StyleProperty.Size, "24"),
                    (StyleProperty.Color, "#1f3a5f"),
                    (StyleProperty.SpaceAfter, "10pt")),

                ["@h2"] = Settings(
                    (StyleProperty.Size, "17"),
                    (StyleProperty.Color, "#1f3a5f"),
                    (StyleProperty.SpaceBefore, "12pt"),
                    (StyleProperty.SpaceAfter, "6pt")),

                ["@h3"] = Settings(
                    (StyleProperty.Size, "13"),
                    (StyleProperty.Color, "#2563eb"),
                    (StyleProperty.SpaceBefore, "8pt")),

                ["@quote"] = Settings(
                    (StyleProperty.Color, "#4b5563"),
                    (StyleProperty.Italic, "true"))
            }),

        new StyleTheme(
            "Compact",
            "Small text and tight spacing, to fit more on a page.",
            new Dictionary<string, IReadOnlyDictionary<StyleProperty, string>>
            {
                ["@normal"] = Settings(
                    (StyleProperty.Font, "Helvetica"),
                    (StyleProperty.Size, "9"),
                    (StyleProperty.LineHeight, "1.15")),

                ["@h1"] = Settings(
                    (StyleProperty.Size, "16"),
                    (StyleProperty.SpaceAfter, "4pt")),

                ["@h2"] = Settings(
                    (StyleProperty.Size, "13"),
                    (StyleProperty.SpaceBefore, "6pt"),
                    (StyleProperty.SpaceAfter, "2pt")),

                ["@h3"] = Settings(
                    (StyleProperty.Size, "11"),
                    (StyleProperty.SpaceBefore, "4pt"))
            })
    ];

    /// <summary>
    /// Turns the pairs into a map keyed by property. With no pairs it gives an empty map. A
    /// property given twice makes ToDictionary throw. Because this runs inside the static
    /// initializer of All, that throw would make StyleTheme's type initialization fail, rather than
    /// letting the later value win.
    /// </summary>
    private static Dictionary<StyleProperty, string> Settings(
        params (StyleProperty Property, string Value)[] values) =>
        values.ToDictionary(v => v.Property, v => v.Value);
}
