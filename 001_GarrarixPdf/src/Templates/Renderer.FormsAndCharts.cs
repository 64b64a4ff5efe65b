using System.Globalization;
using Garrarix.Pdf;
using Garrarix.Pdf.Barcodes;
using Garrarix.Pdf.Charts;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Markdown;
using Garrarix.Pdf.Svg;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// Draws a template. It walks the compiled tree once per render, piecing paragraph
/// text together from its pieces and bound values, and calling the matching layout
/// API at each element. It has no state of its own beyond what one render needs, so
/// the compiled template it holds can be shared and rendered in parallel.
/// </summary>
internal sealed partial class Renderer
{
    private static readonly PdfColorFontOptions SvgColorGlyphs = new PdfColorFontOptions { SvgGlyphs = SvgGlyphRenderer.Default };

    private const decimal MaxTallyAmount = 1_000_000_000_000_000_000_000_000m;

    private static readonly HashSet<ElementKind> StylableKinds = new HashSet<ElementKind>
    {
        ElementKind.Text, ElementKind.Heading, ElementKind.Box, ElementKind.Cell,
        ElementKind.GridCell, ElementKind.Span, ElementKind.Strong, ElementKind.Em,
    };

    /// <summary>Barcode: a medicine pack or a device identifier, with its data encoded
    /// as GS1, as IFA or in the issuing agency's own form.</summary>
    private void ProfileBarcode(IContent c, CElement e, Scope s, string kind)
    {
        var align = Value(e, "align", s) as Align?;
        var color = Color(e, "color", s);
        bool show = Bool(e, "show-text", s) ?? true;
        DataMatrix symbol; IReadOnlyList<string> lines;
        DataMatrixOptions d = DataMatrixOptions(e, s);
        if (kind == "medicine-pack")
        {
            var code = new MedicinePack
            {
                ProductCode = Required(e, "product-code", s, "a medicine pack needs the product code").Trim(),
                Batch = Required(e, "lot", s, "a medicine pack needs the batch"),
                Expiry = ProfileDate(e, "expiry", s) ?? throw new FormatException("a medicine pack needs the expiry date."),
                ExpiryDayUnknown = Bool(e, "expiry-day-unknown", s) ?? false,
                SerialNumber = Required(e, "serial", s, "a medicine pack needs the serial number"),
            };
            ProfileChecked(e, code.Validate());
            // IsIfa chooses ISO 15434 encoding of the IFA form; otherwise the pack is encoded as
            // GS1.
            symbol = code.IsIfa ? DataMatrix.EncodeIso15434(code.ToIfa(), d) : DataMatrix.EncodeGs1(code.ToGs1(), d);
            var names = HumanReadableLabels.Default;
            lines = code.HumanReadable(new HumanReadableLabels
            {
                ProductCode = Str(e, "product-code-label", s) ?? names.ProductCode,
                Batch = Str(e, "lot-label", s) ?? names.Batch,
                Expiry = Str(e, "expiry-label", s) ?? names.Expiry,
                SerialNumber = Str(e, "serial-label", s) ?? names.SerialNumber,
            });
        }
        else
        {
            var code = new UdiCode
            {
                Agency = Value(e, "agency", s) as UdiIssuingAgency? ?? default,
                DeviceIdentifier = Required(e, "device-identifier", s, "a UDI needs the device identifier").Trim(),
                Lot = Str(e, "lot", s) is { Length: > 0 } lot ? lot : null,
                SerialNumber = Str(e, "serial", s) is { Length: > 0 } serial ? serial : null,
                Expiry = ProfileDate(e, "expiry", s),
                ManufactureDate = ProfileDate(e, "manufacture-date", s),
            };
            ProfileChecked(e, code.Validate());
            symbol = code.Agency == UdiIssuingAgency.Gs1 ? DataMatrix.EncodeGs1(code.ToGs1(), d) : DataMatrix.Encode(code.ToData(), d);
            lines = [code.HumanReadable()];
        }
        DataMatrixSymbol(c, e, s, symbol, null, align, color);
        // The symbol is drawn even when show-text is false; only the readable lines below it, at
        // size 8, are skipped.
        if (!show) return;
        foreach (string line in lines)
            c.Text(line, 8, align);
    }

