namespace Garrarix.Pdf.Layout.Engine;

/// <summary>An edge of the inline area.</summary>
public enum InlineAreaEdge
{
    /// <summary>Start.</summary>
    Start,
    /// <summary>End.</summary>
    End,
}
