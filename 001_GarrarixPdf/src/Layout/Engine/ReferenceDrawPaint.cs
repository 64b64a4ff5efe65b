using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

// A caller-supplied drawing as a paintable unit. The draw is bracketed in a
// `SaveState`, and it must leave the canvas balanced: no extra graphics
// state, text object, open path or marked content.
internal sealed class ReferenceDrawPaint : Drawn
{
    public string Name => name;

    public ReferenceDrawPaint(System.Action<PdfCanvas> draw, string name)
    {
        this.draw = draw;
        this.name = name;
    }

    public override void Draw(RenderContext context)
    {
        var canvas = context.Canvas;
        // Depths are read before the bracket's own SaveState, so a balanced draw leaves exactly
        // one extra level.
        var savedStateDepth = canvas.SavedStateDepth;
        var markedContentDepth = canvas.MarkedContentDepth;
        canvas.SaveState();
        draw(canvas);
        if (canvas.SavedStateDepth != savedStateDepth + 1
            || canvas.IsInTextObject
            || canvas.HasOpenPath
            || canvas.MarkedContentDepth != markedContentDepth)
            throw new System.InvalidOperationException(
                name + " left the canvas unbalanced: every SaveState needs a RestoreState, and text objects, paths and marked content must be closed before the drawing returns.");

        // The check runs before this restore so the bracket's level is counted; the restore keeps
        // the drawing's state changes out of later units.
        canvas.RestoreState();
    }

    readonly System.Action<PdfCanvas> draw;
    readonly string name;
}
