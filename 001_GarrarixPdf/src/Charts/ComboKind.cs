namespace Garrarix.Pdf.Charts;

/// <summary>
/// The <see cref="ChartKinds.Combo"/> — one chart, several kinds: the chart's
/// <see cref="Chart.Series"/> are grouped by kind (an owned <see cref="ChartSeries.Kind"/>, else the
/// chart's own), and each group draws in its own idiom over the shared frame (the span, scales,
/// gutters, legend, categories, and title).
///
/// <para>A series whose own kind has no axes, a different orientation, a different kind of
/// horizontal axis, or is itself a combo falls back to the chart's kind. Groups draw in their
/// kinds' <see cref="IChartKind.DrawOrder"/>, so areas go under bars and lines.</para>
/// </summary>
internal sealed class ComboKind(IChartKind fallback) : IChartKind
{
    /// <inheritdoc />
    public bool UsesAxes => true;

    /// <inheritdoc />
    public bool LegendByCategory => false;

    /// <inheritdoc />
    public string Name => "combo";

    /// <inheritdoc />
    /// <remarks>Always the chart's own orientation: per-series kinds that disagree are replaced
    /// by the fallback — one measured axis serves every group.</remarks>
    public bool Horizontal => fallback.Horizontal;

    /// <inheritdoc />
    /// <remarks>The fallback decides whether the horizontal axis is numeric.</remarks>
    public bool NumericX => fallback.NumericX;

    /// <inheritdoc />
    /// <remarks>The groups share the chart's axis, so the envelope is the union of every group's.</remarks>
    public (double Min, double Max) ValueRange(Chart chart)
    {
        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;

        // The range covers every series, not only the visible ones.
        foreach (var (kind, indices) in Groups(chart, Enumerable.Range(0, chart.Series.Count)))
        {
            // Each group's range is computed over its own series only, so a stacked group sums
            // just its members.
            var (lo, hi) = kind.ValueRange(chart.WithSeries(indices));

            min = Math.Min(min, lo);
            max = Math.Max(max, hi);
        }

        // With no series there are no groups, and the envelope falls back to 0..1.
        return double.IsFinite(min) ? (min, max) : (0, 1);
    }

    /// <inheritdoc />
    public void Draw(ChartContext context)
    {
        foreach (var (kind, indices) in Groups(context.Chart, context.SeriesIndices))

            kind.Draw(context.ForSeries(indices));
    }

    /// <inheritdoc />
    public void DrawLabels(ChartContext context)
    {
        foreach (var (kind, indices) in Groups(context.Chart, context.SeriesIndices))

            kind.DrawLabels(context.ForSeries(indices));
    }

    /// <summary>
    /// <paramref name="indices"/> grouped by the kind that draws them (groups in the order first
    /// encountered, then sorted by <see cref="IChartKind.DrawOrder"/>): each series' own
    /// <see cref="ChartSeries.Kind"/> when it shares axes, orientation, and horizontal axis type
    /// with the fallback and is not a combo itself, else the fallback.
    /// </summary>
    private List<(IChartKind Kind, List<int> Indices)> Groups(Chart chart, IEnumerable<int> indices)
    {
        var runs = new List<(IChartKind, List<int>)>();

        foreach (var index in indices)
        {
            var kind = chart.Series[index].Kind ?? fallback;

            // Such a kind could not share the frame, so it draws with the fallback.
            if (!kind.UsesAxes || kind.Horizontal != fallback.Horizontal || kind.NumericX != fallback.NumericX || kind is ComboKind)
                kind = fallback;

            // Groups are matched by instance, so two separately created kinds with equal settings
            // form two groups.
            var at = runs.FindIndex(r => ReferenceEquals(r.Item1, kind));

            if (at < 0)

                runs.Add((kind, [index]));
            else

                runs[at].Item2.Add(index);
        }

        // OrderBy is stable, so groups with equal DrawOrder keep the order they were first met in.
        return [.. runs.OrderBy(r => r.Item1.DrawOrder)];
    }
}
