namespace Garrarix.Pdf.Layout;

/// <summary>The sides of a box that carry a border.</summary>
[Flags]
public enum Borders
{
    /// <summary>None.</summary>
    None = 0,
    /// <summary>Top.</summary>
    Top = 1,
    /// <summary>Right.</summary>
    Right = 2,
    /// <summary>Bottom.</summary>
    Bottom = 4,
    /// <summary>Left.</summary>
    Left = 8,
    /// <summary>All.</summary>
    All = Top | Right | Bottom | Left,
}
