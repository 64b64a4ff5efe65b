namespace Garrarix.Pdf.Charts;

/// <summary>
/// A running total walked across the categories: each value starts where the previous one
/// ended, positive steps rise and negative fall, and a category without a value is drawn
/// as a <b>total</b> that re-anchors at zero. Connector lines join each level to the next;
/// the theme's positive and negative colors are what carry the change at a glance.
/// </summary>
internal sealed class WaterfallKind : IChartKind
{
    public bool UsesAxes => true;

    public bool LegendByCategory => false;

    public string Name => "waterfall";

    /// <summary>Steps are not a set a legend can describe.</summary>
    public bool ShowsLegend => false;

    /// <summary>
    /// The range comes from series 0 and always includes zero, since min and max start there.
    /// </summary>
    public (double Min, double Max) ValueRange(Chart chart)
    {
        double min = 0, max = 0;
        foreach (var step in Steps(chart, 0))
        {
            min = System.Math.Min(min, System.Math.Min(step.Bottom, step.Top));
            max = System.Math.Max(max, System.Math.Max(step.Bottom, step.Top));
        }
        // A flat or empty waterfall widens to one unit, so scales never collapse.
        return (min, max == min ? min + 1 : max);
    }

    public void Draw(ChartContext context)
    {
        // Only the first drawn series becomes a waterfall. Any others are ignored.
        if (context.SeriesIndices.Count == 0)
            return;
        var categories = context.Categories;
        var index = context.SeriesIndices[0];
        var scale = context.ScaleFor(index);
        var theme = context.Theme;
        // The share of the band left empty, split evenly on both sides. For example, a 50-point
        // band at 0.2 leaves a 40-point bar.
        var occupied = System.Math.Clamp(theme.BarGap, 0, 0.9);
        var steps = Steps(context.Chart, index);
        for (var i = 0; i < steps.Count && i < categories.Count; i++)
        {
            var step = steps[i];
            var left = categories.BandStart(i) + categories.BandWidth * occupied / 2;
            var right = categories.BandStart(i + 1) - categories.BandWidth * occupied / 2;
            // Totals use the series color. A zero step counts as rising.
            var color = step.Total ? context.SeriesColor(index)
                : step.Top >= step.Bottom ? theme.PositiveColor : theme.NegativeColor;
            context.Canvas.SetFillColor(color);
            context.Bar(left, right, scale.Map(step.Bottom), scale.Map(step.Top)).Fill();

            // The running-total thread: a sliver long enough to carry the eye without
            // competing with the bars it connects.
            if (i + 1 < steps.Count && i + 1 < categories.Count)
            {
                // The connector sits at the step's top, the running level after it, and spans the
                // gap to the next bar.
                var y = scale.Map(step.Top);
                context.Canvas.SaveState().SetStrokeColor(theme.AxisColor).SetLineWidth(0.5)
                    .MoveTo(right, y).LineTo(categories.BandStart(i + 1) + categories.BandWidth * occupied / 2, y)
                    .Stroke().RestoreState();
            }
        }
    }

    public void DrawLabels(ChartContext context)
    {
        if (context.SeriesIndices.Count == 0)
            return;
        var categories = context.Categories;
        var index = context.SeriesIndices[0];
        var scale = context.ScaleFor(index);
        var steps = Steps(context.Chart, index);
        for (var i = 0; i < steps.Count && i < categories.Count; i++)
        {
            var step = steps[i];
            // A total is labelled with its accumulated value, a step with its own change.
            var value = step.Total ? step.Top : step.Delta;
            var above = step.Top >= step.Bottom;
            var edge = above ? System.Math.Max(step.Bottom, step.Top) : System.Math.Min(step.Bottom, step.Top);
            // Falling steps put the label below the bar, one font height further down so the text
            // clears it.
            var baseline = above ? scale.Map(edge) + context.Theme.Spacing / 2 : scale.Map(edge) - context.Theme.Spacing / 2 - context.Theme.DataLabelFontSize;
            context.Text(context.FormatValue(value, index), categories.Center(i), baseline, ChartTextAnchor.Middle);
        }
    }

    /// <summary>Per category: the running position before and after, and whether it was a total.</summary>
    private static List<(double Bottom, double Top, bool Total, double Delta)> Steps(Chart chart, int index)
    {
        var steps = new List<(double, double, bool, double)>();
        if (index >= chart.Series.Count)
            return steps;
        // A total does not reset the running value. For example, values 10, -3, NaN, 5 give bars
        // 0..10, 10..7, 0..7 and 7..12.
        double running = 0;
        var values = chart.Series[index].Values;
        // Categories beyond the values become totals, and values beyond the categories still
        // produce steps.
        for (int c = System.Math.Max(values.Count, chart.Categories.Count), i = 0; i < c; i++)
        {
            var value = i < values.Count ? values[i] : double.NaN;
            if (double.IsFinite(value))
            {
                steps.Add((running, running + value, false, value));
                running += value;
            }
            else
            {
                // A category without a finite value anchors at zero and totals what ran so far.
                steps.Add((0, running, true, running));
            }
        }
        return steps;
    }
}