    /// <summary>The template attribute behind one problem of a machine-readable
    /// code's profile.</summary>
    private static string ProfileAttribute(string field) => field switch
    {
        nameof(MedicinePack.ProductCode) => "product-code",
        nameof(MedicinePack.Batch) or nameof(UdiCode.Lot) => "lot",
        nameof(MedicinePack.SerialNumber) => "serial",
        _ => "device-identifier",
    };

    /// <summary>Throws a template error the author can act on, pointing at the
    /// attribute whose value the profile rejected, when the value is illegal.</summary>
    private static void ProfileChecked(CElement e, IReadOnlyList<ProfileProblem> problems)
    {
        if (problems.Count == 0) return;
        // Only the first problem picks the attribute and position reported. The message still
        // lists every problem. Fields ProfileAttribute does not name map to device-identifier.
        string attribute = ProfileAttribute(problems[0].Field);
        CAttr? offender = e[attribute];
        // An attribute not written on the element has no position of its own, so the error points
        // at the element.
        SourcePos pos = offender?.Pos ?? e.Pos;
        const string code = "AXT0310";
        throw Fail(pos, code,
            $"<barcode {attribute}=\"{offender?.Raw}\">: {string.Join(" ", problems.Select(p => ProfileAttribute(p.Field) + ": " + p.Message))}",
            new ProfileException(problems));
    }

    /// <summary>
    /// A GS1 date: a date value, or text such as 2027-03-31. Nothing or empty text
    /// means the date is not given.
    /// </summary>
    private DateOnly? ProfileDate(CElement e, string name, Scope s)
    {
        object? value = Value(e, name, s);
        if (value is null) return null;
        if (value is DateOnly only) return only;
        if (value is DateTime when) return DateOnly.FromDateTime(when);
        // DateTimeOffset.DateTime is the clock time in its own offset, so the date is taken as
        // written, not converted to UTC.
        if (value is DateTimeOffset offset) return DateOnly.FromDateTime(offset.DateTime);
        string text = TemplateValues.Text(value, CultureInfo.InvariantCulture).Trim();
        if (text.Length == 0) return null;
        // Only the invariant yyyy-MM-dd form is accepted as text, whatever the render culture.
        return DateOnly.TryParseExact(TemplateValues.Text(value, CultureInfo.InvariantCulture).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly parsed)
            ? parsed
            : throw new FormatException($"the {name} '{TemplateValues.Text(value, CultureInfo.InvariantCulture)}' is not a date such as 2027-03-31.");
    }

    /// <summary>The optional Secondary Data Structure of a HIBC symbol.</summary>
    private HibcSecondary? HibcSecondaryData(CElement e, Scope s)
    {
        // Empty text counts as not given, the same as a missing attribute.
        string? lot = Str(e, "lot", s) is { Length: > 0 } hl ? hl : null;
        string? serial = Str(e, "serial", s) is { Length: > 0 } hs ? hs : null;
        int? quantity = Int(e, "quantity", s);
        object? raw = Value(e, "expiry", s);
        DateOnly? expiry = raw is null || string.IsNullOrWhiteSpace(TemplateValues.Text(raw, CultureInfo.InvariantCulture)) ? null
            : raw is DateOnly only ? only : raw is DateTime when ? DateOnly.FromDateTime(when) : raw is DateTimeOffset offset ? DateOnly.FromDateTime(offset.DateTime)
            : DateOnly.TryParseExact(TemplateValues.Text(raw, CultureInfo.InvariantCulture).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly parsed)
                ? parsed
                : throw new FormatException($"the expiry '{TemplateValues.Text(raw, CultureInfo.InvariantCulture)}' is not a date such as 2027-03-31.");
        // With none of the four parts given there is no secondary structure, and the caller gets
        // null.
        if (lot is null && serial is null && quantity is null && expiry is null) return null;
        return new HibcSecondary(lot, serial, expiry, default, quantity,
            Value(e, "expiry-format", s) as HibcDateFormat? ?? HibcDateFormat.YearMonthDay);
    }

