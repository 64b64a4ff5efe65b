/*
 * Draws a horizontal bullet chart with one row per category. The first selected series gives the
 * actual value, drawn as a narrow bar from the scale baseline. The second series, if present,
 * gives a target drawn as a short stroke across that row. Draw and DrawLabels both go through
 * Walk, which resolves the first series' scale and each category's actual and target values before
 * calling back.
 */
namespace Garrarix.Pdf.Charts;

/// <summary>Actual measure over a qualitative scale, with an optional target mark.</summary>
internal sealed class BulletKind : IChartKind
{
    public bool UsesAxes => true;
    public bool LegendByCategory => false;
    public string Name => "bullet";
    public bool Horizontal => true;
    public int DrawOrder => 1;
    public (double Min, double Max) ValueRange(Chart chart) => ChartKind.DataRange(chart, true);

    /// <summary>
    /// The actual bar spans 0.4 of the band, ±0.2 of the thickness around the centre, so a band of
    /// 20 gives an 8-wide bar; a NaN actual leaves the row empty.
    /// </summary>
    public void Draw(ChartContext context) => Walk(context, (center, thickness, scale, actual, target) =>
    {
        var series = context.SeriesIndices;
        if (double.IsFinite(actual))
        {
            context.Canvas.SetFillColor(context.SeriesColor(series[0]));
            context.Bar(center - thickness * 0.2, center + thickness * 0.2, scale.Baseline, scale.Map(actual)).Fill();
        }
        if (double.IsFinite(target))
        {
            // The target stroke spans 0.7 of the band, wider than the actual bar so it shows
            // across it, with a line width of at least 1.5.
            var (x0, y0) = context.Point(center - thickness * 0.35, scale.Map(target));
            var (x1, y1) = context.Point(center + thickness * 0.35, scale.Map(target));
            context.Canvas.SaveState().SetStrokeColor(series.Count > 1 ? context.SeriesColor(series[1]) : context.Theme.TextColor)
                .SetLineWidth(Math.Max(1.5, context.Theme.LineWidth)).MoveTo(x0, y0).LineTo(x1, y1).Stroke().RestoreState();
        }
    });

    public void DrawLabels(ChartContext context) => Walk(context, (center, _, scale, actual, _) =>
    {
        if (!double.IsFinite(actual)) return;
        var font = context.Theme.DataLabelFontSize;
        // The label starts half the theme spacing past the bar's end and is lowered by 0.35 of the
        // font size so the text sits centred on the band.
        context.Text(context.FormatValue(actual, context.SeriesIndices[0]), scale.Map(actual) + context.Theme.Spacing / 2,
            center - font * 0.35, ChartTextAnchor.Start);
    });

    /// <summary>
    /// Values are read by category index, so a series shorter than the category list yields NaN
    /// from ValueAt and draws nothing for those rows. Math.Abs keeps the thickness non-negative
    /// whatever the band's sign, and the first series' scale maps both actual and target.
    /// </summary>
    private static void Walk(ChartContext context, Action<double, double, ChartScale, double, double> row)
    {
        var series = context.SeriesIndices;
        if (series.Count == 0) return;
        var categories = context.Categories;
        var scale = context.ScaleFor(series[0]);
        for (var i = 0; i < categories.Count; i++)
        {
            var actual = context.Chart.Series[series[0]].ValueAt(i);
            var target = series.Count > 1 ? context.Chart.Series[series[1]].ValueAt(i) : double.NaN;
            row(categories.Center(i), Math.Abs(categories.BandWidth), scale, actual, target);
        }
    }
}
