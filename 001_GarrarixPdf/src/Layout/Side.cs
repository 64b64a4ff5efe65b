namespace Garrarix.Pdf.Layout;

/// <summary>A side of the page or text.</summary>
public enum Side
{
    /// <summary>Left.</summary>
    Left,
    /// <summary>Right.</summary>
    Right,
    /// <summary>Center.</summary>
    Center,
}
