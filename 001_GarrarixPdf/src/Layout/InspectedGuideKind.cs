namespace Garrarix.Pdf.Layout;

/// <summary>The kind of an inspected guide.</summary>
public enum InspectedGuideKind
{
    /// <summary>Zone.</summary>
    Zone,
    /// <summary>Fold.</summary>
    Fold,
    /// <summary>Envelope window.</summary>
    EnvelopeWindow,
}
