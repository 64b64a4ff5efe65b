using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Draws one watermark: translucent text centred on the page by its cap height, rotated about its middle.</summary>
/// <param name="item">The watermark.</param>
/// <param name="page">The page it sits on.</param>
/// <param name="line">The text composed once.</param>
/// <param name="capHeight">The cap height at the size, in points.</param>
internal sealed class WatermarkPaint(WatermarkLayerItem item, PageSize page, ComposedLine line, double capHeight) : Drawn
{
    /// <summary>Builds a watermark paint from the page and the base text style.</summary>
    /// <param name="item">The watermark.</param>
    /// <param name="page">The page it sits on.</param>
    /// <param name="root">The document's base style.</param>
    /// <returns>The paint.</returns>
    public static WatermarkPaint Create(WatermarkLayerItem item, PageSize page, TextStyle root)
    {
        // Overrides the base style's decoration, rise, spacing and features, so body-text settings
        // cannot shift, widen or underline the watermark.
        var style = root with
        {
            Size = item.Size, Bold = true, Italic = false, Color = item.Color,
            LineHeight = 1, Underline = false, Strike = false, Rise = 0, LetterSpacing = 0, Features = ""
        };
        var line = Typesetter.Line(item.Text, style);
        // The cap height comes from the first run's embedded face when it has one, otherwise from
        // the typesetter for the style.
        var face = line.Runs.Count > 0 ? line.Runs[0]?.Embedded?.CapHeight : null;
        // The value is in thousandths of the size. For example, 700 at size 48 gives 33.6 points.
        var cap = (face ?? Typesetter.CapHeight(style)) * item.Size / 1000.0;
        return new WatermarkPaint(item, page, line, cap);
    }

    /// <inheritdoc />
    public override void Draw(RenderContext context)
    {
        context.Canvas
            .SaveState()
            .SetExtGState(context.Renderer.Opacity(item.Opacity))
            .SetFillColor(item.Color)
            .Transform(PdfMatrix.Rotation(item.Rotate) * PdfMatrix.Translation(page.Width / 2, page.Height / 2));
        // Offsetting by half the width and half the cap height puts the middle of the capitals on
        // the pivot. The line height plays no part.
        TextLine.DrawAt(context, line, -line.Width / 2, -capHeight / 2);
        context.Canvas.RestoreState();
    }
}
