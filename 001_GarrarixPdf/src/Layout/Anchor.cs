namespace Garrarix.Pdf.Layout;

/// <summary>A point of a box that content is anchored at.</summary>
public enum Anchor
{
    /// <summary>Top left.</summary>
    TopLeft,
    /// <summary>Top center.</summary>
    TopCenter,
    /// <summary>Top right.</summary>
    TopRight,
    /// <summary>Left middle.</summary>
    LeftMiddle,
    /// <summary>Center.</summary>
    Center,
    /// <summary>Right middle.</summary>
    RightMiddle,
    /// <summary>Bottom left.</summary>
    BottomLeft,
    /// <summary>Bottom center.</summary>
    BottomCenter,
    /// <summary>Bottom right.</summary>
    BottomRight,
}
