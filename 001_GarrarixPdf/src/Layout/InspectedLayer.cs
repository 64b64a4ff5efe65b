namespace Garrarix.Pdf.Layout;

/// <summary>The layer of a page an inspected item was drawn in.</summary>
public enum InspectedLayer
{
    /// <summary>Body.</summary>
    Body,
    /// <summary>Background.</summary>
    Background,
    /// <summary>Foreground.</summary>
    Foreground,
    /// <summary>Decoration.</summary>
    Decoration,
    /// <summary>Placed.</summary>
    Placed,
}
