namespace Garrarix.Pdf.Licensing;

/// <summary>
/// Thrown by a licensed code path when the licence in use does not enable its feature.
/// </summary>
public sealed class LicenseRequiredException : InvalidOperationException
{
    internal LicenseRequiredException(LicensedFeature feature, LicenseInfo license, string message)
        : base(message)
    {
        Feature = feature;
        License = license;
    }

    /// <summary>The feature that was asked for.</summary>
    public LicensedFeature Feature { get; }

    /// <summary>The licence in use when the check refused.</summary>
    public LicenseInfo License { get; }
}
