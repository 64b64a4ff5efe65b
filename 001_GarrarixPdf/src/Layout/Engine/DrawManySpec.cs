/*
 * Pairs several target references with a callback that takes a canvas and a list of layout
 * fragments, plus its z-order.
 */
using System.Collections.Generic;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

internal sealed class DrawManySpec : RelativeSpec
{
    public DrawManySpec(IReadOnlyList<ElementRef> targets,
        Action<PdfCanvas, IReadOnlyList<LayoutFragment>> draw, ZOrder zOrder)
    {
        Targets = targets;
        Draw = draw;
        ZOrder = zOrder;
    }

    public IReadOnlyList<ElementRef> Targets { get; }
    public Action<PdfCanvas, IReadOnlyList<LayoutFragment>> Draw { get; }
    public ZOrder ZOrder { get; }

    /// <summary>
    /// The targets are joined with commas, so A and B give Draw(after: [A, B]), and an empty list
    /// gives Draw(after: []).
    /// </summary>
    public override string Describe() =>
        "Draw(after: [" + string.Join(", ", Targets) + "])";
}
