namespace Garrarix.Pdf.Layout;

/// <summary>The ends of a connector that carry an arrowhead.</summary>
public enum ConnectorArrow
{
    /// <summary>None.</summary>
    None,
    /// <summary>End.</summary>
    End,
    /// <summary>Start.</summary>
    Start,
    /// <summary>Both.</summary>
    Both,
}
