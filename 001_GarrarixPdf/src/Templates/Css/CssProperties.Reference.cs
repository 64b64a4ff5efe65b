using System.Globalization;
using System.Text;
using System.Text.Json;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Templates.Css;

/// <summary>
/// The CSS property reference. The guide's table and the VS Code completion data are both generated from the one
/// property table, so they cannot drift from it.</summary>
internal static partial class CssProperties
{
    private static void ColumnRule(IReadOnlyList<CssComponent> value, CssMapContext context)
    {
        PdfColor? colour = null;
        double? width = null;
        var none = false;
        BorderStyle? style = null;
        // Parts may come in any order, and a later part of the same kind overrides an earlier one.
        // Any part that is not a style or width keyword is read as a colour.
        foreach (var part in CssValues.Parts(value))
        {
            var word = part.Is(CssTokenKind.Ident) ? part.Token.Value.ToLowerInvariant() : null;
            if (word is "none" or "hidden") { none = true; }
            else if (word is "solid" or "ridge" or "inset" or "dashed" or "dotted" or "double" or "groove" or "outset") { style = SideStyle(word!, context); }
            else if (word is "thin" or "medium" or "thick" || part.Is(CssTokenKind.Dimension) || part.Is(CssTokenKind.Number) || part.FunctionName == "calc") { width = BorderWidth(part, context.Lengths with { Percent = null }); }
            else { colour = CssValues.Color(part); }
        }

        // With no width given the rule is 0.5 wide, and with no style it takes the default style.
        // "none" or "hidden" sets the colour to "none" even when a colour was also given.
        context.Add("column-rule-width", null, width ?? 0.5);
        context.Add("column-rule-color", null, none ? "none" : colour ?? DeviceGray.Black);
        context.Add("column-rule-style", null, style ?? default);
    }

    // — Exclusion shapes: a float casting the paragraph's wrap, how far a dropped initial sinks ——————————————————————

    private static void ShapeOutside(IReadOnlyList<CssComponent> value, CssMapContext context)
    {
        var parts = CssValues.Parts(value);
        // The text is captured up front so every report and error quotes the value as written.
        var text = CssComponent.ToCss(value).Trim();
        // none is in this list too, so it also yields the rectangle.
        if (parts.Count == 1 && parts[0].Is(CssTokenKind.Ident) &&
            parts[0].Token.Value.ToLowerInvariant() is "none" or "margin-box" or "border-box" or "padding-box" or "content-box")
        {
            // Every box keyword wraps along a rectangle around the whole float.
            context.Add("shape-outside", null, FloatShape.Rectangle);
            return;
        }

        if (parts.Count == 1 && parts[0].FunctionName is "ellipse" or "circle")
        {
            // The ellipse is still applied when arguments are given; only their radii and position
            // are dropped, and that is reported.
            if (CssValues.Parts(parts[0].Children).Count > 0)
            {
                context.NotApplied("shape-outside", $"the ellipse fills the float's box; the radii and position of '{text}' are not used");
            }
            context.Add("shape-outside", null, FloatShape.Ellipse);
            return;
        }

        if (parts.Count == 1 && parts[0].FunctionName == "polygon")
        {
            // The polygon's arguments are serialised back to CSS text, then split by commas and
            // whitespace.
            context.Add("shape-outside", null, PolygonOutline(CssComponent.ToCss(parts[0].Children), text));
            return;
        }

        // A path(), an image() or anything else is reported, and the float wraps along its box.
        context.NotApplied("shape-outside", $"'{text}' is not a box, ellipse(), circle() or polygon(); the float wraps along its box");
    }

