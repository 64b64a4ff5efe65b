/*
 * Draws schedule bars where each series holds tasks: Low and High per category give start and end,
 * and the value gives a completed fraction shown as a darker inner bar. A task whose end is not
 * after its start becomes a diamond milestone instead. The same start and end data drive
 * ValueRange, the text description and the table, and Date prints each position as a date through
 * a copy of the value axis.
 */
using System.Globalization;

namespace Garrarix.Pdf.Charts;

/// <summary>Schedule bars with an optional completed fraction, plus marker-only milestones.</summary>
internal sealed class GanttKind : IChartKind, IDescribedKind
{
    public bool UsesAxes => true;
    public bool LegendByCategory => false;
    public string Name => "gantt";
    public bool Horizontal => true;
    public int DrawOrder => 1;

    public (double Min, double Max) ValueRange(Chart chart)
    {
        // With no finite start or end anywhere, the range falls back to 0..1. Otherwise padding is
        // 3% of the span, rounded, at least 1: a span from 0 to 100 gives a pad of 3 and a range
        // of -3 to 103.
        if (Ends(chart) is not var (start, end)) return (0, 1);
        var pad = Math.Max(1, Math.Round((end - start) * 0.03));
        return (start - pad, end + pad);
    }

    public void Draw(ChartContext context)
    {
        var canvas = context.Canvas;
        var series = context.SeriesIndices;
        for (var i = 0; i < context.Categories.Count; i++)
        for (var s = 0; s < series.Count; s++)
        {
            var task = context.Chart.Series[series[s]];
            var start = task.LowAt(i);
            var end = task.HighAt(i);
            if (!double.IsFinite(start) || !double.IsFinite(end)) continue;
            var value = context.ScaleFor(series[s]);
            var color = context.SeriesColor(series[s]);
            // The bar's left edge and width come from FieldDescriptions.Slot for category i and
            // series s out of series.Count.
            var (left, width) = FieldDescriptions.Slot(context, i, s, series.Count);
            // An end equal to or before the start marks a milestone: a diamond at the start, sized
            // a third of the slot width but at least 2.
            if (end <= start)
            {
                var (x, y) = context.Point(left + width / 2, value.Map(start));
                context.Marker(MarkerShape.Diamond, x, y, Math.Max(2, Math.Abs(width) / 3), color);
                continue;
            }
            canvas.SetFillColor(color);
            context.Bar(left, left + width, value.Map(start), value.Map(end)).Fill();
            var done = task.ValueAt(i);
            // The done fraction is clamped to 0..1, so 1.5 draws as complete; the progress bar is
            // inset 30% on each side, filling the middle 40% of the slot.
            if (!double.IsFinite(done) || done <= 0) continue;
            var inset = width * 0.30;
            canvas.SetFillColor(ChartPalette.Darken(color, 0.35));
            context.Bar(left + inset, left + width - inset, value.Map(start),
                value.Map(start + (end - start) * Math.Clamp(done, 0, 1))).Fill();
        }
    }

    /// <summary>
    /// Appends to text the caller has already started. Each task with a finite start and end adds
    /// one sentence, with the done share rounded to a whole percent, so 0.456 reads as 46% done.
    /// </summary>
    public void Describe(Chart chart, ChartTheme theme, System.Text.StringBuilder text)
    {
        var tasks = FieldDescriptions.Count(chart);
        text.Append(CultureInfo.InvariantCulture, $" of {tasks} tasks");
        if (Ends(chart) is var (start, end))
            text.Append(CultureInfo.InvariantCulture, $" from {Date(chart, start, theme)} to {Date(chart, end, theme)}");
        text.Append('.');
        foreach (var task in chart.Series)
            for (var i = 0; i < tasks; i++)
            {
                if (!double.IsFinite(task.LowAt(i)) || !double.IsFinite(task.HighAt(i))) continue;
                text.Append(' ').Append(chart.Category(i)).Append(": ").Append(Date(chart, task.LowAt(i), theme))
                    .Append(" to ").Append(Date(chart, task.HighAt(i), theme));
                if (double.IsFinite(task.ValueAt(i)))
                    text.Append(CultureInfo.InvariantCulture, $", {Math.Clamp(task.ValueAt(i), 0, 1) * 100:0}% done");
                text.Append('.');
            }
    }

    public IReadOnlyList<IReadOnlyList<string>> Table(Chart chart, ChartTheme theme)
    {
        // The header falls back to Task when the category axis has no title; tasks missing a start
        // or end get no row, and Done is blank when the value is NaN.
        var rows = new List<IReadOnlyList<string>> { new[] { chart.CategoryAxis.Title ?? "Task", "Start", "End", "Done" } };
        foreach (var task in chart.Series)
            for (var i = 0; i < FieldDescriptions.Count(chart); i++)
            {
                if (!double.IsFinite(task.LowAt(i)) || !double.IsFinite(task.HighAt(i))) continue;
                var done = task.ValueAt(i);
                rows.Add(new[] { chart.Category(i), Date(chart, task.LowAt(i), theme), Date(chart, task.HighAt(i), theme),
                    double.IsFinite(done) ? string.Create(CultureInfo.InvariantCulture, $"{Math.Clamp(done, 0, 1) * 100:0}%") : "" });
            }
        return rows;
    }

    private static (double Start, double End)? Ends(Chart chart)
    {
        // Gathers every finite start and end across all points of all series; their minimum and
        // maximum give the schedule span.
        var values = chart.Series.SelectMany(s => Enumerable.Range(0, s.PointCount).SelectMany(i => new[] { s.LowAt(i), s.HighAt(i) }))
            .Where(double.IsFinite).ToList();
        return values.Count == 0 ? null : (values.Min(), values.Max());
    }

    /// <summary>
    /// Labels a day number as a date even when the value axis is not a date axis; the axis format
    /// is kept only when the axis already has the date type, otherwise it is cleared.
    /// </summary>
    private static string Date(Chart chart, double day, ChartTheme theme) =>
        (chart.ValueAxis with { Type = ChartAxisType.Date, Format = chart.ValueAxis.Type == ChartAxisType.Date ? chart.ValueAxis.Format : null }).Label(day, theme);
}
