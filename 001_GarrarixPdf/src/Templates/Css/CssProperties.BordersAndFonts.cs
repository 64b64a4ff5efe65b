using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Templates.Css;

/// <summary>The structural declarations: borders, fonts and decoration.</summary>
internal static partial class CssProperties
{
    /// <summary>The corner specific forms of border-radius. One value rounds a corner equally; two
    /// values are the horizontal and the vertical radius.</summary>
    private static void CornerRadius(string name, IReadOnlyList<CssComponent> value, CssMapContext context)
    {
        var parts = CssValues.Parts(value);
        // An empty value is rejected as well as one with three or more parts.
        if (parts.Count is < 1 or > 2)
        {
            throw new FormatException($"'{CssComponent.ToCss(value)}' is not a {name}; write one radius, or a horizontal and a vertical radius.");
        }

        // A radius has no width to be a percentage of, so it is taken from the font and the viewport.
        var horizontal = NonNegative(CssValues.Length(parts[0], context.Lengths with { Percent = null }), [parts[0]]);
        // With a single value the corner is circular: "6pt" gives 6 horizontally and 6 vertically.
        var vertical = parts.Count == 2 ? NonNegative(CssValues.Length(parts[1], context.Lengths with { Percent = null }), [parts[1]]) : horizontal;
        var corner = name switch
        {
            "border-top-left-radius" => 0,
            "border-top-right-radius" => 1,
            "border-bottom-right-radius" => 2,
            _ => 3
        };
        // The key takes the corner from the name, e.g. "radius-top-left", so each corner has its
        // own key.
        context.Add(
            "radius-" + name["border-".Length..^"-radius".Length],
            s =>
            {
                // A StyleBuilder can set one corner by itself; other styles need all four radii,
                // as the branch below does.
                if (s is StyleBuilder builder)
                {
                    builder.CornerRadius(corner, horizontal, vertical);
                }
                else
                {
                    // Any other style takes all four radii, with this corner changed.
                    s.Radius(StyleBuilder.WithCorner(StyleBuilder.CurrentRadii(s), corner, horizontal, vertical));
                }
            },
            null);
    }

    /// <summary>An elliptical corner: the horizontal radii, a slash, the vertical radii. Either side may be one to four radii, which expand as border-width does.</summary>
    private static Graphics.PdfCornerRadii EllipticalRadii(IReadOnlyList<CssComponent> value, CssLengthBase lengths)
    {
        var slash = -1;
        for (var i = 0; i < value.Count; i++)
        {
            if (value[i].Is(CssTokenKind.Delim) && value[i].Token.Value == "/")
            {
                // A second slash is rejected rather than silently splitting at the later one.
                if (slash >= 0)
                {
                    throw new FormatException($"'{CssComponent.ToCss(value)}' is not a border-radius; write one slash between the horizontal and the vertical radii.");
                }

                slash = i;
            }
        }

        double[] Four(List<CssComponent> radii) => FourValues(
            CssValues.Parts(radii).Select(r => NonNegative(CssValues.Length(r, lengths), [r])).ToList(),
            value,
            "border-radius");

        // Without a slash, slash stays -1. Take(-1) then yields nothing, so the horizontal list is
        // empty and FourValues throws. A trailing slash leaves the vertical list empty in the same
        // way.
        var horizontal = Four(value.Take(slash).ToList());
        var vertical = Four(value.Skip(slash + 1).ToList());
        return Graphics.PdfCornerRadii.Elliptical(
            horizontal[0], horizontal[1], horizontal[2], horizontal[3],
            vertical[0], vertical[1], vertical[2], vertical[3]);
    }

