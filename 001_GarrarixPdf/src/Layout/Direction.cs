namespace Garrarix.Pdf.Layout;

/// <summary>The base writing direction of text.</summary>
public enum Direction
{
    /// <summary>Auto.</summary>
    Auto,
    /// <summary>Left to right.</summary>
    LeftToRight,
    /// <summary>Right to left.</summary>
    RightToLeft,
}
