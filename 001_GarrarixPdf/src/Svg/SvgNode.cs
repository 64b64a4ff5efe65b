using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Svg;

/// <summary>One element of the drawing tree: a group, a shape, a text or an image.</summary>
internal abstract class SvgNode
{
    /// <summary>The element's own transform.</summary>
    public PdfMatrix Transform { get; init; } = PdfMatrix.Identity;

    /// <summary>The element's computed style.</summary>
    public SvgStyle Style { get; init; } = SvgStyle.Initial;

    /// <summary>The id of the clip path the element is clipped by, or <see langword="null"/>.</summary>
    public string? ClipPath { get; init; }

    /// <summary>The id of the mask the element is masked by, or <see langword="null"/>.</summary>
    public string? Mask { get; init; }

    /// <summary>The filter the element is drawn through, or <see langword="null"/>.</summary>
    public SvgFilter? Filter { get; init; }

    /// <summary>In an OpenType SVG document, the glyph the element draws (its id <c>glyphN</c>).</summary>
    public int? GlyphId { get; init; }
}
