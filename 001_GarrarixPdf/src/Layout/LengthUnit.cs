namespace Garrarix.Pdf.Layout;

/// <summary>The unit of a length.</summary>
public enum LengthUnit
{
    /// <summary>Points.</summary>
    Points,
    /// <summary>Percent.</summary>
    Percent,
    /// <summary>Em.</summary>
    Em,
    /// <summary>The same as <see cref="Points"/>.</summary>
    Point = Points,
}
