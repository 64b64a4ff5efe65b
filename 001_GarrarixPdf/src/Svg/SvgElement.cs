/*
 * Adapts an SvgDocument to the layout engine. Box turns the requested or intrinsic size into a box
 * no wider than the available width, and Fit then shrinks that box to a height limit. Measure,
 * MeasureShrunk and Draw are all built on these two. Styled returns a copy that carries a text
 * style, from which Draw builds a text face when the draw context is an ElementDrawContext.
 */
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Svg;

// A vector drawing as layout content: it occupies its intrinsic size, scaled down to the
// available width when it is wider. A drawing cannot split.
internal sealed class SvgElement : IShrinkableElement, IStyledElement
{
    private readonly SvgDocument _svg;
    private readonly double? _width;
    private readonly double? _height;
    private readonly Align? _align;
    /// <summary>
    /// When set, it supplies the width and height for each available width and replaces _width and
    /// _height.
    /// </summary>
    private readonly Func<double, (double? Width, double? Height)>? _sizeOf;
    /// <summary>
    /// Set only on the copy that Styled returns; when it is null the drawing renders without a
    /// face.
    /// </summary>
    private TextStyle? _style;

    public SvgElement(SvgDocument svg, double? width, double? height, Align? align,
        Func<double, (double? Width, double? Height)>? sizeOf = null)
    {
        _svg = svg;
        _width = width;
        _height = height;
        _align = align;
        _sizeOf = sizeOf;
    }

    public IElement Styled(TextStyle style)
    {
        var plain = LayoutSvgFace.Plain(style);
        var face = new LayoutSvgFace(plain, null);
        foreach (var run in _svg.TextRuns()) face.Width(run.Text, run.Style);
        return new SvgElement(_svg, _width, _height, _align, _sizeOf) { _style = plain };
    }

    public SpacePlan Measure(Size available)
    {
        var (width, height) = Box(available.Width);
        // Box already caps the width, so only a zero width or a height that does not fit wraps the
        // drawing to the next area.
        if (width <= 0 || height > available.Height) return SpacePlan.Wrap();
        return SpacePlan.Full(width, height);
    }

    // Scaled down into the remaining height, keeping the aspect ratio.
    public SpacePlan MeasureShrunk(Size available)
    {
        var (width, height) = Fit(Box(available.Width), available.Height);
        return width <= 0 || height <= 0 ? SpacePlan.Wrap() : SpacePlan.Full(width, height);
    }

    public void Draw(IDrawContext context, Size size)
    {
        // With y = size.Height - height the drawing fills the band that ends at size.Height, since
        // SvgDocument.Draw fills y..y+height.
        var dimensions = Fit(Box(size.Width), size.Height);
        var x = _align switch
        {
            Align.Center => (size.Width - dimensions.Width) / 2,
            Align.Right => size.Width - dimensions.Width,
            _ => 0d,
        };
        var styled = _style;
        LayoutSvgFace? face = styled is not null && context is ElementDrawContext chained
            ? new LayoutSvgFace(styled, chained.Render)
            : null;
        _svg.Draw(context.Canvas, x, size.Height - dimensions.Height, dimensions.Width,
            dimensions.Height, face);
    }

    public override string ToString() => "Svg";

    // Scaled down to the available height keeping the aspect ratio; never scaled up.
    private static (double Width, double Height) Fit((double Width, double Height) box, double height)
    {
        // The negated comparisons also return the box unchanged when either value is NaN, and the
        // 1e-6 tolerance skips rescaling for rounding noise. A 300x400 box fitted to height 200
        // becomes 150x200.
        if (!(box.Height > height + 1e-6) || !(height > 0)) return box;
        return (box.Width * height / box.Height, height);
    }

    private (double Width, double Height) Box(double available)
    {
        var aspect = _svg.Height / _svg.Width;
        (double? Width, double? Height) specified = _sizeOf is not null ? _sizeOf(available) : (_width, _height);
        // For an intrinsic 200x100 drawing (aspect 0.5), a width of 300 alone gives 300x150; with
        // 240 available, the cap below turns that into 240x120.
        var (width, height) = (specified.Width, specified.Height) switch
        {
            ({ } w, { } h) => (w, h),
            ({ } w, null) => (w, w * aspect),
            (null, { } h) => (h / aspect, h),
            _ => (_svg.Width, _svg.Height),
        };
        if (width > available)
        {
            height *= available / width;
            width = available;
        }
        return (width, height);
    }
}
