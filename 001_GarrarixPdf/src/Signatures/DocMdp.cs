namespace Garrarix.Pdf.Signatures;

/// <summary>
/// The changes a certification signature permits after it (the P value of its DocMDP transform).
/// </summary>
public enum DocMdp
{
    /// <summary>No changes at all.</summary>
    NoChanges = 1,

    /// <summary>Filling in forms, instantiating page templates, and signing.</summary>
    FillAndSign = 2,

    /// <summary>What FillAndSign permits, and annotations too.</summary>
    Annotate = 3
}
