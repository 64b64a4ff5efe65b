namespace Garrarix.Pdf.Signatures;

/// <summary>
/// How the criteria of a trusted list's qualification combine (ETSI TS 119 612).
/// </summary>
public enum TrustServiceCriteriaAssert
{
    /// <summary>Every criterion must hold.</summary>
    All = 0,

    /// <summary>At least one criterion must hold.</summary>
    AtLeastOne = 1,

    /// <summary>No criterion may hold.</summary>
    None = 2
}
