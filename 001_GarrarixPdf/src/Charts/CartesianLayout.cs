/*
 * Lays out and paints a cartesian chart inside a page rectangle given as left, bottom, right and
 * top. Draw first works out the value ranges for the primary series and, when some but not all
 * series ask for one, for a secondary axis, widening each range with the annotations that belong
 * to it. It then moves the rectangle's edges inward to make room for tick labels and axis titles,
 * and builds the scales on the plot rectangle that remains. Everything is shared with the drawing
 * steps through one ChartContext. The steps paint in a fixed order, so reference bands and the
 * grid lie under the series, and the axes and labels lie over them.
 */
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Charts;

/// <summary>
/// Arranges a cartesian chart: the axes around the plot rectangle, the annotations and the drawing
/// of the kind inside it. A category axis is drawn along the side the plot's categories run along,
/// with the value axes beside the plot. A bar chart turns this whole picture a quarter turn, so the
/// categories rise up the left.
/// </summary>
internal sealed class CartesianLayout
{
    private readonly Chart chart;
    private readonly IChartKind kind;
    private readonly ChartTheme theme;
    private readonly PdfCanvas canvas;
    private readonly ChartFace font;

    public CartesianLayout(Chart chart, IChartKind kind, ChartTheme theme, PdfCanvas canvas, ChartFace font)
    {
        this.chart = chart;
        this.kind = kind;
        this.theme = theme;
        this.canvas = canvas;
        this.font = font;
    }

    /// <summary>
    /// Size is the tick-label font size, Line is the height kept for one row of those labels, and
    /// Gap is the spacing between labels, titles and the plot.
    /// </summary>
    private double Size => theme.FontSize;
    private double Line => theme.FontSize * 1.25;
    private double Gap => theme.Spacing;

