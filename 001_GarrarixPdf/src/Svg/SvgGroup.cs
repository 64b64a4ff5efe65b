namespace Garrarix.Pdf.Svg;

/// <summary>A group of elements (<c>g</c>, a nested <c>svg</c>, a <c>use</c>), drawn together.</summary>
internal sealed class SvgGroup : SvgNode
{
    /// <summary>The elements of the group, in drawing order.</summary>
    public List<SvgNode> Children { get; } = [];

    /// <summary>The viewport a nested <c>svg</c> clips to: x, y, width and height; otherwise <see langword="null"/>.</summary>
    public (double, double, double, double)? Clip { get; init; }
}
