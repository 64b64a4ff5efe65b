namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Where an artifact stands on the page.</summary>
public enum ArtifactPlace
{
    /// <summary>None.</summary>
    None,
    /// <summary>Header.</summary>
    Header,
    /// <summary>Footer.</summary>
    Footer,
    /// <summary>Layer.</summary>
    Layer,
    /// <summary>Other.</summary>
    Other,
}
