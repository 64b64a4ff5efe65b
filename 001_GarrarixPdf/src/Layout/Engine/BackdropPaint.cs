using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// A <see cref="BackdropNode"/> on the page. It draws an effect behind the text lines of its group,
/// inside a saved graphics state. The effect is a shadow: an offset copy, filled and stroked
/// (<c>Tr 2</c>). It can also be an outline: a stroked copy (<c>Tr 1</c>). Or it is a rounded plate
/// behind the text. The colour contrasts with the text unless the node sets its own.
/// </summary>
/// <param name="bounds">The block's own rectangle.</param>
/// <param name="node">The node that carries the colour, opacity and geometry.</param>
/// <param name="content">The group whose text lines it restates.</param>
internal sealed class BackdropPaint(Rect bounds, BackdropNode node, Group content) : Drawn
{
    /// <summary>Number of layers the plate's fade is built from.</summary>
    private const int BoxSteps = 4;

    private readonly BackdropNode _node = node;
    private readonly Group _content = content;

    /// <inheritdoc />
    public Rect Bounds { get; } = bounds;

    /// <summary>The effect actually drawn — the node's own, or what <see cref="Backdrops.Choose"/> found.</summary>
    public TextBackdrop? Chosen { get; private set; }

    /// <inheritdoc />
    public override void Draw(RenderContext context)
    {
        var lines = new List<TextLine>();
        Collect(_content.Items, _content.Dx, _content.Dy, lines);
        // The first run of the first line stands for the whole text's colour. With no text, black
        // is assumed.
        var textColor = lines.Count > 0 && lines[0].Runs.Count > 0 ? lines[0].Runs[0].Color : DeviceGray.Black;
        Span<double> components = stackalloc double[textColor.ComponentCount];
        textColor.CopyTo(components);
        var luminance = Backdrops.Luminance(components);
        var area = TextArea(lines);
        // Only Auto measures the ground. Any other kind the node sets is drawn as it stands, even
        // over a ground it suits poorly.
        var kind = _node.Kind is TextBackdrop.Auto ? Backdrops.Choose(Backdrops.Sample(context, area), luminance) : _node.Kind;
        Chosen = kind;
        // A plate can still be drawn with no text, over the block's own rectangle. Shadow and
        // outline restate text lines, so without lines nothing is drawn.
        if (kind is TextBackdrop.None || (lines.Count is 0 && kind is not TextBackdrop.Box))
        {
            return;
        }

        var color = _node.Color ?? Backdrops.Against(luminance);
        var canvas = context.Canvas;
        // Opacity, rendering mode, stroke colour, line width and join change below, and
        // RestoreState undoes them so the text drawn after this is unaffected.
        canvas.SaveState();

        switch (kind)
        {
            case TextBackdrop.Box:
                // With text, the plate is the text's own extent grown by the padding and kept
                // inside the block. Without text, it covers the whole block.
                DrawBox(context, lines.Count > 0 ? Inflate(area, _node.Padding) : Bounds, color);
                break;
            case TextBackdrop.Outline:
                // The type stroked, not filled, on its own position.
                canvas.SetTextRenderingMode(PdfTextRenderingMode.Stroke).SetStrokeColor(color).SetLineJoin(PdfLineJoin.Round);
                foreach (var line in lines)
                {
                    // The stroke is 16% of the type size, never under 0.5. For example, size 10
                    // gives 1.6, and size 2 gives 0.5 rather than 0.32.
                    canvas.SetLineWidth(Math.Max(0.5, line.Size * 0.16));
                    Copy(line, color, 0).Draw(context);
                }
                break;
            default:
                canvas.SetOpacity(_node.Opacity).SetTextRenderingMode(PdfTextRenderingMode.FillStroke).SetStrokeColor(color).SetLineJoin(PdfLineJoin.Round);
                foreach (var line in lines)
                {
                    // The stroke is 5% of the size, at least 0.25. The copy is shifted by 6% of
                    // the size, at least 0.75. At size 12 that gives a 0.6 stroke and a 0.75
                    // shift, since 0.72 falls below the floor.
                    canvas.SetLineWidth(Math.Max(0.25, line.Size * 0.05));
                    Copy(line, color, Math.Max(0.75, line.Size * 0.06)).Draw(context);
                }
                break;
        }
        canvas.RestoreState();
    }

