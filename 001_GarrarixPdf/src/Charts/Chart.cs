using System.Globalization;
using System.Text;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Charts;

/// <summary>
/// A chart: shape of data, axes and options. Immutable once built.
/// </summary>
public sealed class Chart
{
    /// <summary>
    /// Scale, title and gridlines of the value, or the y value of an XY chart.
    /// </summary>
    public ChartAxis ValueAxis { get; init; } = new();

    /// <summary>
    /// Scale and title of the category value, or the x value of an XY chart. Gridlines are off by default.
    /// </summary>
    public ChartAxis CategoryAxis { get; init; } = new() { Gridlines = false };

    /// <summary>
    /// Scale and title of the secondary value, given to combination charts. Gridlines are off by
    /// default.
    /// </summary>
    public ChartAxis SecondaryAxis { get; init; } = new() { Gridlines = false };

    /// <summary>
    /// Reference lines, reference bands and point highlights drawn over the plot.
    /// </summary>
    public IReadOnlyList<ChartAnnotation> Annotations { get; init; } = [];

    /// <summary>Wraps a shape and its data. Every series holds one value per category.</summary>
    public Chart(IChartKind kind, IEnumerable<string> categories, IEnumerable<ChartSeries> series)
    {
        ArgumentNullException.ThrowIfNull(kind);
        ArgumentNullException.ThrowIfNull(categories);
        ArgumentNullException.ThrowIfNull(series);
        Kind = kind;
        // Both lists are copied, so later changes to the caller's collections never reach the
        // chart.
        Categories = [..categories];
        Series = [..series];
    }

    /// <summary>
    /// Copies every init property from the other chart. A property added to Chart must also be
    /// copied here, or WithSeries drops it.
    /// </summary>
    private Chart(Chart other, IReadOnlyList<ChartSeries> series)
    {
        Kind = other.Kind;
        Categories = other.Categories;
        Series = series;
        Title = other.Title;
        CategoryAxis = other.CategoryAxis;
        ValueAxis = other.ValueAxis;
        SecondaryAxis = other.SecondaryAxis;
        Legend = other.Legend;
        Theme = other.Theme;
        Annotations = other.Annotations;
        DataLabels = other.DataLabels;
        AltText = other.AltText;
        Hierarchy = other.Hierarchy;
        Links = other.Links;
        Culture = other.Culture;
    }

    /// <summary>The shape the series share, or the default shape of a combination chart.</summary>
    public IChartKind Kind { get; }

    /// <summary>The category labels; one per value in each series.</summary>
    public IReadOnlyList<string> Categories { get; }

    /// <summary>The data series.</summary>
    public IReadOnlyList<ChartSeries> Series { get; }

    /// <summary>The chart title, or null for none.</summary>
    public string? Title { get; init; }

    /// <summary>Where the legend sits; null to let the shape and the series count decide.</summary>
    public LegendPosition? Legend { get; init; }

    /// <summary>Colours, marker shapes and fonts; null for the defaults.</summary>
    public ChartTheme? Theme { get; init; }

    /// <summary>True to print each value at its point.</summary>
    public bool DataLabels { get; init; }

    /// <summary>Text that stands for the chart on the page and in speech.</summary>
    public string? AltText { get; init; }

    /// <summary>
    /// The hierarchy of a tree map. Null nodes are refused.
    /// </summary>
    public IReadOnlyList<ChartNode> Hierarchy
    {
        get => hierarchy;
        // A null hierarchy becomes empty. The nodes are copied, so the chart does not share the
        // caller's list.
        init => hierarchy = value is null
            ? []
            : value.Any(n => n is null)
                ? throw new ArgumentException("The hierarchy has no null nodes.", nameof(Hierarchy))
                : [..value.ToArray()];
    }

    private readonly IReadOnlyList<ChartNode> hierarchy = [];

