using System.Globalization;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// The character-level formatting toolbar's model: which Tier-1 text
/// properties an element exposes, and a change list in exactly the shape
/// ReplaceElementAttributes expects. The toolbar never manipulates markup text
/// — it reads and writes attributes and css declarations.
///
/// Two deliberate choices, both documented rather than accidental. The model
/// writes through the catalog's own attribute daub where one exists, and the
/// inline style elsewhere, always preserving whichever form the author already
/// used — rewriting an existing daub into style, or the reverse, would be exactly
/// the invisible normalization the markup-fidelity contract forbids. Tri-state
/// flags (underline, strike, bold, italic) clear back to "inherit" rather than
/// toggling to an explicit false, so applying a formatting choice and undoing it
/// leaves the attribute list exactly as it was.
/// </summary>
public static class TextFormat
{
    private static readonly HashSet<string> TextElements = new(StringComparer.Ordinal)
    {
        "text", "heading", "h1", "h2", "h3", "h4", "h5", "h6", "caption",
        "span", "strong", "em", "drop-cap", "cell",
    };

    private static readonly string[] TextCss =
        ["font-family", "font-size", "font-weight", "font-style", "text-decoration", "color", "text-align", "line-height"];

    private static readonly string[] TextAttributes =
        ["size", "bold", "italic", "color", "align", "weight"];

    /// True when the selected element can carry text formatting — the toolbar's
    /// enablement test. Text elements qualify by name; any other element needs a
    /// positive signal: a non-expression text attribute declared in its catalog entry.
    public static bool CanFormat(AxtElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Prefixed elements and the parentless root never take formatting.
        if (!string.IsNullOrEmpty(element.Prefix) || element.Parent is null)
            return false;
        if (!TextElements.Contains(element.LocalName))
            return Attributes(element).Any(a => TextAttributes.Contains(a.Name) && a.Kind is not TemplateAttributeKind.Expression);
        return true;
    }

    public static bool Supports(AxtElement element, TextProperty property)
    {
        ArgumentNullException.ThrowIfNull(element);
        // A property is supported through its own catalog attribute, or through a style attribute
        // of kind Css.
        return CanFormat(element) && (AttributeOf(element, property) is not null || HasCss(element));
    }

    /// <summary>
    /// The property's value on the element: its daub attribute if the author
    /// used one, else the inline style declaration, else null. Flags read as
    /// "true".
    /// </summary>
    public static string? Read(AxtElement element, TextProperty property)
    {
        ArgumentNullException.ThrowIfNull(element);
        List<(string Name, string Value)> css = HasCss(element) ? ParseCss(element.GetAttribute("style")) : [];
        // As in CSS, the last declaration of a name wins. A missing name yields the default tuple,
        // whose Value is null.
        string? Css(string name) => css.LastOrDefault(d => d.Name == name).Value;
        switch (property)
        {
            case TextProperty.Bold:
                // Bold reads as on for a true bold flag, a weight of bold, bolder or 600 and up,
                // or the same in css font-weight. An explicit "false" reads as null, not "false".
                return IsTrue(element.GetAttribute("bold")) || IsBoldWeight(element.GetAttribute("weight")) || IsBoldWeight(Css("font-weight")) ? "true" : null;
            case TextProperty.Italic:
                return IsTrue(element.GetAttribute("italic")) || Css("font-style") is "italic" or "oblique" ? "true" : null;
            case TextProperty.Underline:
                return IsTrue(element.GetAttribute("underline")) || Decorations(Css("text-decoration")).Contains("underline") ? "true" : null;
            case TextProperty.Strike:
                return IsTrue(element.GetAttribute("strike")) || Decorations(Css("text-decoration")).Contains("line-through") ? "true" : null;
            case TextProperty.FontFamily:
                return NonEmpty(element.GetAttribute("font")) ?? Unquote(Css("font-family"));
            case TextProperty.Size:
            {
                string? daub = NonEmpty(element.GetAttribute("size"));
                if (daub is not null) return Points(daub);
                string? fromCss = Css("font-size");
                return fromCss is null ? null : Points(fromCss);
            }
            case TextProperty.Color:
                return NonEmpty(element.GetAttribute("color")) ?? Css("color");
            case TextProperty.Align:
                return NonEmpty(element.GetAttribute("align")) ?? Css("text-align");
            case TextProperty.LineHeight:
                return NonEmpty(element.GetAttribute("line-height")) ?? Css("line-height");
            default:
                return null;
        }
    }

