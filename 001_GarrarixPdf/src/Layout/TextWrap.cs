namespace Garrarix.Pdf.Layout;

/// <summary>Where text flows around a float.</summary>
public enum TextWrap
{
    /// <summary>Both.</summary>
    Both,
    /// <summary>Left.</summary>
    Left,
    /// <summary>Right.</summary>
    Right,
    /// <summary>Largest.</summary>
    Largest,
    /// <summary>Top and bottom.</summary>
    TopAndBottom,
}
