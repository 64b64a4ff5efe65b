namespace Garrarix.Pdf.Layout;

/// <summary>One side of a box.</summary>
public enum BoxSide
{
    /// <summary>Top.</summary>
    Top,
    /// <summary>Right.</summary>
    Right,
    /// <summary>Bottom.</summary>
    Bottom,
    /// <summary>Left.</summary>
    Left,
}
