namespace Garrarix.Pdf.Layout.Engine;

/// <summary>How a piece of content is marked: as content, or as an artifact of a kind.</summary>
public enum ArtifactKind
{
    /// <summary>None.</summary>
    None,
    /// <summary>Content.</summary>
    Content,
    /// <summary>Pagination.</summary>
    Pagination,
    /// <summary>Layout.</summary>
    Layout,
    /// <summary>Background.</summary>
    Background,
    /// <summary>Watermark.</summary>
    Watermark,
}
