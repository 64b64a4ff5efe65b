namespace Garrarix.Pdf.Charts;

/// <summary>The shape a series' points are marked with.</summary>
public enum MarkerShape
{
    /// <summary>No marker.</summary>
    None,
    /// <summary>A disc.</summary>
    Circle,
    /// <summary>A square.</summary>
    Square,
    /// <summary>A diamond.</summary>
    Diamond,
    /// <summary>A triangle pointing up.</summary>
    Triangle,
    /// <summary>The same as <see cref="Triangle"/>.</summary>
    TriangleUp = Triangle,
    /// <summary>A triangle pointing down.</summary>
    TriangleDown,
    /// <summary>A diagonal cross.</summary>
    Cross,
    /// <summary>An upright cross.</summary>
    Plus,
}
