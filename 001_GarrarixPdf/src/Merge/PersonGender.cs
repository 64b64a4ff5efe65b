namespace Garrarix.Pdf.Merge;

/// <summary>
/// The gender a person states, which picks the salutation and the gendered words of a letter. The values are those of the stated gender the templates read.
/// </summary>
public enum PersonGender
{
    /// <summary>
    /// Not stated: the pronouns decide, else the neutral wording.
    /// </summary>
    Unspecified = 0,

    /// <summary>
    /// Female.
    /// </summary>
    Female = 1,

    /// <summary>
    /// Male.
    /// </summary>
    Male = 2,

    /// <summary>
    /// Diverse or non-binary: the neutral wording.
    /// </summary>
    Diverse = 3,
}