    /// <summary>
    /// The flows between names a Sankey diagram draws as bands. Every link needs a source and a
    /// target name.
    /// </summary>
    public IReadOnlyList<ChartLink> Links
    {
        get => links;
        // As with Hierarchy, a null list becomes empty and the links are copied.
        init => links = value is null
            ? []
            : value.Any(l => l is null || l.From is null || l.To is null)
                ? throw new ArgumentException("A link has a source and a target name.", nameof(Links))
                : [..value.ToArray()];
    }

    private readonly IReadOnlyList<ChartLink> links = [];

    /// <summary>
    /// The culture of the chart's words, such as the legend's overflow line; null for the default.
    /// </summary>
    public CultureInfo? Culture { get; init; }

    /// <summary>
    /// A series whose own kind is a different instance from Kind turns an axis chart into a
    /// combination chart. The check is ReferenceEquals, so an equal but separate kind object still
    /// counts as different.
    /// </summary>
    internal IChartKind EffectiveKind =>
        Kind.UsesAxes && Kind is not ComboKind && Series.Any(s => s.Kind != null && !ReferenceEquals(s.Kind, Kind))
            ? new ComboKind(Kind)
            : Kind;

    /// <summary>
    /// Draws the title, the axes and the series into a box, then puts the canvas back the way it was
    /// found.
    /// </summary>
    public void Draw(PdfCanvas canvas, double x, double y, double width, double height) =>
        Draw(canvas, x, y, width, height, ChartTheme.Resolve(Theme));

