namespace Garrarix.Pdf.Charts;

/// <summary>How an XY chart shows its points.</summary>
internal enum XYMode
{
    /// <summary>A marker per point.</summary>
    Points,
    /// <summary>The points joined by a line.</summary>
    Line,
    /// <summary>A disc per point, its area by the point's size.</summary>
    Bubble,
}