    public static bool IsOn(AxtElement element, TextProperty property) => Read(element, property) == "true";

    /// <summary>
    /// The change list that sets <paramref name="property"/> to
    /// <paramref name="value"/> — flags accept true/false/null, everything else a
    /// string or null (clear). Values equal to what the element already shows
    /// from an inherited source are dropped, so formatting a span won't duplicate
    /// a weight the heading already carries.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string?>> Changes(AxtElement element, TextProperty property, string? value)
    {
        ArgumentNullException.ThrowIfNull(element);
        if (!Supports(element, property))
            return [];
        // A value that is empty or only whitespace is treated like null, meaning clear or off.
        value = NonEmpty(value?.Trim());
        ResolvedTextStyle resolved = TextStyleResolver.ResolveInherited(element);
        List<KeyValuePair<string, string?>> changes = [];
        List<(string Name, string Value)> css = HasCss(element) ? ParseCss(element.GetAttribute("style")) : [];
        // The old style is taken after parsing and re-formatting, so a style that differs only in
        // spacing or casing of names does not by itself produce a "style" change.
        string? oldStyle = FormatCss(css);
        string? attribute = AttributeOf(element, property);
        bool on = value is not null && !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);

        switch (property)
        {
            case TextProperty.Bold:
                // Before the new flag is written, all css font-weight declarations and any weight
                // attribute are dropped, so the only bold signal left is the one written here.
                Remove(css, "font-weight");
                if (element.GetAttribute("weight") != null)
                    changes.Add(new("weight", null));
                // The flag is null when the wanted state matches what the element inherits, so the
                // attribute is removed rather than set. For example, bolding a span inside a bold
                // heading writes nothing.
                string? flag = on == resolved.Bold ? null : on ? "true" : "false";
                if (attribute is not null)
                    SetAttribute(changes, element, attribute, flag);
                else if (flag is not null)
                    css.Add(("font-weight", on ? "bold" : "normal"));
                break;
            case TextProperty.Italic:
                Remove(css, "font-style");
                string? italic = on == resolved.Italic ? null : on ? "true" : "false";
                if (attribute is not null)
                    SetAttribute(changes, element, attribute, italic);
                else if (italic is not null)
                    css.Add(("font-style", on ? "italic" : "normal"));
                break;
            case TextProperty.Underline or TextProperty.Strike:
                bool underline = property == TextProperty.Underline;
                bool inherited = underline ? resolved.Underline : resolved.Strike;
                if (attribute is not null)
                {
                    SetAttribute(changes, element, attribute, on == inherited ? null : on ? "true" : "false");
                    // Turning the line off also drops it from any text-decoration declaration,
                    // keeping the other lines that declaration carries.
                    string decorationLine = underline ? "underline" : "line-through";
                    List<string> existing = Decorations(css.LastOrDefault(d => d.Name == "text-decoration").Value);
                    if (!on && existing.Contains(decorationLine))
                    {
                        List<string> rest = existing.Where(d => d != decorationLine).ToList();
                        Remove(css, "text-decoration");
                        if (rest.Count > 0)
                            css.Add(("text-decoration", string.Join(' ', rest)));
                    }
                }
                else
                {
                    // Decorations don't cascade, so this element must carry the
                    // complete declared state — not just the line being toggled —
                    // and the other line goes with it whenever this element's own
                    // declaration is what's in effect.
                    ResolvedTextStyle declared = TextStyleResolver.Resolve(element);
                    // Underline and strike share one text-decoration declaration. The line not
                    // being toggled keeps its declared state, or it would be lost when the
                    // declaration is rewritten.
                    bool underlineValue = underline ? on : declared.Underline;
                    bool strikeValue = underline ? declared.Strike : on;
                    Remove(css, "text-decoration");
                    // The declaration is written only when it differs from the inherited state.
                    // "none" is used to suppress inherited lines.
                    if (underlineValue != resolved.Underline || strikeValue != resolved.Strike)
                    {
                        List<string> lines = [];
                        if (underlineValue) lines.Add("underline");
                        if (strikeValue) lines.Add("line-through");
                        css.Add(("text-decoration", lines.Count > 0 ? string.Join(' ', lines) : "none"));
                    }
                }
                break;
            default:
                string cssName = CssName(property);
                Remove(css, cssName);
                // Size is normalised before it is compared and written. For example, "12pt"
                // becomes "12", and the css form gets "pt" added back as "12pt".
                string? valueForStyle = property == TextProperty.Size && value is not null ? Points(value) : value;
                if (valueForStyle is not null && SameValue(property, valueForStyle, resolved.ValueOf(property)))
                    valueForStyle = null;
                if (attribute is not null)
                    SetAttribute(changes, element, attribute, valueForStyle);
                else if (valueForStyle is not null)
                    css.Add((cssName, property == TextProperty.Size ? valueForStyle + "pt"
                        : property == TextProperty.FontFamily && valueForStyle.Contains(' ') && !valueForStyle.Contains(',') ? "'" + valueForStyle + "'"
                        : valueForStyle));
                break;
        }

