using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// Whole-paragraph spacing and indentation.
/// </summary>
/// <remarks>
/// Five measures, each an attribute where the element defines one, else a declaration
/// in its <c>style</c>. Values are kept in points, the template format's unit; other
/// units are only for showing. A margin shorthand in the style is split into its four
/// sides before one side is changed.
/// </remarks>
public static class ParagraphSpacing
{
    /// <summary>How far one step moves a measure: five millimetres, in points.</summary>
    public const double StepPoints = 14.173228346456694;

    /// <summary>The attribute a measure swaps in when used — "margin-left", "space-before", "space-after", "text-indent", or "margin-right".</summary>
    public static string AttributeName(ParagraphMeasure measure) =>
        measure switch
        {
            ParagraphMeasure.LeftIndent => "margin-left",
            ParagraphMeasure.RightIndent => "margin-right",
            ParagraphMeasure.FirstLine => "text-indent",
            ParagraphMeasure.SpaceBefore => "space-before",
            _ => "space-after"
        };

    /// <summary>The property it is written as inside <c>style</c>.</summary>
    public static string CssName(ParagraphMeasure measure) =>
        measure switch
        {
            ParagraphMeasure.LeftIndent => "margin-left",
            ParagraphMeasure.RightIndent => "margin-right",
            ParagraphMeasure.FirstLine => "text-indent",
            ParagraphMeasure.SpaceBefore => "margin-top",
            _ => "margin-bottom"
        };

    /// <summary>Compatibility name for paragraph indentation.</summary>
    public static bool CanIndent(AxtElement element) => Supports(element, ParagraphMeasure.LeftIndent);

    /// <summary>True when <paramref name="element"/> is a paragraph this can change.</summary>
    public static bool Supports(AxtElement element, ParagraphMeasure measure)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Prefixed elements and elements with no parent are never changed.
        if (!string.IsNullOrEmpty(element.Prefix) || element.Parent is null)
        {
            return false;
        }

        // A first-line indent needs text the engine can format.
        if (measure == ParagraphMeasure.FirstLine && !TextFormat.CanFormat(element))
        {
            return false;
        }

