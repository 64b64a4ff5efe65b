using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Svg;

// SVG vector content of the layout stream and as a page background.
public static class SvgContent
{
    // An inline drawing. A missing dimension preserves the aspect ratio; with none left
    // the drawing keeps its intrinsic size, capped to the available width by the layout.
    public static IContent Svg(this IContent content, SvgDocument svg, double? width = null,
        double? height = null, Align? align = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(svg);
        // Sizes are validated here, so a bad width or height throws at this call rather than
        // during layout.
        return content.Add(new SvgElement(svg,
            width is { } w ? SvgDocument.Positive(w, nameof(width)) : null,
            height is { } h ? SvgDocument.Positive(h, nameof(height)) : null,
            align));
    }

    /// <summary>
    /// Parses with the default limits; pass an SvgDocument parsed with other SvgOptions to change
    /// them.
    /// </summary>
    public static IContent Svg(this IContent content, string markup, double? width = null,
        double? height = null, Align? align = null) => content.Svg(SvgDocument.Parse(markup), width, height, align);

    // A drawing at its intrinsic size, capped to the width of the column it is measured in.
    internal static IElement CappedSvg(SvgDocument svg) => new SvgElement(svg, null, null, null);

    // A drawing kept at the given size, taller than the maximum height that would have fitted it.
    internal static IElement RunningSvgDraws(SvgDocument svg, double width, double height) =>
        new SvgElement(svg, width, height, null);

    // A page background.
    public static ILayer Svg(this ILayer layer, SvgDocument svg, Fit fit = Fit.Cover,
        Anchor align = Anchor.Center, BackgroundArea area = BackgroundArea.Sheet, double bleed = 0,
        double opacity = 1, PdfBlendMode? blend = null, Func<PageInfo, bool>? when = null,
        Visibility visibility = Visibility.Always, LayerArtifact? artifact = null,
        string? contentLayer = null)
    {
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentNullException.ThrowIfNull(svg);
        // Only layers of a composed document are accepted; any other layer is rejected
        // immediately.
        if (layer is not Garrarix.Pdf.Layout.Engine.LayerBuilder builder)
            throw new ArgumentException("The layer is not one of a composed document; draw the SVG with Canvas and DrawSvg instead.", nameof(layer));

        // The drawing's intrinsic size in points is handed to the layer, which fits it into the
        // chosen area.
        return builder.Drawing(nameof(Svg), svg.Draw, svg.Width, svg.Height, fit, align, area,
            bleed, opacity, blend, when, visibility, artifact, contentLayer);
    }

    // A direct canvas draw, outside any document, into the point rectangle (x, y)..(width, height).
    public static PdfCanvas DrawSvg(this PdfCanvas canvas, SvgDocument svg, double x, double y,
        double width, double height)
    {
        // A null canvas is rejected inside Draw.
        ArgumentNullException.ThrowIfNull(svg);
        svg.Draw(canvas, x, y, width, height);
        return canvas;
    }
}