    /// <summary>An interactive text field of the written form.</summary>
    private void TextFieldElement(IContent c, CElement e, Scope s)
    {
        FormFieldContent.TextField(c,
            Required(e, "name", s, "a text field needs a name"),
            Length(e, "width", s), Length(e, "height", s),
            Str(e, "value", s), Str(e, "tooltip", s),
            Bool(e, "multiline", s) ?? false,
            Int(e, "max-length", s) ?? 0,
            Bool(e, "required", s) ?? false,
            Bool(e, "read-only", s) ?? false,
            Length(e, "font-size", s));
    }

    /// <summary>An interactive check box of the written form.</summary>
    private void CheckBoxElement(IContent c, CElement e, Scope s)
    {
        // Without a size the box is 12; an unchecked box without export-value exports "Yes" when
        // checked.
        FormFieldContent.CheckBox(c,
            Required(e, "name", s, "a check box needs a name"),
            Length(e, "size", s) ?? 12,
            Bool(e, "checked", s) ?? false,
            Str(e, "tooltip", s),
            Str(e, "export-value", s) ?? "Yes",
            Bool(e, "required", s) ?? false,
            Bool(e, "read-only", s) ?? false);
    }

    /// <summary>The options of a choice field, from the options attribute or the
    /// options elements: each a value, optionally with the text the user sees.</summary>
    private List<FormOption> FieldOptions(CElement e, Scope s)
    {
        object? raw = Value(e, "options", s);
        // Text options are split at pipes, with empty entries dropped, and each is read by
        // FormOption.FromString.
        if (raw is string text) return FieldTexts(text).Select(FormOption.FromString).ToList();
        return Items(raw, "options").Select(item =>
        {
            if (item is null) throw new FormatException("an option is empty.");
            object? value = TemplateValues.Member(item, "value", out bool named);
            // An item without a value member is taken whole as text, the same as one entry of a
            // pipe-separated list.
            if (!named) return FormOption.FromString(TemplateValues.Text(item, CultureInfo.InvariantCulture));
            string code = TemplateValues.Text(value, CultureInfo.InvariantCulture);
            object? label = TemplateValues.Member(item, "text", out bool labelled);
            // The code is read with the invariant culture, so the value a submitted form carries
            // does not change with the render culture. Only the label the user sees follows the
            // culture. A missing or null label shows the code.
            return new FormOption(code, labelled && label is not null
                ? TemplateValues.Text(label, _state.Culture) : code);
        }).ToList();
    }

