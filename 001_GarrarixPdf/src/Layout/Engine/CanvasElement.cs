using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>The element an <c>Element.Custom</c> builds: a block of a fixed height that draws
/// through the callback the application keeps, and nothing else. It takes the whole width it is
/// offered, and moves on when the space left is lower than its height.</summary>
internal sealed class CanvasElement : IElement
{
    private readonly double _height;
    private readonly Action<PdfCanvas, Size> _draw;

    public CanvasElement(double height, Action<PdfCanvas, Size> draw)
    {
        _height = height;
        _draw = draw;
    }

    /// <summary>
    /// The 1e-6 allowance keeps rounding in the space left from moving a block that fits, so
    /// 99.9999999 left still holds a height of 100.
    /// </summary>
    public SpacePlan Measure(Size available)
        => available.Height + 1e-6 < _height ? SpacePlan.Wrap() : SpacePlan.Full(available.Width, _height);

    public void Draw(IDrawContext context, Size size) => _draw(context.Canvas, size);
}
