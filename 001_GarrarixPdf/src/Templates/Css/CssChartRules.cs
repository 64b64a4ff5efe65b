/*
 * Turns a chart rule's declarations into compiled updates. The selector tests decide whether a
 * rule targets a chart or a series inside one. Theme or Series then match the property name, parse
 * its value at once and return a CssCompiledDeclaration. Its function applies the parsed value to
 * a ChartTheme or ChartSeriesStyle record through a with expression. The helpers below the divider
 * split comma lists, enforce counts and ranges, and throw FormatException naming the offending
 * text, so a bad value fails while the rule is compiled rather than when the update is applied.
 * Every member is static and shares no state.
 */
using System.Globalization;
using Garrarix.Pdf.Charts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Templates.Css;

/// <summary>
/// The chart rules: the properties a chart may set, and the dialect that maps them onto a
/// <see cref="ChartTheme"/> and a <see cref="ChartSeriesStyle"/>.
/// </summary>
internal static class CssChartRules
{
    /// <summary>
    /// The properties a chart's theme may set.
    /// </summary>
    internal static readonly string[] ThemeProperties =
    [
        "palette", "series-colors", "markers", "dash-patterns",
        "background", "plot-background", "text-color", "axis-color", "grid-color", "grid-dash",
        "font-family", "font-size", "title-size", "axis-title-size", "legend-size", "data-label-size",
        "line-width", "axis-width", "grid-width", "marker-radius",
        "bar-gap", "bar-corner-radius", "area-opacity", "spacing",
        "number-format", "date-format",
        "heatmap-low", "heatmap-high", "positive-color", "negative-color",
    ];

    /// <summary>
    /// The properties one series may carry: its colour, its dash and the width and marker of its line.
    /// </summary>
    internal static readonly string[] SeriesProperties =
        ["color", "stroke", "--color", "stroke-dasharray", "--dash", "stroke-width", "--line-width", "--marker"];

    /// <summary>
    /// Whether the selector names a chart element, without a pseudo-element.
    /// </summary>
    public static bool IsChart(CssSelector selector) =>
        selector.PseudoElement == CssPseudoElement.None &&
        selector.Compounds[0].Parts.Any(p => p is CssTypeSelector { Name: "chart" });

    /// <summary>
    /// Whether the selector names a series of a chart: a <c>series</c> element or an <c>.series</c> class
    /// inside a chart element.
    /// </summary>
    public static bool IsSeries(CssSelector selector) =>
        selector.PseudoElement == CssPseudoElement.None && selector.Compounds.Count > 1 &&
        selector.Compounds[0].Parts.Any(p => p is CssClassSelector { Name: "series" } or CssTypeSelector { Name: "series" }) &&
        selector.Compounds.Skip(1).Any(c => c.Parts.Any(p => p is CssTypeSelector { Name: "chart" }));

