namespace Garrarix.Pdf.Layout;

/// <summary>The route a connector takes between its ends.</summary>
public enum ConnectorRouting
{
    /// <summary>Straight.</summary>
    Straight,
    /// <summary>Orthogonal.</summary>
    Orthogonal,
    /// <summary>Curved.</summary>
    Curved,
    /// <summary>Close.</summary>
    Close,
}
