namespace Garrarix.Pdf.Svg;

/// <summary>A basic shape or path, as its outline.</summary>
internal sealed class SvgShape : SvgNode
{
    /// <summary>The outline.</summary>
    public required SvgPath Path { get; init; }

    /// <summary>Whether markers may be placed on it: paths, lines, polylines and polygons.</summary>
    public bool TakesMarkers { get; init; }
}
