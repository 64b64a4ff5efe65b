namespace Garrarix.Pdf.Layout;

/// <summary>The line of a target an element is anchored to.</summary>
public enum AnchorLine
{
    /// <summary>Box.</summary>
    Box,
    /// <summary>Border.</summary>
    Border,
    /// <summary>First baseline.</summary>
    FirstBaseline,
    /// <summary>Last baseline.</summary>
    LastBaseline,
}
