namespace Garrarix.Pdf.Layout.Engine;

/// <summary>The kind of a grid track's size.</summary>
public enum TrackKind
{
    /// <summary>Auto.</summary>
    Auto,
    /// <summary>Fixed.</summary>
    Fixed,
    /// <summary>Length.</summary>
    Length,
    /// <summary>Percent.</summary>
    Percent,
    /// <summary>Fraction.</summary>
    Fraction,
}
