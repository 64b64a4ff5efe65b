/*
 * Two panel chart kinds that fill the plot with a grid of tiles instead of drawing axes. KpiKind
 * gives one tile to each series with at least one finite value. Each tile shows the series name,
 * its last finite value in large type, the change from the previous finite value and a sparkline.
 * SmallMultiplesKind draws a wrapped chart kind once per series in its own sub-chart, all on one
 * shared value scale. Both size their grid with Grid, which picks the column count whose tiles
 * come closest to a target aspect ratio.
 */
using System.Globalization;

namespace Garrarix.Pdf.Charts;

/// <summary>One headline figure: name, large number, change from the previous, spark.</summary>
internal sealed class KpiKind : IChartKind
{
    public bool UsesAxes => false;
    public bool LegendByCategory => false;
    public string Name => "kpi";
    public bool FillsPlot => true;
    public bool ShowsLegend => false;
    public (double Min, double Max) ValueRange(Chart chart) => ChartKind.DataRange(chart, false);

    public void Draw(ChartContext context)
    {
        // Series with no finite value are dropped before the grid is built, which also ensures
        // Tile always finds a last value at clean[^1].
        var active = context.SeriesIndices.Where(s => context.Chart.Series[s].Values.Any(double.IsFinite)).ToList();
        if (active.Count == 0) return;
        var plot = context.Plot;
        var gap = context.Theme.Spacing;
        var (columns, rows) = Grid(active.Count, plot.Width, plot.Height, 1.8);
        // Tile sizes subtract the gaps between tiles: a 300-wide plot with 3 columns and spacing 6
        // gives tiles (300 - 12) / 3 = 96 wide.
        var width = (plot.Width - gap * (columns - 1)) / columns;
        var height = (plot.Height - gap * (rows - 1)) / rows;
        if (width <= 0 || height <= 0) return;
        for (var i = 0; i < active.Count; i++)
        {
            // Tiles fill row by row from the top; with 3 columns, index 4 becomes row 1, column 1.
            var (row, column) = Math.DivRem(i, columns);
            var x = plot.Left + column * (width + gap);
            var topEdge = plot.Top - row * (height + gap);
            Tile(context, active[i], x, topEdge - height, width, height);
        }
    }

    /// <summary>
    /// Scores each column count from 1 to count by the absolute log of tile aspect over the target,
    /// so too wide and too narrow weigh alike. For 4 tiles in 400×200 with aspect 1.8: one column
    /// scores about 1.49, two columns about 0.105, three about 0.30 and four about 1.28, so 2×2
    /// wins. The 1e-9 margin keeps the fewer-column choice on ties, and the 1e-9 floors keep the
    /// division and log defined for zero sizes.
    /// </summary>
    internal static (int Columns, int Rows) Grid(int count, double width, double height, double aspect)
    {
        var best = (Columns: 1, Rows: count);
        var badness = double.PositiveInfinity;
        for (var columns = 1; columns <= count; columns++)
        {
            var rows = (count + columns - 1) / columns;
            var tile = Math.Log(Math.Max(width / columns / Math.Max(height / rows, 1e-9), 1e-9) / aspect);
            if (Math.Abs(tile) < badness - 1e-9) { badness = Math.Abs(tile); best = (columns, rows); }
        }
        return best;
    }

