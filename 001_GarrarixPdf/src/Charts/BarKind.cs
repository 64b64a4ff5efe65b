/*
 * Draws column and bar charts (plain, stacked or 100%-stacked) and labels their values. `Walk`
 * does all the geometry: for each category and each group of drawn series, it works out the bar's
 * span across the category band and its span along the value axis, then hands both to a callback.
 * `Draw` fills the bars from `Walk`, and `DrawLabels` places the value text from a second `Walk`,
 * so labels line up with the bars. `ValueRange` gives the axis extent: the raw data range with
 * zero included for plain bars, or the summed stack extent otherwise.
 */
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Charts;

/// <summary>Column and bar charts, plain, stacked, and 100%-stacked, with data labels.</summary>
internal sealed class BarKind : IChartKind
{
    private readonly StackMode stack;
    private readonly bool horizontal;
    private readonly double? gap;
    private readonly string? name;

    public BarKind(StackMode stack, bool horizontal, double? gap = null, string? name = null)
    {
        this.stack = stack;
        this.horizontal = horizontal;
        this.gap = gap;
        this.name = name;
    }

    public bool UsesAxes => true;

    public bool LegendByCategory => false;

    /// <summary>
    /// An explicit name wins; otherwise the name comes from stack mode and orientation, and the
    /// final arm covers the horizontal percent case.
    /// </summary>
    public string Name => name ?? (stack, horizontal) switch
    {
        (StackMode.None, false) => "column",
        (StackMode.Stacked, false) => "stacked-column",
        (StackMode.Percent, false) => "percent-column",
        (StackMode.None, true) => "bar",
        (StackMode.Stacked, true) => "stacked-bar",
        _ => "percent-bar",
    };

    public bool Horizontal => horizontal;

    public string? ValueFormat => stack == StackMode.Percent ? "0'%'" : null;

    public int DrawOrder => 1;

    /// <summary>
    /// Plain bars include zero in the range so each bar can grow from the baseline.
    /// </summary>
    public (double Min, double Max) ValueRange(Chart chart) => stack == StackMode.None
        ? ChartKind.DataRange(chart, true)
        : ChartKind.StackedRange(chart, stack == StackMode.Percent);

    public void Draw(ChartContext context)
    {
        Walk(context, (along0, along1, from, to, value, s, c) =>
        {
            context.Canvas.SetFillColor(context.SeriesColor(s));
            context.Bar(along0, along1, from, to).Fill();
            if (gap == 0)
            {
                // Histogram bars butt together; a thin background-coloured stroke keeps the bars
                // separable.
                context.Canvas.SaveState().SetStrokeColor(context.Theme.Background ?? DeviceGray.White)
                    .SetLineWidth(0.5);
                context.Bar(along0, along1, from, to).Stroke();
                // Restores the state saved before the stroke, so the background stroke colour and
                // width do not carry over into later bars.
                context.Canvas.RestoreState();
            }
        });
        if (stack == StackMode.None)
        {
            // Error bars are centred in each bar's sub-band and receive a quarter of the bar's
            // thickness.
            Walk(context, (along0, along1, _, _, _, s, c) =>
                ErrorBars.Draw(context, s, c, (along0 + along1) / 2, Math.Abs(along1 - along0) / 4));
        }
    }

