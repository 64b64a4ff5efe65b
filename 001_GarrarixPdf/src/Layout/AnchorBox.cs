namespace Garrarix.Pdf.Layout;

/// <summary>Which box of a target content is anchored to.</summary>
public enum AnchorBox
{
    /// <summary>Border.</summary>
    Border,
    /// <summary>Content.</summary>
    Content,
}
