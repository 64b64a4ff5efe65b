using System.Text;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Charts;

/// <summary>
/// The treemap kind: a hierarchy value decides each rectangle's area, children get a squarified layout inside their
/// parent, and any rectangle that fits its label prints one since a shaded rectangle without text is useless in print.
/// </summary>
internal sealed class TreemapKind : IChartKind, IDescribedKind
{
    /// <inheritdoc />
    public bool UsesAxes => false;

    /// <inheritdoc />
    public bool LegendByCategory => false;

    /// <inheritdoc />
    public string Name => "treemap";

    /// <inheritdoc />
    public bool FillsPlot => true;

    /// <inheritdoc />
    public bool ShowsLegend => false;

    /// <inheritdoc />
    public (double Min, double Max) ValueRange(Chart chart) => (0d, 1d);

    /// <inheritdoc />
    public void Draw(ChartContext context)
    {
        // Colours are picked by each root's position before zero-total roots are dropped, so a
        // root keeps its colour whether or not an earlier sibling is empty.
        var roots = HierarchyData.Roots(context.Chart)
            .Select((n, i) => (Node: n, Color: n.Color ?? context.Theme.ColorAt(i)))
            .Where(n => n.Node.Total > 0)
            .ToList();
        Nodes(context, roots, context.Plot, 1);
    }

