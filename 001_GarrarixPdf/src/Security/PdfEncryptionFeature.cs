using System.Diagnostics.CodeAnalysis;

namespace Garrarix.Pdf.Security;

// The app-context switches for encryption: both are on unless set to false.
internal static class PdfEncryptionFeature
{
    internal const string SwitchName = "Garrarix.Pdf.Encryption";
    internal const string CertificateSwitchName = "Garrarix.Pdf.CertificateEncryption";

    /// <summary>Whether reading and writing encrypted files is part of this build.</summary>
    [FeatureSwitchDefinition(SwitchName)]
    internal static bool IsSupported =>
        !AppContext.TryGetSwitch(SwitchName, out bool enabled) || enabled;

    /// <summary>Whether certificate (public-key) encryption is part of this build.</summary>
    [FeatureSwitchDefinition(CertificateSwitchName)]
    internal static bool IsCertificateSupported =>
        IsSupported && (!AppContext.TryGetSwitch(CertificateSwitchName, out bool enabled) || enabled);

    internal static FeatureUnavailableException Unavailable() =>
        new(SwitchName, "Encrypted files");

    internal static FeatureUnavailableException CertificatesUnavailable() =>
        new(CertificateSwitchName, "Certificate-encrypted files");
}
