/*
 * Draws a funnel from the first series only: one bar per category, stacked from the top of the
 * plot, centred and scaled against the largest positive value, with category names to its left.
 * Non-finite or non-positive values keep their row and label but get no bar. A value label goes
 * inside the bar when it fits, otherwise just to its right.
 */
namespace Garrarix.Pdf.Charts;

internal sealed class FunnelKind : IChartKind
{
    public bool UsesAxes => false;
    public bool LegendByCategory => false;
    public string Name => "funnel";
    public bool FillsPlot => true;
    public bool ShowsLegend => false;

    public (double Min, double Max) ValueRange(Chart chart) => ChartKind.DataRange(chart, includeZero: true);

    public void Draw(ChartContext context)
    {
        var chart = context.Chart;
        if (chart.Series.Count == 0)
        {
            return;
        }
        var theme = context.Theme;
        var values = chart.Series[0].Values;
        var n = Math.Max(values.Count, chart.Categories.Count);
        // DefaultIfEmpty gives 0 when no value is positive, and the check below then draws
        // nothing.
        var maximum = values.Where(v => double.IsFinite(v) && v > 0).DefaultIfEmpty(0).Max();
        if (n == 0 || maximum <= 0)
        {
            return;
        }
        var plot = context.Plot;
        // The label column is as wide as the widest category name plus spacing.
        var labelSpace = Enumerable.Range(0, n).Select(i => context.TextWidth(chart.Category(i), theme.FontSize))
            .DefaultIfEmpty(0).Max() + theme.Spacing;
        var left = plot.Left + labelSpace;
        var width = plot.Right - left;
        var height = plot.Height / n;
        if (width <= 0 || height <= 0)
        {
            return;
        }
        var centre = left + width / 2;
        for (var i = 0; i < n; i++)
        {
            var value = i < values.Count && double.IsFinite(values[i]) && values[i] > 0 ? values[i] : 0;
            // Rows step downward from the plot top, since y grows upward on the page.
            var top = plot.Top - i * height;
            // For example, width 200, maximum 50 and value 20 give a slice of 80.
            var slice = width * value / maximum;
            // A series colour, when set, applies to every slice; otherwise each category takes its
            // own theme colour.
            var color = chart.Series[0].Color ?? theme.ColorAt(i);
            // The gap is 8% of the row height but at most 2, trimmed from both the top and bottom
            // of the bar.
            var gap = Math.Min(height * 0.08, 2);
            if (slice > 0)
            {
                context.Canvas.SetFillColor(color).Rectangle(centre - slice / 2, top - height + gap,
                    slice, height - 2 * gap).Fill();
            }
            // Lowering the baseline by 0.35 of the font size roughly centres the text vertically
            // in its row.
            context.Text(chart.Category(i), left - theme.Spacing, top - height / 2 - theme.FontSize * 0.35,
                ChartTextAnchor.End, theme.FontSize);
            var label = chart.ValueAxis.Label(value, theme);
            // The label needs 4 units of spare room, so a 30-wide label goes inside only when the
            // slice is at least 34 wide; inside, it uses a colour that contrasts with the fill.
            if (context.TextWidth(label) + 4 <= slice)
            {
                context.Text(label, centre, top - height / 2 - theme.DataLabelFontSize * 0.35,
                    ChartTextAnchor.Middle, color: ChartPalette.TextOn(color));
            }
            else
            {
                context.Text(label, centre + slice / 2 + theme.Spacing / 2,
                    top - height / 2 - theme.DataLabelFontSize * 0.35, ChartTextAnchor.Start);
            }
        }
    }
}
