using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Charts;

/// <summary>Puts charts into a layout flow.</summary>
public static class ChartContent
{
    /// <summary>
    /// Adds a chart of <paramref name="data"/> and gives it the default look. <paramref name="title"/> is both the chart's title and the
    /// accessible name; use <see cref="Chart(IContent, Chart,ChartSize,bool)"/> with a <see cref="ChartBuilder.Alt"/> for a more
    /// specific description.
    /// </summary>
    public static IContent Chart(this IContent content, IChartKind kind, IEnumerable<KeyValuePair<string, double>> data, double height, string? title = null, ChartTheme? theme = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The data is listed once because it is read twice, for keys and for values, so a one-pass
        // sequence still gives matching categories and values.
        var points = data.ToList();
        // A chart without a title gets one series with an empty name.
        var chart = new Chart(kind, points.Select(p => p.Key), [new ChartSeries(title ?? string.Empty, points.Select(p => p.Value))])
        {
            Title = title,
            Theme = theme,
        };
        return content.Chart(chart, height);
    }

    /// <summary>Adds a chart of <paramref name="data"/> and gives it the default look, converting the values to <c>double</c>.</summary>
    public static IContent Chart(this IContent content, IChartKind kind, IEnumerable<KeyValuePair<string, decimal>> data, double height, string? title = null, ChartTheme? theme = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The cast to double keeps about 15 to 17 significant digits, so decimals with more digits
        // are rounded.
        return content.Chart(kind, data.Select(p => new KeyValuePair<string, double>(p.Key, (double)p.Value)), height, title, theme);
    }

    /// <summary>Adds a chart that takes its width from the content area and a height of <paramref name="height"/>.</summary>
    public static IContent Chart(this IContent content, Chart chart, double height) => content.Chart(chart, ChartSize.Fixed(height));

