/*
 * Turns parsed stylesheet rules into one callback that configures the layout engine's styles.
 * Rules are collected in file order. Cascade groups them by selector and merges their declarations
 * so each property appears once. Compile then turns each merged declaration into a setter through
 * Setter, which parses and range-checks the value. A value that fails to parse is reported as
 * diagnostic AXT0221 rather than thrown, so one bad declaration does not stop the others.
 */
using System.Globalization;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Templates;

/// <summary>Collects the rules as they are met in the file, in file order.</summary>
internal sealed class StyleSheetModel
{
    /// <summary>
    /// Each rule's position in this list is also its Order, the tie-breaker the cascade uses
    /// between rules of equal specificity.
    /// </summary>
    private readonly List<StyleRule> _rules = [];

    public IReadOnlyList<StyleRule> Rules => _rules;

    /// <summary>
    /// The order index is the count before adding, so the first rule gets 0, the second 1, and so
    /// on; indexes are unique and rising as long as rules are only appended.
    /// </summary>
    public void Add(StyleSelector selector, IReadOnlyList<StyleDeclaration> declarations)
        => _rules.Add(new StyleRule(selector, declarations, _rules.Count));

    /// <summary>Every name given as a class, in writing order and without repetition.</summary>
    public IEnumerable<string> ClassNames
        => _rules.Where(r => r.Selector.Kind == SelectorKind.Class)
            .Select(r => r.Selector.Name)
            .Distinct(StringComparer.Ordinal);

    /// <summary>
    /// The result of the cascade: the declarations of every rule, the rules of a higher
    /// specificity first. For one selector the declarations of its rules are together, in
    /// writing order, and a property appears once – a later declaration overrides an earlier one,
    /// while a property that only appears earlier keeps its place.
    /// </summary>
    public IReadOnlyList<(StyleSelector Selector, IReadOnlyList<StyleDeclaration> Declarations)> Cascade()
    {
        List<(StyleSelector, IReadOnlyList<StyleDeclaration>)> cascaded = [];
        // Sorting is ascending by specificity, then by file order. GroupBy keeps the order in
        // which each selector first appears in that sorted sequence, and keeps rule order inside
        // each group, so groups come out from lowest specificity upward.
        foreach (IGrouping<StyleSelector, StyleRule> group in _rules
            .OrderBy(r => r.Selector.Specificity).ThenBy(r => r.Order)
            .GroupBy(r => r.Selector))
        {
            // The dictionary holds the winning declaration per property, while the list keeps
            // where each property was first seen.
            Dictionary<string, StyleDeclaration> byProperty = new(StringComparer.Ordinal);
            List<string> order = [];
            foreach (StyleDeclaration declaration in group.SelectMany(r => r.Declarations))
            {
                // Example: a rule ".a {size: 10; color: red}" followed by ".a {size: 12}" yields
                // [size: 12, color: red]; size keeps its first position but takes the later value.
                if (!byProperty.ContainsKey(declaration.Property)) order.Add(declaration.Property);
                byProperty[declaration.Property] = declaration;
            }
            cascaded.Add((group.Key, order.Select(p => byProperty[p]).ToList()));
        }
        return cascaded;
    }