    /// <summary>
    /// Compiles one theme declaration into an update of a <see cref="ChartTheme"/>. Returns null for any other property.
    /// </summary>
    public static CssCompiledDeclaration? Theme(CssDeclaration declaration, IReadOnlyList<CssComponent> value, CssLengthBase lengths)
    {
        // Drops the first two characters, so "--font-size" is matched as "font-size" against the
        // names below; the name must therefore have at least two characters.
        string name = declaration.Name[2..];
        // Only the matching arm runs, and it parses the value before On builds the closure. A
        // malformed value throws here, and an unknown name yields null with nothing parsed.
        Func<ChartTheme, ChartTheme>? set = name switch
        {
            "palette" or "series-colors" => On(ColorList(value), (ChartTheme t, PdfColor[] v) => t with { Palette = v }),
            "markers" => On(Markers(value), (ChartTheme t, MarkerShape[] v) => t with { Markers = v }),
            "dash-patterns" => On(DashList(value, lengths), (ChartTheme t, IReadOnlyList<double>[] v) => t with { DashPatterns = v }),
            "background" => On(OptionalColor(value), (ChartTheme t, PdfColor? v) => t with { Background = v }),
            "plot-background" => On(OptionalColor(value), (ChartTheme t, PdfColor? v) => t with { PlotBackground = v }),
            "text-color" => On(CssValues.Color(value), (ChartTheme t, PdfColor v) => t with { TextColor = v }),
            "axis-color" => On(CssValues.Color(value), (ChartTheme t, PdfColor v) => t with { AxisColor = v }),
            "grid-color" => On(CssValues.Color(value), (ChartTheme t, PdfColor v) => t with { GridColor = v }),
            "grid-dash" => On(Dash(value, lengths), (ChartTheme t, double[] v) => t with { GridDash = v }),
            "font-family" => On(Family(value), (ChartTheme t, string v) => t with { FontFamily = v }),
            "font-size" => On(Positive(value, lengths), (ChartTheme t, double v) => t with { FontSize = v }),
            "title-size" => On(Positive(value, lengths), (ChartTheme t, double v) => t with { TitleSize = v }),
            "axis-title-size" => On(Positive(value, lengths), (ChartTheme t, double v) => t with { AxisTitleSize = v }),
            "legend-size" => On(Positive(value, lengths), (ChartTheme t, double v) => t with { LegendSize = v }),
            "data-label-size" => On(Positive(value, lengths), (ChartTheme t, double v) => t with { DataLabelSize = v }),
            "line-width" => On(NonNegative(value, lengths), (ChartTheme t, double v) => t with { LineWidth = v }),
            "axis-width" => On(NonNegative(value, lengths), (ChartTheme t, double v) => t with { AxisWidth = v }),
            "grid-width" => On(NonNegative(value, lengths), (ChartTheme t, double v) => t with { GridWidth = v }),
            "marker-radius" => On(NonNegative(value, lengths), (ChartTheme t, double v) => t with { MarkerRadius = v }),
            "bar-gap" => On(Fraction(value, 0.9), (ChartTheme t, double v) => t with { BarGap = v }),
            "bar-corner-radius" => On(NonNegative(value, lengths), (ChartTheme t, double v) => t with { BarCornerRadius = v }),
            "area-opacity" => On(Fraction(value, 1), (ChartTheme t, double v) => t with { AreaOpacity = v }),
            "spacing" => On(NonNegative(value, lengths), (ChartTheme t, double v) => t with { Spacing = v }),
            "number-format" => On(
                Format(value, f => 1234.5.ToString(f, CultureInfo.InvariantCulture)),
                (ChartTheme t, string v) => t with { NumberFormat = v }),
            "date-format" => On(
                Format(value, f => new DateOnly(2024, 12, 31).ToString(f, CultureInfo.InvariantCulture)),
                (ChartTheme t, string v) => t with { DateFormat = v }),
            "heatmap-low" => On(CssValues.Color(value), (ChartTheme t, PdfColor v) => t with { HeatmapLow = v }),
            "heatmap-high" => On(CssValues.Color(value), (ChartTheme t, PdfColor v) => t with { HeatmapHigh = v }),
            "positive-color" => On(CssValues.Color(value), (ChartTheme t, PdfColor v) => t with { PositiveColor = v }),
            "negative-color" => On(CssValues.Color(value), (ChartTheme t, PdfColor v) => t with { NegativeColor = v }),
            _ => null,
        };

        // Null tells the caller the property is not a theme property, which differs from a
        // FormatException for a known property with a bad value.
        if (set is null)
            return null;

        // `series-colors` is another name for the palette.
        string key = name == "series-colors" ? "--palette" : declaration.Name;
        // The key keeps the prefixed name. Mapping the alias to "--palette" gives a palette
        // declaration and a series-colors declaration the same key.
        return new CssCompiledDeclaration(key, null, set, declaration.Important, declaration.Pos);
    }

    /// <summary>
    /// Compiles one series declaration into an update of a <see cref="ChartSeriesStyle"/>. Returns null for any
    /// other property.
    /// </summary>
    public static CssCompiledDeclaration? Series(CssDeclaration declaration, IReadOnlyList<CssComponent> value, CssLengthBase lengths)
    {
        (string key, Func<ChartSeriesStyle, ChartSeriesStyle>? set) = declaration.Name switch
        {
            "color" or "stroke" or "--color" => ("color", OnSeries(CssValues.Color(value), (ChartSeriesStyle s, PdfColor v) => s with { Color = v })),
            "--dash" or "stroke-dasharray" => ("dash", OnSeries(Dash(value, lengths), (ChartSeriesStyle s, double[] v) => s with { Dash = v })),
            "stroke-width" or "--line-width" => ("line-width",
                OnSeries(NonNegative(value, lengths), (ChartSeriesStyle s, double v) => s with { LineWidth = v })),
            "--marker" => ("marker", OnSeries(Marker(Single(value, "a marker")), (ChartSeriesStyle s, MarkerShape v) => s with { Marker = v })),
            _ => (string.Empty, null),
        };

        // The switch has already normalised aliases into one key per property: "stroke" and
        // "--color" both compile under "color", and "stroke-dasharray" under "dash".
        return set is null ? null : new CssCompiledDeclaration(key, null, set, declaration.Important, declaration.Pos);
    }

    // ------------------------------------------------------------------ the dialect's functions

    private static Func<ChartTheme, ChartTheme> On<TValue>(
        TValue value, Func<ChartTheme, TValue, ChartTheme> set) =>
        theme => set(theme, value);

