namespace Garrarix.Pdf.Layout.Engine;

/// <summary>What may follow a text fragment.</summary>
public enum FragmentBreak
{
    /// <summary>None.</summary>
    None,
    /// <summary>Allowed.</summary>
    Allowed,
    /// <summary>Hyphen.</summary>
    Hyphen,
    /// <summary>End.</summary>
    End,
}
