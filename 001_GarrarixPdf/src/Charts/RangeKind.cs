/*
 * Draws a range chart on axes: for each visible series, a shaded band between its low and high
 * values, outlined by both bounds, with a line through the series' own values drawn over it. It
 * also supplies the description and data table through the shared field helpers.
 */
using System.Text;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Charts;

internal sealed class RangeKind : IChartKind, IDescribedKind
{
    public bool UsesAxes => true;
    public bool LegendByCategory => false;
    public string Name => "range";
    public int DrawOrder => 0;

    public (double Min, double Max) ValueRange(Chart chart) => ChartKind.DataRange(chart, includeZero: false);

    public void Draw(ChartContext context)
    {
        var bands = context.Categories;
        var canvas = context.Canvas;
        foreach (var index in context.SeriesIndices)
        {
            var series = context.Chart.Series[index];
            // The null-forgiving operator assumes every visible series has a scale.
            var scale = context.ScaleFor(index)!;
            var style = context.StyleOf(index);

            // Bands run between consecutive finite points, breaking at gaps.
            var runs = new List<List<int>>();
            List<int>? run = null;
            // Categories where both bounds are finite are grouped into unbroken runs. For example,
            // finite points at 0, 1 and 3 give the runs [0, 1] and [3].
            for (var c = 0; c < bands.Count; c++)
            {
                if (double.IsFinite(series.LowAt(c)) && double.IsFinite(series.HighAt(c)))
                {
                    (run ??= []).Add(c);
                }
                else if (run is not null)
                {
                    runs.Add(run);
                    run = null;
                }
            }
            // The last run is still open when the loop ends, so it is added here.
            if (run is not null)
            {
                runs.Add(run);
            }

            foreach (var part in runs)
            {
                var top = part.Select(c => context.Point(bands.Center(c), scale.Map(series.HighAt(c)))).ToList();
                var bottom = part.Select(c => context.Point(bands.Center(c), scale.Map(series.LowAt(c)))).ToList();
                if (part.Count == 1)
                {
                    // A lone point has no width to shade; mark it as a thin bar.
                    var half = Math.Abs(bands.BandWidth) / 6;
                    // The shading uses 1.6 times the area opacity, capped at 1, so 0.3 becomes
                    // 0.48.
                    canvas.SaveState().SetOpacity(Math.Clamp(context.Theme.AreaOpacity * 1.6, 0, 1)).SetFillColor(style.Color);
                    context.Bar(bands.Center(part[0]) - half, bands.Center(part[0]) + half,
                        scale.Map(series.LowAt(part[0])), scale.Map(series.HighAt(part[0]))).Fill();
                    canvas.RestoreState();
                    continue;
                }
                canvas.SaveState().SetOpacity(Math.Clamp(context.Theme.AreaOpacity * 1.6, 0, 1)).SetFillColor(style.Color);
                // The top edge runs left to right and the bottom edge back again, so closing the
                // path outlines the whole band.
                LinePath.Append(canvas, top, LineShape.Straight);
                LinePath.AppendReversed(canvas, bottom, LineShape.Straight);
                canvas.ClosePath().Fill().RestoreState();

                // The bounds delineate the band.
                canvas.SaveState().SetStrokeColor(style.Color)
                    .SetLineWidth(Math.Max(0.5, style.LineWidth / 3.0)).SetLineJoin(PdfLineJoin.Round);
                LinePath.Append(canvas, top, LineShape.Straight);
                // Both bounds are stroked together at a third of the series line width, but never
                // under 0.5.
                LinePath.Append(canvas, bottom, LineShape.Straight);
                canvas.Stroke().RestoreState();
            }

            // The measurement itself, where one is given, over the bands.
            var line = Enumerable.Range(0, bands.Count).Where(c => double.IsFinite(series.ValueAt(c)))
                .Select(c => context.Point(bands.Center(c), scale.Map(series.ValueAt(c)))).ToList();
            // A line needs at least two points and a positive width.
            if (line.Count > 1 && style.LineWidth > 0)
            {
                canvas.SaveState().SetStrokeColor(style.Color).SetLineWidth(style.LineWidth)
                    .SetLineJoin(PdfLineJoin.Round).SetLineCap(PdfLineCap.Round);
                if (style.Dash.Count > 0 && style.Dash.Any(d => d > 0))
                {
                    canvas.SetDash([.. style.Dash], 0);
                }
                LinePath.Append(canvas, line, LineShape.Straight);
                canvas.Stroke().RestoreState();
            }
        }
    }

    public void Describe(Chart chart, ChartTheme theme, StringBuilder text) =>
        FieldDescriptions.Describe(chart, theme, text, Fields);

    public IReadOnlyList<IReadOnlyList<string>> Table(Chart chart, ChartTheme theme) =>
        FieldDescriptions.Table(chart, theme, Fields);

    /// <summary>
    /// The value field is included only when some value is finite, so series that give only bounds
    /// get no empty value column.
    /// </summary>
    private static (string Label, Func<int, double> Value)[] Fields(ChartSeries s) =>
        s.Values.Any(double.IsFinite)
            ? [("low", s.LowAt), ("high", s.HighAt), ("value", s.ValueAt)]
            : [("low", s.LowAt), ("high", s.HighAt)];
}