    /// <summary>One engine setter for every stylesheet – what a paragraph without a class receives.</summary>
    public Action<IStyles> Compile(List<TemplateDiagnostic> diagnostics, bool hasFonts = false)
    {
        List<(StyleSelector Selector, List<Action<IStyle>> Setters)> compiled = [];
        foreach ((StyleSelector selector, IReadOnlyList<StyleDeclaration> declarations) in Cascade())
        {
            List<Action<IStyle>> setters = [];
            // The "padding" shorthand comes before everything else, whatever the order in the file,
            // so that a single side set in the same rule overrides it.
            foreach (StyleDeclaration d in declarations.OrderBy(d => d.Property == "padding" ? 0 : 1))
            {
                // A FormatException from any value parser drops only this declaration. The rest of
                // the rule still compiles, and the problem is recorded as an error against the
                // declaration's position.
                try
                {
                    Action<IStyle>? setter = Setter(d, declarations, diagnostics, hasFonts);
                    if (setter != null) setters.Add(setter);
                }
                catch (FormatException ex)
                {
                    diagnostics.Add(Error(d, "AXT0221",
                        $"The style property '{d.Property}' of {selector}: {ex.Message}"));
                }
            }
            compiled.Add((selector, setters));
        }
        // Parsing and validation happen once, here in Compile. The returned callback only replays
        // the prepared setters, in cascade order, each time it is invoked.
        return styles =>
        {
            foreach ((StyleSelector selector, List<Action<IStyle>> setters) in compiled)
            {
                // Setters run in list order, so a later setter for an overlapping property wins;
                // this is why padding is sorted ahead of the single sides.
                Action<IStyle> combined = style => { foreach (Action<IStyle> setter in setters) setter(style); };
                if (selector.Kind == SelectorKind.Base) styles.Base(combined);
                else styles.Class(selector.Name, combined);
            }
        };
    }

