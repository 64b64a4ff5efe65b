using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Charts;

/// <summary>
/// A matrix of cells, one per series and category, shaded between two theme colors by value.
/// Series are rows top to bottom and categories are columns in order, never sorted: pattern
/// vocabulary only means anything if position holds still.
///
/// <b>Accessibility:</b> a heat level carries no name of its own, so when the color mapping is
/// the only way to tell cells apart, the value labels printed inside each cell are the
/// reading-order equivalent. They are drawn by default and only omitted where the text
/// cannot fit in its cell.
/// </summary>
internal sealed class HeatmapKind : IChartKind
{
    /// <summary>Discretized steps in the color scale: enough to read a ramp, few enough to align exactly.</summary>
    private const int ScaleSteps = 24;

    public bool UsesAxes => false;

    public bool LegendByCategory => false;

    public string Name => "heatmap";

    public bool FillsPlot => true;

    public bool ShowsLegend => false;

    /// <summary>
    /// Zero is not forced in, so the ramp spans only the data actually present.
    /// </summary>
    public (double Min, double Max) ValueRange(Chart chart) =>
        ChartKind.DataRange(chart, includeZero: false);

    public void Draw(ChartContext context) => Cells(context, labels: false);

    public void DrawLabels(ChartContext context) => Cells(context, labels: true);

    private void Cells(ChartContext context, bool labels)
    {
        var chart = context.Chart;
        var theme = context.Theme;
        var canvas = context.Canvas;
        // Columns cover the longest series even past the category list. Those extra columns get
        // cells but no caption.
        int rows = chart.Series.Count, columns = System.Math.Max(chart.Categories.Count, rows == 0 ? 0 : chart.Series.Max(s => s.Values.Count));
        if (rows == 0 || columns == 0)
            return;

        var (dataMin, dataMax) = ValueRange(chart);
        var min = chart.ValueAxis.Min ?? dataMin;
        var max = chart.ValueAxis.Max ?? dataMax;
        // Flat data widens to one unit, so Shade never divides by zero.
        if (max <= min)
            max = min + 1;

        var size = theme.FontSize;
        var gap = theme.Spacing;
        var plot = context.Plot;
        var axis = chart.ValueAxis;
        // Reserves the wider end label, a gap and the 8-point scale swatch.
        var scaleWidth = System.Math.Max(context.TextWidth(axis.Label(min, theme), size), context.TextWidth(axis.Label(max, theme), size)) + gap + 8;
        var top = plot.Top;
        // The grid starts right of the widest series name.
        var left = plot.Left + chart.Series.Select(s => context.TextWidth(s.Name, size)).DefaultIfEmpty(0).Max() + gap;
        var right = plot.Right - scaleWidth - gap;
        var bottom = plot.Bottom + size * 1.25 + gap;
        // When the plot is too small, neither cells nor labels are drawn.
        if (right - left <= 0 || top - bottom <= 0)
            return;
        var cellWidth = (right - left) / columns;
        var cellHeight = (top - bottom) / rows;

        for (var row = 0; row < rows; row++)
        {
            // Row 0 is at the top.
            var y = top - (row + 1) * cellHeight;
            for (var column = 0; column < columns; column++)
            {
                var value = chart.Series[row].ValueAt(column);
                // A non-finite value leaves its cell unpainted and unlabelled.
                if (!double.IsFinite(value))
                    continue;
                var x = left + column * cellWidth;
                // The fill is computed in both passes, so the label color always contrasts with
                // its own cell.
                var fill = Shade(theme, context, value, min, max);
                if (labels)
                {
                    var text = axis.Label(value, theme);
                    // Only when it fits: a clipped digit misreads, and a missing one reads as data loss.
                    if (context.TextWidth(text) + 2 <= cellWidth && theme.DataLabelFontSize <= cellHeight)
                        context.Text(text, x + cellWidth / 2, y + cellHeight / 2 - theme.DataLabelFontSize * 0.35, ChartTextAnchor.Middle, color: ChartPalette.TextOn(fill));
                }
                else
                {
                    // An inset of up to 0.5 per side leaves about a 1-point gutter between cells.
                    // Tiny cells shrink it to a tenth of their size.
                    var inset = System.Math.Min(0.5, System.Math.Min(cellWidth, cellHeight) / 10);
                    canvas.SetFillColor(fill).Rectangle(x + inset, y + inset, cellWidth - 2 * inset, cellHeight - 2 * inset).Fill();
                }
            }
        }
        if (labels)
            return;

        for (var row = 0; row < rows; row++)
            context.Text(chart.Series[row].Name, left - gap, top - (row + 0.5) * cellHeight - size * 0.35, ChartTextAnchor.Right, size);
        // On small grids the captions would overlap, so only as many as fit at the largest size are kept.
        var captionWidth = chart.Categories.Select(c => context.TextWidth(c, size)).DefaultIfEmpty(0).Max();
        // For example, a 40-point caption, a 4-point gap and 20-point cells give ceil(44/20) = 3,
        // so every third category is captioned.
        var step = System.Math.Max(1, (int)System.Math.Ceiling((captionWidth + gap) / cellWidth));
        for (var column = 0; column < chart.Categories.Count; column += step)
            context.Text(chart.Categories[column], left + (column + 0.5) * cellWidth, plot.Bottom + gap / 2, ChartTextAnchor.Middle, size);

        // The scale runs top (high) to bottom (low), labelled at its ends.
        var swatch = right + gap;
        var unit = (top - bottom) / ScaleSteps;
        for (var step2 = 0; step2 < ScaleSteps; step2++)
        {
            // Slightly taller than the step, so adjacent faces cannot open hairline seams
            // under rasterizers that antialias every face's own edges.
            canvas.SetFillColor(ChartPalette.Mix(theme.HeatmapLow, theme.HeatmapHigh, (step2 + 0.5) / ScaleSteps))
                .Rectangle(swatch, bottom + step2 * unit, 8, unit + 0.01).Fill();
        }
        context.Text(axis.Label(max, theme), swatch + 8 + gap / 2, top - size, ChartTextAnchor.Left, size);
        context.Text(axis.Label(min, theme), swatch + 8 + gap / 2, bottom, ChartTextAnchor.Left, size);
    }

    /// <summary>
    /// Values at min and max map to the low and high colors.
    /// </summary>
    private static Garrarix.Pdf.Graphics.PdfColor Shade(ChartTheme theme, ChartContext context, double value, double min, double max) =>
        ChartPalette.Mix(theme.HeatmapLow, theme.HeatmapHigh, (value - min) / (max - min));
}
