using System.Globalization;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Svg;

/// <summary>
/// The resolved presentation of one element. Each presentation property is
/// applied in turn on top of what the parent resolved, so a later
/// <see cref="Apply"/> wins.
/// </summary>
internal sealed record SvgStyle
{
    /// <summary>The document's defaults, as a UA stylesheet would state them.</summary>
    public static SvgStyle Initial { get; } = new();

    /// <summary>Inside a glyph, <c>context-fill</c> names the fill of the use element.</summary>
    public static SvgStyle Glyph { get; } = new() { InGlyph = true, Color = null };

    public SvgStyle() { }

    public bool InGlyph { get; init; }

    /// <summary>The paint filling an element, or <see langword="null"/> for none.</summary>
    public SvgPaint Fill { get; init; } = SvgPaint.Black;
    public double FillOpacity { get; init; } = 1;
    public bool EvenOdd { get; init; }

    /// <summary>The paint outlining an element, or <see langword="null"/> for none.</summary>
    public SvgPaint Stroke { get; init; } = SvgPaint.None;
    public double StrokeOpacity { get; init; } = 1;
    public double StrokeWidth { get; init; } = 1;
    public PdfLineCap LineCap { get; init; } = PdfLineCap.Butt;
    public PdfLineJoin LineJoin { get; init; } = PdfLineJoin.Miter;
    public double MiterLimit { get; init; } = 4;

    /// <summary>The dash ranges in user units, repeated past their end; <see langword="null"/> means solid.</summary>
    public double[]? DashArray { get; init; }
    public double DashOffset { get; init; }

    /// <summary>Whole-element opacity, composited with the paints' own.</summary>
    public double Alpha { get; init; } = 1;

    /// <summary>A fragment referenced by each kind of vertex marker, or <see langword="null"/>.</summary>
    public string? MarkerStart { get; init; }
    public string? MarkerMid { get; init; }
    public string? MarkerEnd { get; init; }

    /// <summary>What <c>currentColor</c> resolves to; <see langword="null"/> inside a glyph, where use supplies the colour.</summary>
    public (double Red, double Green, double Blue)? Color { get; init; } = (0, 0, 0);
    public double FontSize { get; init; } = 16;
    public string FontFamily { get; init; } = "sans-serif";
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public string TextAnchor { get; init; } = "start";
    public bool Visible { get; init; } = true;

    /// <summary><c>display:none</c>, which suppresses rendering but not the cascade beneath it.</summary>
    public bool Hidden { get; init; }

    /// <summary>The style children start from: display and opacity are not inherited.</summary>
    public SvgStyle Inherit() => this with { Hidden = false, Alpha = 1 };

    /// <summary>
    /// The context paints are recognised only inside a glyph. Anywhere else the value goes to the
    /// ordinary parser.
    /// </summary>
    private SvgPaint? Paint(string value) => InGlyph && value.Equals("context-fill", StringComparison.OrdinalIgnoreCase)
        ? SvgPaint.ContextFill : InGlyph && value.Equals("context-stroke", StringComparison.OrdinalIgnoreCase)
        ? SvgPaint.ContextStroke : SvgPaint.Parse(value);

