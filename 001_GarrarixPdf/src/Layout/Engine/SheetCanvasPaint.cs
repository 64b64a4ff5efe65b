using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Wraps user drawing inside a canvas state and rejects leaks.
/// Per-part sheet content receives its part, so insert stamps and OMR marks are exact.
/// </summary>
internal sealed class SheetCanvasPaint(Action<PdfCanvas, Size> draw, Size size) : Drawn
{
    public override void Draw(RenderContext context)
    {
        var canvas = context.Canvas;
        // Both depths are read before this paint's own SaveState. After the user draw, the saved
        // depth must be exactly one higher, and any other value means an unpaired SaveState or
        // RestoreState.
        var depth = canvas.SavedStateDepth;
        var marked = canvas.MarkedContentDepth;
        canvas.SaveState();
        if (PartDraw is { } part)
        {
            // A part draw needs the real part, so an unknown part throws here instead of drawing
            // marks with the wrong count.
            if (context.Part == PartPosition.Unknown)
                throw new InvalidOperationException(
                    "An inserter code or OMR marks draw with the number of pages of their part, which a strict streamed layout does not know when it writes the page. Stream without StrictStreaming to keep the pages until the end.");
            part(canvas, size, context.Part!.Value);
        }
        else
            draw(canvas, size);
        // This check runs before RestoreState, which would otherwise hide an extra SaveState left
        // by the draw.
        if (canvas.SavedStateDepth != depth + 1 || canvas.IsInTextObject || canvas.HasOpenPath ||
            canvas.MarkedContentDepth != marked)
            throw new InvalidOperationException(
                "A layer Canvas left the canvas unbalanced: every SaveState needs a RestoreState, and text objects, paths and marked content must be closed.");
        canvas.RestoreState();
    }

    /// <summary>Called with the part the sheet holds, when a part hint needs it.</summary>
    public Action<PdfCanvas, Size, PartPosition>? PartDraw { get; init; }
}
