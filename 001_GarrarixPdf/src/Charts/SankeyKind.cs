using System.Globalization;
using System.Text;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Charts;

/// <summary>
/// Flow diagram: nodes stand in columns by their longest path from a source, ribbons join them, and flows that close a
/// cycle loop back below the nodes. A node's height is the bigger of its total outgoing and incoming flow, so a pure
/// source or sink still measures as tall as it is.
/// </summary>
internal sealed class SankeyKind : IChartKind, IDescribedKind
{
    /// <inheritdoc />
    public bool UsesAxes => false;

    /// <inheritdoc />
    public bool LegendByCategory => false;

    /// <inheritdoc />
    public string Name => "sankey";

    /// <inheritdoc />
    public bool FillsPlot => true;

    /// <inheritdoc />
    public bool ShowsLegend => false;

    /// <inheritdoc />
    public (double Min, double Max) ValueRange(Chart chart) => (0d, 1d);

    /// <inheritdoc />
    public void Draw(ChartContext context)
    {
        var (names, flows, layer) = Graph(context.Chart);
        if (flows.Count == 0)
        {
            return;
        }
        var area = context.Plot;
        var theme = context.Theme;
        var labelSize = theme.FontSize;

        var outgoing = new double[names.Count];
        var incoming = new double[names.Count];
        foreach (var flow in flows)
        {
            outgoing[flow.From] += flow.Value;
            incoming[flow.To] += flow.Value;
        }
        var nodeHeights = new double[names.Count];
        // Graph returns a one-element layer array when there are no nodes, so Max always has
        // something to read.
        var layerCount = layer.Max() + 1;
        var groups = new List<int>[layerCount];
        for (var node = 0; node < names.Count; node++)
        {
            // Each node is as tall as the larger of its inflow and outflow, so both ribbon stacks
            // fit inside it.
            nodeHeights[node] = Math.Max(outgoing[node], incoming[node]);
            (groups[layer[node]] ??= []).Add(node);
        }
        // The box width is 2.5% of the plot width, held between 3 and 12. For example, a 400-wide
        // plot gives 10.
        var nodeWidth = Math.Clamp(area.Width * 0.025, 3d, 12d);
        var gap = Math.Max(2, labelSize * .6);

        // The fullest column sets the scale: it fills the plot height with its gaps, the others are centred.
        var scale = double.PositiveInfinity;
        foreach (var group in groups.Select(g => g ?? new List<int>()))
        {
            var total = 0d;
            foreach (var node in group)
            {
                total += nodeHeights[node];
            }
            if (total > 0)
            {
                // Height 300 with 3 nodes and a gap of 6 leaves 288; for a total flow of 144 that
                // is 2 per unit. The smallest scale over all columns wins.
                scale = Math.Min(scale, Math.Max(0, area.Height - (gap * (group.Count - 1))) / total);
            }
        }
        // There is no usable scale when every node total is zero or the gaps take up the whole
        // height.
        if (!double.IsFinite(scale) || scale <= 0)
        {
            return;
        }

        var left = new double[names.Count];
        var top = new double[names.Count];
        foreach (var group in groups.Select(g => g ?? new List<int>()))
        {
            var used = group.Sum(i => nodeHeights[i] * scale) + (gap * (group.Count - 1));
            // Starts the column so its boxes and gaps are centred vertically.
            var position = area.Top - ((area.Height - used) / 2);
            foreach (var node in group)
            {
                // Columns are spread so the last box ends at the right edge; a single column sits
                // at the left, which also avoids dividing by zero.
                left[node] = layerCount == 1 ? area.Left : area.Left + (layer[node] * (area.Width - nodeWidth) / (layerCount - 1));
                top[node] = position;
                position -= (nodeHeights[node] * scale) + gap;
            }
        }

        var usedOut = new double[names.Count];
        var usedIn = new double[names.Count];

        // A node's outgoing flows stack from its top, forward flows first, in the order their targets stand.
        foreach (var flow in flows.OrderBy(l => l.From).ThenBy(l => l.Back).ThenBy(l => top[l.To] * -1).ThenBy(l => l.To))
        {
            // The outflows sum to at most the node's scaled height, so the stack stays inside the
            // box.
            flow.Y0 = top[flow.From] - usedOut[flow.From];
            usedOut[flow.From] += flow.Value * scale;
        }

        // Targets receive from the top down, forward flows first, in the order their sources stand.
        foreach (var flow in flows.OrderBy(l => l.To).ThenBy(l => l.Back).ThenBy(l => top[l.From] * -1).ThenBy(l => l.From))
        {
            flow.Y1 = top[flow.To] - usedIn[flow.To];
            usedIn[flow.To] += flow.Value * scale;
        }

        // A backward flow loops below the nodes; a forward flow is a band between two cubic curves that leave
        // one node and arrive at the next horizontally.
        var detour = Math.Max(nodeWidth * 2, labelSize * 2);
        var canvas = context.Canvas;
        foreach (var flow in flows)
        {
            var height = flow.Value * scale;
            var from = left[flow.From] + nodeWidth;
            var to = left[flow.To];
            // The ribbon takes its source's colour. The indexes match the box colours, and 0.4
            // opacity lets overlapping ribbons show through.
            canvas.SaveState().SetOpacity(.4).SetFillColor(theme.ColorAt(flow.From));
            if (flow.Back)
            {
                // The loop leaves the source's right side, turns down below both ends, runs back
                // and turns up into the target's left side.
                double outRight = from + detour, inLeft = to - detour;
                // The loop runs two ribbon heights plus a gap below the lower end, but never below
                // the plot.
                var cornerY = Math.Max(area.Bottom, Math.Min(flow.Y0, flow.Y1) - (height * 2) - gap);
                // The outer edge is traced forward and the inner edge back, inset by the ribbon
                // height, so the closed path fills as a band.
                canvas.MoveTo(from, flow.Y0).CurveTo(outRight, flow.Y0, outRight, cornerY, from, cornerY).LineTo(to, cornerY)
                    .CurveTo(inLeft, cornerY, inLeft, flow.Y1, to, flow.Y1).LineTo(to, flow.Y1 - height)
                    .CurveTo(inLeft + height, flow.Y1 - height, inLeft + height, cornerY + height, to, cornerY + height)
                    .LineTo(from, cornerY + height).CurveTo(outRight - height, cornerY + height, outRight - height, flow.Y0 - height, from, flow.Y0 - height);
            }
            else
            { // Control points halfway between the columns make the ribbon leave and arrive horizontally.
                var mid = (from + to) / 2;
                canvas.MoveTo(from, flow.Y0).CurveTo(mid, flow.Y0, mid, flow.Y1, to, flow.Y1).LineTo(to, flow.Y1 - height)
                    .CurveTo(mid, flow.Y1 - height, mid, flow.Y0 - height, from, flow.Y0 - height);
            }
            canvas.ClosePath().Fill().RestoreState();
        }

        // The boxes; the last column's names stand left of their box, every other column's right of it.
        for (var i = 0; i < names.Count; i++)
        {
            var h = nodeHeights[i] * scale;
            // A 0.5 minimum height keeps nodes with tiny flows visible.
            canvas.SaveState().SetFillColor(theme.ColorAt(i)).Rectangle(left[i], top[i] - h, nodeWidth, Math.Max(h, .5)).Fill().RestoreState();
            // With one column, names go on the right like any other column.
            var last = layer[i] == layerCount - 1 && layerCount > 1;
            var name = names[i];
            var nameTop = top[i] - (h / 2) - (labelSize * .35);
            if (last)
            {
                context.Text(name, left[i] - (theme.Spacing / 2), nameTop, ChartTextAnchor.End, labelSize);
            }
            else
            {
                context.Text(name, left[i] + nodeWidth + (theme.Spacing / 2), nameTop, ChartTextAnchor.Start, labelSize);
            }
        }
    }