    /// <summary>
    /// Like On above, this captures the already parsed value in a closure. Applying the update
    /// repeats no parsing and cannot fail on bad input.
    /// </summary>
    private static Func<ChartSeriesStyle, ChartSeriesStyle> OnSeries<TValue>(
        TValue value, Func<ChartSeriesStyle, TValue, ChartSeriesStyle> set) =>
        style => set(style, value);

    /// <summary>Component lists separated by commas; everything else is one group.</summary>
    private static List<IReadOnlyList<CssComponent>> Groups(IReadOnlyList<CssComponent> value)
    {
        // Starting with one empty group means a value with no commas yields exactly one group, and
        // an empty value yields one empty group. For example, "4 2, 1 1" gives [[4 2], [1 1]], and
        // a trailing comma adds an empty last group.
        var groups = new List<IReadOnlyList<CssComponent>> { new List<CssComponent>() };
        foreach (CssComponent c in value)
        {
            // Commas only separate groups and never enter one. The cast below holds because every
            // group is created as a List.
            if (c.Is(CssTokenKind.Comma))
                groups.Add(new List<CssComponent>());
            else
                ((List<CssComponent>)groups[^1]).Add(c);
        }
        return groups;
    }

    private static List<CssComponent> Items(IReadOnlyList<CssComponent> value, string what)
    {
        // Commas are dropped rather than used as separators, so "#0a6, #e67e22" and "#0a6 #e67e22"
        // both give two items.
        var items = CssValues.Parts(value).Where(c => !c.Is(CssTokenKind.Comma)).ToList();
        // An empty list is an error, not an empty array. The message quotes the value and the
        // expected form passed in as what.
        if (items.Count == 0)
            throw new FormatException($"'{CssComponent.ToCss(value)}' is empty; write {what}.");

        // Caps every list built through Items, such as palettes, marker lists and single dash
        // patterns, at 256 entries.
        if (items.Count > 256)
            throw new FormatException($"A list may have at most {256} entries.");

        return items;
    }

    /// <summary>
    /// Each item must be one colour on its own; CssValues.Color receives a single component.
    /// </summary>
    private static PdfColor[] ColorList(IReadOnlyList<CssComponent> value) =>
        Items(value, "colours such as #0a6 #e67e22").Select(CssValues.Color).ToArray();

    /// <summary>
    /// Each item goes through Marker, so one unknown name rejects the whole list.
    /// </summary>
    private static MarkerShape[] Markers(IReadOnlyList<CssComponent> value) =>
        Items(value, "markers such as circle square").Select(Marker).ToArray();

    /// <summary>The theme's single colour, and "none" where there is no ground to draw.</summary>
    private static PdfColor? OptionalColor(IReadOnlyList<CssComponent> value) =>
        CssValues.Keyword(value) == "none" ? null : CssValues.Color(value);

    /// <summary>
    /// Used where a property takes one value. For example, "0.25" passes, but "0.25 0.5" throws
    /// with the expected form in the message.
    /// </summary>
    private static CssComponent Single(IReadOnlyList<CssComponent> value, string what)
    {
        List<CssComponent> parts = CssValues.Parts(value);
        return parts.Count == 1
            ? parts[0]
            : throw new FormatException($"'{CssComponent.ToCss(value)}' is not one value; write {what}.");
    }

    /// <summary>A dash pattern: a list of points, where "none" and "solid" are no dash at all.</summary>
    private static double[] Dash(IReadOnlyList<CssComponent> value, CssLengthBase lengths)
    {
        string keyword = CssValues.Keyword(value);
        // Both keywords give an empty array, which the update stores as "no dash" rather than
        // leaving the old pattern.
        if (keyword is "none" or "solid")
            return [];

        var items = Items(value, "lengths such as 4 2, or none");
        // This tighter limit runs after Items' 256 limit, so a pattern holds at most 16 lengths.
        if (items.Count > 16)
            throw new FormatException($"A dash pattern may have at most {16} lengths.");

        return items.Select(part =>
        {
            double length = CssValues.Length(part, lengths);
            // Written as a negated comparison so NaN fails as well as negative lengths. For
            // example, "4 2" gives [4, 2], while "4 -2" throws.
            if (!(length >= 0))
                throw new FormatException($"'{part}' in a dash pattern must not be negative.");

            return length;
        }).ToArray();
    }

    private static IReadOnlyList<double>[] DashList(IReadOnlyList<CssComponent> value, CssLengthBase lengths)
    {
        // Each comma group is one pattern. For example, "4 2, none, 1 1" gives three patterns, the
        // middle one empty.
        var groups = Groups(value);
        // The 256 cap is checked on the group count before any group is parsed.
        if (groups.Count > 256)
            throw new FormatException($"A list may have at most {256} entries.");

        // An empty group, as from a trailing comma, reaches Dash, where Items rejects it unless it
        // reads as none or solid.
        return groups.Select(group => Dash(group, lengths)).ToArray();
    }