    /// <summary>Splits an option list given as text at its pipes, trimming each item;
    /// a list value gives its items as text.</summary>
    private static List<string> FieldTexts(object? value) => value switch
    {
        null => [],
        string text => [.. text.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)],
        _ => [.. (TemplateValues.Items(value) ?? [value]).Select(v => TemplateValues.Text(v, CultureInfo.InvariantCulture))],
    };

    /// <summary>A push button of the written form: an action and a caption.</summary>
    private void PushButtonElement(IContent c, CElement e, Scope s)
    {
        string? href = Str(e, "href", s);
        string? submitTo = Str(e, "submit-to", s);
        bool reset = Bool(e, "reset", s) ?? false;
        // At most one action may be given. None gives a button with no action.
        if ((href is null ? 0 : 1) + (submitTo is null ? 0 : 1) + (reset ? 1 : 0) > 1)
            throw new FormatException("a push button does one thing: give href, submit-to or reset, not several.");
        FormButtonAction? action = href is not null ? FormButtonAction.Open(href)
            : submitTo is not null
                ? FormButtonAction.Submit(submitTo, (Value(e, "submit-format", s) as string) switch
                {
                    "xfdf" => FormSubmitFormat.Xfdf,
                    "html" => FormSubmitFormat.Html,
                    _ => FormSubmitFormat.Fdf,
                })
                : reset ? FormButtonAction.Reset() : null;
        FormFieldContent.PushButton(c,
            Required(e, "name", s, "a push button needs a name"),
            Required(e, "caption", s, "a push button needs a caption"),
            Length(e, "width", s), Length(e, "height", s),
            action, Str(e, "tooltip", s), Length(e, "font-size", s));
    }

    /// <summary>A chart: names its kind, its series and any titles in the customary
    /// read-in form, binds everything data-driven.</summary>
    private void ChartElement(IContent c, CElement e, Scope s)
    {
        IChartKind kind = ChartKind.FromName(Required(e, "kind", s, "a chart needs a kind"));
        // Nodes nest by their children and links name the nodes they join, read as the element's
        // documentation gives them.
        var hierarchy = Value(e, "nodes", s) is { } graph ? Items(graph, "nodes").Select(n => ReadChartNode(n, 1)).ToList() : [];
        var links = Value(e, "links", s) is { } flow ? Items(flow, "links").Select(ReadChartLink).ToList() : [];
        object? labels = Value(e, "labels", s);
        object? seriesContainer = Value(e, "series", s);
        // Without nodes or links, both labels and series must be given; one alone is rejected.
        if (hierarchy.Count == 0 && links.Count == 0
            && (labels is null || seriesContainer is null))
            throw new FormatException("a chart needs labels and series, or nodes (sunburst, treemap) or links (sankey).");
        List<string> categories = labels is not null
            ? [.. Items(labels, "labels").Select(v => TemplateValues.Text(v, _state.Culture))] : [];
        // the series note here which axes carry dates
        var dates = new HashSet<string>(StringComparer.Ordinal);
        List<ChartSeries> series = seriesContainer is not null
            ? [.. Items(seriesContainer, "series").Select(item => ReadChartSeries(item, dates))] : [];

        ChartAxis axis = Str(e, "format", s) is { } format
            ? new ChartAxis { Format = format, Culture = _state.Culture }
            : new ChartAxis();
        // The with expression keeps the format and culture set above while adding the title and
        // limits.
        axis = axis with
        {
            Title = Str(e, "value-title", s),
            Min = Number(e, "min", s),
            Max = Number(e, "max", s),
        };
        // A Gantt chart always gets a date value axis. Other kinds get one only when a series
        // marked its low or high values as dates.
        if (kind == ChartKind.Gantt || dates.Contains("low") || dates.Contains("high"))
            axis = axis with { Type = ChartAxisType.Date };
        // An empty theme name means no named theme. A given name is trimmed before lookup.
        ChartTheme? theme = Str(e, "theme", s) is { Length: > 0 } name ? ChartThemeNamed(name.Trim()) : null;
        Chart chart = new Chart(kind, categories, series)
        {
            Title = Str(e, "title", s),
            Theme = WithLegendMore(CssChartTheme(e, ChartTheme.Resolve(theme), series) ?? theme, Str(e, "legend-more", s), e["legend-more"]?.Pos ?? e.Pos),
            Culture = _state.Culture,
            ValueAxis = axis,
            // a calendar item along the categories makes them a date axis
            CategoryAxis = new ChartAxis
            {
                Gridlines = false,
                Type = dates.Contains("x") ? ChartAxisType.Date : ChartAxisType.Category,
                Title = Str(e, "category-title", s),
            },
            DataLabels = Bool(e, "data-labels", s) ?? false,
            Hierarchy = hierarchy,
            Links = links,
            Legend = (Value(e, "legend", s) as string) switch
            {
                "top" => LegendPosition.Top,
                "bottom" => LegendPosition.Bottom,
                "right" => LegendPosition.Right,
                _ => null,
            },
        };
        // Without a height the chart is 120 high.
        ChartContent.Chart(c, chart, Length(e, "height", s) ?? 120);
    }

    /// <summary>A theme of the template or the library, by name.</summary>
    private ChartTheme ChartThemeNamed(string name) =>
        _template.ChartThemes.TryGetValue(name, out ChartTheme? named) ? named
        : ChartTheme.BuiltIn.TryGetValue(name, out ChartTheme? builtIn) ? builtIn
        : throw new FormatException($"there is no chart theme '{name}'; use {string.Join(", ", ChartTheme.BuiltIn.Keys)} or a <chart-theme name> of the template.");

    /// <summary>Markdown: the element's text, or its body read as text, parsed into
    /// blocks (headings, emphasis, lists, simple tables) of the writing measure.</summary>
    private void MarkdownElement(IContent c, CElement e, Scope s)
    {
        // A text attribute wins over the body. Only the body's text children are rendered in scope
        // and joined; other children are ignored.
        string? text = Str(e, "text", s) ?? Dedent(string.Concat(e.Children.OfType<CText>()
            .Select(t => t.Text.Render(s, t.Pos))));
        // A body of only whitespace draws nothing.
        if (!string.IsNullOrWhiteSpace(text)) c.Markdown(text);
    }

    /// <summary>An SVG drawing, sized to its limits and aligned; a missing drawing
    /// leaves its height as space.</summary>
    private void SvgElement(IContent c, CElement e, Scope s)
    {
        SvgDocument? svg = Picture(e, s).Item2;
        if (svg is null)
        {
            // A missing drawing keeps its place on the page only when a positive height is given.
            if (Length(e, "height", s) is { } h && h > 0) c.Space(h);
            return;
        }
        // Align is read only where this element's definition declares it.
        Align? align = e.Definition.Attribute("align") is null ? null : Value(e, "align", s) as Align?;
        PictureLimits limits = PictureLimitsOf(e, s);
        (double? fitWidth, double? fitHeight) = limits.HasLimits
            ? PictureSize(limits, svg.Width, svg.Height)
            : (limits.Width, limits.Height);
        Func<double?, double?, double, double, Action<PdfCanvas, double, double, double, double>?, IElement?>? fitted = FittedAnySize(e, s, align);
        // In a column-sized layout, when no width is wanted the drawing is capped. When its
        // proportional height passes the maximum height by more than 0.01, it is drawn by
        // RunningSvgDraws instead of being fitted; the 0.01 keeps rounding from tipping a fitting
        // drawing over.
        if (fitted is not null)
            c.Add(!limits.NeedsColumn
                ? fitted(fitWidth, fitHeight, svg.Width, svg.Height, svg.Draw)
                : new ColumnSizedPicture(cw => PictureLimit(limits.Width, limits.MaxWidth, cw) is not { } want ? SvgContent.CappedSvg(svg)
                    : PictureSizesMore(limits.MaxHeight, limits.AspectHeight,
                        want, svg.Width, svg.Height) is var (pw, pph) && pph is { } ppH && ppH > limits.MaxHeight + 0.01
                        ? SvgContent.RunningSvgDraws(svg, pw, ppH)
                        : fitted(want, limits.MaxHeight is { } mh && (pph is null || pph > mh) ? mh
                            : limits.AspectHeight is { } ah && pph is { } psH ? psH * (want / pw) : null,
                            svg.Width, svg.Height, svg.Draw)));
        else if (limits.NeedsColumn)
            c.Add(new SvgElement(svg, null, null, align, cw => PictureSize(limits, svg.Width, svg.Height, cw)));
        else
            SvgContent.Svg(c, svg, fitWidth, fitHeight, align);
        // a given alt describes the drawing; a blank one marks it as decoration
        if (Str(e, "alt", s) is { } alt)
        {
            if (alt.Length > 0 && !string.IsNullOrWhiteSpace(alt)) c.Alt(alt);
            else c.Artifact();
        }
    }

    /// <summary>Removes like leading whitespace from every line, so embedded text can be
    /// written as indented source but rendered at its natural left margin.</summary>
    internal static string Dedent(string text)
    {
        // Line endings are normalised first, so a CRLF source leaves no trailing \r on the split
        // lines.
        var lines = text.ReplaceLineEndings("\n").Split('\n').ToList();
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[0])) lines.RemoveAt(0);
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1])) lines.RemoveAt(lines.Count - 1);
        // DefaultIfEmpty(0) keeps Min from throwing when no line has text, so an empty or
        // all-blank body dedents to an empty string.
        int indent = lines.Where(l => !string.IsNullOrWhiteSpace(l))
            .Select(l => l.Length - l.TrimStart(' ', '\t').Length).DefaultIfEmpty(0).Min();
        // Every non-blank line is at least indent long, so only whitespace-only lines can be
        // shorter; they are trimmed to empty. Tabs and spaces each count as one column. For
        // example, "    a" and "      b" give indent 4 and become "a" and "  b".
        return string.Join('\n', lines.Select(l => l.Length >= indent ? l[indent..] : l.TrimStart(' ', '\t')));
    }

    /// <summary>A value an element must have.</summary>
    private string Required(CElement e, string name, Scope s, string why) => Str(e, name, s) is { Length: > 0 } value
        ? value : throw new FormatException($"<{e.Definition.Name}> needs the attribute '{name}': {why}.");

    /// <summary>The amount of a number sequence: a bound number, or text that reads as
    /// one (a calculation element's result); nothing means the amount is not given.</summary>
    private decimal? Amount(CElement e, Scope s)
    {
        object? raw = Value(e, "amount", s);
        if (raw is null) return null;
        // A bound number is taken first. Text is then read with the invariant culture, so
        // "1,234.50" is 1234.50.
        if (TemplateValues.TryDecimal(raw, out decimal number)) return number;
        if (raw is string text && decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsed))
            return parsed;
        throw new FormatException($"the amount '{TemplateValues.Text(raw, CultureInfo.InvariantCulture)}' is not a number.");
    }

    /// <summary>The items of a list-shaped value, with a clean message when the value
    /// is not one: a string is not a list even though it enumerates characters, and
    /// strings most likely stand for errors where an object was meant.</summary>
    private static IEnumerable<object?> Items(object? value, string what) =>
        value is not string && TemplateValues.Items(value) is { } items ? items
        : throw new FormatException($"the {what} are a list; bind them, such as {{report.labels}}.");

    /// <summary>
    /// A QR-bill address from its bound value: an object with name, street,
    /// houseNumber, postcode, town and country, or nothing.
    /// </summary>
    private static QrBillAddress? Address(object? value)
    {
        if (value is null) return null;
        // A string value is rejected, even one that has members. A name is required, and its
        // absence ends in the general message below.
        if (value is not string && Text("name") is { } name)
        {
            if (Text("country") is not { Length: > 0 } country)
                throw new FormatException($"the QR-bill address of '{name}' has no country; give its two-letter code, such as CH.");
            // Street and house number may be null; postcode and town become empty text when
            // missing.
            return new QrBillAddress(name, Text("street"), Text("houseNumber"),
                Text("postcode") ?? string.Empty, Text("town") ?? string.Empty, country);
        }
        throw new FormatException("a QR-bill address is an object with name, street, houseNumber, postcode, town and country.");

        string? Text(string member)
        {
            object? found = TemplateValues.Member(value, member, out bool has);
            // Parts are read with the invariant culture, so a numeric postcode never takes group
            // separators.
            string text = has ? TemplateValues.Text(found, CultureInfo.InvariantCulture) : string.Empty;
            return text.Length > 0 ? text : null;
        }
    }

    /// <summary>The text, or nothing when it is empty.</summary>
    internal static string? NullIfEmpty(string? text) => !string.IsNullOrEmpty(text) ? text : null;

    /// <summary>Whether an attribute is missing or written as a fixed value, neither
    /// bound nor computed.</summary>
    internal static bool IsUnbound(CAttr? attribute) =>
        attribute is null || attribute.Bound is null && attribute.Expr is null;

    /// <summary>The theme with the legend's text for the entries left out, where the
    /// template gives one; a # in it stands for their number.</summary>
    internal static ChartTheme? WithLegendMore(ChartTheme? theme, string? more, SourcePos pos)
    {
        if (more is null) return theme;
        if (!more.Contains('#', StringComparison.Ordinal))
            throw Fail(pos, "AXT0310", $"<chart legend-more=\"{more}\">: the text has no # for the number of entries left out, such as '+# more'.", null);
        // Braces are doubled before # becomes {0}, so the result is a composite format with one
        // placeholder and any brace the author wrote prints literally. For example, "+# more"
        // becomes "+{0} more", and "{#}" becomes "{{{0}}}", which prints "{3}" for three entries
        // left out.
        string format = more.Replace("{", "{{", StringComparison.Ordinal).Replace("}", "}}", StringComparison.Ordinal).Replace("#", "{0}", StringComparison.Ordinal);
        return ChartTheme.Resolve(theme) with { LegendMoreFormat = format };
    }

    /// <summary>The value, unless it is infinite.</summary>
    internal static double Finite(double value, string what) =>
        !double.IsInfinity(value) ? value : throw new FormatException($"{what} is not a finite number.");
}