    public void Draw(double left, double bottom, double right, double top)
    {
        var horizontal = kind.Horizontal;
        // A numeric x axis is only used on upright charts; a horizontal chart always places its
        // categories on a band scale.
        var numericX = kind.NumericX && !horizontal;

        var series = chart.Series;
        var secondary = Enumerable.Range(0, series.Count).Where(i => series[i].SecondaryAxis).ToList();
        // A separate secondary axis is used only when some but not all series ask for it, and
        // never on a horizontal chart. With three series where only index 2 is secondary, primary
        // is [0, 1] and secondary is [2]; if all three are secondary, split is false and all three
        // go on the primary scale.
        var split = !horizontal && secondary.Count > 0 && secondary.Count < series.Count;
        var primary = split
            ? Enumerable.Range(0, series.Count).Where(i => !series[i].SecondaryAxis).ToList()
            : Enumerable.Range(0, series.Count).ToList();

        // Extend with false widens the primary range so that every primary-side reference line or
        // band falls inside it, for example a range of 0 to 80 with a line at 100 becomes 0 to
        // 100.
        var (minimum, maximum) = Extend(kind.ValueRange(chart.WithSeries(primary)), false);
        if (!split)
        {
            // Without a second axis, secondary annotations are drawn on the primary scale.
            (minimum, maximum) = Extend((minimum, maximum), true);
        }
        double secondaryMinimum, secondaryMaximum;
        if (split)
        {
            (secondaryMinimum, secondaryMaximum) = Extend(kind.ValueRange(chart.WithSeries(secondary)), true);
        }
        else
        {
            // These placeholders keep both locals assigned; they are only read when split is true.
            secondaryMinimum = 0;
            secondaryMaximum = 1;
        }

        var valueAxis = chart.ValueAxis;
        var secondaryAxis = chart.SecondaryAxis;
        var categoryAxis = chart.CategoryAxis;
        // There are as many bands as the larger of the category count and the longest series, so 4
        // categories with series of 3 and 6 values give 6 bands. With no categories and no series
        // there are 0 bands.
        var bands = Math.Max(chart.Categories.Count, series.Count == 0 ? 0 : series.Max(s => s.Values.Count));

        ChartScale values;
        ChartScale? secondaryScale = null;
        ChartScale? numericX2 = null;
        BandScale? categories = null;

        if (!horizontal)
        {
            // The category axis sits under the plot, with its title (when it has one) just under its
            // labels, so room is reserved for both before the value axis is measured.
            var bottomStrip = categoryAxis.Visible
                ? Line + Gap + (string.IsNullOrEmpty(categoryAxis.Title) ? 0.0 : theme.AxisTitleFontSize * 1.25)
                : 0.0;
            // This is the plot height the chart ends up with, because bottom later rises by
            // bottomStrip and top drops by Size / 2, and the numeric-x step only moves left and
            // right.
            var height = top - bottom - bottomStrip - Size / 2;
            // For example, a height of 200 with Size 10 allows floor(200 / 22) = 9 ticks, and an
            // axis TickCount of 5 then caps it at 5.
            var ticks = VerticalTicks(valueAxis, height);
            // The scale is first built on a dummy 0 to 1 range only to learn its tick labels,
            // since the left margin depends on their width and the plot's left edge depends on
            // that margin.
            var value = ChartScale.For(valueAxis, minimum, maximum, 0, 1, ticks);

            if (valueAxis.Visible)
            {
                // The left margin holds the rotated title line and a gap when there is a title,
                // then the widest tick label and another gap; DrawValueLabels places the title at
                // the same offset.
                left += (string.IsNullOrEmpty(valueAxis.Title) ? 0.0 : theme.AxisTitleFontSize * 1.25 + Gap)
                    + Widest(value, valueAxis) + Gap;
            }

            ChartScale? secondaryValue = null;
            if (split)
            {
                secondaryValue = ChartScale.For(secondaryAxis, secondaryMinimum, secondaryMaximum, 0, 1, VerticalTicks(secondaryAxis, height));
                if (secondaryAxis.Visible)
                {
                    // The secondary axis takes the same room from the right edge.
                    right -= (string.IsNullOrEmpty(secondaryAxis.Title) ? 0.0 : theme.AxisTitleFontSize * 1.25 + Gap)
                        + Widest(secondaryValue, secondaryAxis) + Gap;
                }
            }

            bottom += bottomStrip;
            // Half a line of room for the topmost tick's label.
            top -= Size / 2;

            if (numericX)
            {
                // The x scale is built on the current width only to find the label of its last
                // tick.
                var (xMinimum, xMaximum) = kind.XRange(chart);
                var xScale = HorizontalScale(categoryAxis, xMinimum, xMaximum, left, right);

                // The last tick's label is centred on the right edge, so half of it needs room there
                // unless a second axis has already taken that side.
                if (!split && categoryAxis.Visible)
                {
                    // The cut is capped at a quarter of the plot width, so a label 40 wide takes
                    // 20 from a plot 300 wide but only 15 from a plot 60 wide.
                    right -= Math.Min(Text(categoryAxis.Label(xScale.Max, theme)) / 2, (right - left) / 4);
                }

                if (right - left <= 0 || top - bottom <= 0) return;
                // The scale is rebuilt because HorizontalScale picks its tick count from the
                // width, and the width has just shrunk.
                numericX2 = HorizontalScale(categoryAxis, xMinimum, xMaximum, left, right);
            }

            // When the margins leave no room for a plot, nothing at all is drawn.
            if (right - left <= 0 || top - bottom <= 0) return;

            // The tick counts were fixed above; only the placement of the scales changes now.
            values = value.WithRange(bottom, top);
            secondaryScale = secondaryValue?.WithRange(bottom, top);
            categories = new BandScale(bands, left, right);
        }
        else
        {
            // A bar chart's category axis is the platform along the left, its labels beside it.
            if (categoryAxis.Visible)
            {
                // The margin holds the widest category label and a gap, plus the rotated title and
                // a gap when there is a title; with no categories the label part is 0.
                left += chart.Categories.Select(Text).DefaultIfEmpty(0).Max() + Gap
                    + (string.IsNullOrEmpty(categoryAxis.Title) ? 0.0 : theme.AxisTitleFontSize * 1.25 + Gap);
            }

            if (valueAxis.Visible)
            {
                // The strip under the plot holds one row of tick labels and a gap, plus the title
                // line when there is one.
                bottom += Line + Gap + (string.IsNullOrEmpty(valueAxis.Title) ? 0.0 : theme.AxisTitleFontSize * 1.25);
                // The last tick's label is centred on the right edge, so half of it needs room there.
                var value = HorizontalScale(valueAxis, minimum, maximum, left, right);
                right -= Math.Min(Text(valueAxis.Label(value.Max, theme)) / 2, (right - left) / 4);
            }

            top -= Size / 4;

            if (right - left <= 0 || top - bottom <= 0) return;
            // The scale is rebuilt after right has moved, so its ticks fit the final width.
            values = HorizontalScale(valueAxis, minimum, maximum, left, right);
            // The band range is passed from top to bottom, the reverse order of the upright case,
            // which is why the bar-chart label spacing takes the absolute band width.
            categories = new BandScale(bands, top, bottom);
        }

        var plot = new PdfRectangle(left, bottom, right, top);
        var context = new ChartContext(chart, theme, canvas, plot, values, categories, secondaryScale, numericX2, horizontal);

        if (theme.PlotBackground is { } plotColor)
        {
            // The saved state keeps the background fill colour from carrying over into later
            // drawing.
            canvas.SaveState().SetFillColor(plotColor).Rectangle(left, bottom, right - left, top - bottom).Fill().RestoreState();
        }

        DrawBands(context);
        DrawGrid(context, valueAxis, categoryAxis);

        // Room so a marker or line centred on an edge of the plot is not cut in half.
        var overflow = Math.Max(theme.MarkerRadius * 1.5, theme.LineWidth) + 1;
        // In PDF a clip takes effect when the path is ended, so EndPath sets the clip without
        // painting the rectangle. The RestoreState after kind.Draw lifts the clip again, so the
        // axes and labels that follow can lie outside the plot.
        canvas.SaveState().Rectangle(left - overflow, bottom - overflow, right - left + 2 * overflow, top - bottom + 2 * overflow)
            .Clip().EndPath();
        kind.Draw(context);
        canvas.RestoreState();

        // Reference lines and point annotations come after the series so they stay visible on top
        // of them.
        DrawReferenceLines(context);
        DrawAxisLines(context, valueAxis, categoryAxis, secondaryAxis);
        DrawValueLabels(context, valueAxis, secondaryAxis);
        DrawCategoryLabels(context, categoryAxis, bands);

        if (chart.DataLabels)
        {
            // Data labels are drawn last and outside the clip, so a label near an edge is not cut
            // off.
            kind.DrawLabels(context);
        }
    }

