using System.Collections.Generic;
using System.Globalization;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

// ONE truthful answer to "what does this text look like?". Both the
// font-family ComboBox and the formatting-commands feature need to know
// the effective inherited style at the cursor, and computing it twice
// guarantees drift.
public static class TextStyleResolver
{
    // A text element inherits from its ancestors: the `base` class seeds
    // everything, then each ancestor from the root down applies its
    // built-in class, CSS rules, user classes and own properties.
    public static ResolvedTextStyle Resolve(AxtElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return ResolveCore(element, includeSelf: true);
    }

    // The style a node would fall back to WITHOUT itself — the anchor a
    // run differs from to be worth an `r`.
    public static ResolvedTextStyle ResolveInherited(AxtElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return ResolveCore(element, includeSelf: false);
    }

    static ResolvedTextStyle ResolveCore(AxtElement element, bool includeSelf)
    {
        // The root is found from the element itself, so the base class, user classes and style
        // sheets always come from the same tree as the element.
        var root = Root(element);
        var (baseClass, classes) = ClassesOf(root);
        var styleRules = CssRulesOf(root);
        var style = new State(ResolvedTextStyle.Default);
        // The base class is applied with css: false, so its `style` attribute is read as legacy
        // tokens. It comes before the body and type rules, so those rules override it.
        if (baseClass != null) Apply(style, baseClass, css: false);

        // CSS rules, in document order and outside the class cascade:
        // body before element type before class (renderer/axt.rs). They
        // seed the style an inner declaration then overrides below.
        foreach (var selector in DocumentStyles.BaseSelectors)
        {
            // Only the exact selectors listed in BaseSelectors are applied here, before any
            // ancestor is visited.
            ApplyRules(style, styleRules, selector);
        }

        var chain = new List<AxtElement>();
        // The walk stops before the node whose Parent is null, so the root is never part of the
        // chain. If the element is the root, the chain is empty and only the base class and base
        // selectors apply.
        for (AxtNode? node = element; node is AxtElement found && found.Parent is not null;
            node = found.Parent)
        {
            chain.Add(found);
        }
        // Root-most first, so the innermost ancestor is applied last and its values win.
        chain.Reverse();

        foreach (var ancestor in chain)
        {
            var builtIn = BuiltInClass(ancestor);
            if (builtIn is not null)
            {
                ApplyBuiltIn(style, builtIn);
                // A user class named after a built-in (for example `h1`) is applied after the
                // machine defaults, so it can override the fixed size and bold.
                if (classes.TryGetValue(builtIn, out var userBuiltIn))
                {
                    Apply(style, userBuiltIn, css: false);
                }
            }
            if (string.IsNullOrEmpty(ancestor.Prefix))
            {
                ApplyRules(style, styleRules, ancestor.LocalName);
                // A cell matches the header rule only when its grandparent is a `head`. The row in
                // between is not checked.
                if (ancestor.LocalName == "cell"
                    && ancestor.Parent is AxtElement row
                    && (row.Parent as AxtElement)?.LocalName == "head")
                {
                    ApplyRules(style, styleRules, "table > head cell");
                }
            }
            var names = (ancestor.GetAttribute("class") ?? string.Empty)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (var name in names)
            {
                if (classes.TryGetValue(name, out var userClass))
                {
                    // Classes apply in the order they are listed, so the later one wins. Names
                    // with no matching `class` are ignored.
                    Apply(style, userClass, css: false);
                }
            }
            // A dotted selector is one class name: `.lead` must not
            // style an element merely because its class mentions lead
            // (renderer/axt.rs split_terminal + class_set_contains).
            foreach (var name in names)
            {
                // Dotted CSS rules run after all user classes, so a CSS class rule overrides a
                // user class of the same name.
                ApplyRules(style, styleRules, "." + name);
            }
            // includeSelf: false drops only the element's own attributes and inline style. Its
            // built-in class, type rules and classes still apply.
            if (includeSelf || !ReferenceEquals(ancestor, element))
            {
                Apply(style, ancestor, css: true);
            }
        }
        return style.ToStyle();
    }

