namespace Garrarix.Pdf.Charts;

/// <summary>How a line joins the points of a series.</summary>
public enum LineShape
{
    /// <summary>Straight segments.</summary>
    Straight,
    /// <summary>A smooth curve through the points.</summary>
    Spline,
    /// <summary>Horizontal and vertical steps.</summary>
    Step,
}