    /// <summary>
    /// Widens a range by every annotation on the requested side. A reference line counts by its
    /// value and a band by its From and To; any other annotation leaves the range unchanged.
    /// </summary>
    private (double, double) Extend((double, double) range, bool secondary)
    {
        var (minimum, maximum) = range;
        foreach (var annotation in chart.Annotations)
        {
            if (annotation.SecondaryAxis != secondary) continue;
            switch (annotation)
            {
                case ReferenceLine line:
                    minimum = Math.Min(minimum, line.Value);
                    maximum = Math.Max(maximum, line.Value);
                    break;
                case ReferenceBand band:
                    minimum = Math.Min(minimum, band.From);
                    maximum = Math.Max(maximum, band.To);
                    break;
            }
        }

        return (minimum, maximum);
    }

    /// <summary>
    /// Allows one tick for every 2.2 font sizes of length, and never fewer than 1 nor more than the
    /// axis TickCount, which is itself raised to at least 1.
    /// </summary>
    private int VerticalTicks(ChartAxis axis, double length) =>
        Math.Clamp((int)Math.Floor(length / (Size * 2.2)), 1, Math.Max(1, axis.TickCount));

    /// <summary>Fits a horizontal axis's labels, easing the tick count down rather than letting them pile up.</summary>
    private ChartScale HorizontalScale(ChartAxis axis, double min, double max, double start, double end)
    {
        // The length and the scale's end are kept above zero so that neither the spacing division
        // nor the scale gets an empty range.
        var length = Math.Max(1e-6, end - start);
        var ticks = Math.Max(1, axis.TickCount);
        var scale = ChartScale.For(axis, min, max, start, Math.Max(start + 1e-6, end), ticks);
        // Lowers the requested tick count until each gap between ticks fits the widest label plus
        // two gaps. For example, a length of 300 with 6 ticks gives 5 gaps of 60, which is less
        // than a 50-wide label plus 2 × 6; if asking for 5 ticks yields 5, the gaps of 75 are
        // enough and the loop stops.
        while (ticks > 1)
        {
            var widest = scale.Ticks.Select(t => Text(axis.Label(t, theme))).DefaultIfEmpty(0).Max();
            if (scale.Ticks.Count <= 1 || length / (scale.Ticks.Count - 1) >= widest + Gap * 2)
            {
                break;
            }

            ticks--;
            scale = ChartScale.For(axis, min, max, start, Math.Max(start + 1e-6, end), ticks);
        }

        return scale;
    }