    /// <summary>The border shorthands and their longhands, each stored for <see cref="MergeBorders"/>
    /// to fold. Widths, styles and colours take one to four values, expanded as margin is.</summary>
    private static void Border(string name, IReadOnlyList<CssComponent> value, CssMapContext context)
    {
        var shorthand = new BorderState();
        switch (name)
        {
            case "border":
                // The shorthand sets every side at once: width, style and colour may come in any
                // order, any of them omitted.
                BorderShorthand(value, context, shorthand);
                break;
            case "border-top" or "border-right" or "border-bottom" or "border-left":
                BorderShorthand(value, context, shorthand);
                break;
            case "border-width":
                var widths = CssValues.Parts(value).Select(p => BorderWidth(p, context.Lengths)).ToList();
                // Expands as margin does: "1 2 3" gives top 1, right 2, bottom 3 and left 2 (the
                // right value again).
                shorthand.SideWidths = FourValues(widths, value, "border-width");
                break;
            case "border-style":
                var styles = CssValues.Parts(value).Select(p => LowerIdent(p)).ToList();
                // A part that is no keyword yields null, which matches none of the names and is
                // rejected. That check is what makes the s! below hold.
                if (styles.Count is < 1 or > 4 || styles.Any(s => s?.ToLowerInvariant() is not ("none" or "hidden" or "dashed" or "dotted"
                    or "double" or "groove" or "outset" or "solid" or "ridge" or "inset")))
                {
                    throw new FormatException($"'{CssComponent.ToCss(value)}': give one to four border styles, such as solid or none.");
                }

                shorthand.SideStyles = FourValues(
                    styles.Select(s => SideStyle(s!.ToLowerInvariant(), context)).ToList(), value,
                    "border-style");
                break;
            case "border-top-style" or "border-right-style" or "border-bottom-style" or "border-left-style":
                var single = CssValues.Parts(value);
                if (single.Count != 1 || !single[0].Is(CssTokenKind.Ident))
                {
                    throw new FormatException($"'{CssComponent.ToCss(value)}': give one border style, such as solid or none.");
                }

                shorthand.Style = SideStyle(single[0].Token.Value.ToLowerInvariant(), context);
                // None marks a side with no border; the merge gives such a side width 0.
                shorthand.None = shorthand.Style is null;
                break;
            case "border-color":
                var colours = CssValues.Parts(value).Select(CssValues.Color).ToList();
                shorthand.SideColors = FourValues(colours, value, "border-color");
                break;
        }

        // Apply is null here. The state rides in Value, and only MergeBorders turns it into a
        // styling step.
        context.Add("border:" + name, null, shorthand);
    }

    /// <summary>One to four sides, in CSS's order: top, then right, bottom, and left.</summary>
    private static T[] FourValues<T>(List<T> values, IReadOnlyList<CssComponent> value, string name) => values.Count switch
    {
        1 => [values[0], values[0], values[0], values[0]],
        2 => [values[0], values[1], values[0], values[1]],
        3 => [values[0], values[1], values[2], values[1]],
        4 => [values[0], values[1], values[2], values[3]],
        _ => throw new FormatException($"'{CssComponent.ToCss(value)}' is not a {name}; write one to four values.")
    };

    /// <summary>A border shorthand's width, style and colour, in any order, any of them omitted.
    /// Each one sets every side; the per-side shorthands fill only their own side afterwards.</summary>
    private static void BorderShorthand(IReadOnlyList<CssComponent> value, CssMapContext context, BorderState state)
    {
        foreach (var part in CssValues.Parts(value))
        {
            if (part.Is(CssTokenKind.Ident) && part.Token.Value.ToLowerInvariant() is
                "none" or "hidden" or "dashed" or "dotted" or "double" or "groove" or "outset"
                or "solid" or "ridge" or "inset")
            {
                BorderStyle(part.Token.Value.ToLowerInvariant(), context, state);
            }
            else if (part.Is(CssTokenKind.Ident) && part.Token.Value.ToLowerInvariant() is "thin" or "medium" or "thick")
            {
                state.Width = BorderWidth(part, context.Lengths);
            }
            else if (part.Is(CssTokenKind.Dimension) || part.Is(CssTokenKind.Number) || part.FunctionName == "calc")
            {
                state.Width = NonNegative(CssValues.Length(part, context.Lengths with { Percent = null }), [part]);
            }
            else
            {
                // Anything else a border can be is its colour.
                state.Color = CssValues.Color(part);
            }
        }

        // Widths are in points at 0.75pt per CSS px: thin 1px is 0.75, medium 3px is 2.25, thick
        // 5px is 3.75. Because of these defaults, a side shorthand always carries a width and a
        // colour.
        state.Width ??= 2.25;               // 3px medium: the keyword every browser uses for width-omitted
        state.Color ??= Graphics.DeviceGray.Black; // black when no colour is given
    }

