namespace Garrarix.Pdf.Templates;

/// <summary>The gender a person states, as far as a record tells it.</summary>
internal enum StatedGenderKind
{
    /// <summary>No gender is stated, or the stated one is not recognised.</summary>
    Unknown,
    /// <summary>Female.</summary>
    Female,
    /// <summary>Male.</summary>
    Male,
    /// <summary>Diverse, non-binary or another stated gender.</summary>
    Diverse,
}