    /// <summary>
    /// Measures tick labels the same way DrawValueLabels formats them: with the kind's ValueFormat
    /// when the axis has no Format of its own. Adding 0d turns a negative zero into positive zero,
    /// so no "-0" label is measured or printed.
    /// </summary>
    private double Widest(ChartScale scale, ChartAxis axis) =>
        scale.Ticks.Select(t => Text(axis.Format == null && kind.ValueFormat != null
            ? (t + 0d).ToString(kind.ValueFormat, axis.Culture)
            : axis.Label(t, theme))).DefaultIfEmpty(0).Max();

    private double Text(string text) => ChartText.Width(font, text, Size);

    private void DrawBands(ChartContext context)
    {
        foreach (var band in chart.Annotations.OfType<ReferenceBand>())
        {
            // A band on the secondary side falls back to the primary scale when the chart has no
            // second axis.
            var scale = band.SecondaryAxis ? context.SecondaryValues ?? context.Values : context.Values;
            var plot = context.Plot;
            var start = scale.MapClamped(band.From);
            var end = scale.MapClamped(band.To);
            // The two ends are sorted, so a band whose From lies above its To, or a reversed
            // scale, still gives a rectangle of non-negative size.
            var (lo, hi) = start < end ? (start, end) : (end, start);

            canvas.SaveState().SetOpacity(Math.Clamp(band.Opacity, 0, 1));
            canvas.SetFillColor(band.Color ?? theme.ColorAt(0));
            // On a bar chart the values run across, so the band is a vertical strip through the
            // full plot height; otherwise it is a horizontal strip through the full width.
            if (context.Horizontal)
            {
                canvas.Rectangle(lo, plot.Bottom, hi - lo, plot.Height);
            }
            else
            {
                canvas.Rectangle(plot.Left, lo, plot.Width, hi - lo);
            }

            canvas.Fill().RestoreState();

            if (string.IsNullOrEmpty(band.Label)) continue;
            double x, y;
            if (context.Horizontal)
            {
                // The label sits a little inside the band's top-left corner, one font size below
                // its upper edge.
                x = lo + Gap / 2;
                y = plot.Top - Size;
            }
            else
            {
                x = plot.Left + Gap / 2;
                y = hi - Size;
            }

            ChartText.Draw(canvas, band.Label, x, y, ChartTextAnchor.Start, theme.DataLabelFontSize, theme.TextColor, font);
        }
    }

    private void DrawGrid(ChartContext context, ChartAxis valueAxis, ChartAxis categoryAxis)
    {
        var plot = context.Plot;
        // All gridlines are collected first so they can be stroked together with a single Stroke
        // inside a single saved state.
        var lines = new List<(double, double, double, double)>();
        if (valueAxis.Gridlines)
        {
            foreach (var tick in context.Values.Ticks)
            {
                var position = context.Values.Map(tick);
                lines.Add(context.Horizontal
                    ? (position, plot.Bottom, position, plot.Top)
                    : (plot.Left, position, plot.Right, position));
            }
        }

        // Gridlines along the categories are drawn only on a numeric x axis; a band axis gets
        // none.
        if (categoryAxis.Gridlines && context.X is { } numeric)
        {
            foreach (var tick in numeric.Ticks)
            {
                var position = numeric.Map(tick);
                lines.Add((position, plot.Bottom, position, plot.Top));
            }
        }

        if (lines.Count == 0) return;

        canvas.SaveState().SetStrokeColor(theme.GridColor).SetLineWidth(theme.GridWidth);
        // A dash is set only when some entry is positive, since PDF does not allow a dash array
        // made only of zeros.
        if (theme.GridDash.Count > 0 && theme.GridDash.Any(d => d > 0))
        {
            canvas.SetDash(theme.GridDash.ToArray());
        }

        foreach (var (fromX, fromY, toX, toY) in lines)
        {
            canvas.MoveTo(fromX, fromY).LineTo(toX, toY);
        }

        canvas.Stroke().RestoreState();
    }