    public void DrawLabels(ChartContext context)
    {
        Walk(context, (along0, along1, from, to, value, s, _) =>
        {
            // In percent mode, `Walk` has already scaled the value to a 0–100 share.
            var text = stack == StackMode.Percent
                ? (value + 0).ToString("0'%'", context.Chart.ValueAxis.Culture)
                : context.FormatValue(value, s);
            var size = context.Theme.DataLabelFontSize;
            var centre = (along0 + along1) / 2;
            if (stack == StackMode.None)
            {
                // Outside the bar end.
                var direction = to >= from ? 1 : -1;
                if (context.Horizontal)
                {
                    context.Text(text, to + (direction * context.Theme.Spacing / 2), centre - (size * 0.35),
                        direction > 0 ? ChartTextAnchor.Start : ChartTextAnchor.End);
                }
                else
                {
                    // A bar growing downwards also subtracts the font size, so the text sits
                    // wholly beyond the bar end.
                    context.Text(text, centre,
                        direction > 0 ? to + (context.Theme.Spacing / 2) : to - (context.Theme.Spacing / 2) - size,
                        ChartTextAnchor.Middle);
                }
                return;
            }
            // A stacked segment is labelled only when it is tall enough and wide enough for the
            // text (rule 2).
            var length = Math.Abs(to - from);
            var thickness = Math.Abs(along1 - along0);
            // Vertical segments need a length of at least 1.2 × font size and a thickness of at
            // least text width + 2; horizontal segments swap these tests. For example, at size 8 a
            // segment 9 units tall fails, since 9 < 9.6.
            if (!context.Horizontal && length < size * 1.2 || context.Horizontal && length < context.TextWidth(text) + 2
                || thickness < (context.Horizontal ? size : context.TextWidth(text) + 2))
            {
                return;
            }
            var fill = context.SeriesColor(s);
            var (x, y) = context.Point(centre, (from + to) / 2);
            // The text colour is chosen against the segment's fill so the label stays readable.
            context.Text(text, x, y - size * 0.35, ChartTextAnchor.Middle, null,
                ChartPalette.TextOn(fill));
        });
    }

    /// <summary>Visit every drawn bar: along the category, the value span, the value, and series/category.</summary>
    private void Walk(ChartContext context,
        Action<double, double, double, double, double, int, int> bar)
    {
        var scale = context.Categories;
        var series = context.Chart.Series;
        var drawn = context.SeriesIndices;
        if (drawn.Count == 0)
        {
            return;
        }
        // Stacked: series on the same value scale share one stack; series on the secondary
        // scale form a second stack beside it.
        var groups = stack == StackMode.None
            ? drawn.Select(i => new List<int> { i }).ToList()
            : drawn.GroupBy(i => context.ScaleFor(i) == context.SecondaryValues && context.SecondaryValues != null)
                .Select(g => g.ToList()).ToList();
        // Clamping the gap keeps at least 10% of each band for bars.
        var gapFraction = Math.Clamp(gap ?? context.Theme.BarGap, 0, 0.9);
        // For example, with a gap of 0.2 and three unstacked series, each bar takes 0.8 / 3 ≈
        // 0.267 of the band.
        var barFraction = (1 - gapFraction) / groups.Count;
        for (var c = 0; c < scale.Count; c++)
        {
            for (var bi = 0; bi < groups.Count; bi++)
            {
                // Half the gap sits before the first bar, so with those numbers bar 1 starts at
                // 0.1 + 0.267 = 0.367 band widths.
                var subStart = scale.BandStart(c) + (scale.BandWidth * (gapFraction / 2 + (bi * barFraction)));
                var subEnd = subStart + (scale.BandWidth * barFraction);
                // All series in a stacked group share one value scale, so the first series' scale
                // serves the whole group.
                var valueScale = context.ScaleFor(groups[bi][0]);
                var positive = 0.0;
                var negative = 0.0;
                var total = stack == StackMode.Percent
                    ? groups[bi].Sum(s => double.IsFinite(series[s].ValueAt(c)) ? Math.Abs(series[s].ValueAt(c)) : 0)
                    : 0.0;
                foreach (var s in groups[bi])
                {
                    var v = series[s].ValueAt(c);
                    // Missing and zero values draw nothing, produce no label and leave the running
                    // stack unchanged.
                    if (!double.IsFinite(v) || v == 0)
                    {
                        continue;
                    }
                    if (stack == StackMode.Percent)
                    {
                        // For example, values 1 and 3 give a total of 4, so the segments become 25
                        // and 75.
                        v = total > 0 ? v / total * 100 : 0;
                    }
                    if (stack == StackMode.None)
                    {
                        bar(subStart, subEnd, valueScale.Baseline, valueScale.Map(v), v, s, c);
                    }
                    else
                    {
                        // Positive and negative values stack away from zero separately. For
                        // example, 5, −2, 3 give the spans 0–5, 0–−2 and 5–8.
                        var from = v > 0 ? positive : negative;
                        bar(subStart, subEnd, valueScale.Map(from), valueScale.Map(from + v), v, s, c);
                        if (v > 0)
                        {
                            positive += v;
                        }
                        else
                        {
                            negative += v;
                        }
                    }
                }
            }
        }
    }
}
