namespace Garrarix.Pdf.Layout;

/// <summary>How the tagged structure of imported pages is brought in.</summary>
public enum ImportTagging
{
    /// <summary>Structure.</summary>
    Structure,
    /// <summary>Artifact.</summary>
    Artifact,
}
