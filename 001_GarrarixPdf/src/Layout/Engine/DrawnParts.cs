using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>A straight rule of the resolved border.</summary>
internal sealed class RulePaint(
    double x1,
    double y1,
    double x2,
    double y2,
    PdfColor color,
    double width) : Drawn
{
    public BorderStyle Style { get; init; }

    public double X1 { get; } = x1;

    public double Y1 { get; } = y1;

    public double X2 { get; } = x2;

    public double Y2 { get; } = y2;

    public override void Draw(RenderContext context)
    {
        var canvas = context.Canvas;

        // Offsets run along the unit normal of the rule, flipped so that it
        // points the same way whichever direction the rule was given in.
        var x1 = X1;
        // Y is mapped to canvas space before the normal is taken, so offsets point the same way on
        // the page.
        var y1 = context.Y(Y1);
        var x2 = X2;
        var y2 = context.Y(Y2);
        var length = Math.Sqrt(((x2 - x1) * (x2 - x1)) + ((y2 - y1) * (y2 - y1)));
        // A zero-length rule gets a zero normal, so every offset collapses onto the point.
        var normalX = length > 0 ? (y1 - y2) / length : 0;
        var normalY = length > 0 ? (x2 - x1) / length : 0;
        if (normalX < 0 || (normalX == 0 && normalY < 0))
        {
            (normalX, normalY) = (-normalX, -normalY);
        }

        void Line(PdfColor paint, double lineWidth, double offset, double[]? dash, bool round)
        {
            // Each stroke gets its own state so cap and dash never carry over to the next line.
            canvas.SaveState().SetStrokeColor(paint).SetLineWidth(lineWidth);
            if (round)
            {
                canvas.SetLineCap(PdfLineCap.Round);
            }

            if (dash is not null)
            {
                canvas.SetDash(dash, 0);
            }

            canvas.MoveTo(x1 + (normalX * offset), y1 + (normalY * offset))
                .LineTo(x2 + (normalX * offset), y2 + (normalY * offset))
                .Stroke()
                .RestoreState();
        }

        switch (Style)
        {
            case BorderStyle.Dashed:
                // Math.Max keeps the dash lengths above zero when width is zero; width 2 gives 6
                // on, 4 off.
                Line(color, width, 0, [3 * Math.Max(width, 0.1), 2 * Math.Max(width, 0.1)], false);
                break;
            case BorderStyle.Dotted:
                // A zero-length dash with round caps draws one dot per period, so width 1.5 puts
                // dot centres 3 apart.
                Line(color, width, 0, [0, 2 * Math.Max(width, 0.1)], true);
                break;
            case BorderStyle.DoubleLine:
                // Thirds at ±width/3 leave a blank middle third: width 3 strokes 1-wide lines over
                // -1.5..-0.5 and 0.5..1.5.
                Line(color, width / 3, -width / 3, null, false);
                Line(color, width / 3, width / 3, null, false);
                break;
            case BorderStyle.Groove:
            case BorderStyle.Ridge:
            case BorderStyle.Inset:
            case BorderStyle.Outset:
                // Groove and outset put the first shade on the near half of the
                // rule; ridge and inset put the second one there.
                (PdfColor dark, PdfColor light) = BoxPaint.Shades(color);
                (var near, var far) = Style is BorderStyle.Groove or BorderStyle.Outset
                    ? (dark, light)
                    : (light, dark);
                // Two halves at ±width/4 cover exactly the full width with no gap or overlap.
                Line(near, width / 2, -width / 4, null, false);
                Line(far, width / 2, width / 4, null, false);
                break;
            default:
                Line(color, width, 0, null, false);
                break;
        }
    }
}

/// <summary>
/// A document element that draws itself at the size of its bounds.
/// </summary>
/// <remarks>
/// The element draws in a saved state translated to the bottom-left corner of
/// its <see cref="Bounds"/>, and must leave the canvas balanced.
/// </remarks>
internal sealed class ElementPaint(Rect bounds, IElement element, string name) : Drawn
{
    public Rect Bounds { get; } = bounds;

    public IElement Element { get; } = element;

    public string Name { get; } = name;

    public override void Draw(RenderContext context)
    {
        var canvas = context.Canvas;
        // Taken before the SaveState below, so a balanced element leaves depth + 1, the
        // translate's own state.
        var depth = canvas.SavedStateDepth;
        var content = canvas.MarkedContentDepth;
        canvas.SaveState().Translate(Bounds.X, context.Y(Bounds.Bottom));
        Element.Draw(new ElementDrawContext(context) { Tag = Tag }, new Size(Bounds.Width, Bounds.Height));

        // Holding the page in a state after the element is gone is as wrong as
        // closing too many of them: everything drawn on its pages would have
        // been the element's own colours and matrix.
        if (canvas.SavedStateDepth != depth + 1
            || canvas.IsInTextObject
            || canvas.HasOpenPath
            || canvas.MarkedContentDepth != content)
        {
            throw new InvalidOperationException(
                Name
                + " left the canvas unbalanced: every SaveState needs a RestoreState, and text objects, paths and marked content must be closed before Draw returns.");
        }

        // Reached only when balanced, and pops the state saved before Translate.
        canvas.RestoreState();
    }
}
