namespace Garrarix.Pdf.Layout;

/// <summary>How characters stand in a vertical line.</summary>
public enum TextOrientation
{
    /// <summary>Mixed.</summary>
    Mixed,
    /// <summary>Upright.</summary>
    Upright,
    /// <summary>Sideways.</summary>
    Sideways,
}
