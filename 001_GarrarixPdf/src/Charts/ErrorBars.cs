/*
 * Draws one data point's error bar as a line spanning the series' interval with a cap at each end,
 * turning each along/across pair into page coordinates through the chart context.
 */
namespace Garrarix.Pdf.Charts;

internal static class ErrorBars
{
    /// <summary>
    /// Draws one point's error bar: a line at the given position spanning
    /// the interval, with a cap at each end.
    /// </summary>
    public static void Draw(ChartContext context, int s, int index, double along, double cap)
    {
        // Nothing is drawn when the point has no interval or its series has no scale; the pattern
        // also unpacks the interval into lower and upper.
        if (context.Chart.Series[s].ErrorAt(index) is not (var lower, var upper)
            || context.ScaleFor(s) is not { } scale)
        {
            return;
        }

        var from = scale.Map(lower);
        var to = scale.Map(upper);
        var canvas = context.Canvas;
        // All three segments go into one path that is stroked once, inside a saved state so colour
        // and width don't leak into later drawing; the width is 1.5 times the axis width but never
        // under 0.5.
        canvas.SaveState().SetStrokeColor(context.Theme.TextColor)
            .SetLineWidth(Math.Max(0.5, context.Theme.AxisWidth * 1.5));
        Line(context, along, from, along, to);
        // Each cap reaches cap on both sides of the bar, so it is 2 × cap long.
        Line(context, along - cap, from, along + cap, from);
        Line(context, along - cap, to, along + cap, to);
        canvas.Stroke().RestoreState();
    }

    private static void Line(ChartContext context, double along0, double across0, double along1, double across1)
    {
        var (x0, y0) = context.Point(along0, across0);
        var (x1, y1) = context.Point(along1, across1);
        context.Canvas.MoveTo(x0, y0).LineTo(x1, y1);
    }
}