    private void DrawReferenceLines(ChartContext context)
    {
        var plot = context.Plot;
        foreach (var annotation in chart.Annotations)
        {
            var scale = annotation.SecondaryAxis ? context.SecondaryValues ?? context.Values : context.Values;
            var color = annotation.Color ?? theme.AxisColor;
            switch (annotation)
            {
                case ReferenceLine line:
                    // A reference line whose value lies outside the scale is skipped rather than
                    // drawn past the plot.
                    if (!scale.Contains(line.Value)) continue;
                    var position = scale.Map(line.Value);
                    // The line is at least 0.75 wide, even when the axes are drawn thinner.
                    canvas.SaveState().SetStrokeColor(color).SetLineWidth(Math.Max(theme.AxisWidth, 0.75));
                    if (line.Dash.Count > 0 && line.Dash.Any(d => d > 0)) canvas.SetDash(line.Dash.ToArray());
                    if (context.Horizontal)
                    {
                        canvas.MoveTo(position, plot.Bottom).LineTo(position, plot.Top);
                    }
                    else
                    {
                        canvas.MoveTo(plot.Left, position).LineTo(plot.Right, position);
                    }

                    canvas.Stroke().RestoreState();

                    if (string.IsNullOrEmpty(line.Label)) continue;
                    if (context.Horizontal)
                    {
                        ChartText.Draw(canvas, line.Label, position + Gap / 2, plot.Top - theme.DataLabelFontSize,
                            ChartTextAnchor.Start, theme.DataLabelFontSize, color, font);
                    }
                    else
                    {
                        // On an upright chart the label is right-aligned just inside the plot's
                        // right edge, slightly above the line.
                        ChartText.Draw(canvas, line.Label, plot.Right - Gap / 2, position + Gap / 2,
                            ChartTextAnchor.End, theme.DataLabelFontSize, color, font);
                    }

                    break;

                case PointAnnotation point:
                    if (context.Categories is not { } bands) continue;
                    // A point is skipped when its category index is outside the bands or its value
                    // is off the scale.
                    if (point.Category < 0 || point.Category >= bands.Count || !scale.Contains(point.Value)) continue;
                    var (px, py) = context.Point(bands.Center(point.Category), scale.Map(point.Value));
                    // The ring is drawn wider than a series marker so it circles it; a
                    // MarkerRadius of 2 gives a ring of 4.4, and the smallest ring is 3.
                    var radius = Math.Max(theme.MarkerRadius * 2.2, 3);
                    canvas.SaveState().SetStrokeColor(color).SetLineWidth(1).Circle(px, py, radius).Stroke().RestoreState();
                    if (!string.IsNullOrEmpty(point.Label))
                    {
                        ChartText.Draw(canvas, point.Label, px, py + radius + Gap / 2, ChartTextAnchor.Middle,
                            theme.DataLabelFontSize, color, font);
                    }

                    break;
            }
        }
    }