    private static List<(double X, double Y)> PolygonOutline(string arguments, string text)
    {
        double Fraction(string coordinate, string text)
        {
            // A percentage is its fraction of the float's box; a bare zero is allowed, and any length is refused rather than approximated.
            var percent = coordinate.EndsWith('%');
            // "50%" gives 0.5 and "0" gives 0. "120%", "-5%", "4px" and any bare number other than
            // zero all fail.
            if (double.TryParse(percent ? coordinate[..^1] : coordinate, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && (percent || number == 0) && number / 100 is >= 0 and <= 1)
            {
                return number / 100;
            }
            throw new FormatException($"'{text}': the corners of a polygon are percentages of the float's box from 0% to 100%, such as 50% 100%; '{coordinate}' is not.");
        }

        var parts = arguments.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // A leading fill rule is dropped, so "evenodd, 0% 0%, 100% 0%, 50% 100%" still counts
        // three corners.
        if (parts.Count > 0 && parts[0].ToLowerInvariant() is "nonzero" or "evenodd")
        {
            parts.RemoveAt(0);
        }
        var corners = new List<(double X, double Y)>();
        foreach (var part in parts)
        {
            var pair = part.Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
            if (pair.Length != 2)
            {
                throw new FormatException($"'{text}' is not a polygon: every corner is two percentages, such as 50% 100%.");
            }
            corners.Add((Fraction(pair[0], text), Fraction(pair[1], text)));
        }
        // The count is checked only after every corner has parsed, so a malformed corner is
        // reported before a wrong count.
        if (corners.Count is < 3 or > 256)
        {
            throw new FormatException($"'{text}' is not a polygon of 3 to 256 corners.");
        }
        return corners;
    }

    private static void InitialLetter(IReadOnlyList<CssComponent> value, CssMapContext context)
    {
        var parts = CssValues.Parts(value);
        if (parts.Count == 1 && parts[0].Is(CssTokenKind.Ident) && parts[0].Token.Value.Equals("normal", StringComparison.OrdinalIgnoreCase))
        {
            // normal is stored as 0 lines, a value the numeric form never produces since it starts
            // at 1.
            context.Add("initial-letter", null, 0);
            return;
        }

        // size, then [sink]: a whole number of lines whose sink may be given as well — the sink is that many lines too, so the letter's bottom sits on the last of them, which is where it stands already.
        if (parts.Count is 1 or 2 &&
            parts[0].Is(CssTokenKind.Number) && parts[0].Token.Number is var lines && lines == Math.Floor(lines) && lines is >= 1 and <= 20)
        {
            // The second number is not parsed at all; any token there is accepted and only
            // reported.
            if (parts.Count == 2)
            {
                context.NotApplied("initial-letter", "the letter always sinks as many lines as it is tall; the second number is not used");
            }
            // The 1 to 20 range is already proven, so the checked cast cannot throw. A NaN size
            // fails the whole-number test and reaches the FormatException instead.
            context.Add("initial-letter", null, checked((int)lines));
            return;
        }
        throw new FormatException($"'{CssComponent.ToCss(value)}' is not normal or a whole number of lines from 1 to 20.");
    }

    /// <summary>
    /// "calc(50% + 2pt)" holds a percentage but is not a single percentage or em, so it counts as
    /// mixed. "50%" alone does not.
    /// </summary>
    private static bool MixedPercentage(IReadOnlyList<CssComponent> value) => HasPercentage(value) && !RelativeToParent(value).HasValue;

    /// <summary>
    /// This recurses into function arguments, so a percentage nested in calc() or any other
    /// function is found.
    /// </summary>
    private static bool HasPercentage(IReadOnlyList<CssComponent> value) => value.Any(static c => c.Is(CssTokenKind.Percentage) || (c.Kind == CssComponentKind.Function && HasPercentage(c.Children)));

    private static string Keyword(IReadOnlyList<CssComponent> value, params string[] allowed)
    {
        if (CssValues.Keyword(value) is { } word && allowed.Contains(word))
        {
            return word;
        }
        throw new FormatException($"'{CssComponent.ToCss(value)}' is not one of {string.Join(", ", allowed)}.");
    }

    /// <summary>
    /// normal gives no gap. A percentage has no base here because Percent is cleared, and a
    /// negative length throws.
    /// </summary>
    private static double Gap(CssComponent part, CssLengthBase lengths) =>
        part.Is(CssTokenKind.Ident) && part.Token.Value.Equals("normal", StringComparison.OrdinalIgnoreCase)
            ? 0
            : NonNegative(CssValues.Length(part, lengths with { Percent = null }), [part]);

    private static double NonNegative(double value, IReadOnlyList<CssComponent> text) =>
        value >= 0 ? value : throw new FormatException($"'{CssComponent.ToCss(text)}' must not be negative.");

    // — A block's vertical edges, whichever unit they are given in ————————————————————————————————————————————————————
    // A point margin is exactly what the renderer reads; a percentage rides along and is resolved where the block's width is known.

    private static IStyle SpaceBefore(IStyle style, Length length) => length.Unit == LengthUnit.Points ? style.SpaceBefore(length.Value) : style.SpaceBefore(length);

    private static IStyle SpaceAfter(IStyle style, Length length) => length.Unit == LengthUnit.Points ? style.SpaceAfter(length.Value) : style.SpaceAfter(length);

    private static Length NonNegative(Length value, IReadOnlyList<CssComponent> text) =>
        value.Value >= 0 ? value : throw new FormatException($"'{CssComponent.ToCss(text)}' must not be negative.");

    // A value that may be a percentage of the parent's size or a length relative to its own text; anything else is resolved to points here.

    private static Length Relative(IReadOnlyList<CssComponent> value, CssLengthBase lengths) =>
        RelativeToParent(value) ?? Length.FromPoints(CssValues.Length(value, lengths with { Percent = null }));

    private static Length? RelativeToParent(IReadOnlyList<CssComponent> value)
    {
        var parts = CssValues.Parts(value);
        // Only a lone token qualifies. A calc(), several parts, or an infinite or NaN number all
        // give null.
        if (parts is not [{ Kind: CssComponentKind.Token } only] || !double.IsFinite(only.Token.Number))
        {
            return null;
        }

        var token = only.Token;
        // The number keeps its own unit, so "150%" becomes 150 percent rather than 1.5, and
        // "1.2em" becomes 1.2 em. Any other unit gives null, and Relative then resolves it to
        // points.
        return token.Kind switch
        {
            CssTokenKind.Percentage => new Length(token.Number, LengthUnit.Percent),
            CssTokenKind.Dimension when string.Equals(token.Unit, "em", StringComparison.OrdinalIgnoreCase) => new Length(token.Number, LengthUnit.Em),
            _ => null,
        };
    }

    /// <summary>One length repeated over every side, when it is a percentage or an em value — those resolve where the renderer knows the size, so a shorthand mixing them with a pixel edge cannot be one relative value.</summary>
    private static Length? UniformRelative(IReadOnlyList<CssComponent> value)
    {
        var parts = CssValues.Parts(value);
        // "10%" and "10% 10% 10%" give 10%. "10% 5%" and "1em 12px" give null, since every side
        // must equal the first. More than four parts is never a box shorthand.
        if (parts.Count is < 1 or > 4 || RelativeToParent([parts[0]]) is not Length first || parts.Skip(1).Any(p => RelativeToParent([p]) != first))
        {
            return null;
        }
        // Negativity is checked only once the value is known to be uniform; a mixed shorthand
        // returns null without that check.
        return first.Value >= 0 ? first : throw new FormatException($"'{CssComponent.ToCss(value)}' must not be negative.");
    }

    // A fixed line box is spelled with an absolute length; a number, a percentage or an em is a multiple the paragraph has not scaled yet, and `normal` is the renderer's own metric.
    private static double? FixedLineHeight(IReadOnlyList<CssComponent> value, CssLengthBase lengths)
    {
        if (CssValues.Keyword(value) == "normal")
        {
            return null;
        }
        var parts = CssValues.Parts(value);
        // More than one part is treated like a scaled value and returns null rather than throwing.
        var scaled = parts.Count != 1 || parts[0].Is(CssTokenKind.Number) || parts[0].Is(CssTokenKind.Percentage)
            || (parts[0].Is(CssTokenKind.Dimension) && string.Equals(parts[0].Token.Unit, "em", StringComparison.OrdinalIgnoreCase));
        if (scaled)
        {
            return null;
        }
        var height = CssValues.Length(value, lengths with { Percent = null });
        // "14pt" returns its resolved height. A zero, negative or non-finite height throws.
        return double.IsFinite(height) && height > 0
            ? height
            : throw new FormatException($"'{CssComponent.ToCss(value)}' must be more than zero.");
    }

    /// <summary>The generated reference page: the properties grouped as the stylesheet is written, each with whether it
    /// is applied, its description and an example, then the generated content forms.</summary>
    internal static string GenerateReference()
    {
        var reference = new StringBuilder();
        reference.Append("# CSS property reference\n\n");
        reference.Append("Every property of the CSS subset, generated from the property table that also produces the\n");
        reference.Append("[VS Code custom data](/schemas/axt-css.json). *Applied* properties change the output today;\n");
        reference.Append("the others are read and reported with `AXT0244` (or `AXT0223` for font features), so a sheet\n");
        reference.Append("written for a browser loads and tells you what it ignored. Guide: [CSS style sheets](/templates/css).\n");
        // GroupBy yields groups in the order each group first appears in All, so the section order
        // follows the table.
        foreach (var group in All.GroupBy(static p => p.Group))
        {
            reference.Append("\n## ")
                .Append(group.Key switch
                {
                    CssPropertyGroup.Text => "Text",
                    CssPropertyGroup.Box => "Box",
                    CssPropertyGroup.Layout => "Layout",
                    CssPropertyGroup.Paging => "Paging",
                    CssPropertyGroup.Transform => "Transforms",
                    CssPropertyGroup.Anchor => "Anchor positioning",
                    CssPropertyGroup.Generated => "Generated content",
                    _ => "@page",
                })
                .Append("\n\n| Property | Applied | Description | Example |\n|---|---|---|---|\n");
            foreach (var property in group)
            {
                reference.Append("| `").Append(property.Name).Append("` | ")
                    .Append(property.Applied ? "yes" : "reported").Append(" | ")
                    .Append(property.Description.Replace("|", "\\|", StringComparison.Ordinal))
                    .Append(" | `").Append(property.Example).Append("` |\n");
            }
        }
        reference.Append("\n## Generated content forms\n\n");
        reference.Append("What `content` and `string-set` take in `::before` and `::after`, and what each becomes. Forms that\n");
        reference.Append("are *reported* are read, left out of the output, and reported with `AXT0244` at their file, line\n");
        reference.Append("and column.\n\n| Form | Applied | Becomes |\n|---|---|---|\n");
        foreach (var (form, applied, text) in GeneratedForms)
        {
            reference.Append("| `").Append(form).Append("` | ").Append(applied ? "yes" : "reported")
                .Append(" | ").Append(text.Replace("|", "\\|", StringComparison.Ordinal)).Append(" |\n");
        }

        return reference.ToString();
    }

    /// <summary>The VS Code custom data, built from the property table rather than checked in by hand.</summary>
    internal static string GenerateVsCodeData()
    {
        using var output = new MemoryStream();
        // The writer sits in its own using block so it is disposed, and its buffered bytes flushed
        // into the stream, before ToArray reads them. Reading inside the block could miss output.
        using (var json = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = true, NewLine = "\n" }))
        {
            json.WriteStartObject();
            json.WriteNumber("version", 1.1);
            json.WriteStartArray("properties");
            // Page properties are left out of the completion data.
            foreach (var property in All.Where(static p => p.Group != CssPropertyGroup.Page))
            {
                json.WriteStartObject();
                json.WriteString("name", property.Name);
                // Properties that are not applied get the AXT0244 note first, so the completion
                // text says they are only read.
                json.WriteString("description", (property.Applied ? string.Empty : "Read but not applied yet (AXT0244). ") + property.Description + " Example: " + property.Example);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteStartArray("atDirectives");
            foreach (var (name, description) in AtDirectives)
            {
                json.WriteStartObject();
                json.WriteString("name", name);
                json.WriteString("description", description);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteStartArray("pseudoClasses");
            foreach (var (name, description) in PseudoClasses)
            {
                json.WriteStartObject();
                json.WriteString("name", name);
                json.WriteString("description", description);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteStartArray("pseudoElements");
            foreach (var (name, description) in PseudoElements)
            {
                json.WriteStartObject();
                json.WriteString("name", name);
                json.WriteString("description", description);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }

        // Ending with exactly one newline and only \n line endings keeps the generated file
        // byte-identical whichever platform runs the generator.
        return Encoding.UTF8.GetString(output.ToArray()).ReplaceLineEndings("\n") + "\n";
    }

    // — The table ————————————————————————————————————————————————————————————————————————————————————————————————————

    private static CssPropertyInfo Text(string name, bool applied, string description, string example) => new(name, CssPropertyGroup.Text, applied, description, example);

    private static CssPropertyInfo Box(string name, bool applied, string description, string example) => new(name, CssPropertyGroup.Box, applied, description, example);

    private static CssPropertyInfo LayoutProperty(string name, bool applied, string description, string example) => new(name, CssPropertyGroup.Layout, applied, description, example);

    private static CssPropertyInfo Paging(string name, bool applied, string description, string example) => new(name, CssPropertyGroup.Paging, applied, description, example);

    /// <summary>
    /// Transform, Anchored and Generated entries are always marked applied; only Text, Box, LayoutProperty and Paging take a flag.
    /// </summary>
    private static CssPropertyInfo Transform(string name, string description, string example) => new(name, CssPropertyGroup.Transform, true, description, example);

    private static CssPropertyInfo Anchored(string name, string description, string example) => new(name, CssPropertyGroup.Anchor, true, description, example);

    private static CssPropertyInfo Generated(string name, string description, string example) => new(name, CssPropertyGroup.Generated, true, description, example);

    private static string AnchorName(IReadOnlyList<CssComponent> value)
    {
        var parts = CssValues.Parts(value);
        // The name keeps its case as written.
        return parts.Count == 1 && parts[0].Is(CssTokenKind.Ident) && parts[0].Token.Value.StartsWith("--", StringComparison.Ordinal)
            ? parts[0].Token.Value
            : throw new FormatException($"'{CssComponent.ToCss(value)}' is not an anchor name; write a dashed name such as --totals.");
    }

    /// <summary>One inset given as <c>anchor()</c> on its own or as <c>calc(anchor() ± length)</c>; anything else is reported and gives no inset.</summary>
    private static CssAnchorInset? AnchorInset(string property, IReadOnlyList<CssComponent> value, CssMapContext context)
    {
        var parts = CssValues.Parts(value);
        if (parts is [{ FunctionName: "anchor" } anchor])
        {
            return AnchorFunction(property, anchor, 0);
        }
        if (parts is [{ FunctionName: "calc" } sum])
        {
            var addends = CssValues.Parts(sum.Children);
            // This takes exactly three addends with the anchor first. "calc(anchor(--totals
            // bottom) - 4pt)" gives the negated length as the offset. "calc(4pt + anchor(--totals
            // bottom))" is reported and gives no inset.
            if (addends is [{ FunctionName: "anchor" } inner, { } operation, { } length] && (operation.IsDelim('+') || operation.IsDelim('-')))
            {
                var offset = CssValues.Length(length, context.Lengths with { Percent = null });
                return AnchorFunction(property, inner, operation.IsDelim('-') ? -offset : offset);
            }
        }
        context.NotApplied(property, "only anchor() and calc(anchor() ± length) are applied, on a place element");
        return null;
    }

    private static CssAnchorInset AnchorFunction(string property, CssComponent function, double offset)
    {
        var parts = CssValues.Parts(function.Children);
        string? name = null;
        // The leading dashed name is optional; without it the name stays null and the remaining
        // part must be the side.
        if (parts.Count > 0 && parts[0].Is(CssTokenKind.Ident) && parts[0].Token.Value.StartsWith("--", StringComparison.Ordinal))
        {
            name = parts[0].Token.Value;
            parts = [.. parts.Skip(1)];
        }
        // top and bottom measure on the vertical axis; every other inset on the horizontal one.
        var axis = property is "top" or "bottom" ? "top, bottom" : "left, right";
        if (parts.Count != 1)
        {
            throw new FormatException($"anchor() takes an optional anchor name and one side, such as anchor(--totals {(axis == "top, bottom" ? "bottom" : "right")}).");
        }
        // On top, anchor(--totals bottom) gives edge 1 and 25% gives 0.25. On left, "bottom"
        // throws because it names the other axis. start, end and center are accepted on both axes.
        var edge = parts[0].Is(CssTokenKind.Percentage)
            ? parts[0].Token.Number / 100
            : (parts[0].Is(CssTokenKind.Ident) ? parts[0].Token.Value.ToLowerInvariant() : string.Empty) switch
            {
                "top" when axis == "top, bottom" => 0d,
                "bottom" when axis == "top, bottom" => 1d,
                "left" when axis == "left, right" => 0d,
                "right" when axis == "left, right" => 1d,
                "start" => 0d,
                "end" => 1d,
                "center" => 0.5,
                _ => throw new FormatException($"'{CssComponent.ToCss([parts[0]])}' is not a side for {property}; use {axis}, center, start, end or a percentage."),
            };
        return new CssAnchorInset(name, (double)edge, offset);
    }

    /// <summary>The one or two keywords of a <c>position-area</c> value, as the horizontal and vertical span each names; an axis no keyword names is left unset.</summary>
    private static CssPositionArea PositionArea(IReadOnlyList<CssComponent> value)
    {
        var words = CssValues.Parts(value);
        if (words.Count is < 1 or > 2)
        {
            throw new FormatException($"'{CssComponent.ToCss(value)}' is not a position area; give one or two keywords, such as bottom span-left.");
        }
        // center on its own takes both axes; with an axis keyword it takes the axis that keyword leaves free, and otherwise the vertical axis when it comes first and no vertical keyword came before it, the horizontal one otherwise. span-all sets neither.
        (double, double)? horizontal = null, vertical = null;
        // A later keyword for the same axis replaces an earlier one, so "top bottom" ends with the
        // bottom span.
        foreach (var word in words)
        {
            // A part that is not an identifier maps to the empty string and falls through to the
            // error.
            switch (word.Is(CssTokenKind.Ident) ? word.Token.Value.ToLowerInvariant() : string.Empty)
            {
                case "top":
                    vertical = (0, 1);
                    break;
                case "bottom":
                    vertical = (1, 0);
                    break;
                case "span-top":
                    vertical = (1, 1);
                    break;
                case "span-bottom":
                    vertical = (0, 0);
                    break;
                case "left":
                    horizontal = (0, 1);
                    break;
                case "right":
                    horizontal = (1, 0);
                    break;
                case "span-left":
                    horizontal = (1, 1);
                    break;
                case "span-right":
                    horizontal = (0, 0);
                    break;
                case "center":
                    if (words.Count == 1) { vertical = horizontal = (0.5, 0.5); }
                    else if (words.Any(static w => w.Is(CssTokenKind.Ident) && w.Token.Value.ToLowerInvariant() is "left" or "right" or "span-left" or "span-right")) { vertical = (0.5, 0.5); }
                    else if (words.Any(static w => w.Is(CssTokenKind.Ident) && w.Token.Value.ToLowerInvariant() is "top" or "bottom" or "span-top" or "span-bottom")) { horizontal = (0.5, 0.5); }
                    else if (!vertical.HasValue && word != words[^1]) { vertical = (0.5, 0.5); }
                    else { horizontal = (0.5, 0.5); }
                    break;
                case "span-all":
                    break;
                default:
                    throw new FormatException($"'{CssComponent.ToCss([word])}' is not a position-area keyword; use top, bottom, left, right, center, span-top, span-bottom, span-left, span-right or span-all.");
            }
        }
        return new CssPositionArea(horizontal, vertical);
    }
}
