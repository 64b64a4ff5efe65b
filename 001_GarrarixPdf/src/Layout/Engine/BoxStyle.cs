using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Resolved backdrop paint & reserved room — a filled, stroked, rounded box behind (stroked, at least).</summary>
internal sealed record BoxStyle(
    Insets Padding, PdfColor? Fill, PdfColor? Stroke = null, double StrokeWidth = 0, double Radius = 0)
{
    /// <summary>The all-default style: no paint, no sides, no corners.</summary>
    public static BoxStyle None { get; } = new(default, null, null, 0, 0);

    /// <summary>
    /// Padding, a radius or corners alone give no paint. Any fill, stroke, per-side border,
    /// background brush, picture or layer list does.
    /// </summary>
    public bool HasPaint => Fill is not null || Stroke is not null
                          || Borders is not null || Background is not null
                          || Picture is not null || Layers is not null;

    /// <summary>The background gradient/pattern to paint across the reserved box.</summary>
    public PdfBrush? Background { get; init; }

    /// <summary>The resolved background picture to tile behind the box.</summary>
    public BoxPicture? Picture { get; init; }

    /// <summary>The decorative overlay image layers stacked above the base picture, bottom first.</summary>
    public IReadOnlyList<BoxLayer>? Layers { get; init; }

    /// <summary>Adjusted sides, if the paint draws them independently.</summary>
    public (SideBorder Top, SideBorder Right, SideBorder Bottom, SideBorder Left)? Borders { get; init; }

    /// <summary>Adjusted corners, if the paint draws them independently.</summary>
    public PdfCornerRadii? Corners { get; init; }

    /// <summary>The paint's outline style.</summary>
    public BorderStyle BorderStyle { get; init; }

    /// <summary><c>True</c> when drawing this border changes how the background is painted.</summary>
    public static bool IsShaded(BorderStyle style) => style is >= BorderStyle.Gradient and <= BorderStyle.Advanced;

    /// <summary>How much room the box asks back off the content rectangle: padding plus
    /// the paint's stroke, per side — header, footer and frame math shows the room (#103).
    /// Folds the per-side widths when the paint draws sides.</summary>
    public Insets Insets => Borders is { } b
        ? new Insets(
            Padding.Top + b.Top.Width, Padding.Right + b.Right.Width,
            Padding.Bottom + b.Bottom.Width, Padding.Left + b.Left.Width)
        : Padding.Grow(Stroke is null ? 0 : StrokeWidth);

    /// <summary>The paint's resolved corner radii.</summary>
    public PdfCornerRadii Radii => Corners ?? new PdfCornerRadii(Radius);

    public static BoxStyle From(
        StyleProps props, double width = 0, double fontSize = 0)
    {
        // A picture with no image, no drawing and no layers (null or empty) counts as absent, so
        // on its own it does not keep the request from being bare.
        bool bare =
            !props.HasPadding && props.Fill is null && props.Background is null &&
            props.Picture is null or { Image: null, Drawing: null, Layers: null or { Count: 0 } };
        // A stroke, radius, corner set or per-side stroke still builds a style, even when there is
        // no padding or fill.
        if (!bare || props.Stroke is not null || props.Radius is not null
            || props.Corners is not null || props.HasStrokeSides)
        {
            // The stroke width falls back to 0.5 only when a stroke colour is set. With no stroke
            // it is 0, whatever width was asked for.
            return new(
                props.PaddingSides(width, fontSize),
                props.Fill,
                props.Stroke,
                props.Stroke is null ? 0 : props.StrokeWidth ?? 0.5,
                props.Radius ?? 0)
            {
                Corners = props.Corners,
                BorderStyle = props.BorderStyle ?? default,
                // A bare side falls back to the paint's uniform stroke; each side keeps its
                // own style — the row-frame electron dashes only its RIGHT margin. Built
                // only when a side is set, so the rectangle paints bit-identically (#127).
                Borders = props.HasStrokeSides ? SideBorders(props) : null,
                Background = props.Background,
                Picture = props.Picture?.Resolve(),
                // The overlay layers ride the same reservation as the base image (#116).
                Layers = props.Picture?.ResolveLayers(),
            };
        }

        // Every bare request shares the one None instance: no paint, default padding, zero radius.
        return None;
    }

    /// Each side draws on its own; unset ones fall back to the paint's uniform stroke.
    /// Radius stays uniform, so tight corners still close.
    private static (SideBorder Top, SideBorder Right, SideBorder Bottom, SideBorder Left)
        SideBorders(StyleProps props)
    {
        // Each side's UNSET fields fall back to the paint's uniform border.
        var uniform = props.Stroke is { } color
            ? new SideBorder(props.StrokeWidth ?? 0.5, color)
            : default;
        // Without side styles, every side gets the default style.
        var styles = props.SideStyles ?? default;
        // A side left unset takes the uniform stroke, or the default border when no stroke colour
        // is set.
        var top = props.StrokeTop ?? uniform;
        // The style always comes from SideStyles, overwriting any style an explicitly set side
        // carried.
        top = top with { Style = styles.Top };
        var right = props.StrokeRight ?? uniform;
        right = right with { Style = styles.Right };
        var bottom = props.StrokeBottom ?? uniform;
        bottom = bottom with { Style = styles.Bottom };
        var left = props.StrokeLeft ?? uniform;
        left = left with { Style = styles.Left };
        return (top, right, bottom, left);
    }
}