    private void DrawAxisLines(ChartContext context, ChartAxis valueAxis, ChartAxis categoryAxis, ChartAxis secondaryAxis)
    {
        var plot = context.Plot;
        // When no axis line is wanted, the function returns before saving any graphics state.
        if (!valueAxis.Visible && !categoryAxis.Visible && (context.SecondaryValues == null || !secondaryAxis.Visible))
        {
            return;
        }

        canvas.SaveState().SetStrokeColor(theme.AxisColor).SetLineWidth(theme.AxisWidth);
        if (context.Horizontal)
        {
            if (valueAxis.Visible)
            {
                canvas.MoveTo(plot.Left, plot.Bottom).LineTo(plot.Right, plot.Bottom);
            }

            if (categoryAxis.Visible)
            {
                // On a bar chart the category line runs up the plot at the value scale's Baseline
                // position, not at the left edge.
                var baseline = context.Values.Baseline;
                canvas.MoveTo(baseline, plot.Bottom).LineTo(baseline, plot.Top);
            }
        }
        else
        {
            if (valueAxis.Visible)
            {
                canvas.MoveTo(plot.Left, plot.Bottom).LineTo(plot.Left, plot.Top);
            }

            if (context.SecondaryValues != null && secondaryAxis.Visible)
            {
                canvas.MoveTo(plot.Right, plot.Bottom).LineTo(plot.Right, plot.Top);
            }

            if (categoryAxis.Visible)
            {
                // With a numeric x axis the line sits along the plot bottom; otherwise it sits at
                // the value scale's Baseline.
                var level = context.X == null ? context.Values.Baseline : plot.Bottom;
                canvas.MoveTo(plot.Left, level).LineTo(plot.Right, level);
            }
        }

        canvas.Stroke().RestoreState();
    }

    private void DrawValueLabels(ChartContext context, ChartAxis valueAxis, ChartAxis secondaryAxis)
    {
        var plot = context.Plot;
        var scale = context.Values;
        var format = kind.ValueFormat;
        // Uses the same formatting rule as Widest, so the drawn labels fit the margins reserved
        // for them.
        string Label(ChartAxis axis, double tick) =>
            axis.Format == null && format != null ? (tick + 0d).ToString(format, axis.Culture) : axis.Label(tick, theme);

        if (valueAxis.Visible)
        {
            if (context.Horizontal)
            {
                var baseline = plot.Bottom - Gap - Size;
                foreach (var tick in scale.Ticks)
                {
                    ChartText.Draw(canvas, Label(valueAxis, tick), scale.Map(tick), baseline, ChartTextAnchor.Middle,
                        Size, theme.TextColor, font);
                }

                if (!string.IsNullOrEmpty(valueAxis.Title))
                {
                    ChartText.Draw(canvas, valueAxis.Title, plot.Left + plot.Width / 2, baseline - theme.AxisTitleFontSize * 1.25,
                        ChartTextAnchor.Middle, theme.AxisTitleFontSize, theme.TextColor, font);
                }
            }
            else
            {
                foreach (var tick in scale.Ticks)
                {
                    // Lowering the baseline by 0.35 of the font size roughly centres each label on
                    // its tick.
                    ChartText.Draw(canvas, Label(valueAxis, tick), plot.Left - Gap, scale.Map(tick) - Size * 0.35, ChartTextAnchor.End,
                        Size, theme.TextColor, font);
                }

                if (!string.IsNullOrEmpty(valueAxis.Title))
                {
                    // The title sits beyond the widest tick label, inside the room the margin
                    // reserved for it.
                    var x = plot.Left - Gap - scale.Ticks.Select(t => Text(Label(valueAxis, t))).DefaultIfEmpty(0).Max()
                        - Gap - theme.AxisTitleFontSize * 0.25;
                    // The matrix (0, 1, -1, 0) turns text a quarter turn anticlockwise about the
                    // title's centre point, so the left-hand title reads from bottom to top.
                    canvas.SaveState().Transform(0, 1, -1, 0, x, plot.Bottom + plot.Height / 2);
                    ChartText.Draw(canvas, valueAxis.Title, 0, 0, ChartTextAnchor.Middle, theme.AxisTitleFontSize, theme.TextColor, font);
                    canvas.RestoreState();
                }
            }
        }

        if (context.SecondaryValues is { } second && secondaryAxis.Visible)
        {
            foreach (var tick in second.Ticks)
            {
                ChartText.Draw(canvas, Label(secondaryAxis, tick), plot.Right + Gap, second.Map(tick) - Size * 0.35,
                    ChartTextAnchor.Start, Size, theme.TextColor, font);
            }

            if (!string.IsNullOrEmpty(secondaryAxis.Title))
            {
                var x = plot.Right + Gap + second.Ticks.Select(t => Text(Label(secondaryAxis, t))).DefaultIfEmpty(0).Max()
                    + Gap + theme.AxisTitleFontSize * 0.25;
                // The matrix (0, -1, 1, 0) turns text clockwise, so the right-hand title reads
                // from top to bottom.
                canvas.SaveState().Transform(0, -1, 1, 0, x, plot.Bottom + plot.Height / 2);
                ChartText.Draw(canvas, secondaryAxis.Title, 0, 0, ChartTextAnchor.Middle, theme.AxisTitleFontSize,
                    theme.TextColor, font);
                canvas.RestoreState();
            }
        }
    }

