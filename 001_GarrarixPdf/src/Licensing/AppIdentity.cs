namespace Garrarix.Pdf.Licensing;

/// <summary>
/// One identity the running process can prove about itself: a Windows package family, an Apple
/// team and bundle identifier, or an Android certificate. A license may require that the process
/// presents at least one of several.
/// </summary>
internal readonly record struct AppIdentity(string Kind, string Value)
{
    /// <summary>
    /// Reports whether this identity satisfies a required one. The kind is matched ordinally; the
    /// value is matched case-insensitively for the Windows kinds and ordinally for all others.
    /// </summary>
    public bool Matches(AppIdentity other) =>
        string.Equals(Kind, other.Kind, StringComparison.Ordinal) &&
        string.Equals(Value, other.Value, Kind is AppIdentityKinds.WindowsPackageFamily or AppIdentityKinds.WindowsPublisher
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal);

    /// <summary>
    /// Used by Describe in error messages, for example: android-app "a.b:…".
    /// </summary>
    public override string ToString() => $"{Kind} \"{Value}\"";
}

/// <summary>
/// The identity kinds a process can present.
/// </summary>
internal static class AppIdentityKinds
{
    /// <summary>
    /// Kinds are compared ordinally, so these exact strings must appear in a required identity for
    /// it to match.
    /// </summary>
    public const string WindowsPackageFamily = "windows-package-family";
    public const string WindowsPublisher = "windows-publisher";
    public const string AppleApp = "apple-app";
    public const string AndroidApp = "android-app";

    /// <summary>Reports whether a kind is understood by this build.</summary>
    public static bool IsKnown(string kind) =>
        kind is WindowsPackageFamily or WindowsPublisher or AppleApp or AndroidApp;
}
