/*
 * The single-target form of DrawManySpec: one reference, a callback taking a canvas and one layout
 * fragment, and which of the target's fragments to use.
 */
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

internal sealed class DrawSpec : RelativeSpec
{
    public DrawSpec(ElementRef target, Action<PdfCanvas, LayoutFragment> draw,
        TargetFragment fragment, ZOrder zOrder)
    {
        Target = target;
        Draw = draw;
        Fragment = fragment;
        ZOrder = zOrder;
    }

    public ElementRef Target { get; }
    public Action<PdfCanvas, LayoutFragment> Draw { get; }
    public TargetFragment Fragment { get; }
    public ZOrder ZOrder { get; }

    public override string Describe() => $"Draw(after: {Target})";
}