    private void DrawCategoryLabels(ChartContext context, ChartAxis categoryAxis, int count)
    {
        if (!categoryAxis.Visible) return;
        var plot = context.Plot;
        // A numeric x axis is labelled at its ticks, the same way as the value axis of a bar
        // chart.
        if (context.X is { } numeric)
        {
            var baseline = plot.Bottom - Gap - Size;
            foreach (var tick in numeric.Ticks)
            {
                ChartText.Draw(canvas, categoryAxis.Label(tick, theme), numeric.Map(tick), baseline, ChartTextAnchor.Middle,
                    Size, theme.TextColor, font);
            }

            if (!string.IsNullOrEmpty(categoryAxis.Title))
            {
                ChartText.Draw(canvas, categoryAxis.Title, plot.Left + plot.Width / 2, baseline - theme.AxisTitleFontSize * 1.25,
                    ChartTextAnchor.Middle, theme.AxisTitleFontSize, theme.TextColor, font);
            }

            return;
        }

        var bands = context.Categories!;
        if (count == 0) return;

        if (context.Horizontal)
        {
            // Put a label against each band unless that would run into its neighbours, in which case
            // only every so many labels are drawn rather than drawing them over one another.
            var step = Math.Max(1, (int)Math.Ceiling(Size / Math.Max(Math.Abs(bands.BandWidth), 1e-9)));
            // The loop runs over the categories, so bands beyond the last category get no label.
            for (var index = 0; index < chart.Categories.Count; index += step)
            {
                ChartText.Draw(canvas, chart.Categories[index], plot.Left - Gap, bands.Center(index) - Size * 0.35,
                    ChartTextAnchor.End, Size, theme.TextColor, font);
            }

            if (!string.IsNullOrEmpty(categoryAxis.Title))
            {
                // This is the same offset as the left margin reserved for bar-chart category
                // labels, so the title lands in that room.
                var x = plot.Left - Gap - chart.Categories.Select(Text).DefaultIfEmpty(0).Max() - Gap - theme.AxisTitleFontSize * 0.25;
                canvas.SaveState().Transform(0, 1, -1, 0, x, plot.Bottom + plot.Height / 2);
                ChartText.Draw(canvas, categoryAxis.Title, 0, 0, ChartTextAnchor.Middle, theme.AxisTitleFontSize, theme.TextColor, font);
                canvas.RestoreState();
            }

            return;
        }

        // Labels that would run into each other are left out rather than drawn over one another.
        var labelWidth = chart.Categories.Select(Text).DefaultIfEmpty(0).Max();
        // Every label is assumed to be as wide as the widest: a 40-wide label with a gap of 6 over
        // bands 20 wide gives ceil(46 / 20) = 3, so only every third label is drawn.
        var every = Math.Max(1, (int)Math.Ceiling((labelWidth + Gap) / Math.Max(bands.BandWidth, 1e-9)));
        var y = plot.Bottom - Gap - Size;
        for (var index = 0; index < chart.Categories.Count; index += every)
        {
            ChartText.Draw(canvas, chart.Categories[index], bands.Center(index), y, ChartTextAnchor.Middle,
                Size, theme.TextColor, font);
        }

        if (!string.IsNullOrEmpty(categoryAxis.Title))
        {
            ChartText.Draw(canvas, categoryAxis.Title, plot.Left + plot.Width / 2, y - theme.AxisTitleFontSize * 1.25,
                ChartTextAnchor.Middle, theme.AxisTitleFontSize, theme.TextColor, font);
        }
    }
}
