namespace Garrarix.Pdf.Layout;

/// <summary>How lines or content sit across the space they are laid out in.</summary>
public enum Align
{
    /// <summary>Left.</summary>
    Left,
    /// <summary>Center.</summary>
    Center,
    /// <summary>Right.</summary>
    Right,
    /// <summary>Justify.</summary>
    Justify,
    /// <summary>The same as <see cref="Left"/>.</summary>
    Start = Left,
}