    private static void BorderStyle(string style, CssMapContext context, BorderState state)
    {
        state.Style = SideStyle(style, context);
        state.None = state.Style is null;
    }

    /// <summary>The styles a border can take; none and hidden are no border.</summary>
    private static Layout.BorderStyle? SideStyle(string style, CssMapContext context) => style switch
    {
        "none" or "hidden" => null,
        "solid" => Layout.BorderStyle.Solid,
        "dashed" => Layout.BorderStyle.Dashed,
        "dotted" => Layout.BorderStyle.Dotted,
        "double" => Layout.BorderStyle.DoubleLine,
        "groove" => Layout.BorderStyle.Groove,
        "ridge" => Layout.BorderStyle.Ridge,
        "inset" => Layout.BorderStyle.Inset,
        "outset" => Layout.BorderStyle.Outset,
        _ => throw new FormatException($"'{style}' is not a border style; use solid, dashed, dotted, double, groove, ridge, inset, outset or none.")
    };

    /// <summary>A border width: one of the three keywords, or a length. calc() may fold to a negative
    /// value, which a width cannot be.</summary>
    private static double BorderWidth(CssComponent part, CssLengthBase lengths) => part.Is(CssTokenKind.Ident)
        ? part.Token.Value.ToLowerInvariant() switch { "thin" => 0.75, "medium" => 2.25, "thick" => 3.75, _ => throw new FormatException($"'{part}' is not a border width.") }
        : NonNegative(CssValues.Length(part, lengths), [part]);