    // Every `<style>` element's CSS, in document order with its scope —
    // the resolver's view of styles.cs DocumentStyles.CssSheets.
    static List<(string SelectorList, Dictionary<StyleProperty, string> Settings)> CssRulesOf(
        AxtElement root)
    {
        var rules = new List<(string, Dictionary<StyleProperty, string>)>();
        foreach (var (_, sheet, _, _) in DocumentStyles.CssSheets(root))
        {
            foreach (var rule in sheet.Rules)
            {
                var settings = DocumentStyles.FromCss(rule.Declarations);
                foreach (var selector in rule.Selectors)
                {
                    // A rule with several selectors adds one entry per selector, and every entry
                    // shares the same settings dictionary.
                    rules.Add((selector, settings));
                }
            }
        }
        return rules;
    }

    static void ApplyRules(State style, List<(string, Dictionary<StyleProperty, string>)> rules,
        string selector)
    {
        foreach (var (listed, settings) in rules)
        {
            // The match is exact string equality, so a compound selector only matches the literal
            // strings passed in. Among equal selectors, later rules override earlier ones.
            if (listed == selector) ApplySettings(style, settings);
        }
    }

    static void ApplySettings(State style,
        IReadOnlyDictionary<StyleProperty, string> settings)
    {
        foreach (var (property, value) in settings)
        {
            switch (property)
            {
                case StyleProperty.Font:
                    style.FontFamily = Family(value);
                    break;
                case StyleProperty.Size:
                    // Relative sizes resolve against the size built up so far. With 11pt, "2em"
                    // gives 22.
                    if (Size(value, style.Size) is double size) style.Size = size;
                    break;
                case StyleProperty.Bold:
                    if (Flag(value) is bool bold) style.Bold = bold;
                    break;
                case StyleProperty.Italic:
                    if (Flag(value) is bool italic) style.Italic = italic;
                    break;
                case StyleProperty.Underline:
                    if (Flag(value) is bool underline) style.Underline = underline;
                    break;
                case StyleProperty.Strike:
                    if (Flag(value) is bool strike) style.Strike = strike;
                    break;
                case StyleProperty.Color:
                    style.Color = value;
                    break;
                case StyleProperty.Align:
                    if (Align(value) is string align) style.Align = align;
                    break;
                case StyleProperty.LineHeight:
                    // The multiplier — pts stay out of the editing shape.
                    if (LineHeight(value) is double ratio) style.LineHeight = ratio;
                    break;
            }
        }
    }

    public static ResolvedTextStyle ResolveSettings(
        IReadOnlyDictionary<StyleProperty, string> settings)
    {
        // This starts from Default with no inheritance, so it shows what the settings alone
        // produce.
        ArgumentNullException.ThrowIfNull(settings);
        var style = new State(ResolvedTextStyle.Default);
        ApplySettings(style, settings);
        return style.ToStyle();
    }

    static AxtElement Root(AxtElement element)
    {
        var root = element;
        while (root.Parent is AxtElement above) root = above;
        return root;
    }

    static (AxtElement? Base, Dictionary<string, AxtElement> Classes) ClassesOf(AxtElement root)
    {
        AxtElement? baseClass = null;
        var classes = new Dictionary<string, AxtElement>(StringComparer.Ordinal);
        foreach (var masters in root.Elements("styles"))
        {
            foreach (var style in masters.Elements())
            {
                if (style.LocalName == "base") baseClass = style;
                else if (style.LocalName == "class")
                {
                    var name = style.GetAttribute("name");
                    // A later `class` with the same name replaces an earlier one. Likewise, the
                    // last `base` wins.
                    if (!string.IsNullOrEmpty(name)) classes[name] = style;
                }
            }
        }
        return (baseClass, classes);
    }

