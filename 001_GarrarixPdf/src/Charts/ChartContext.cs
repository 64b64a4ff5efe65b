using System.Diagnostics.CodeAnalysis;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Charts;

/// <summary>
/// Everything an <see cref="IChartKind"/> draws with — the chart, the canvas, the theme, the
/// plot rectangle and the resolved scales — fixed before the kind is asked.
/// </summary>
public sealed class ChartContext
{
    internal ChartContext(
        Chart chart, ChartTheme theme, PdfCanvas canvas, PdfRectangle plot,
        ChartScale values, BandScale categories,
        ChartScale? secondary = null, ChartScale? x = null, bool horizontal = false,
        IReadOnlyList<int>? series = null)
    {
        Chart = chart;
        Theme = theme;
        Canvas = canvas;
        Plot = plot;
        Values = values;
        Categories = categories;
        SecondaryValues = secondary;
        X = x;
        Horizontal = horizontal;
        // With no subset given, every series is drawn in chart order, from 0 to Series.Count - 1.
        SeriesIndices = series ?? [.. Enumerable.Range(0, chart.Series.Count)];
    }

    /// <summary>The chart whose widget is being drawn.</summary>
    public Chart Chart { get; }

    /// <summary>The page canvas.</summary>
    public PdfCanvas Canvas { get; }

    /// <summary>The chart's theme.</summary>
    public ChartTheme Theme { get; }

    /// <summary>The plot rectangle, in points.</summary>
    public PdfRectangle Plot { get; }

    /// <summary>The chart's main value scale.</summary>
    public ChartScale Values { get; }

    /// <summary>The secondary value scale, or null for a kind that has one scale.</summary>
    public ChartScale? SecondaryValues { get; }

    /// <summary>The band scale the categories are spread over.</summary>
    public BandScale Categories { get; }

    /// <summary>The value scale of a numeric horizontal axis, or null for a kind without
    /// one.</summary>
    public ChartScale? X { get; }

    /// <summary>
    /// True when the kind's own axes are transposed on the page.
    /// </summary>
    public bool Horizontal { get; }

    /// <summary>The series the kind draws, as indices, in draw order — all of the chart's by
    /// default, a <see cref="ForSeries">subset</see> otherwise.</summary>
    public IReadOnlyList<int> SeriesIndices { get; }

    /// <summary>The scale series <paramref name="index"/> is measured on — the chart's
    /// <see cref="Values">main</see> one, or its <see cref="SecondaryValues">secondary</see>
    /// one when the series is on <see cref="Series.SecondaryAxis"/>.</summary>
    public ChartScale ScaleFor(int index) => SecondaryValues is not null
        && index >= 0 && index < Chart.Series.Count && Chart.Series[index].SecondaryAxis
            ? SecondaryValues
            : Values;

    /// <summary>The color series <paramref name="index"/> is drawn in.</summary>
    public PdfColor SeriesColor(int index) => Theme.SeriesColor(Chart.Series[index], index);

    /// <summary>The style of series <paramref name="index"/>.</summary>
    public SeriesStyle StyleOf(int index) => Theme.StyleOf(Chart.Series[index], index);

    /// <summary>
    /// This context, but only for the chart series <paramref name="indices"/> names, with the
    /// same geometry, theme and scales.
    /// </summary>
    public ChartContext ForSeries(IEnumerable<int> indices)
    {
        // The null check comes before the indices are enumerated in the copy below.
        ArgumentNullException.ThrowIfNull(indices);
        // Everything but the series list is carried over unchanged. The indices are copied here,
        // in the order and with any repeats given, so later changes to the source do not reach
        // this context.
        return new ChartContext(Chart, Theme, Canvas, Plot, Values, Categories, SecondaryValues, X, Horizontal,
        [
            .. indices,
        ]);
    }

    /// <summary>
    /// Maps a point measured along the kind's own axes — along, across — to page points
    /// (<see cref="Horizontal"/> swaps them, and nothing else).
    /// </summary>
    public (double X, double Y) Point(double along, double across) => Horizontal
        ? (across, along)
        : (along, across);

    /// <summary>A rectangle whose corners are the two given, along the kind's own axes, with
    /// the theme's corner radius where it fits.</summary>
    public PdfCanvas Bar(double along0, double along1, double across0, double across1)
    {
        // Both corners go through Point, so a kind writes its bar code once along its own axes,
        // and Horizontal transposes it.
        var (x0, y0) = Point(along0, across0);
        var (x1, y1) = Point(along1, across1);
        // Min and Abs let the two ends come in either order, as with a bar for a negative value.
        // For example, along0 = 100 and along1 = 60 give x = 60 and width = 40.
        var x = Math.Min(x0, x1);
        var y = Math.Min(y0, y1);
        var width = Math.Abs(x1 - x0);
        var height = Math.Abs(y1 - y0);
        // The radius is capped at half the shorter side so rounded corners never overrun a thin
        // bar. With a theme radius of 4 and a bar 3 wide and 40 tall, the radius is 1.5. A
        // zero-width or zero-height bar gets radius 0 and is drawn as a plain rectangle.
        var radius = Math.Min(Theme.BarCornerRadius, Math.Min(width, height) / 2);
        return radius > 0
            ? Canvas.RoundedRectangle(x, y, width, height, radius)
            : Canvas.Rectangle(x, y, width, height);
    }

    /// <summary>A series point's mark, of a radius and a color, centered at a page point.</summary>
    public void Marker(MarkerShape shape, double x, double y, double radius, PdfColor color)
        => ChartMarkers.Draw(Canvas, shape, x, y, radius, color);

    /// <summary>One line of text, at a baseline and an anchor, in the theme's label size,
    /// text color and face unless given.</summary>
    public void Text(string text, double x, double baseline,
        ChartTextAnchor anchor = ChartTextAnchor.Middle,
        double? size = null, PdfColor? color = null, bool bold = false)
    {
        ArgumentNullException.ThrowIfNull(text);
        ChartText.Draw(Canvas, text, x, baseline, anchor, size ?? Theme.DataLabelFontSize,
            color ?? Theme.TextColor, Theme.TextFace(bold));
    }

    /// <summary>The width <paramref name="text"/> occupies in the chart's face, at a size, in
    /// points.</summary>
    public double TextWidth(string text, double? size = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        return ChartText.Width(Theme.TextFace(), text, size ?? Theme.DataLabelFontSize);
    }

    /// <summary>Formats <paramref name="value"/> with the format of the axis it is read off —
    /// the secondary one's when the series' <see cref="Series.SecondaryAxis"/> is set.</summary>
    public string FormatValue(
        double value,
        int index) => Chart.ValueLabel(
            SecondaryValues is not null
            && index >= 0
            && index < Chart.Series.Count
            && Chart.Series[index].SecondaryAxis
                ? Chart.SecondaryAxis
                : Chart.ValueAxis,
            value,
            Theme);
}