    private static void Tile(ChartContext context, int s, double x, double y, double width, double height)
    {
        var canvas = context.Canvas;
        var theme = context.Theme;
        var series = context.Chart.Series[s];
        var color = context.SeriesColor(s);
        var clean = series.Values.Where(double.IsFinite).ToList();
        var latest = clean[^1];
        // The inset is 1.5 spacings but at most an eighth of the shorter tile side, so small tiles
        // keep room for content.
        var inset = Math.Min(theme.Spacing * 1.5, Math.Min(width, height) / 8);
        canvas.SaveState().SetStrokeColor(theme.GridColor).SetLineWidth(Math.Max(0.5, theme.GridWidth));
        canvas.RoundedRectangle(x, y, width, height, Math.Min(4, Math.Min(width, height) / 10)).Stroke().RestoreState();
        if (theme.PlotBackground is { } back)
            canvas.SaveState().SetFillColor(back).RoundedRectangle(x, y, width, height, Math.Min(4, Math.Min(width, height) / 10)).Fill().RestoreState();
        var small = theme.FontSize;
        var cellWidth = width - 2 * inset;
        // The cursor moves down from the top inset. Each block is drawn only if it fits above the
        // bottom inset, and whatever height remains goes to the sparkline.
        var cursor = y + height - inset;
        var titleFace = theme.TextFace(false);
        if (series.Name.Length > 0 && height > small * 2)
        {
            context.Text(Chart.Fit(titleFace, series.Name, small, cellWidth), x + inset, cursor - small, ChartTextAnchor.Start, size: small);
            cursor -= small * 1.4;
        }
        var number = context.Chart.ValueAxis.Label(latest, theme);
        // Aims for 28% of the tile height, capped so the text fits the cell at an estimated 0.6
        // font size per character, and never below the theme font size; a 6-character label in a
        // 120-wide cell caps at 120 / 3.6 ≈ 33.
        var numberSize = Math.Max(small, Math.Min(height * 0.28, cellWidth / Math.Max(1, number.Length * 0.6)));
        if (cursor - numberSize > y + inset)
        {
            context.Text(number, x + inset, cursor - numberSize, ChartTextAnchor.Start, numberSize, theme.TextColor, bold: true);
            cursor -= numberSize * 1.25;
        }
        if (clean.Count > 1 && cursor - small > y + inset)
        {
            var previous = clean[^2];
            var change = latest - previous;
            var up = change >= 0;
            // With a previous value of 0 no percentage exists, so the change is shown as an
            // absolute amount through the value axis label; otherwise it is a percent with at most
            // one decimal, e.g. 110 after 100 gives +10 %.
            var caption = previous == 0
                ? (up ? "+" : "-") + context.Chart.ValueAxis.Label(Math.Abs(change), theme)
                : string.Create(CultureInfo.InvariantCulture, $"{(up ? "+" : "-")}{Math.Abs(change / previous * 100):0.#} %");
            var color2 = change == 0 ? theme.TextColor : up ? theme.PositiveColor : theme.NegativeColor;
            var yTop = cursor - small;
            context.Marker(change == 0 ? MarkerShape.Square : up ? MarkerShape.TriangleUp : MarkerShape.TriangleDown,
                x + inset + small * 0.35, yTop + small * 0.35, small * 0.3, color2);
            context.Text(caption, x + inset + small * 0.9, yTop, ChartTextAnchor.Start, small, color2);
            cursor -= small * 1.5;
        }
        // This is the height left for the sparkline, which is skipped under 6 points; the
        // sparkline gets series.Values, not the filtered list.
        var sparkBottom = cursor - (y + inset);
        if (clean.Count > 1 && sparkBottom >= 6)
            new Sparkline(series.Values) { Theme = theme, Color = color }.Draw(canvas, x + inset, y + inset, cellWidth, sparkBottom);
    }
}

/// <summary>The chart drawn once per series, each scaled the same way.</summary>
internal sealed class SmallMultiplesKind : IChartKind
{
    /// <summary>
    /// The kind drawn in each panel; its value range also serves as this kind's own range.
    /// </summary>
    private readonly IChartKind inner;

    public SmallMultiplesKind(IChartKind inner) => this.inner = inner;
    public bool UsesAxes => false;
    public bool LegendByCategory => false;
    public string Name => "small-multiples";
    public bool FillsPlot => true;
    public bool ShowsLegend => false;
    public (double Min, double Max) ValueRange(Chart chart) => inner.ValueRange(chart);

    public void Draw(ChartContext context)
    {
        var chart = context.Chart;
        var series = context.SeriesIndices;
        if (series.Count == 0) return;
        var plot = context.Plot;
        var theme = context.Theme;
        var gap = theme.Spacing * 2;
        var (columns, rows) = KpiKind.Grid(series.Count, plot.Width, plot.Height, 1.5);
        var width = (plot.Width - gap * (columns - 1)) / columns;
        var height = (plot.Height - gap * (rows - 1)) / rows;
        if (width <= 0 || height <= 0) return;
        // Share one value scale so the panels compare.
        var axis = chart.ValueAxis;
        // Only for a linear axis on an inner kind that uses axes. One nice scale is built from the
        // combined range of all series and pinned as Min and Max on the axis copy. Each panel's
        // sub-chart then uses the same bounds rather than fitting its own series.
        if (inner.UsesAxes && axis.Type == ChartAxisType.Linear)
        {
            var (dataMin, dataMax) = inner.ValueRange(chart);
            var scale = LinearScale.Nice(dataMin, dataMax, 0, 1, axis.TickCount, axis.Min, axis.Max, false);
            axis = axis with { Min = scale.Min, Max = scale.Max };
        }
        // Panels drop the background and set the title size to the body font size, keeping each
        // panel's series-name title small.
        var panelTheme = theme with { Background = null, TitleSize = theme.FontSize };
        for (var i = 0; i < series.Count; i++)
        {
            var s = series[i];
            var (row, column) = Math.DivRem(i, columns);
            var source = chart.Series[s];
            // Each panel is a full Chart holding only this series, fixed to the colour it has in
            // the parent so it does not take the first palette colour again. The legend is off,
            // and the shared axis, category axis, labels, annotations, hierarchy and links are
            // carried over.
            var local = new Chart(inner, chart.Categories, [source.With(context.SeriesColor(s))])
            {
                Title = source.Name, ValueAxis = axis, CategoryAxis = chart.CategoryAxis,
                Legend = LegendPosition.None, DataLabels = chart.DataLabels, Annotations = chart.Annotations,
                Hierarchy = chart.Hierarchy, Links = chart.Links,
            };
            // Placed by its bottom-left corner: the y is the panel row's top edge minus the panel
            // height, as in KpiKind.
            local.Draw(context.Canvas, plot.Left + column * (width + gap), plot.Top - row * (height + gap) - height, width, height, panelTheme);
        }
    }
}