    // The built-in classes named by machine in
    // the formatting grammar; apply order must match axt.rs ancestor.
    static string? BuiltInClass(AxtElement element)
    {
        if (!string.IsNullOrEmpty(element.Prefix)) return null;
        return element.LocalName switch
        {
            "h1" or "h2" or "h3" or "h4" or "h5" or "h6"
                or "em" or "strong" => element.LocalName,
            "cell" => "td",
            "heading" when int.TryParse(element.GetAttribute("level"),
                    NumberStyles.None, CultureInfo.InvariantCulture, out var level)
                && level is >= 1 and <= 6
                => "h" + level.ToString(CultureInfo.InvariantCulture),
            _ => null,
        };
    }

    // The heading sizes renderer/axt.rs pins by machine.
    static readonly double[] HeadingSizes = [22, 16, 13, 11.5, 10.5, 10];

    static void ApplyBuiltIn(State style, string name)
    {
        if (name.Length == 2 && name[0] == 'h' && name[1] is >= '1' and <= '6')
        {
            // "h1".."h6" index 0..5, so "h3" gives 13pt.
            style.Size = HeadingSizes[name[1] - '1'];
            style.Bold = true;
        }
        else if (name == "strong") style.Bold = true;
        else if (name == "em") style.Italic = true;
    }