    /// <summary>Folds a rule's border declarations, the normal and the <c>!important</c> ones apart,
    /// into strokes: one for the whole box when all four sides are set and agree, otherwise one for
    /// each side that was set. The rule's other declarations come first, in their order.</summary>
    public static List<CssCompiledDeclaration> MergeBorders(List<CssCompiledDeclaration> declarations)
    {
        // A rule with no border declarations gets back the same list instance, not a copy.
        if (!declarations.Any(d => d.Key.StartsWith("border:", StringComparison.Ordinal)))
        {
            return declarations;
        }

        var merged = new List<CssCompiledDeclaration>(declarations.Count);
        // Normal declarations are folded first and the !important ones second. Their strokes are
        // appended in that order, so the important strokes come later in the list.
        foreach (var important in new[] { false, true })
        {
            // Each pass starts from untouched sides, so an !important longhand is never combined
            // with normal declarations. Any width or colour it leaves unset takes the defaults
            // below.
            var sides = new SideState[4];
            CssCompiledDeclaration? last = null;
            foreach (var declaration in declarations.Where(d => d.Important == important && d.Key.StartsWith("border:", StringComparison.Ordinal)))
            {
                // Every "border:" key is written by Border with a BorderState as its value, so
                // this cast holds.
                var state = (BorderState)declaration.Value!;
                // Declarations are applied in rule order, and a later one overwrites an earlier
                // one field by field. A shorthand replaces every field of its side: "border-color:
                // red" followed by "border: 1px solid" ends black, because the shorthand fills in
                // black.
                switch (declaration.Key)
                {
                    case "border:border":
                        for (var side = 0; side < 4; side++)
                        {
                            sides[side] = new SideState(true, state.Width, state.Color, state.None, state.Style);
                        }

                        break;
                    case "border:border-top" or "border:border-right" or "border:border-bottom" or "border:border-left":
                        var index = declaration.Key switch
                        {
                            "border:border-top" => 0,
                            "border:border-right" => 1,
                            "border:border-bottom" => 2,
                            _ => 3
                        };
                        sides[index] = new SideState(true, state.Width, state.Color, state.None, state.Style);
                        break;
                    case "border:border-style":
                        for (var side = 0; side < 4; side++)
                        {
                            var style = state.SideStyles![side];
                            sides[side] = sides[side] with { Touched = true, None = style is null, Style = style };
                        }

                        break;
                    case "border:border-top-style" or "border:border-right-style" or "border:border-bottom-style" or "border:border-left-style":
                        var styleIndex = declaration.Key switch
                        {
                            "border:border-top-style" => 0,
                            "border:border-right-style" => 1,
                            "border:border-bottom-style" => 2,
                            _ => 3
                        };
                        sides[styleIndex] = sides[styleIndex] with { Touched = true, None = state.None, Style = state.Style };
                        break;
                    case "border:border-width":
                        for (var side = 0; side < 4; side++)
                        {
                            sides[side] = sides[side] with { Touched = true, Width = state.SideWidths![side] };
                        }

                        break;
                    case "border:border-color":
                        for (var side = 0; side < 4; side++)
                        {
                            sides[side] = sides[side] with { Touched = true, Color = state.SideColors![side] };
                        }

                        break;
                }

                // Every merged stroke is copied from the last border declaration of its pass, so
                // it keeps that declaration's other fields.
                last = declaration;
            }

            if (last is null)
            {
                continue;
            }

            // One stroke when all four sides are set and agree on width, colour and style;
            // otherwise each side that was set is stroked on its own.
            var resolved = sides.Select(s => (
                s.Touched,
                Width: s.None ? 0 : s.Width ?? 2.25, // medium: the keyword every browser uses for width-omitted
                Color: s.Color ?? Graphics.DeviceGray.Black,
                s.Style)).ToArray();
            // A side set to none counts as width 0. Four sides of none therefore agree and fold
            // into one box stroke.
            if (resolved.All(s => s.Touched && s.Width == resolved[0].Width && s.Color.Equals(resolved[0].Color) && s.Style == resolved[0].Style))
            {
                var color = resolved[0].Color;
                var width = resolved[0].Width;
                // A shorthand with no style leaves Style null. The box stroke then passes the
                // enum's default value, while a side stroke skips setting a style.
                var borderStyle = resolved[0].Style.GetValueOrDefault();
                // A box stroke of width 0 keeps the "stroke" key but its step does nothing.
                merged.Add(width == 0
                    ? last with { Key = "stroke", Apply = _ => { }, Value = null }
                    : last with
                    {
                        Key = "stroke",
                        Apply = s =>
                        {
                            s.Stroke(width, color);
                            s.BorderStyle(borderStyle);
                        },
                        Value = null
                    });
            }
            else
            {
                var boxSides = new[] { Layout.BoxSide.Top, Layout.BoxSide.Right, Layout.BoxSide.Bottom, Layout.BoxSide.Left };
                var names = new[] { "stroke-top", "stroke-right", "stroke-bottom", "stroke-left" };
                for (var side = 0; side < 4; side++)
                {
                    if (!resolved[side].Touched)
                    {
                        continue;
                    }

                    // These locals are declared inside the loop, so each side's step captures its
                    // own width, colour and style rather than the last side's.
                    var s = boxSides[side];
                    var width = resolved[side].Width;
                    var color = resolved[side].Color;
                    var sideStyle = resolved[side].Style;
                    merged.Add(last with
                    {
                        Key = names[side],
                        Apply = stylable =>
                        {
                            stylable.StrokeSide(s, width, color);
                            if (sideStyle.HasValue)
                            {
                                stylable.BorderStyle(s, sideStyle.Value);
                            }
                        },
                        Value = null
                    });
                }
            }
        }

        // The other declarations go first, the merged borders after them.
        merged.InsertRange(0, declarations.Where(d => !d.Key.StartsWith("border:", StringComparison.Ordinal)));
        return merged;
    }

