namespace Garrarix.Pdf.Licensing;

/// <summary>
/// Where the licence in use came from.
/// </summary>
public enum LicenseSource
{
    /// <summary>No licence was found.</summary>
    None,

    /// <summary>The application registered it in code, with <see cref="GarrarixLicense"/>.</summary>
    Code,

    /// <summary>The <c>GARRARIX_PDF_LICENSE</c> environment variable held its text.</summary>
    EnvironmentVariable,

    /// <summary>The <c>GARRARIX_PDF_LICENSE_FILE</c> environment variable named its file.</summary>
    EnvironmentFile,

    /// <summary>A replacement licence saved for the registered app id.</summary>
    Replacement
}