    /// <summary>One presentation property; an unknown name or an unusable value leaves the style alone.</summary>
    public SvgStyle Apply(string name, string value)
    {
        value = value.Trim();
        if (value.EndsWith("!important", StringComparison.OrdinalIgnoreCase))
            value = value[..^10].Trim();
        // Leaves the value the style already holds, which for a child is what it took over from
        // its parent.
        if (value.Equals("inherit", StringComparison.OrdinalIgnoreCase))
            return this;
        switch (name)
        {
            case "fill": return Paint(value) is { } fill ? this with { Fill = fill } : this;
            case "stroke": return Paint(value) is { } stroke ? this with { Stroke = stroke } : this;
            case "fill-opacity": return Unit(value) is { } fo ? this with { FillOpacity = fo } : this;
            case "stroke-opacity": return Unit(value) is { } so ? this with { StrokeOpacity = so } : this;
            case "opacity": return Unit(value) is { } op ? this with { Alpha = op } : this;
            // A value that is not a reference, such as "none", clears the marker.
            case "marker-start": return this with { MarkerStart = Reference(value) };
            case "marker-mid": return this with { MarkerMid = Reference(value) };
            case "marker-end": return this with { MarkerEnd = Reference(value) };
            case "marker":
                string? marker = Reference(value);
                return this with { MarkerStart = marker, MarkerMid = marker, MarkerEnd = marker };
            // Any value other than "evenodd", unknown ones included, selects the nonzero rule.
            case "fill-rule": return this with { EvenOdd = value.Equals("evenodd", StringComparison.OrdinalIgnoreCase) };
            // Percentages resolve against 100 and font-relative units against the size set so far,
            // so a later font-size does not rescale it. Negative widths are ignored.
            case "stroke-width": return SvgLength.TryParse(value, FontSize, 100, out double width) && width >= 0 ? this with { StrokeWidth = width } : this;
            case "stroke-linecap": return value.ToLowerInvariant() switch
            {
                "round" => this with { LineCap = PdfLineCap.Round },
                "square" => this with { LineCap = PdfLineCap.ProjectingSquare },
                "butt" => this with { LineCap = PdfLineCap.Butt },
                _ => this,
            };
            case "stroke-linejoin": return value.ToLowerInvariant() switch
            {
                "round" => this with { LineJoin = PdfLineJoin.Round },
                "bevel" => this with { LineJoin = PdfLineJoin.Bevel },
                "miter" or "miter-clip" or "arcs" => this with { LineJoin = PdfLineJoin.Miter },
                _ => this,
            };
            case "stroke-miterlimit": return SvgLength.TryNumber(value, out double limit) && limit >= 1 ? this with { MiterLimit = limit } : this;
            case "stroke-dasharray": return Dashes(value);
            case "stroke-dashoffset": return SvgLength.TryParse(value, FontSize, 100, out double offset) ? this with { DashOffset = offset } : this;
            // If the colour does not parse, the guard fails and the default leaves the style
            // unchanged.
            case "color" when SvgPaint.TryParseColor(value, out double r, out double g, out double b, out _):
                return this with { Color = (r, g, b) };
            case "font-size" when FontSizeOf(value) is { } size: return this with { FontSize = size };
            case "font-family": return this with { FontFamily = value };
            case "font-weight": return this with
            {
                Bold = value.ToLowerInvariant() switch
                {
                    "bold" or "bolder" => true,
                    "normal" or "lighter" => false,
                    _ => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int weight) ? weight >= 600 : Bold,
                }
            };
            // Any other value, unknown ones included, turns italic off. The match is
            // case-sensitive.
            case "font-style": return this with { Italic = value is "italic" or "oblique" };
            case "font": return Font(value);
            case "text-anchor": return value is "start" or "middle" or "end" ? this with { TextAnchor = value } : this;
            case "visibility": return this with { Visible = value is not ("hidden" or "collapse") };
            case "display": return this with { Hidden = value == "none" };
            default: return this;
        }
    }

    private SvgStyle Dashes(string value)
    {
        if (value.Equals("none", StringComparison.OrdinalIgnoreCase))
            return this with { DashArray = null };
        string[] parts = value.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries);
        var dashes = new List<double>(parts.Length * 2);
        foreach (string part in parts)
        {
            // One entry that does not parse, or is negative, rejects the whole list and keeps the
            // previous dashes.
            if (!SvgLength.TryParse(part, FontSize, 100, out double length) || length < 0)
                return this;
            dashes.Add(length);
        }
        // A list that is empty or all zero would draw nothing, so it counts as solid.
        if (dashes.Count == 0 || dashes.All(d => d == 0))
            return this with { DashArray = null };
        // An odd list is repeated once so that dashes and gaps keep taking turns: "5 10 15"
        // becomes "5 10 15 5 10 15".
        if (dashes.Count % 2 == 1)
            dashes.AddRange(dashes);
        return this with { DashArray = dashes.ToArray() };
    }

    private double? FontSizeOf(string value) => value.ToLowerInvariant() switch
    {
        "xx-small" => 9,
        "x-small" => 10,
        "small" => 13,
        "medium" => 16,
        "large" => 18,
        "x-large" => 24,
        "xx-large" => 32,
        "smaller" => FontSize / 1.2,
        "larger" => FontSize * 1.2,
        _ => SvgLength.TryParse(value, FontSize, FontSize, out double size) && size > 0 ? size : null,
    };

    private SvgStyle Font(string value)
    {
        SvgStyle style = this;
        string[] words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Length; i++)
        {
            string word = words[i];
            // Style and weight words only switch these flags on, never off.
            if (word is "italic" or "oblique") style = style with { Italic = true };
            else if (word is "bold" or "bolder" || int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out int weight) && weight >= 600) style = style with { Bold = true };
            // A lighter numeric weight ahead of the size is skipped rather than read as the size.
            else if (int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out _) && i + 1 < words.Length && char.IsAsciiDigit(words[i + 1][0])) continue;
            else if (style.FontSizeOf(word.Split('/')[0]) is { } size && char.IsAsciiDigit(word[0]))
            {
                // Everything after the size is the family: "italic bold 12px/1.5 Times New Roman"
                // gives size 12 and family "Times New Roman". With no family given, the current
                // one stays.
                style = style with { FontSize = size, FontFamily = i + 1 < words.Length ? string.Join(' ', words[(i + 1)..]) : style.FontFamily };
                break;
            }
        }
        return style;
    }

    /// <summary>The fragment a paint value points at, or <see langword="null"/> for anything else.</summary>
    internal static string? Reference(string value) => SvgPaint.Parse(value) is { Kind: PaintKind.Reference, Reference: { Length: > 0 } id } ? id : null;

    /// <summary>A fraction of its own range: <c>.5</c> and <c>50%</c> are the same opacity.</summary>
    private static double? Unit(string value)
    {
        // Results are clamped to 0..1: "50%" gives 0.5, and "1.5" gives 1.
        if (value.EndsWith('%'))
            return SvgLength.TryNumber(value[..^1], out double percent) ? Math.Clamp(percent / 100, 0, 1) : null;
        return SvgLength.TryNumber(value, out double number) ? Math.Clamp(number, 0, 1) : null;
    }
}