    /// <summary>font-family: names in order. Without registered fonts, a first name that is no
    /// builtin gets a warning, and the first builtin in the list is used.</summary>
    private static void FontFamily(IReadOnlyList<CssComponent> value, CssMapContext context)
    {
        var groups = new List<string>();
        var current = new List<string>();
        foreach (var part in value)
        {
            if (part.Is(CssTokenKind.Comma))
            {
                // Adjacent identifiers and strings are joined with single spaces, so unquoted
                // Times New Roman becomes "Times New Roman". Whitespace tokens are skipped.
                groups.Add(string.Join(' ', current));
                current.Clear();
                continue;
            }

            if (part.Is(CssTokenKind.String) || part.Is(CssTokenKind.Ident))
            {
                current.Add(part.Token.Value);
            }
            else if (!part.IsWhitespace)
            {
                throw new FormatException($"'{CssComponent.ToCss(value)}' is not a font family list; quote family names with spaces or other characters.");
            }
        }

        groups.Add(string.Join(' ', current));
        // A leading or trailing comma, two commas in a row, or an empty value each produce an
        // empty name.
        if (groups.Any(f => f.Length == 0))
        {
            throw new FormatException($"'{CssComponent.ToCss(value)}' has an empty font family.");
        }

        // Names are lowercased before the lookup, so family matching ignores case.
        string? available = groups.FirstOrDefault(f => AvailableFamilies.Contains(f.ToLowerInvariant()));
        if (!context.HasFonts)
        {
            if (!AvailableFamilies.Contains(groups[0].ToLowerInvariant()))
            {
                context.Warn("AXT0222", available is null
                    ? $"The font '{groups[0]}' is not registered; text uses Helvetica. Register fonts with TemplateOptions.Fonts, or use Helvetica, Times or Courier."
                    : $"The font '{groups[0]}' is not registered; text uses '{available}' from the list. Register fonts with TemplateOptions.Fonts.");
            }

            // When the list holds no builtin at all, no font step is added and the text keeps its
            // current font.
            if (available is not null)
            {
                context.Add("font", s => s.Font(available), null);
            }

            return;
        }

        // With fonts registered the whole list is passed on, the names joined by commas; a comma
        // inside a name becomes a space. Without a builtin in the list, sans-serif closes it.
        var family = string.Join(", ", groups.Select(f => f.Contains(',', StringComparison.Ordinal) ? f.Replace(",", " ", StringComparison.Ordinal) : f)) + (available is null ? ", sans-serif" : string.Empty);
        // With fonts registered, "A, B" and no builtin becomes "A, B, sans-serif". A comma inside
        // a quoted name is replaced by a space so it cannot split the name.
        context.Add("font", s => s.Font(family), null);
    }

    /// <summary>font-size: a keyword, or a length in which em and percent resolve against the
    /// inherited size.</summary>
    private static double FontSize(IReadOnlyList<CssComponent> value, CssLengthBase lengths)
    {
        var inheritedFont = lengths.Rem;
        var keyword = CssValues.Keyword(value);
        // Absolute keywords scale from a base of 10 regardless of inheritance: small is 10 / 1.125
        // ≈ 8.89 and large is 12. The relative keywords step by 1.2, so an inherited 12 becomes 10
        // for smaller and 14.4 for larger.
        var size = keyword switch
        {
            "xx-small" => 0.60 * 10,
            "x-small" => 0.75 * 10,
            "small" => 8.88888888888889,
            "medium" => 10,
            "large" => 1.2 * 10,
            "x-large" => 1.5 * 10,
            "xx-large" => 2 * 10,
            "smaller" => inheritedFont / 1.2,
            "larger" => inheritedFont * 1.2,
            null => CssValues.Length(value, new CssLengthBase(inheritedFont, lengths.Rem, inheritedFont)),
            _ => throw new FormatException($"'{keyword}' is not a font size.")
        };
        // This rejects zero, negatives, NaN and infinities, for example a calc() that folds to 0.
        if (!double.IsFinite(size) || size <= 0)
        {
            throw new FormatException($"'{CssComponent.ToCss(value)}' must be a finite size more than zero.");
        }

        return size;
    }