    private static void Nodes(ChartContext context, List<(ChartNode Node, PdfColor Color)> nodes, PdfRectangle area, int level)
    {
        // Squarify gives the squarest result with values in descending order, and its rectangles
        // come back in the order of the values passed.
        var ordered = nodes.OrderByDescending(n => n.Node.Total).ToList();
        var rectangles = Squarify(ordered.Select(n => n.Node.Total).ToList(), area);
        var canvas = context.Canvas;
        var labelSize = context.Theme.DataLabelFontSize;
        // The gap is never under 0.75, so neighbouring rectangles stay visibly apart even with
        // tight theme spacing.
        var gap = Math.Max(0.75, context.Theme.Spacing / 4);
        for (var i = 0; i < ordered.Count; i++)
        {
            var (node, color) = ordered[i];
            var rect = rectangles[i];
            // Squarify returns zero-size rectangles when the area or total is zero; these are
            // skipped.
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                continue;
            }
            // Each rectangle is stroked in the background colour at the gap width, so the stroke
            // cuts a visible seam between neighbours.
            canvas.SaveState().SetFillColor(color).Rectangle(rect.Left, rect.Bottom, rect.Width, rect.Height).Fill()
                .SetStrokeColor(context.Theme.Background ?? DeviceGray.White).SetLineWidth(gap)
                .Rectangle(rect.Left, rect.Bottom, rect.Width, rect.Height).Stroke().RestoreState();

            var children = node.Children.Where(c => c.Total > 0).ToList();
            var header = labelSize * 1.4;
            // Leaves a 1-unit pad plus the gap on each side; the name is fitted to this width.
            var width = rect.Width - 2 * gap - 2;
            var name = Chart.Fit(context.Theme.TextFace(false), node.Name, labelSize, width);
            // Nesting stops below level 6 or in cramped boxes. With labelSize 8 the header is
            // 11.2, so nesting needs a height over 28 and a width over 32; smaller parents are
            // drawn as labelled leaves.
            if (children.Count > 0 && level < 6 && rect.Height > header * 2.5 && rect.Width > labelSize * 4)
            {
                // A node with children: its own name heads its area, the children get the rest.
                context.Text(name, rect.Left + gap + 1, rect.Top - labelSize * 1.1, ChartTextAnchor.Start, labelSize, ChartPalette.TextOn(color), true);
                // Children are inset by the gap on three sides and start below the header band.
                var inner = new PdfRectangle(rect.Left + gap, rect.Bottom + gap, rect.Right - gap, rect.Top - header);
                Nodes(
                    context,
                    children.Select((c, j) => (c, HierarchyData.ChildColor(c, color, j, children.Count))).ToList(),
                    inner,
                    level + 1);
            }
            else if (rect.Height >= labelSize * 1.3 && name.Length > 0)
            {
                var value = context.Chart.ValueAxis.Label(node.Total, context.Theme);
                // The value goes on a second line only when there is height for two lines and it
                // fits the same width as the name.
                var showValue = rect.Height >= labelSize * 2.6 && context.TextWidth(value, labelSize) <= width;
                var top = rect.Top - labelSize * 1.1;
                context.Text(name, rect.Left + gap + 1, top, ChartTextAnchor.Start, labelSize, ChartPalette.TextOn(color));
                if (showValue)
                {
                    context.Text(value, rect.Left + gap + 1, top - labelSize * 1.2, ChartTextAnchor.Start, labelSize, ChartPalette.TextOn(color));
                }
            }
        }
    }

    /// <summary>Bruls' squarify: split <paramref name="area"/> so each rectangle's area is proportional to its value, choosing cut directions that keep the rectangles square.</summary>
    internal static List<PdfRectangle> Squarify(IReadOnlyList<double> values, PdfRectangle area)
    {
        var result = new List<PdfRectangle>(values.Count);
        var total = values.Sum();
        // Each value still gets a zero-size rectangle at the bottom-left, so the result always has
        // one entry per value.
        if (total <= 0 || area.Width <= 0 || area.Height <= 0)
        {
            result.AddRange(values.Select(_ => new PdfRectangle(area.Left, area.Bottom, area.Left, area.Bottom)));
            return result;
        }
        // Turns values into areas. For a 200×100 area and a total of 50, each unit of value gets
        // 400 square units.
        var scale = (area.Width * area.Height) / total;
        double left = area.Left, bottom = area.Bottom, right = area.Right, top = area.Top;
        var row = new List<double>();

        // Worst aspect ratio of the rectangles a row laid along a side of length w would make (lower is squarer).
        double Worst(List<double> r, double w)
        {
            var sum = r.Sum();
            if (sum <= 0 || w <= 0)
            {
                return double.PositiveInfinity;
            }
            var min = r.Min();
            var max = r.Max();
            var s2 = w * w;
            // For w = 10 and a row [50, 50]: max(100·50/10000, 10000/(100·50)) = max(0.5, 2) = 2.
            return Math.Max(s2 * max / (sum * sum), sum * sum / (s2 * min));
        }

        // Lay the row along the shorter remaining side and shrink the area by what it took.
        void Lay()
        {
            var sum = row.Sum();
            if (right - left >= top - bottom)
            {
                // A vertical column of thickness sum / height, rows stacked from the top.
                var height = top - bottom;
                // The values are already areas, so the strip's thickness times the side it runs
                // along equals the row's summed area.
                var thick = height > 0 ? sum / height : 0;
                var y = top;
                foreach (var v in row)
                {
                    var h = thick > 0 ? v / thick : 0;
                    // Clamping to the remaining area keeps rounding drift from pushing a rectangle
                    // past the edges.
                    result.Add(new PdfRectangle(left, Math.Max(bottom, y - h), Math.Min(right, left + thick), y));
                    y -= h;
                }
                left = Math.Min(right, left + thick);
            }
            else
            {
                // A horizontal row, laid left to right.
                var width = right - left;
                var thick = width > 0 ? sum / width : 0;
                var x = left;
                foreach (var v in row)
                {
                    var w = thick > 0 ? v / thick : 0;
                    result.Add(new PdfRectangle(x, Math.Max(bottom, top - thick), Math.Min(right, x + w), top));
                    x += w;
                }
                top = Math.Max(bottom, top - thick);
            }
            row.Clear();
        }

        for (var i = 0; i < values.Count; i++)
        {
            // This is the same shorter side Lay will choose, so the aspect test matches the layout
            // that follows.
            var side = Math.Min(right - left, top - bottom);
            var value = values[i] * scale;
            // A value joins the row only if the row's worst ratio does not get worse. Otherwise
            // the row is laid and the same value is retried against the smaller area. The row is
            // empty after Lay, so the retry always adds it and the loop ends.
            if (row.Count == 0 || Worst([.. row, value], side) <= Worst(row, side))
            {
                row.Add(value);
            }
            else
            {
                Lay();
                i--;
            }
        }
        // The last row is never laid inside the loop.
        if (row.Count > 0)
        {
            Lay();
        }
        return result;
    }

    /// <inheritdoc />
    public void Describe(Chart chart, ChartTheme theme, StringBuilder text)
    {
        HierarchyData.Describe(chart, theme, text);
    }

    /// <inheritdoc />
    public IReadOnlyList<IReadOnlyList<string>> Table(Chart chart, ChartTheme theme) => HierarchyData.Table(chart, theme);
}
