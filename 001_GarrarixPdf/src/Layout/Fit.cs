namespace Garrarix.Pdf.Layout;

/// <summary>How a picture is fitted into its box.</summary>
public enum Fit
{
    /// <summary>Contain.</summary>
    Contain,
    /// <summary>Cover.</summary>
    Cover,
    /// <summary>Fill.</summary>
    Fill,
    /// <summary>Stretch.</summary>
    Stretch,
    /// <summary>Tile.</summary>
    Tile,
    /// <summary>Explicit.</summary>
    Explicit,
    /// <summary>None.</summary>
    None,
}