    /// <summary>font-weight: a template has one bold weight. A number from 600 up is bold; of the
    /// keywords, bold and bolder are.</summary>
    private static bool Weight(IReadOnlyList<CssComponent> value)
    {
        var parts = CssValues.Parts(value);
        if (parts.Count == 1 && parts[0].Is(CssTokenKind.Number))
        {
            var weight = parts[0].Token.Number;
            // NaN fails both bounds and is rejected here. The range 1 to 1000 is inclusive.
            if (weight is not (>= 1 and <= 1000))
            {
                throw new FormatException($"'{parts[0]}' is not a font weight from 1 to 1000.");
            }

            // 599 and below are normal; 600 and above are bold.
            return weight >= 600;
        }

        // bolder is always bold and lighter always normal, whatever the inherited weight.
        return Keyword(value, "normal", "bold", "bolder", "lighter") is "bold" or "bolder";
    }

    /// <summary>opacity: a number from 0 to 1, or a percentage; outside the range is clamped.</summary>
    private static double Opacity(IReadOnlyList<CssComponent> value)
    {
        var parts = CssValues.Parts(value);
        var opacity = parts.Count == 1 && parts[0].Is(CssTokenKind.Number)
            ? parts[0].Token.Number
            : parts.Count == 1 && parts[0].Is(CssTokenKind.Percentage)
                ? parts[0].Token.Number / 100.0
                : throw new FormatException($"'{CssComponent.ToCss(value)}' is not an opacity; use a number from 0 to 1 or a percentage.");

        // Infinities and NaN are rejected before clamping, since clamping NaN would still give
        // NaN. In-range values clamp as expected: 150% becomes 1, and -0.2 becomes 0.
        if (!double.IsFinite(opacity))
        {
            throw new FormatException($"'{CssComponent.ToCss(value)}' is not an opacity.");
        }

        return Math.Clamp(opacity, 0, 1);
    }

    /// <summary>line-height: normal is 1.25; a bare number is a multiple of the font
    /// size; a length (and calc()) is taken in ems of the element's font size.</summary>
    private static double LineHeight(IReadOnlyList<CssComponent> value, CssLengthBase lengths)
    {
        if (CssValues.Keyword(value) == "normal")
        {
            return 1.25;
        }

        var parts = CssValues.Parts(value);
        // All three forms become a multiple of the font size. 1.5 and 150% both give 1.5, and 18pt
        // with a 12pt em also gives 1.5. An em of 0 makes the division non-finite, which the check
        // below rejects.
        var multiple = parts.Count == 1 && parts[0].Is(CssTokenKind.Number)
            ? parts[0].Token.Number
            : parts.Count == 1 && parts[0].Is(CssTokenKind.Percentage)
                ? parts[0].Token.Number / 100.0
                : CssValues.Length(value, lengths with { Percent = null }) / lengths.Em;
        if (!double.IsFinite(multiple) || multiple <= 0)
        {
            throw new FormatException($"'{CssComponent.ToCss(value)}' must be more than zero.");
        }

        return multiple;
    }

    /// <summary>text-decoration: underline and line-through are drawn under or through the
    /// text; overline and the line style and colour keywords are not supported.</summary>
    private static void Decoration(string name, IReadOnlyList<CssComponent> value, CssMapContext context)
    {
        var underline = false;
        var strike = false;
        foreach (var part in CssValues.Parts(value))
        {
            switch (part.Is(CssTokenKind.Ident) ? part.Token.Value.ToLowerInvariant() : null)
            {
                case "underline":
                    underline = true;
                    break;
                case "line-through":
                    strike = true;
                    break;
                case "overline":
                    context.NotApplied(name, "overline is not supported");
                    break;
                case "none":
                    break;
                default:
                    // Any non-identifier part, such as a colour, lands here. It is reported but
                    // does not stop the other keywords.
                    context.NotApplied(name, $"'{part}' (decoration style or colour) is not supported; the line uses the text colour");
                    break;
            }
        }

        // Both steps are always added, so "underline" alone also turns strike-through off and
        // "none" clears both.
        context.Add("underline", s => s.Underline(underline), null);
        context.Add("strike", s => s.Strike(strike), null);
    }
}
