namespace Garrarix.Pdf.Licensing;

/// <summary>
/// The answer to whether a licence covers a version.
/// </summary>
public enum LicenseCoverageStatus
{
    /// <summary>The licence covers the version.</summary>
    Covered,

    /// <summary>The licence does not cover the version.</summary>
    NotCovered,

    /// <summary>This release cannot tell; the message says what would decide it.</summary>
    Unknown
}