    /// <inheritdoc />
    public void Describe(Chart chart, ChartTheme theme, StringBuilder text)
    {
        var (names, flows, _) = Graph(chart);
        // Continues a sentence already in the builder, hence the leading space and lowercase
        // start.
        text.Append(CultureInfo.InvariantCulture, $" of {flows.Count} flows between {names.Count} nodes.");
        if (flows.Count > 0)
        {
            text.Append(' ').Append(string.Join(", ", flows.Select(l => $"{names[l.From]} to {names[l.To]} {chart.ValueAxis.Label(l.Value, theme)}"))).Append('.');
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<IReadOnlyList<string>> Table(Chart chart, ChartTheme theme)
    {
        var (names, flows, _) = Graph(chart);
        var rows = new List<IReadOnlyList<string>> { new[] { "From", "To", chart.ValueAxis.Title ?? "Value" } };
        rows.AddRange(flows.Select(l => (IReadOnlyList<string>)new[] { names[l.From], names[l.To], chart.ValueAxis.Label(l.Value, theme) }));
        return rows;
    }

    private static (List<string> Names, List<Flow> Flows, int[] Layer) Graph(Chart chart)
    {
        // Ordinal comparison makes names that differ only in case separate nodes.
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        var names = new List<string>();
        var flows = new List<Flow>();
        // Indexes follow first appearance among kept links, and the same indexes pick node
        // colours.
        int Intern(string name)
        {
            if (!index.TryGetValue(name, out var found))
            {
                found = names.Count;
                names.Add(name);
                index[name] = found;
            }
            return found;
        }
        foreach (var link in chart.Links)
        {
            // Zero or non-finite flows and self-loops are skipped; a flow to itself is no flow.
            if (double.IsFinite(link.Value) && link.Value > 0 && !string.Equals(link.From, link.To, StringComparison.Ordinal))
            {
                flows.Add(new Flow(Intern(link.From), Intern(link.To), link.Value));
            }
        }
        var count = names.Count;
        var outgoing = new List<Flow>?[count];
        var hasIncoming = new bool[count];
        foreach (var flow in flows)
        {
            (outgoing[flow.From] ??= []).Add(flow);
            hasIncoming[flow.To] = true;
        }

        // Iterative depth-first walk with three-state colouring: a flow into a node still on the path closes a cycle
        // and is marked back; reverse postorder then gives each node its longest forward path from a source.
        var state = new byte[count];
        var postorder = new List<int>(count);
        var stack = new Stack<(int Node, int Flow)>();
        // Sources go first so layers start from them. The full range follows so nodes reachable
        // only through cycles are still visited.
        foreach (var node in System.Linq.Enumerable.Range(0, count).Where(i => !hasIncoming[i]).Concat(System.Linq.Enumerable.Range(0, count)))
        {
            if (state[node] != 0)
            {
                continue;
            }
            state[node] = 1;
            stack.Push((node, 0));
            // Each frame holds a node and its next flow index. The node is pushed again before its
            // child, so the stack is always the current path, and those are the nodes in state 1.
            while (stack.TryPop(out var frame))
            {
                var out_ = outgoing[frame.Node];
                if (out_ is not null && frame.Flow < out_.Count)
                {
                    stack.Push((frame.Node, frame.Flow + 1));
                    var flow = out_[frame.Flow];
                    // A target in state 2 is finished; reaching it closes no cycle, so nothing is
                    // marked.
                    if (state[flow.To] == 1)
                    {
                        flow.Back = true;
                    }
                    else if (state[flow.To] == 0)
                    {
                        state[flow.To] = 1;
                        stack.Push((flow.To, 0));
                    }
                }
                else
                {
                    state[frame.Node] = 2;
                    postorder.Add(frame.Node);
                }
            }
        }
        var layer = new int[count];
        // Reverse postorder is a topological order of the forward flows, so a node's layer is
        // final before its targets are raised from it.
        for (var i = postorder.Count - 1; i >= 0; i--)
        {
            var node = postorder[i];
            foreach (var flow in outgoing[node] ?? [])
            {
                // Back flows are ignored, so cycles cannot raise layers without end.
                if (!flow.Back && layer[flow.To] < layer[node] + 1)
                {
                    layer[flow.To] = layer[node] + 1;
                }
            }
        }
        // Draw and Columns take layer.Max(), which would throw on an empty array.
        return (names, flows, count == 0 ? new int[1] : layer);
    }

    /// <summary>Layer (column) of each named node, as the renderer places them.</summary>
    internal static IReadOnlyDictionary<string, int> Columns(Chart chart)
    {
        var (names, _, layer) = Graph(chart);
        return names.Select((name, i) => (name, i)).ToDictionary(p => p.name, p => layer[p.i], StringComparer.Ordinal);
    }

    /// <summary>A flow between two node indexes, with where its ribbon leaves the source and enters the target.</summary>
    private sealed class Flow(int from, int to, double value)
    {
        public int From { get; } = from;

        public int To { get; } = to;

        public double Value { get; } = value;

        /// <summary>Gets or sets a value indicating whether this flow closes a cycle.</summary>
        public bool Back { get; set; }

        /// <summary>Gets or sets the ribbon's top where it leaves the source.</summary>
        public double Y0 { get; set; }

        /// <summary>Gets or sets the ribbon's top where it enters the target.</summary>
        public double Y1 { get; set; }
    }
}