    /// <summary>
    /// A sentence for the PDF/UA structure element, when no alt text was given: the shape, the title
    /// and, per series, its name and the values at its low and high points.
    /// </summary>
    public string Describe()
    {
        // Given alt text always wins over the generated sentence.
        if (!string.IsNullOrWhiteSpace(AltText))
        {
            return AltText;
        }

        var theme = ChartTheme.Resolve(Theme);
        var kind = EffectiveKind;
        var sb = Heading(kind);
        if (kind is IDescribedKind described)
        {
            described.Describe(this, theme, sb);
            return sb.ToString();
        }
        sb.Append(kind.UsesAxes && !kind.NumericX && Categories.Count > 0
            ? string.Format(CultureInfo.InvariantCulture,
                " of {0} series over {1} categories, from {2} to {3}",
                Series.Count, Categories.Count, Categories[0], Categories[Categories.Count - 1])
            : kind.LegendByCategory && Categories.Count > 0
                ? string.Format(CultureInfo.InvariantCulture, " of {0} parts", Categories.Count)
                : string.Format(CultureInfo.InvariantCulture, " of {0} series", Series.Count));
        if (!string.IsNullOrEmpty(ValueAxis.Title))
        {
            sb.Append(" in ").Append(ValueAxis.Title);
        }
        sb.Append('.');
        // XY charts have no category name to cite, and an index past the categories gives nothing.
        string At(int index) =>
            kind.NumericX || index >= Categories.Count ? string.Empty : " (" + Categories[index] + ")";
        for (var s = 0; s < Series.Count; s++)
        {
            var series = Series[s];
            var axis = series.SecondaryAxis ? SecondaryAxis : ValueAxis;
            // Non-finite values are skipped. Each point keeps its original index, so category
            // names still match positions.
            var points = series.Values.Select((v, i) => (v, i)).Where(p => double.IsFinite(p.v)).ToList();
            if (points.Count == 0)
            {
                continue;
            }

            // On ties, MinBy and MaxBy keep the first point.
            var low = points.MinBy(p => p.v);
            var high = points.MaxBy(p => p.v);
            sb.Append(' ');
            if (!string.IsNullOrEmpty(series.Name))
            {
                sb.Append(series.Name).Append(": ");
            }
            if (kind.LegendByCategory)
            {
                // Shares are taken of the positive total only. Values 30 and 10 read "75%" and
                // "25%"; zero or negative values get no percentage.
                var total = points.Where(p => p.v > 0).Sum(p => p.v);
                sb.Append(string.Join(", ", points.Select(p =>
                    Category(p.i) + " " + ValueLabel(axis, p.v, theme) + (total > 0 && p.v > 0
                        ? string.Create(CultureInfo.InvariantCulture, $" ({p.v / total * 100:0}%)")
                        : string.Empty))));
            }
            else
            {
                sb.Append(CultureInfo.InvariantCulture,
                    $"lowest {ValueLabel(axis, low.v, theme)}{At(low.i)}, highest {ValueLabel(axis, high.v, theme)}{At(high.i)}");
                // First and last are the first and last finite values. They are left out when only
                // one exists, because they would repeat the low and high.
                if (points.Count > 1)
                {
                    sb.Append(CultureInfo.InvariantCulture, $", first {ValueLabel(axis, points[0].v, theme)}, last {ValueLabel(axis, points[points.Count - 1].v, theme)}");
                }
            }
            sb.Append('.');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Every value of the chart in a structure table: a header row of the axis names and the series
    /// names, then one row per category (or per XY point) that speaks each value in the words the
    /// chart prints.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<string>> ToTable()
    {
        var theme = ChartTheme.Resolve(Theme);
        if (EffectiveKind is IDescribedKind described)
        {
            return described.Table(this, theme);
        }
        var rows = new List<IReadOnlyList<string>>();
        var xy = EffectiveKind.NumericX;
        rows.Add([CategoryAxis.Title ?? (xy ? "x" : string.Empty), ..Series.Select(s => s.Name)]);
        // Rows run to the longer of the category list and the longest series. XY charts ignore
        // categories.
        var n = Math.Max(xy ? 0 : Categories.Count, Series.Count == 0 ? 0 : Series.Max(s => s.Values.Count));
        for (var i = 0; i < n; i++)
        {
            // XY rows are labelled with the x value of the first series.
            var category = xy && Series.Count > 0 ? CategoryAxis.Label(Series[0].XAt(i), theme) : Category(i);
            rows.Add([category, ..Series.Select(s =>
                double.IsFinite(s.ValueAt(i)) ? ValueLabel(s.SecondaryAxis ? SecondaryAxis : ValueAxis, s.ValueAt(i), theme) : string.Empty)]);
        }
        return rows;
    }

    internal static string ValueLabel(ChartAxis axis, double value, ChartTheme theme) =>
        axis.Label(value, theme);

    internal StringBuilder Heading(IChartKind kind)
    {
        var sb = new StringBuilder();
        // Hyphens become spaces and the first letter is capitalised, so "stacked-bar" gives
        // "Stacked bar chart".
        var name = kind.Name?.Trim().Replace('-', ' ');
        if (string.IsNullOrEmpty(name))
        {
            sb.Append("Chart");
        }
        else
        {
            sb.Append(char.ToUpperInvariant(name[0])).Append(name, 1, name.Length - 1).Append(" chart");
        }
        if (!string.IsNullOrEmpty(Title))
        {
            sb.Append(" \"").Append(Title).Append('"');
        }
        return sb;
    }

    /// <summary>
    /// Indices past the labels fall back to a 1-based number, so index 4 gives "5".
    /// </summary>
    internal string Category(int index) =>
        index < Categories.Count ? Categories[index] : (index + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Every index must lie within Series; all other settings are shared with this chart.
    /// </summary>
    internal Chart WithSeries(IEnumerable<int> indices) =>
        new(this, [..indices.Select(i => Series[i])]);

    internal void Draw(PdfCanvas canvas, double x, double y, double width, double height, ChartTheme theme)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ChartText.Positive(width, nameof(width));
        ChartText.Positive(height, nameof(height));
        var kind = EffectiveKind;
        var face = theme.TextFace();
        var pad = theme.Spacing;
        // Both branches below end with RestoreState to balance this call.
        canvas.SaveState();
        if (theme.Background is { } fill)
        {
            canvas.SetFillColor(fill).Rectangle(x, y, width, height).Fill();
        }
        double left = x, bottom = y, right = x + width, top = y + height;
        // The inset is capped at a quarter of the smaller side so the box never turns inside out.
        // x and width move too, so the title and legend centre in the inset area.
        if (theme.Background is not null)
        {
            // Inset the content from the edge of the filled panel.
            var b = Math.Min(pad, Math.Min(width, height) / 4);
            (left, bottom, right, top) = (left + b, bottom + b, right - b, top - b);
            (x, width) = (left, right - left);
        }
        if (!string.IsNullOrEmpty(Title))
        {
            ChartText.Draw(canvas, Title, x + width / 2, top - theme.TitleSize, ChartTextAnchor.Middle,
                theme.TitleSize, theme.TextColor, theme.TextFace(bold: true));
            // The title takes 1.25 times its size plus one spacing from the top.
            top -= theme.TitleSize * 1.25 + pad;
        }
        var legend = kind.ShowsLegend ? LegendEntries(kind, theme) : [];
        // With no position given, a legend appears only when it has more than one entry.
        var position = Legend ?? (legend.Count > 1 ? LegendPosition.Bottom : LegendPosition.None);
        if (legend.Count > 0 && position != LegendPosition.None)
        {
            DrawLegend(canvas, theme, legend, position, x, width,
                ref bottom, ref right, ref top, LegendMoreFormat(theme));
        }
        if (!kind.UsesAxes)
        {
            // Kinds that do not fill the plot get a centred square. A 300 by 200 box gives a 200
            // square, 50 in from each side. The Math.Max calls keep sizes from going negative when
            // the title and legend use up the box.
            var plot = kind.FillsPlot
                ? new PdfRectangle(left, bottom, Math.Max(left, right), Math.Max(bottom, top))
                : PdfRectangle.FromSize(left + (right - left - Math.Max(0, Math.Min(right - left,
                    top - bottom))) / 2, bottom + (top - bottom - Math.Max(0, Math.Min(right - left,
                    top - bottom))) / 2, Math.Max(0, Math.Min(right - left, top - bottom)),
                    Math.Max(0, Math.Min(right - left, top - bottom)));
            // An empty plot draws nothing, but the state is still restored.
            if (plot.Width > 0 && plot.Height > 0)
            {
                var (low, high) = kind.ValueRange(this);
                var context = new ChartContext(this, theme, canvas, plot,
                    ChartScale.For(ValueAxis, low, high, plot.Bottom, plot.Top, ValueAxis.TickCount),
                    new BandScale(Categories.Count, plot.Left, plot.Right));
                kind.Draw(context);
                if (DataLabels)
                {
                    kind.DrawLabels(context);
                }
            }
            canvas.RestoreState();
        }
        else
        {
            new CartesianLayout(this, kind, theme, canvas, face).Draw(left, bottom, right, top);
            canvas.RestoreState();
        }
    }

    /// <summary>
    /// A format set in the theme overrides the culture's words.
    /// </summary>
    internal string LegendMoreFormat(ChartTheme theme) =>
        theme.LegendMoreFormat ?? LegendMoreWords(Culture);

    /// <summary>
    /// Chosen by the two-letter language code. A null culture or any other language gives English.
    /// {0} receives the number of entries left out.
    /// </summary>
    internal static string LegendMoreWords(CultureInfo? culture) => culture?.TwoLetterISOLanguageName switch
    {
        "de" => "+{0} weitere",
        "fr" => "+{0} de plus",
        "es" => "+{0} más",
        "pt" => "+{0} mais",
        "it" => "+{0} altri",
        "nl" => "+{0} meer",
        _ => "+{0} more",
    };

    /// <summary>
    /// A Plain entry is text only, with no swatch, so its default style is never read.
    /// </summary>
    private sealed record LegendEntry(string Label, SeriesStyle Style, bool AsLine, bool Plain = false);

    // A by-category chart names every point, so its legend is the categories, coloured like the data.
    private List<LegendEntry> LegendEntries(IChartKind kind, ChartTheme theme)
    {
        // By-category legends list every category, even empty ones. Series legends drop series
        // with empty names.
        if (kind.LegendByCategory)
        {
            return Categories
                .Select((c, i) => new LegendEntry(c, new SeriesStyle(theme.ColorAt(i), MarkerShape.None, [], 0),
                    false))
                .ToList();
        }
        return Series
            .Select((s, i) => new LegendEntry(s.Name, theme.StyleOf(s, i), (s.Kind ?? kind).LegendAsLine))
            .Where(e => e.Label.Length > 0)
            .ToList();
    }

    private static void DrawLegend(PdfCanvas canvas, ChartTheme theme, List<LegendEntry> entries,
        LegendPosition position, double x, double width, ref double bottom, ref double right, ref double top,
        string moreFormat)
    {
        var size = theme.LegendFontSize;
        var face = theme.TextFace();
        var gap = theme.Spacing;
        var rowHeight = size * 1.25;
        var swatch = size * 1.6;
        // The swatch, half a gap, the text, then three gaps before the next entry.
        double Extent(LegendEntry entry) => swatch + gap / 2 + ChartText.Width(face, entry.Label, size) + gap * 3;
        if (position == LegendPosition.Right)
        {
            DrawRightLegend(canvas, theme, entries, width, bottom, ref right, top, moreFormat);
            return;
        }
        var rows = new List<List<LegendEntry>> { new() };
        var used = 0d;
        foreach (var entry in entries)
        {
            var span = Extent(entry);
            // Rows wrap greedily. The first entry of a row is always placed, even if it is wider
            // than the whole width.
            if (rows[rows.Count - 1].Count > 0 && used + span > width)
            {
                rows.Add([]);
                used = 0;
            }
            rows[rows.Count - 1].Add(entry);
            used += span;
        }
        // The baseline steps down a row before each line. A top legend therefore starts one row
        // below top, and a bottom legend ends one row above bottom.
        var row = position == LegendPosition.Top ? top : bottom + rows.Count * rowHeight;
        foreach (var line in rows)
        {
            // Each line is centred on its own width.
            var left = x + (width - line.Sum(Extent)) / 2;
            row -= rowHeight;
            foreach (var entry in line)
            {
                DrawEntry(canvas, theme, entry, left, row, swatch, size);
                left += Extent(entry);
            }
        }
        // The rows used are taken from the plot's space so the axes do not overlap the legend.
        if (position == LegendPosition.Top)
        {
            top -= rows.Count * rowHeight + gap;
        }
        else
        {
            bottom += rows.Count * rowHeight + gap;
        }
    }

    // A vertical legend down the right edge: entries fill a column down the plot's height, then
    // continue in the next column.
    private static void DrawRightLegend(PdfCanvas canvas, ChartTheme theme, List<LegendEntry> entries,
        double width, double bottom, ref double right, double top, string moreFormat)
    {
        var size = theme.LegendFontSize;
        var face = theme.TextFace();
        var gap = theme.Spacing;
        var rowHeight = size * 1.25;
        var swatch = size * 1.6;
        var lead = swatch + gap;
        // The legend takes at most a third of the width.
        var policy = Math.Max(0, width / 3);
        // At least one row and one column, even in a box too short or narrow for one.
        var rowsFit = Math.Max(1, (int)Math.Floor(Math.Max(0, top - bottom) / rowHeight));
        var naturalWidth = lead + size * 4;
        // With width 300 the legend may take 100. With size 10 and spacing 6, a column needs 22 +
        // 40 = 62, so (100 + 6) / (62 + 6) fits 1 column. In a plot 100 high, rowsFit is 8.
        var columnsFit = Math.Max(1, (int)Math.Floor((policy + gap) / (naturalWidth + gap)));
        // Columns needed is the ceiling of entries over rowsFit, capped at what fits.
        var columns = Math.Clamp((entries.Count + rowsFit - 1) / rowsFit, 1, columnsFit);
        var shown = entries;
        // Continuing the example, 10 entries exceed 8 cells, so 7 are shown and the last cell
        // reads "+3 more". The total stays columns times rowsFit.
        if (entries.Count > columns * rowsFit)
        {
            // The last cell counts the entries left out.
            var visible = columns * rowsFit - 1;
            var more = string.Format(CultureInfo.InvariantCulture, moreFormat, entries.Count - visible);
            shown = [.. entries.Take(visible), new LegendEntry(more, default, false, Plain: true)];
        }
        var widest = shown.Max(e => ChartText.Width(face, e.Label, size) + (e.Plain ? 0 : lead));
        // Cells are as wide as the widest label but never more than an equal share of the third;
        // longer labels are cut by Fit.
        var cell = Math.Max(0, Math.Min(widest, (policy - (columns - 1) * gap) / columns));
        var extent = columns * cell + (columns - 1) * gap;
        // The legend's width and a gap come off the plot's right edge.
        right -= extent + gap;
        for (var i = 0; i < shown.Count; i++)
        {
            // Entries fill each column top to bottom before the next column.
            var (column, row) = Math.DivRem(i, rowsFit);
            var left = right + gap + column * (cell + gap);
            var entry = shown[i];
            // The text gets the cell less the swatch, for entries that have one.
            var room = cell - (entry.Plain ? 0 : swatch + gap / 2);
            DrawEntry(canvas, theme, entry with { Label = Fit(face, entry.Label, size, room) },
                left, top - (row + 1) * rowHeight, swatch, size);
        }
    }

    /// <summary>
    /// Returns the whole text if it fits, nothing if even "…" alone does not, and otherwise the
    /// longest prefix that fits with "…" added.
    /// </summary>
    internal static string Fit(ChartFace font, string text, double size, double room)
    {
        if (ChartText.Width(font, text, size) <= room)
        {
            return text;
        }
        if (ChartText.Width(font, "…", size) > room)
        {
            return string.Empty;
        }
        var low = 0;
        var high = text.Length;
        while (low < high)
        {
            // Rounding up keeps mid above low, so setting low = mid always moves the search on.
            var mid = (low + high + 1) / 2;
            if (ChartText.Width(font, text[..mid].TrimEnd() + "…", size) <= room)
            {
                low = mid;
            }
            else
            {
                high = mid - 1;
            }
        }
        // Steps back so the cut never splits a surrogate pair.
        if (low > 0 && char.IsHighSurrogate(text[low - 1]))
        {
            low--;
        }
        return text[..low].TrimEnd() + "…";
    }

    private static void DrawEntry(PdfCanvas canvas, ChartTheme theme, LegendEntry entry, double x,
        double baseline, double swatch, double size)
    {
        if (entry.Plain)
        {
            ChartText.Draw(canvas, entry.Label, x, baseline, ChartTextAnchor.Start, size,
                theme.TextColor, theme.TextFace());
            return;
        }
        var style = entry.Style;
        // The swatch centre sits 0.3 times the font size above the baseline.
        var middle = baseline + size * 0.3;
        if (entry.AsLine)
        {
            // The line is capped at a third of the font size so a thick series line does not swamp
            // the swatch.
            canvas.SaveState().SetStrokeColor(style.Color).SetLineWidth(Math.Min(style.LineWidth, size / 3));
            // PDF does not allow a dash pattern whose elements are all zero, so such a pattern is
            // left solid.
            if (style.Dash.Count > 0 && style.Dash.Any(d => d > 0))
            {
                canvas.SetDash([.. style.Dash], 0);
            }
            canvas.MoveTo(x, middle).LineTo(x + swatch, middle).Stroke();
            // The state is restored before the marker, so it is drawn without the dash and line
            // width.
            canvas.RestoreState();
            if (style.Marker != MarkerShape.None && theme.MarkerRadius > 0)
            {
                ChartMarkers.Draw(canvas, style.Marker, x + swatch / 2, middle,
                    Math.Min(theme.MarkerRadius, size / 3), style.Color);
            }
        }
        else
        {
            var square = size * 0.8;
            canvas.SaveState().SetFillColor(style.Color)
                .Rectangle(x + (swatch - square) / 2, baseline - size * 0.1, square, square).Fill().RestoreState();
        }
        ChartText.Draw(canvas, entry.Label, x + swatch + theme.Spacing / 2, baseline, ChartTextAnchor.Start,
            size, theme.TextColor, theme.TextFace());
    }
}
