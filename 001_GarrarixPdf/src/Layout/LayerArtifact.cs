namespace Garrarix.Pdf.Layout;

/// <summary>How the content of a layer is tagged as an artifact.</summary>
public enum LayerArtifact
{
    /// <summary>Background.</summary>
    Background,
    /// <summary>Pagination.</summary>
    Pagination,
    /// <summary>Layout.</summary>
    Layout,
    /// <summary>None.</summary>
    None,
}
