/*
 * Places raster images in a layout flow. The Image extension checks its arguments and wraps the
 * frame in an ImageElement passed to IContent.Add. The element works out its box from the image's
 * upright point size and any width or height given, then shrinks that box to the available width.
 * Measure reports whether the box fits the available height, and Draw aligns it horizontally and
 * paints it at y = size.Height - h.
 */
using Garrarix.Pdf.Imaging;

namespace Garrarix.Pdf.Layout;

/// <summary>Raster images in the layout flow.</summary>
public static class ImageContent
{
    public static IContent Image(this IContent content, ImageFrame image,
                                 double? width = null, double? height = null, Align? align = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(image);
        return content.Add(new ImageElement(image, width, height, align));
    }
}

/// <summary>An image drawn upright at its natural size (scaled to fit width), aligned per <see cref="Align"/>.</summary>
internal sealed class ImageElement : IElement
{
    private readonly ImageFrame _image;
    private readonly double? _width, _height;
    private readonly Align? _align;
    private readonly Func<Garrarix.Pdf.Graphics.PdfImageXObject>? _xobject;

    public ImageElement(ImageFrame frame, double? width, double? height, Align? align, Func<Garrarix.Pdf.Graphics.PdfImageXObject>? xobject = null)
    {
        _image = frame; _width = width; _height = height; _align = align; _xobject = xobject;
    }

    public SpacePlan Measure(Size available)
    {
        var (w, h) = Box(available.Width);
        // The image is never cut. A box taller than the available height yields Wrap instead of a
        // partial plan.
        return h <= available.Height ? SpacePlan.Full(w, h) : SpacePlan.Wrap();
    }

    public void Draw(IDrawContext context, Size size)
    {
        var (w, h) = Box(size.Width);
        double x = _align switch
        {
            Align.Center => (size.Width - w) / 2,
            Align.Right => size.Width - w,
            _ => 0
        };
        // Prefer the per-document cached XObject, handed across every appearance; fall back to a
        // one-shot conversion for flows that don't carry one.
        var xo = _xobject?.Invoke() ?? Garrarix.Pdf.Imaging.PdfImages.ToXObject(_image);
        context.Canvas.DrawImageUpright(xo, _image.Orientation.ToUnitMatrix(), x, size.Height - h, w, h);
    }

    public override string ToString() => "Image";

    private (double Width, double Height) Box(double available)
    {
        var (wPt, hPt) = _image.GetUprightSizeInPoints();
        // Aspect is height per width. For example, a 200×100 pt image gives 0.5, so a width of 80
        // alone yields a height of 40.
        double aspect = hPt / wPt;
        double w, h;
        if (_width is { } ow)
        {
            // When both width and height are given they are used as is, so the aspect ratio can
            // change.
            if (_height is { } oh) { w = ow; h = oh; }
            else { w = ow; h = ow * aspect; }
        }
        else if (_height is { } oh2)
        {
            h = oh2; w = h / aspect;
        }
        else { w = wPt; h = hPt; }

        // A box that is too wide shrinks proportionally: 400×200 with 300 available becomes
        // 300×150. An available width of zero or less leaves the box unscaled.
        if (w > available && available > 0)
        {
            h *= available / w;
            w = available;
        }
        return (w, h);
    }
}