    /// <summary>One builder method per property; returns null when the property is read together with another one or is left out.</summary>
    private static Action<IStyle>? Setter(
        StyleDeclaration d,
        IReadOnlyList<StyleDeclaration> all,
        List<TemplateDiagnostic> diagnostics,
        bool hasFonts)
    {
        string value = d.Value;
        switch (d.Property)
        {
            case "font":
                string family = value.Trim();
                // The match ignores case, but the family is passed on with its original spelling.
                bool builtIn = family.ToLowerInvariant() is "helvetica" or "arial" or "sans-serif" or "sans"
                    or "times" or "times-roman" or "times new roman" or "serif"
                    or "courier" or "courier new" or "monospace" or "mono";
                if (builtIn) return style => style.Font(family);
                if (hasFonts)
                {
                    // A family that is not built in uses the registered face with the same name when there is one;
                    // the fallback chain is how the text keeps something legible if it is not there.
                    string chain = family + ", sans-serif";
                    return style => style.Font(chain);
                }
                // Without registered fonts an unknown family is only a warning. Returning null
                // drops the declaration, so whatever font an earlier or lower-specificity rule set
                // still applies.
                diagnostics.Add(new TemplateDiagnostic(TemplateSeverity.Warning, "AXT0222",
                    $"The font '{family}' is not registered; text uses Helvetica. Register fonts with TemplateOptions.Fonts, or use Helvetica, Times or Courier.",
                    d.Pos.Line, d.Pos.Column, d.Pos.Template));
                return null;
            case "size":
                Length size = PositiveLength(AxtValues.RelativeLength(value), value);
                return style => style.Size(size);
            case "weight":
                bool bold = AxtValues.Weight(value);
                return style => style.Bold(bold);
            case "style":
                bool italic = AxtValues.FontStyle(value);
                return style => style.Italic(italic);
            case "bold":
                bool boldFlag = AxtValues.Boolean(value);
                return style => style.Bold(boldFlag);
            case "italic":
                bool italicFlag = AxtValues.Boolean(value);
                return style => style.Italic(italicFlag);
            case "color":
                PdfColor color = AxtValues.Color(value);
                return style => style.Color(color);
            case "line-height":
                // A bare number is read as a multiple of the font size, so "1.2" becomes 1.2.
                // Anything else, such as "14pt", fails this parse and is read as a length. Both
                // forms must be above zero.
                if (double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double multiple))
                {
                    double lineHeight = Positive(multiple, value);
                    return style => style.LineHeight(lineHeight);
                }
                Length leading = PositiveLength(AxtValues.RelativeLength(value), value);
                return style => style.LineHeight(leading);
            case "align":
                Align align = AxtValues.Align(value);
                return style => style.Align(align);
            case "underline":
                bool underline = AxtValues.Boolean(value);
                return style => style.Underline(underline);
            case "strike":
                bool strike = AxtValues.Boolean(value);
                return style => style.Strike(strike);
            case "highlight":
                PdfColor highlight = AxtValues.Color(value);
                return style => style.Highlight(highlight);
            case "hyphenate":
                bool hyphenate = AxtValues.Boolean(value);
                return style => style.Hyphenate(hyphenate);
            case "lang":
                string lang = value.Trim();
                if (lang.Length == 0) throw new FormatException("a language tag such as de-DE is needed.");
                return style => style.Lang(lang);
            case "direction":
                Direction direction = AxtValues.Direction(value);
                return style => style.Direction(direction);
            case "writing-mode":
                WritingMode mode = AxtValues.WritingMode(value);
                return style => style.WritingMode(mode);
            case "text-orientation":
                TextOrientation orientation = AxtValues.TextOrientation(value);
                return style => style.TextOrientation(orientation);
            case "combine-upright":
                bool combine = AxtValues.Boolean(value);
                return style => style.CombineUpright(combine);
            case "combine-digits":
                // Only whole values from 2 to 4 pass; "3.0" is accepted as 3, while "2.5" or "5"
                // throw.
                if (!double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double digits)
                    || digits != Math.Floor(digits) || digits is < 2 or > 4)
                    throw new FormatException("give 2, 3 or 4 digits.");
                return style => style.CombineDigits((int)digits);
            case "space-before":
                Length before = NonNegativeLength(AxtValues.RelativeLength(value), value);
                return style => style.SpaceBefore(before);
            case "space-after":
                Length after = NonNegativeLength(AxtValues.RelativeLength(value), value);
                return style => style.SpaceAfter(after);
            case "text-indent":
                Length indent = AxtValues.RelativeLength(value);
                // The companion flag is looked up in the same merged list, where each property
                // appears at most once. When the flag is absent, first is false.
                string? firstText = all.FirstOrDefault(x => x.Property == "text-indent-first")?.Value;
                bool first = firstText != null && AxtValues.Boolean(firstText);
                return style => style.TextIndent(indent, first);
            case "keep-with-next":
                bool keep = AxtValues.Boolean(value);
                return style => style.KeepWithNext(keep);
            case "text-indent-first":
                // The value is parsed only so that a bad flag is reported on its own line; a null
                // result adds no setter.
                AxtValues.Boolean(value); // check only, it is read together with "text-indent"
                return null;
            case "padding":
                Length padding = NonNegativeLength(AxtValues.RelativeLength(value), value);
                return style => style.Padding(padding);
            case "padding-top":
                Length paddingTop = NonNegativeLength(AxtValues.RelativeLength(value), value);
                return style => style.PaddingTop(paddingTop);
            case "padding-right":
                Length paddingRight = NonNegativeLength(AxtValues.RelativeLength(value), value);
                return style => style.PaddingRight(paddingRight);
            case "padding-bottom":
                Length paddingBottom = NonNegativeLength(AxtValues.RelativeLength(value), value);
                return style => style.PaddingBottom(paddingBottom);
            case "padding-left":
                Length paddingLeft = NonNegativeLength(AxtValues.RelativeLength(value), value);
                return style => style.PaddingLeft(paddingLeft);
            case "margin-left":
                Length marginLeft = AxtValues.RelativeLength(value);
                return style => style.MarginLeft(marginLeft);
            case "margin-right":
                Length marginRight = AxtValues.RelativeLength(value);
                return style => style.MarginRight(marginRight);
            case "min-height":
                Length minHeight = AxtValues.MinHeight(value);
                return style => style.MinHeight(minHeight);
            case "fill":
                PdfColor fill = AxtValues.Color(value);
                return style => style.Fill(fill);
            case "radius":
                // Radius is read with Length, giving a plain double, unlike the Length-struct
                // properties above that go through RelativeLength.
                double radius = NonNegative(AxtValues.Length(value), value);
                return style => style.Radius(radius);
            case "stroke":
                (double width, PdfColor stroke) = Stroke(value, all.FirstOrDefault(x => x.Property == "stroke-width")?.Value);
                return style => style.Stroke(width, stroke);
            case "stroke-width":
                NonNegative(AxtValues.Length(value), value);
                return null;
            case "widows":
            case "orphans":
                double lines = AxtValues.Number(value);
                // Whole numbers from 1 to 1000 pass; for example "0", "2.5" and "1001" all throw.
                if (lines < 1 || lines != Math.Floor(lines) || lines > 1000)
                    throw new FormatException($"'{value}' is not a number of lines; give a whole number, 1 or more.");
                int count = (int)lines;
                return d.Property == "orphans"
                    ? style => style.Orphans(count)
                    : style => style.Widows(count);
            case "letter-spacing":
                double spacing = AxtValues.Length(value);
                return style => style.LetterSpacing(spacing);
            case "rise":
                double rise = AxtValues.Length(value);
                return style => style.Rise(rise);
            case "superscript":
                bool superscript = AxtValues.Boolean(value);
                return style => style.Superscript(superscript);
            case "features":
                // Tags may be separated by spaces, commas or both; empty pieces are dropped.
                string[] tags = value.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    // The tags are checked up front, so that a wrong one is reported as an error in the stylesheet.
                    Garrarix.Pdf.Layout.Engine.StyleBuilder.Build(s => s.Features(tags));
                }
                catch (ArgumentException ex)
                {
                    // The text before " (Parameter" is kept, so the diagnostic shows the engine's
                    // message without the parameter-name suffix that ArgumentException adds.
                    throw new FormatException(ex.Message.Split(" (Parameter", 2)[0], ex);
                }
                return style => style.Features(tags);
            default:
                // An unknown property name becomes the same AXT0221 error as a bad value.
                throw new FormatException($"'{d.Property}' is not a style property.");
        }
    }

    /// <summary>A border, "0.5pt #cccccc" or "#cccccc" – with a stroke width the other way round.</summary>
    internal static (double Width, PdfColor Color) Stroke(string value, string? strokeWidth)
    {
        // With two parts, the inline width is used and stroke-width is ignored. With one part, the
        // width comes from stroke-width, or 0.5 when none is given, so "#cccccc" alone gives width
        // 0.5.
        string[] parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The stroke-width is parsed before the parts are inspected, so a negative or unreadable
        // stroke-width throws even when the border has an inline width.
        double width = strokeWidth == null ? 0.5 : NonNegative(AxtValues.Length(strokeWidth), strokeWidth);
        if (parts.Length == 2)
            return (NonNegative(AxtValues.Length(parts[0]), parts[0]), AxtValues.Color(parts[1]));
        if (parts.Length == 1) return (width, AxtValues.Color(parts[0]));
        throw new FormatException($"'{value}' is not a border; write a colour, or a width and a colour such as '0.5pt #cccccc'.");
    }

    /// <summary>
    /// Zero is rejected here; NonNegative below accepts it.
    /// </summary>
    private static double Positive(double value, string text)
        => value > 0 ? value : throw new FormatException($"'{text}' must be more than zero.");

    private static double NonNegative(double value, string text)
        => value >= 0 ? value : throw new FormatException($"'{text}' must not be negative.");

    /// <summary>
    /// The check is on the numeric Value alone, whatever unit the length carries.
    /// </summary>
    private static Length PositiveLength(Length value, string text)
        => value.Value > 0 ? value : throw new FormatException($"'{text}' must be more than zero.");

    private static Length NonNegativeLength(Length value, string text)
        => value.Value >= 0 ? value : throw new FormatException($"'{text}' must not be negative.");

    /// <summary>
    /// The diagnostic points at the declaration's line and column in its template.
    /// </summary>
    private static TemplateDiagnostic Error(StyleDeclaration d, string code, string message)
        => new(TemplateSeverity.Error, code, message, d.Pos.Line, d.Pos.Column, d.Pos.Template);
}
