namespace Garrarix.Pdf.Templates.Css;

/// <summary>
/// The recognised CSS properties.
/// </summary>
internal static partial class CssProperties
{
    /// <summary>The maximum number of background layers a single rule may stack.</summary>
    internal const int MaxBackgroundLayers = 32;

    /// <summary>CSS pixels are defined as 96 per inch (css-values-4 §6.1.1).</summary>
    private const double CssPixelDpi = 96d;

    public static bool IsKnown(string name) => ByName.ContainsKey(name);

    /// <summary>
    /// Returns the tags of enabled features only, so "\"tnum\", \"liga\" 0" yields ["tnum"] and
    /// "normal" yields none.
    /// </summary>
    private static string[] FeatureTags(string css)
    {
        if (css.Trim().Equals("normal", StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }

        var tags = new List<string>();
        foreach (var part in css.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Empty and trimmed entries are dropped by the split above, so tokens[0] always
            // exists.
            var tokens = part.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            var tag = tokens[0].Trim('"', '\'');
            var enabled = tokens.Length < 2 || tokens[1] is "1" or "on";
            // Only 0, 1, on or off may follow a tag.
            if (tokens.Length > 2 || (tokens.Length == 2 && tokens[1] is not ("0" or "1" or "on" or "off")))
            {
                throw new FormatException($"'{part}' is not a feature setting such as \"tnum\" or \"liga\" 0.");
            }

            if (enabled)
            {
                tags.Add(tag);
            }
        }

        return [.. tags];
    }
}
