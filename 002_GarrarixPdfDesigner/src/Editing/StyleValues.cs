namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// Checks the values typed for a style before any of them is written.
/// </summary>
public static class StyleValues
{
    /// <summary>
    /// <paramref name="text"/> checked for <paramref name="property"/>: empty text removes the
    /// setting, a measure must read as a length, and nothing may break out of its declaration.
    /// </summary>
    public static StyleValue Parse(StyleProperty property, string? text)
    {
        var value = text?.Trim();
        if (string.IsNullOrEmpty(value)) return new StyleValue(null, null);
        if (!IsSafeCss(value))
            return new StyleValue(null, $"\"{value}\" cannot be a style value: a semicolon, a brace or a comment would change other rules.");

        return property switch
        {
            StyleProperty.Size or StyleProperty.SpaceBefore or StyleProperty.SpaceAfter or StyleProperty.Indent
                or StyleProperty.LeftIndent or StyleProperty.RightIndent when !Lengths.TryParse(value, out _)
                => new StyleValue(null, $"\"{value}\" is not a length; write a number of points, or one with mm, cm, in or pt."),
            _ => new StyleValue(value, null),
        };
    }

    /// <summary>
    /// Whether <paramref name="value"/> stays inside one declaration: no semicolon, brace,
    /// comment or line break.
    /// </summary>
    public static bool IsSafeCss(string value) =>
        value.IndexOfAny([';', '{', '}', '\r', '\n']) < 0 && !value.Contains("/*") && !value.Contains("*/");
}
