namespace Garrarix.Pdf.Layout.Engine;

/// <summary>How a run of text is set in a vertical line.</summary>
public enum VerticalOrientation
{
    /// <summary>Upright.</summary>
    Upright,
    /// <summary>Sideways.</summary>
    Sideways,
    /// <summary>Combined.</summary>
    Combined,
}