    private static MarkerShape Marker(CssComponent component)
    {
        // Removing hyphens lets "triangle-down" match an enum member spelled without one. A
        // non-identifier becomes the empty string and fails below.
        string name = component.Is(CssTokenKind.Ident)
            ? component.Token.Value.Replace("-", string.Empty, StringComparison.Ordinal)
            : string.Empty;

        // Enum.TryParse also accepts numeric text and comma-joined names, which can produce values
        // outside the declared members. IsDefined turns those away, and the parse ignores case.
        return name.Length > 0 && Enum.TryParse(name, true, out MarkerShape shape) && Enum.IsDefined(shape)
            ? shape
            : throw new FormatException(
                $"unknown marker '{component}'; use none, circle, square, diamond, triangle, triangle-down, cross or plus.");
    }

    /// <summary>A font's family list: names, separated by commas, each of which is one name.</summary>
    private static string Family(IReadOnlyList<CssComponent> value)
    {
        // Within a group, strings and identifiers are joined by single spaces. For example, Times
        // New Roman, "Helvetica Neue" gives the names "Times New Roman" and "Helvetica Neue". Any
        // other token throws.
        var names = Groups(value).Select(group =>
                string.Join(' ', CssValues.Parts(group).Select(part => part.Is(CssTokenKind.String) || part.Is(CssTokenKind.Ident)
                    ? part.Token.Value
                    : throw new FormatException($"'{part}' is not a font family name."))))
            .ToList();

        // A blank name, such as from a trailing comma or an empty quoted string, is rejected.
        // Otherwise the trimmed names are rejoined as "Times New Roman, Helvetica Neue".
        return names.Any(n => n.Trim().Length == 0)
            ? throw new FormatException(
                $"'{CssComponent.ToCss(value)}' has an empty font family name; name a family, or a list of them separated by commas.")
            : string.Join(", ", names.Select(n => n.Trim()));
    }

    /// <summary>A length greater than zero.</summary>
    private static double Positive(IReadOnlyList<CssComponent> value, CssLengthBase lengths)
    {
        double length = CssValues.Length(value, lengths);
        // Zero is rejected, and so is NaN, since NaN > 0 is false. Used for text sizes, where zero
        // would make text vanish.
        return length > 0 ? length : throw new FormatException("the size must be greater than zero.");
    }

    /// <summary>A length that is not negative.</summary>
    private static double NonNegative(IReadOnlyList<CssComponent> value, CssLengthBase lengths)
    {
        double length = CssValues.Length(value, lengths);
        // Unlike Positive, this accepts zero, so a width or radius of 0 is allowed. NaN still
        // fails the comparison.
        return length >= 0 ? length : throw new FormatException("the length must not be negative.");
    }

    /// <summary>A proportion: a plain number, or a percentage written with the sign.</summary>
    private static double Fraction(IReadOnlyList<CssComponent> value, double max)
    {
        CssComponent one = Single(value, "a number such as 0.25 or 25%");
        // A percentage is divided by 100, so "25%" and "0.25" give the same 0.25. Lengths or
        // identifiers are rejected.
        double v = one.Is(CssTokenKind.Number) ? one.Token.Number
            : one.Is(CssTokenKind.Percentage) ? one.Token.Number / 100
            : throw new FormatException($"'{one}' is not a number; write for example 0.25 or 25%.");

        // The upper bound comes from the caller: bar-gap allows up to 0.9, so "95%" (0.95) throws,
        // while area-opacity allows up to 1. IsFinite rules out NaN and infinities.
        return double.IsFinite(v) && v >= 0 && v <= max
            ? v
            : throw new FormatException(string.Create(CultureInfo.InvariantCulture, $"'{one}' must be from 0 to {max}."));
    }

    /// <summary>A .NET format string, quoted or bare, checked by formatting a sample value with it.</summary>
    private static string Format(IReadOnlyList<CssComponent> value, Func<string, string> sample)
    {
        CssComponent one = Single(value, "a quoted .NET format string such as \"N1\"");
        // A bare identifier is accepted as well as a quoted string, so N1 works without quotes,
        // but a format containing characters an identifier cannot hold needs quotes.
        if (!one.Is(CssTokenKind.String) && !one.Is(CssTokenKind.Ident))
            throw new FormatException($"'{one}' is not a format string; write it in quotes, such as \"N1\".");

        string format = one.Token.Value;
        try
        {
            // Only whether this call throws matters; the formatted sample is discarded. The theme
            // passes a 1234.5 sample for numbers and a DateOnly for dates.
            sample(format);
        }
        catch (FormatException)
        {
            // Rethrown with a message naming the format; exceptions of other types pass through
            // unchanged.
            throw new FormatException($"'{format}' is not a valid format string.");
        }

        // The format is returned as written, not as the sample output, so it is used again when
        // values are formatted.
        return format;
    }
}