        string? newStyle = FormatCss(css);
        // The style is emitted only when it changed. A null value removes the attribute once no
        // declarations remain.
        if (!string.Equals(oldStyle, newStyle, StringComparison.Ordinal))
            changes.Add(new("style", newStyle));
        return changes;
    }

    /// <summary>
    /// The Clear command: removes every Tier-1 daub on the element and every
    /// recognized Tier-1 declaration (other css survives).
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string?>> ClearChanges(AxtElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        List<KeyValuePair<string, string?>> changes = [];
        if (!CanFormat(element))
            return changes;
        foreach (TextProperty property in Enum.GetValues<TextProperty>())
        {
            string? attribute = AttributeOf(element, property);
            if (attribute is not null && element.GetAttribute(attribute) != null)
                changes.Add(new(attribute, null));
        }
        // "weight" has no TextProperty of its own, so the loop above never clears it. It is
        // cleared here, but only where the catalog declares it.
        if (element.GetAttribute("weight") != null && Attributes(element).Any(a => a.Name == "weight"))
            changes.Add(new("weight", null));
        if (HasCss(element))
        {
            List<(string Name, string Value)> css = ParseCss(element.GetAttribute("style"));
            string? oldStyle = FormatCss(css);
            foreach (string name in TextCss) Remove(css, name);
            string? newStyle = FormatCss(css);
            if (!string.Equals(oldStyle, newStyle, StringComparison.Ordinal))
                changes.Add(new("style", newStyle));
        }
        return changes;
    }

    public static List<(string Name, string Value)> ParseCss(string? style)
    {
        List<(string, string)> declarations = [];
        if (string.IsNullOrWhiteSpace(style))
            return declarations;
        foreach (string part in style.Split(';'))
        {
            int colon = part.IndexOf(':', StringComparison.Ordinal);
            // Parts with no name before the colon are skipped, such as ":red" or the empty part
            // after a trailing ';'.
            if (colon <= 0) continue;
            // Names are lowercased but values keep their case. Declarations with an empty name or
            // value are dropped.
            string name = part[..colon].Trim().ToLowerInvariant();
            string value = part[(colon + 1)..].Trim();
            if (name.Length > 0 && value.Length > 0)
                declarations.Add((name, value));
        }
        return declarations;
    }

    public static string? FormatCss(IReadOnlyList<(string Name, string Value)> declarations)
    {
        ArgumentNullException.ThrowIfNull(declarations);
        if (declarations.Count == 0)
            return null;
        System.Text.StringBuilder builder = new();
        foreach ((string name, string value) in declarations)
        {
            // Output has the form "a: b; c: d" with no trailing semicolon. An empty list returns
            // null above.
            if (builder.Length > 0) builder.Append("; ");
            builder.Append(name).Append(": ").Append(value);
        }
        return builder.ToString();
    }

    private static string? AttributeOf(AxtElement element, TextProperty property)
    {
        string name = property switch
        {
            TextProperty.FontFamily => "font",
            TextProperty.Size => "size",
            TextProperty.Bold => "bold",
            TextProperty.Italic => "italic",
            TextProperty.Underline => "underline",
            TextProperty.Strike => "strike",
            TextProperty.Color => "color",
            TextProperty.Align => "align",
            _ => "line-height",
        };
        // The name is returned whenever the catalog declares it, even if the element does not set
        // it. That decides between writing an attribute and writing css.
        return Attributes(element).Any(a => a.Name == name) ? name : null;
    }

    /// <summary>
    /// Only non-flag properties reach this. The flag properties are handled in their own cases.
    /// </summary>
    private static string CssName(TextProperty property) => property switch
    {
        TextProperty.FontFamily => "font-family",
        TextProperty.Size => "font-size",
        TextProperty.Color => "color",
        TextProperty.Align => "text-align",
        _ => "line-height",
    };

    private static bool HasCss(AxtElement element) =>
        Attributes(element).Any(a => a.Name == "style" && a.Kind == TemplateAttributeKind.Css);

    private static IReadOnlyList<TemplateAttributeDefinition> Attributes(AxtElement element) =>
        ElementCatalog.DefinitionOf(element)?.Attributes ?? [];

    private static void Remove(List<(string Name, string Value)> css, string name) =>
        css.RemoveAll(d => d.Name == name);

    private static void SetAttribute(List<KeyValuePair<string, string?>> changes, AxtElement element, string attribute, string? value)
    {
        // A change is recorded only when the value differs. A null value removes the attribute.
        if (!string.Equals(element.GetAttribute(attribute), value, StringComparison.Ordinal))
            changes.Add(new(attribute, value));
    }

    private static bool SameValue(TextProperty property, string value, string? other)
    {
        if (other is null)
            return false;
        // Numbers compare within 0.001, so "12" equals "12.0". If either value is not a number,
        // the two count as different.
        if (property is TextProperty.Size or TextProperty.LineHeight)
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double a)
                && double.TryParse(other, NumberStyles.Float, CultureInfo.InvariantCulture, out double b)
                && Math.Abs(a - b) < 0.001;
        // Quotes are removed and case is ignored, so "'Arial'" equals "arial".
        return string.Equals(Unquote(value), Unquote(other), StringComparison.OrdinalIgnoreCase);
    }

    private static List<string> Decorations(string? value) =>
        value is null ? [] : value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(d => d != "none").ToList();

    private static bool IsTrue(string? value) => string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

    private static bool IsBoldWeight(string? value) =>
        value is not null && (value.Trim() is "bold" or "bolder")
        || value is not null && int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int weight) && weight >= 600;

    private static string? NonEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Any number of quote characters are stripped from both ends.
    /// </summary>
    private static string? Unquote(string? value) => value?.Trim().Trim('\'', '"');

    private static string? Points(string size)
    {
        string trimmed = size.Trim();
        string number = trimmed.EndsWith("pt", StringComparison.OrdinalIgnoreCase) ? trimmed[..^2].Trim() : trimmed;
        // Rounds to at most two decimals and drops trailing zeros, so "10.555pt" becomes "10.56".
        // A value that does not parse is returned trimmed, with any unit left on it.
        return double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value.ToString("0.##", CultureInfo.InvariantCulture) : trimmed;
    }
}
