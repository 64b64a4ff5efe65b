namespace Garrarix.Pdf.Merge;

/// <summary>
/// How a gendered word is written for a person of no stated or of diverse gender.
/// </summary>
public enum GenderStyle
{
    /// <summary>
    /// With a gender star: Schüler*innen.
    /// </summary>
    Star,

    /// <summary>
    /// With a colon: Schüler:innen.
    /// </summary>
    Colon,

    /// <summary>
    /// In neutral wording, which the caller gives.
    /// </summary>
    Neutral,
}