        // Without an attribute of its own, a measure goes through style, and only when the element
        // also defines margin-left and its text can be formatted.
        return HasAttribute(element, AttributeName(measure)) ||
               (HasCss(element) && HasAttribute(element, "margin-left") && TextFormat.CanFormat(element));
    }

    /// <summary>The value in force, or null when nothing sets it.</summary>
    public static string? Read(AxtElement element, ParagraphMeasure measure)
    {
        ArgumentNullException.ThrowIfNull(element);
        // A blank attribute does not count as set, so the style is read instead.
        if (HasAttribute(element, AttributeName(measure)))
        {
            var value = element.GetAttribute(AttributeName(measure));
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        if (!HasCss(element))
        {
            return null;
        }

        var css = TextFormat.ParseCss(element.GetAttribute("style"));
        var name = CssName(measure);
        // The last longhand wins, even over a margin shorthand written after it. Without a
        // longhand, the shorthand's side is used: "2mm 4mm" gives a right indent of "4mm".
        return css.LastOrDefault(d => d.Name == name).Value ?? MarginSide(css, measure);
    }

    /// <summary>The value in force in points; zero when unset or unreadable.</summary>
    public static double ReadPoints(AxtElement element, ParagraphMeasure measure) =>
        Lengths.TryParse(Read(element, measure), out var points) ? points : 0;

    /// <summary>
    /// The attribute changes that set <paramref name="value"/>; a blank or null value
    /// clears the measure. Empty when the element cannot take the measure or nothing
    /// changes. A measure the element defines as an attribute is set there; otherwise it
    /// is written into <c>style</c>, whose margin is first split into its four sides.
    /// </summary>
    public static List<KeyValuePair<string, string?>> Changes(AxtElement element, ParagraphMeasure measure, string? value)
    {
        ArgumentNullException.ThrowIfNull(element);
        var changes = new List<KeyValuePair<string, string?>>();
        if (!Supports(element, measure))
        {
            return changes;
        }

        // Surrounding spaces are trimmed, and a blank value becomes null, which clears the
        // measure.
        value = string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        // A longhand outranks the style, so set it — and when the style spells this
        // measure as that longhand, out it goes, or quietly overrides the figure.
        var name = AttributeName(measure);
        var has = HasAttribute(element, name);
        if (has && !string.Equals(element.GetAttribute(name), value, StringComparison.Ordinal))
        {
            changes.Add(new(name, value));
        }

        if (HasCss(element))
        {
            var css = TextFormat.ParseCss(element.GetAttribute("style"));
            // The style is taken as parsed and then formatted, so text that differs only in
            // spacing does not count as a change.
            var before = TextFormat.FormatCss(css);
            var cssName = CssName(measure);
            // The margin splits first, so the measures below and the text the author
            // wrote stay spelled as the author wrote them.
            SplitMargin(css);
            // Every copy of the longhand goes, including one the split just made. It is added back
            // only when no attribute carries the measure.
            css.RemoveAll(d => d.Name == cssName);
            if (!has && value is not null)
            {
                css.Add((cssName, value));
            }

            var after = TextFormat.FormatCss(css);
            if (!string.Equals(before, after, StringComparison.Ordinal))
            {
                changes.Add(new("style", after));
            }
        }
        else if (!has)
        {
            changes.Clear();
        }

        return changes;
    }

    /// <summary>The value the arrows step to from <paramref name="current"/> points, or zero below half a point.</summary>
    public static double Stepped(double current, int step)
    {
        // Only the sign of step counts, and zero steps up. From 14.6 pt a step down gives about
        // 0.43 pt, which snaps to 0 so no sliver stays behind.
        var next = current + (step < 0 ? -StepPoints : StepPoints);
        return next < 0.5 ? 0 : next;
    }

    /// <summary>A measure in the unit it is shown in — two places for centimetres, three for inches, one otherwise.</summary>
    public static string Format(double points, MeasureUnit unit)
    {
        var (value, digits, suffix) = unit switch
        {
            MeasureUnit.Centimetre => (points / Garrarix.Pdf.Layout.Units.PointsPerMillimetre / 10, 2, "cm"),
            MeasureUnit.Inch => (points / Garrarix.Pdf.Layout.Units.PointsPerInch, 3, "in"),
            MeasureUnit.Point => (points, 1, "pt"),
            _ => (points / Garrarix.Pdf.Layout.Units.PointsPerMillimetre, 1, "mm")
        };
        var rounded = Math.Round(value, digits);
        // Rounding a small negative gives negative zero, which would print as "-0". Assigning 0
        // drops the sign.
        if (rounded == 0)
        {
            rounded = 0;
        }

        // The format drops trailing zeros, so digits is a maximum: 1.50 cm shows as "1.5cm".
        return rounded.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + suffix;
    }

    /// <summary>
    /// A measure typed in <paramref name="unit"/> — digits because the toolbar shows
    /// nothing else, but a value already written in any of the measures the templates
    /// accept is taken as itself, so the field never refuses what the source carries.
    /// </summary>
    public static bool TryRead(string? text, MeasureUnit unit, out double points)
    {
        points = 0;
        var trimmed = text?.Trim() ?? string.Empty;
        // The culture is invariant, so a comma is never a decimal point. IsFinite turns away "NaN"
        // and "Infinity", which parse.
        if (double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var typed) && double.IsFinite(typed))
        {
            // The bare number is taken in the shown unit: 2.5 in centimetres is 25 millimetres,
            // converted to points.
            points = unit switch
            {
                MeasureUnit.Centimetre => typed * 10 * Garrarix.Pdf.Layout.Units.PointsPerMillimetre,
                MeasureUnit.Inch => typed * Garrarix.Pdf.Layout.Units.PointsPerInch,
                MeasureUnit.Point => typed,
                _ => typed * Garrarix.Pdf.Layout.Units.PointsPerMillimetre
            };
            return true;
        }

        // Text with its own unit is read as written, whatever unit is shown.
        return Lengths.TryParse(trimmed, out points);
    }

    /// <summary>
    /// A relative measure — a percentage or em, normalised — or a whole <c>{...}</c>
    /// field, taken as typed; false and empty otherwise. <paramref name="negative"/>
    /// tells whether the figure is below zero.
    /// </summary>
    public static bool TryReadOther(string? text, out string value, out bool negative)
    {
        value = text?.Trim() ?? string.Empty;
        negative = false;
        // Only one closing brace is allowed, and it must be the last character, so "{a}{b}" is
        // refused and "{}" is too short.
        if (value.Length > 2 && value[0] == '{' && value[^1] == '}' && value.IndexOf('}', StringComparison.Ordinal) == value.Length - 1)
        {
            return true;
        }

        // "rem" also ends in "em" but is not em, so it is refused here.
        var unit = value.EndsWith('%') ? "%" :
            value.EndsWith("em", StringComparison.OrdinalIgnoreCase) &&
            !value.EndsWith("rem", StringComparison.OrdinalIgnoreCase) ? "em" : null;
        if (unit is null ||
            !double.TryParse(value[..^unit.Length].TrimEnd(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var typed) || !double.IsFinite(typed))
        {
            value = string.Empty;
            return false;
        }

        negative = typed < 0;
        // The figure is rewritten: "1.50 EM" becomes "1.5em".
        value = typed.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + unit;
        return true;
    }

    /// <summary>
    /// True when a text element without a first-line indent of its own opens a flow or
    /// a story, or follows a heading.
    /// </summary>
    public static bool StaysFlush(AxtElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Only element "text" can stay flush, and one marked text-indent-first="true" never does.
        if (element.LocalName != "text" || element.Parent is not AxtElement parent ||
            string.Equals(element.GetAttribute("text-indent-first")?.Trim(), "true", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        AxtElement? before = null;
        // Text and other non-element siblings are skipped; only the nearest earlier element
        // counts.
        for (var node = element.PreviousSibling; node is not null; node = node.PreviousSibling)
        {
            if (node is AxtElement e)
            {
                before = e;
                break;
            }
        }

        // With no earlier element, the text is flush only when it comes first in a flow or story.
        return before is null
            ? parent.LocalName is "flow" or "story"
            : before.LocalName is "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "heading";
    }

    private static string? MarginSide(List<(string Name, string Value)> css, ParagraphMeasure measure)
    {
        if (measure == ParagraphMeasure.FirstLine ||
            css.LastOrDefault(d => d.Name == "margin").Value is not { } margin)
        {
            return null;
        }

        // A margin is top, then right, bottom and left, and a missing one repeats the
        // pair opposite — valid all the way down to a single length.
        var sides = Sides(margin);
        return measure switch
        {
            ParagraphMeasure.SpaceBefore => sides[0],
            ParagraphMeasure.RightIndent => sides[1],
            ParagraphMeasure.SpaceAfter => sides[2],
            _ => sides[3]
        };
    }

    /// <summary>
    /// Writes an element's margin as the four sides they mean, in place, where the last
    /// margin stood; left alone where there is no margin.
    /// </summary>
    private static void SplitMargin(List<(string Name, string Value)> css)
    {
        // Only the last margin counts, because later declarations override earlier ones.
        var index = css.FindLastIndex(d => d.Name == "margin");
        if (index < 0)
        {
            return;
        }

        var sides = Sides(css[index].Value);
        css.RemoveAll(d => d.Name == "margin");
        // Removing every margin shortens the list, so the index is clamped to keep the insert in
        // range.
        var at = Math.Min(index, css.Count);
        css.InsertRange(at, new[]
        {
            ("margin-top", sides[0]), ("margin-right", sides[1]),
            ("margin-bottom", sides[2]), ("margin-left", sides[3])
        });
    }

    private static string[] Sides(string margin)
    {
        // Sides are split on spaces only. Parts beyond four are dropped, and an empty margin gives
        // four zeros.
        var parts = margin.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => ["0", "0", "0", "0"],
            1 => [parts[0], parts[0], parts[0], parts[0]],
            2 => [parts[0], parts[1], parts[0], parts[1]],
            3 => [parts[0], parts[1], parts[2], parts[1]],
            _ => [parts[0], parts[1], parts[2], parts[3]]
        };
    }

    /// <summary>
    /// Style counts only where the catalogue types it as CSS.
    /// </summary>
    private static bool HasCss(AxtElement element) =>
        Attributes(element).Any(a => a.Name == "style" && a.Kind == TemplateAttributeKind.Css);

    private static bool HasAttribute(AxtElement element, string name) =>
        Attributes(element).Any(a => a.Name == name);

    /// <summary>
    /// An element with no catalogue definition has no attributes, so no measure is supported on it.
    /// </summary>
    private static IReadOnlyList<TemplateAttributeDefinition> Attributes(AxtElement element) =>
        ElementCatalog.DefinitionOf(element)?.Attributes ?? [];
}
