namespace Garrarix.Pdf.Licensing;

/// <summary>
/// How a licence was sold.
/// </summary>
public enum LicenseKind
{
    /// <summary>No licence, or one whose kind this release does not know.</summary>
    None,

    /// <summary>A paid licence with updates until a day.</summary>
    Commercial,

    /// <summary>A trial that runs between two instants.</summary>
    Trial,

    /// <summary>A licence for development only.</summary>
    Developer,

    /// <summary>A licence for one open-source project, which the licence names.</summary>
    OpenSource,

    /// <summary>A licence for a small company.</summary>
    SmallCompany,

    /// <summary>A licence for research and teaching.</summary>
    Research
}