    /// <summary>
    /// Adds a chart. Its accessible description is <see cref="Chart.Describe"/>; with <paramref name="dataTable"/>, the data is also drawn
    /// as a table below the chart.
    /// </summary>
    public static IContent Chart(this IContent content, Chart chart, ChartSize size, bool dataTable = false)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(chart);
        // An unset size becomes an aspect of 1.6, so a chart 400 wide is 250 high.
        var chartSize = size == default ? ChartSize.Aspect(1.6) : size;
        // The theme is fixed here, when the chart is added. That is why a document theme set after
        // the first part would miss earlier charts.
        var theme = Garrarix.Pdf.Charts.ChartTheme.Resolve(chart.Theme);
        content.Add(new ChartElement(chart, chartSize, theme)).Alt(chart.Describe());
        // The table is added after the chart, so it comes below it.
        return dataTable ? content.ChartDataTable(chart) : content;
    }

    /// <summary>
    /// Adds the chart that <paramref name="build"/> configures. A chart needs some values to be built: call
    /// <see cref="ChartBuilder.Data"/> inside the lambda, or use <see cref="Chart(IContent, IChartKind, IEnumerable{KeyValuePair{string, double}}, double, string?, ChartTheme?)"/>
    /// instead, it does the same work in one call.
    /// </summary>
    public static IContent Chart(this IContent content, Action<ChartBuilder> build)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(build);
        var builder = new ChartBuilder();
        build(builder);
        return content.Chart(builder.Build(), builder.Size, builder.WithDataTable);
    }

    /// <summary>Adds the chart's data as a table: the categories down the first column, one column per series.</summary>
    public static IContent ChartDataTable(this IContent content, Chart chart)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(chart);
        // The first row holds the header, and each further row holds a category followed by one
        // value per series.
        var rows = chart.ToTable();
        var theme = Garrarix.Pdf.Charts.ChartTheme.Resolve(chart.Theme);
        return content.Table(t =>
        {
            // There is one auto column for the categories, then one equal column per series; two
            // series give "auto 1fr 1fr".
            t.Columns("auto" + string.Concat(Enumerable.Repeat(" 1fr", rows[0].Count - 1)));
            t.RowHeaders(1);
            // Only the value columns are right-aligned; column 0 keeps its alignment as the row
            // header.
            for (var column = 1; column < rows[0].Count; column++)
            {
                t.Align(column, Align.Right);
            }

            t.Head(row =>
            {
                foreach (var cell in rows[0])
                {
                    row.Text(cell, bold: true, size: theme.FontSize);
                }
            });
            // The header row is already in the head, so it is skipped here.
            foreach (var data in rows.Skip(1))
            {
                t.Row(row =>
                {
                    foreach (var cell in data)
                    {
                        row.Text(cell, size: theme.FontSize);
                    }
                });
            }

            t.Lines(TableLines.Head | TableLines.Rows, theme.GridColor, theme.GridWidth);
        }, spaceAfter: theme.Spacing);
    }

    /// <summary>
    /// Sets the chart look for the charts added to <paramref name="content"/> inside <paramref name="inner"/>. A <see cref="Chart.Theme"/>
    /// that was set in the chart overrides it.
    /// </summary>
    public static IContent ChartTheme(this IContent content, ChartTheme theme, Action<IContent> inner)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(inner);
        // The scope lasts until this method returns or inner throws, so only charts added inside
        // inner fall under it.
        using var scope = Garrarix.Pdf.Charts.ChartTheme.UseInSection(theme);
        inner(content);
        return content;
    }

    /// <summary>Sets the chart look for the whole document. A chart's own theme overrides it, and <see cref="Sparkline"/> does not use it.</summary>
    public static IDocumentBuilder ChartTheme(this IDocumentBuilder document, ChartTheme theme)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(theme);
        // The theme is stored in the builder's extensions, which only DocumentBuilder exposes.
        if (document is not DocumentBuilder builder)
        {
            throw new NotSupportedException("A document chart theme is set on the builder that Pdf.Compose hands out.");
        }

        // Charts added later take this theme, and the parts that already ran keep the theme that was in force.
        if (builder.HasParts)
        {
            throw new InvalidOperationException("Set the document chart theme before the first flow or section: a chart takes its theme when it is added, so the charts already added would not get it.");
        }

        builder.Extensions.Set(theme);
        return document;
    }

    /// <summary>
    /// Adds a <see cref="Sparkline"/> as an <see cref="IElement"/>: a word-sized line with no axes, labels or legend. Sparklines always
    /// use the default look, not the document's chart theme; set <see cref="Sparkline.Theme"/> for another look.
    /// </summary>
    /// <param name="content">The content to add the sparkline to.</param>
    /// <param name="values">The values, in order.</param>
    /// <param name="height">The height of the sparkline.</param>
    /// <param name="width">
    /// The width of the sparkline; <see langword="null"/> takes the width the layout gives it, which stretches a sparkline in an equal-width
    /// cell to the full width of that cell.
    /// </param>
    /// <param name="color">The sparkline's color; <see langword="null"/> takes the theme's first color.</param>
    /// <param name="theme">The marks the sparkline draws with; <see langword="null"/> takes the default theme's.</param>
    /// <param name="style">The kind of sparkline to draw, see <see cref="SparklineStyle"/>.</param>
    public static IContent Sparkline(this IContent content, IEnumerable<double> values, double height = 12, double? width = null, PdfColor? color = null, ChartTheme? theme = null, SparklineStyle style = SparklineStyle.Line)
    {
        ArgumentNullException.ThrowIfNull(content);
        var sparkline = new Sparkline(values) { Color = color, Theme = Garrarix.Pdf.Charts.ChartTheme.Resolve(theme), Style = style };
        // The description is built from the normalized values, so infinities count as gaps just
        // like NaN.
        return content.Add(new SparklineElement(sparkline, ChartText.Positive(height, nameof(height)), width is null ? null : ChartText.Positive(width.Value, nameof(width)))).Alt(Describe(sparkline.Values));
    }

    // A sparkline has no labels, so it is announced by its numbers: the first and last values and the extrema.
    internal static string Describe(IReadOnlyList<double> values)
    {
        // Gaps are dropped before counting, so first and last are the first and last finite
        // values. For NaN, 2, 5, 1 this gives "Sparkline of 3 values from 2 to 1, lowest 1,
        // highest 5". The invariant culture keeps the decimal point whatever the thread culture,
        // and 0.## rounds 3.14159 to 3.14.
        var finite = values.Where(double.IsFinite).ToList();
        return finite.Count == 0 ? "Sparkline without values"
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Sparkline of {finite.Count} values from {finite[0]:0.##} to {finite[^1]:0.##}, lowest {finite.Min():0.##}, highest {finite.Max():0.##}");
    }
}
