using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Svg;

/// <summary>
/// The shapes of a <c>&lt;clipPath&gt;</c> plus its transform and whether it
/// uses object bounding box units.
/// </summary>
internal sealed class SvgClipPath(PdfMatrix transform, List<SvgNode> children, bool objectBoundingBox)
{
    public PdfMatrix Transform { get; } = transform;
    /// <summary>
    /// This is the list passed in, not a copy; changes to it after construction are seen here.
    /// </summary>
    public List<SvgNode> Children { get; } = children;
    public bool ObjectBoundingBox { get; } = objectBoundingBox;
}