    /// <summary>The rectangle the text actually occupies, or the block's own when there is no text.</summary>
    private Rect TextArea(List<TextLine> lines)
    {
        Rect? area = null;
        foreach (var line in lines)
        {
            area = DrawnBounds.Union(area, DrawnBounds.TextBounds(line));
        }
        return area ?? Bounds;
    }

    /// <summary>
    /// Grows <paramref name="rect"/> by <paramref name="by"/> a side. The result stays inside the block's
    /// own rectangle and never gets a negative size.
    /// </summary>
    private Rect Inflate(Rect rect, double by)
    {
        var left = Math.Max(Bounds.X, rect.X - by);
        var bottom = Math.Max(Bounds.Y, rect.Y - by);
        var right = Math.Min(Bounds.Right, rect.Right + by);
        var top = Math.Min(Bounds.Bottom, rect.Bottom + by);
        // The clamp to the block can leave left past right or bottom past top when the text lies
        // outside it. Those sizes are held at zero.
        return new(left, bottom, Math.Max(0, right - left), Math.Max(0, top - bottom));
    }

    /// <summary>
    /// A rounded plate with a soft edge. Translucent rounded rectangles are stacked, each inset further
    /// than the one before. Their opacity is chosen so that, where all of them overlap, the plate reaches
    /// the node's opacity. Without padding a single rectangle is drawn.
    /// </summary>
    private void DrawBox(RenderContext context, Rect box, PdfColor color)
    {
        var canvas = context.Canvas;
        var steps = _node.Padding > 0 ? BoxSteps : 1;
        // Each of the n layers gets alpha a with 1 − (1 − a)^n equal to the node's opacity. For
        // example, 0.6 over 4 layers gives about 0.205 each.
        var alpha = 1 - Math.Pow(1 - _node.Opacity, 1.0 / steps);
        canvas.SetOpacity(alpha).SetFillColor(color);
        for (var step = 0; step < steps; step++)
        {
            // Padding 8 over 4 layers gives insets 0, 1, 2 and 3. The innermost layer stays within
            // half the padding.
            var outset = _node.Padding * step / (2 * steps);
            var width = box.Width - 2 * outset;
            var height = box.Height - 2 * outset;
            // Each later layer is smaller still, so once one vanishes the rest would too.
            if (width <= 0 || height <= 0)
            {
                break;
            }
            // The corner shrinks as the inset grows, and it never exceeds half the shorter side.
            var radius = Math.Min(Math.Max(0, _node.Padding - outset), Math.Min(width, height) / 2);
            canvas.RoundedRectangle(box.X + outset, context.Y(box.Y + outset + height), width, height, radius).Fill();
        }
    }

    /// <summary>
    /// A copy of <paramref name="line"/> in another colour, shifted by <paramref name="offset"/> on both
    /// axes. Underline, strike-through and synthetic bold are dropped. <c>ActualText</c> is emptied so
    /// that the copy does not add the text a second time.
    /// </summary>
    private static TextLine Copy(TextLine line, PdfColor color, double offset)
    {
        var runs = new TextRun[line.Runs.Count];
        for (var i = 0; i < runs.Length; i++)
        {
            runs[i] = line.Runs[i] with { Color = color, Underline = false, Strike = false, SyntheticBold = false };
        }
        // A shift of 0 leaves the copy exactly on the text, which is what the outline relies on.
        return new(line.X + offset, line.Baseline + offset, runs, line.Width) { ActualText = string.Empty };
    }

    /// <summary>
    /// Finds the text lines with runs inside <paramref name="items"/>, with the accumulated offset applied.
    /// Only groups that merely translate are descended into. A scaled, rotated, transformed or scene group
    /// is skipped.
    /// </summary>
    private static void Collect(IReadOnlyList<Drawn> items, double dx, double dy, List<TextLine> lines)
    {
        foreach (var item in items)
        {
            switch (item)
            {
                case TextLine line:
                    // Lines with null or empty runs have nothing to restate and are left out.
                    if (line.Runs?.Count > 0)
                    {
                        lines.Add(line.Offset(dx, dy));
                    }
                    break;
                // Any other item, and any group that scales, rotates, transforms or holds a scene,
                // is ignored.
                case Group { Scale: 1, Rotation: 0, Transform: null, Scene: null } group:
                    Collect(group.Items, dx + group.Dx, dy + group.Dy, lines);
                    break;
            }
        }
    }
}
