using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

// A connector line's drawn unit: a path stroked with a pen.
internal sealed class ConnectorPaint : Drawn
{
    private readonly PdfPen pen;

    public ConnectorPaint(PdfPath path, PdfPen pen)
    {
        this.pen = pen;
        Path = path;
    }

    public PdfPath Path { get; }

    /// <summary>
    /// This unit adds no bounds: TryBounds has no case for it.
    /// </summary>
    public override void Draw(RenderContext context) => context.Canvas.StrokePath(Path, pen);
}