    // The authored properties of one element, onto the running style:
    // attributes then, for css sources, the inline declarations (which
    // win inside one element — the edit tools always write one source).
    static void Apply(State style, AxtElement source, bool css)
    {
        var family = Text(source.GetAttribute("font"));
        if (family != null) style.FontFamily = Family(family);
        var size = Text(source.GetAttribute("size"));
        if (size != null && Size(size, style.Size) is double points && source.LocalName != "master")
            style.Size = points;
        // A `master` keeps the size it inherits; its other attributes
        // apply as on any element.
        if (Flag(source.GetAttribute("bold")) is bool bold) style.Bold = bold;
        // Weight is read after bold, so `weight` wins when both are set.
        if (Weight(source.GetAttribute("weight")) is bool heavy) style.Bold = heavy;
        if (Flag(source.GetAttribute("italic")) is bool italic) style.Italic = italic;
        if (Flag(source.GetAttribute("underline")) is bool underline) style.Underline = underline;
        if (Flag(source.GetAttribute("strike")) is bool strike) style.Strike = strike;
        if (Text(source.GetAttribute("color")) is string color) style.Color = color;
        if (Align(source.GetAttribute("align")) is string align) style.Align = align;
        if (LineHeight(source.GetAttribute("line-height")) is double ratio) style.LineHeight = ratio;
        var inline = source.GetAttribute("style");
        if (!css)
        {
            // Legacy inline tokens (renderer/axt.rs Style::apply).
            foreach (var token in (inline ?? string.Empty)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                switch (token.ToLowerInvariant())
                {
                    case "italic" or "oblique": style.Italic = true; break;
                    case "bold": style.Bold = true; break;
                    case "normal": style.Italic = false; break;
                }
            }
        }
        else
        {
            // The typed parser is the shared authority for receiving the
            // same declarations as the renderer, including escaped names
            // and escaped custom-property values (renderer/css.rs).
            foreach (var (name, value) in TextFormat.ParseCss(inline))
            {
                switch (name)
                {
                    case "font-family": style.FontFamily = Family(value); break;
                    case "font-size" when Size(value, style.Size) is double cssPoints:
                        style.Size = cssPoints;
                        break;
                    case "font-weight" when Weight(value) is bool cssHeavy:
                        style.Bold = cssHeavy;
                        break;
                    case "font-style":
                        // Any value other than italic or oblique, such as "normal", clears italic.
                        var style_ = value.Trim();
                        style.Italic = style_ is "italic" or "oblique";
                        break;
                    case "text-decoration":
                        // Word tokens only and order-insensitive
                        // (renderer/css.rs Decoration::apply_word).
                        var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries
                            | StringSplitOptions.TrimEntries);
                        // One declaration sets both flags, so "underline" alone also clears
                        // strike.
                        style.Underline = words.Contains("underline");
                        style.Strike = words.Contains("line-through");
                        break;
                    case "color": style.Color = value.Trim(); break;
                    case "text-align" when Align(value) is string aligned:
                        style.Align = aligned;
                        break;
                    case "line-height" when LineHeight(value) is double cssRatio:
                        style.LineHeight = cssRatio;
                        break;
                }
            }
        }
    }

    static string? Text(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    static string Family(string value)
    {
        // "'Body Face', serif" gives "Body Face". If the first entry is empty, as in ",serif", the
        // whole trimmed value is kept.
        var first = value.Split(',')[0].Trim().Trim('\'', '"');
        return first.Length > 0 ? first : value.Trim();
    }

    /// <summary>
    /// Matching is case-insensitive. Any value other than true or false yields null, which leaves
    /// the style unchanged.
    /// </summary>
    static bool? Flag(string? value) => value?.Trim() switch
    {
        _ when string.Equals(value?.Trim(), "true", StringComparison.OrdinalIgnoreCase) => true,
        _ when string.Equals(value?.Trim(), "false", StringComparison.OrdinalIgnoreCase) => false,
        _ => null,
    };

    /// <summary>
    /// NumberStyles.None rejects "600.5" and "-700". "700" is bold and "400" is not.
    /// </summary>
    static bool? Weight(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "" or null => null,
            "bold" or "bolder" => true,
            "normal" or "lighter" => false,
            var number when int.TryParse(number, NumberStyles.None,
                CultureInfo.InvariantCulture, out var weight) => weight >= 600,
            _ => null,
        };

    static string? Align(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "left" or "start" => "left",
            "center" or "centre" => "center",
            "right" or "end" => "right",
            "justify" => "justify",
            _ => null,
        };

    // A point size as the ¶ dialog offers it: a bare number of points,
    // or a number with one of the shared length suffixes. The suffix is
    // resolved against the INHERITED size (`2em`): the unit is a function
    // of the element being styled, not of the document at large.
    static double? Size(string value, double current)
    {
        var text = value.Trim().ToLowerInvariant();
        // "rem" is excluded here so it falls through to Lengths.TryParse instead of being read as
        // em.
        if (text.EndsWith("em", StringComparison.Ordinal)
            && !text.EndsWith("rem", StringComparison.Ordinal)
            && double.TryParse(text[..^2],
                NumberStyles.Float, CultureInfo.InvariantCulture, out var em))
            return em * current;
        // "150%" with an inherited 12pt gives 18.
        if (text.EndsWith('%') && double.TryParse(text[..^1],
                NumberStyles.Float, CultureInfo.InvariantCulture, out var percent))
            return percent / 100.0 * current;
        // A bare number is taken as points, whatever size was inherited.
        if (double.TryParse(text, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var points)) return points;
        return Lengths.TryParse(text, out var length) ? length : null;
    }

    // A positive multiplier (the renderer's `> 0.0` line height).
    static double? LineHeight(string? value)
    {
        var text = value?.Trim();
        // !(ratio > 0) also rejects NaN, so "0", "-1" and "NaN" all yield null.
        return string.IsNullOrEmpty(text)
            || !double.TryParse(text,
                NumberStyles.Float, CultureInfo.InvariantCulture, out var ratio)
            || !(ratio > 0)
            ? null : ratio;
    }

    /// <summary>
    /// This is a mutable accumulator for one resolution. ToStyle takes a snapshot at the end.
    /// </summary>
    sealed class State(ResolvedTextStyle start)
    {
        public string FontFamily { get; set; } = start.FontFamily;
        public double Size { get; set; } = start.Size;
        public bool Bold { get; set; } = start.Bold;
        public bool Italic { get; set; } = start.Italic;
        public bool Underline { get; set; } = start.Underline;
        public bool Strike { get; set; } = start.Strike;
        public string Color { get; set; } = start.Color;
        public string Align { get; set; } = start.Align;
        public double LineHeight { get; set; } = start.LineHeight;

        public ResolvedTextStyle ToStyle() => new(FontFamily, Size, Bold, Italic,
            Underline, Strike, Color, Align, LineHeight);
    }
}
