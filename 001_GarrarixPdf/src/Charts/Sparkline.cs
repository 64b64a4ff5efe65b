using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Charts;

/// <summary>
/// A word-sized chart that fits into a line of text: no axes, labels or legend, only the shape in one colour and, if asked, a marker at
/// the last value. It is fed with one series of values in one order.
/// </summary>
public sealed class Sparkline
{
    /// <param name="values">The values, in the order they are drawn. A missing value is <see cref="double.NaN"/> and breaks the line.</param>
    public Sparkline(IEnumerable<double> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Every non-finite value becomes NaN, so infinities break the line like missing values.
        // The list is a copy, so later changes to the source sequence do not reach it.
        Values = [.. values.Select(v => double.IsFinite(v) ? v : double.NaN)];
    }

    /// <summary>The values of the sparkline, in the order they are drawn.</summary>
    public IReadOnlyList<double> Values { get; }

    /// <summary>The colour of the line and the markers; <see langword="null"/> is the theme's first colour.</summary>
    public PdfColor? Color { get; init; }

    /// <summary>The look the sparkline draws with: line width, colours and area opacity.</summary>
    public ChartTheme? Theme { get; init; } = ChartTheme.Default;

    /// <summary>The kind of sparkline to draw, see <see cref="SparklineStyle"/>.</summary>
    public SparklineStyle Style { get; init; }

    /// <summary>Whether the last finite value is marked with a dot.</summary>
    public bool MarkLast { get; init; } = true;

    /// <summary>
    /// Draws the sparkline in the box whose lower left is (<paramref name="x"/>, <paramref name="y"/>), of the size that is given.
    /// It draws nothing when no value is finite.
    /// </summary>
    public void Draw(PdfCanvas canvas, double x, double y, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ChartText.Positive(width, nameof(width));
        ChartText.Positive(height, nameof(height));
        List<double> finite = [.. Values.Where(double.IsFinite)];
        if (finite.Count == 0)
        {
            return;
        }

        if (Style is SparklineStyle.Bar or SparklineStyle.WinLoss)
        {
            DrawColumns(canvas, x, y, width, height, finite);
            return;
        }

        // The stroke is capped at a quarter of the height: at 8 high it is at most 2.
        var line = Math.Min(Theme!.LineWidth, height / 4);
        // The inset keeps the stroke and the last-value dot, of radius 1.5 times the line, inside
        // the box. A line of 1 gives an inset of 1.5 with the dot and 0.5 without.
        var inset = MarkLast ? line * 1.5 : line / 2;
        var min = finite.Min();
        var max = finite.Max();
        // When all values are equal there is no scale, and Y draws them as a flat line through the
        // middle.
        var scale = max > min ? new LinearScale(min, max, y + inset, y + height - inset) : null;
        // X counts gaps as positions, so a gap keeps its slot. At 100 wide with an inset of 1.5
        // and 5 values, the points are 24.25 apart; a single value is centered.
        double X(int i) => Values.Count == 1 ? x + (width / 2) : x + inset + (i * (width - 2 * inset) / (Values.Count - 1));
        double Y(double value) => scale?.Map(value) ?? y + (height / 2);
        var color = Color ?? Theme!.ColorAt(0);
        canvas.SaveState().SetStrokeColor(color).SetFillColor(color).SetLineWidth(line).SetLineJoin(PdfLineJoin.Round).SetLineCap(PdfLineCap.Round);
        if (Style == SparklineStyle.Area)
        {
            // The area is filled down to where zero maps, or to the bottom inset when the line is
            // flat.
            var floor = scale?.MapClamped(0) ?? y + inset;
            foreach (var run in Runs())
            {
                // A run of one point has no area or line; only the dot can show it.
                if (run.Count >= 2)
                {
                    // Opacity is set inside its own saved state, so the line stroked afterwards is
                    // opaque.
                    canvas.SaveState().SetOpacity(Math.Clamp(Theme!.AreaOpacity, 0, 1)).MoveTo(X(run[0]), floor);
                    foreach (var i in run)
                    {
                        canvas.LineTo(X(i), Y(Values[i]));
                    }

                    canvas.LineTo(X(run[^1]), floor).ClosePath().Fill().RestoreState();
                }
            }
        }

        var any = false;
        foreach (var run in Runs())
        {
            if (run.Count >= 2)
            {
                canvas.MoveTo(X(run[0]), Y(Values[run[0]]));
                foreach (var i in run.Skip(1))
                {
                    canvas.LineTo(X(i), Y(Values[i]));
                }

                any = true;
            }
        }

        // All runs share one path and are stroked once; with no run of two points there is no path
        // to stroke.
        if (any)
        {
            canvas.Stroke();
        }

        // Marks the last real point: a gap after it leaves the preceding value highlighted, and none at all when there is none.
        var last = Values.Count - 1;
        while (last >= 0 && !double.IsFinite(Values[last]))
        {
            last--;
        }

        if (MarkLast && last >= 0)
        {
            canvas.Circle(X(last), Y(Values[last]), line * 1.5).Fill();
        }

        canvas.RestoreState();
    }

    // Bar and win/loss: one column per value, centered in an equal column, and a missing value leaves a gap.
    private void DrawColumns(PdfCanvas canvas, double x, double y, double width, double height, List<double> finite)
    {
        // Gaps take a slot too, so bars keep their positions.
        var slot = width / Values.Count;
        // A bar is three quarters of its slot, but at least 0.5 wide, or the whole slot when that
        // is narrower. A slot of 10 gives 7.5, a slot of 0.6 gives 0.5, and a slot of 0.4 gives
        // 0.4.
        var bar = Math.Max(slot * 0.75, Math.Min(slot, 0.5));
        var positive = Color ?? Theme!.ColorAt(0);
        var negative = Theme!.NegativeColor;

        // Win/loss shows signs only: equal bars up or down from the middle. A bar sparkline scales the values between zero and the
        // extremes.
        double baseline;
        double unit;
        if (Style == SparklineStyle.WinLoss)
        {
            baseline = y + (height / 2);
            // Each bar reaches 45% of the height, which leaves a margin at top and bottom.
            unit = height * 0.45;
        }
        else
        {
            // The range always includes zero, so bars grow from a zero baseline. For values from
            // -2 to 4 the span is 6 and the baseline sits a third of the way up; for values from 2
            // to 6 it sits at the bottom.
            var min = Math.Min(0, finite.Min());
            var span = Math.Max(0, finite.Max()) - min;
            if (span <= 0)
            {
                // When every value is zero the span is 0, and 1 avoids a division by zero; no bar
                // is drawn anyway.
                span = 1;
            }

            baseline = y + ((-min / span) * height);
            unit = height / span;
        }

        canvas.SaveState();
        for (var i = 0; i < Values.Count; i++)
        {
            var value = Values[i];
            if (!double.IsFinite(value) || value == 0)
            {
                continue;
            }

            var bottom = Style == SparklineStyle.WinLoss ? Math.Sign(value) * unit : value * unit;
            // The rectangle starts at the lower of baseline and tip, so negative bars hang down
            // and the height stays positive.
            canvas.SetFillColor(value > 0 ? positive : negative).Rectangle(x + (i * slot) + ((slot - bar) / 2), Math.Min(baseline, baseline + bottom), bar, Math.Abs(bottom)).Fill();
        }

        canvas.RestoreState();
    }

    // The unbroken runs of the values: a missing value ends a run, so no line crosses it and an area starts again after it.
    private List<List<int>> Runs()
    {
        // For 1, NaN, 2, 3 this gives the runs [0] and [2, 3].
        List<List<int>> runs = [];
        List<int>? run = null;
        for (var i = 0; i < Values.Count; i++)
        {
            if (double.IsFinite(Values[i]))
            {
                run ??= [];
                run.Add(i);
            }
            else if (run is not null)
            {
                runs.Add(run);
                run = null;
            }
        }

        if (run is not null)
        {
            runs.Add(run);
        }

        return runs;
    }
}
