using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security;
using System.Security.Cryptography;

namespace Garrarix.Pdf.Licensing;

/// <summary>
/// Reads the identity of the running Android app straight from the operating system.
/// Its APK signing certificate stands in for the Apple team identifier and the Windows publisher name.
/// </summary>
internal sealed class AndroidAppIdentitySource : IAppIdentitySource
{
    private readonly Func<AndroidPackage?> _read;

    /// <summary>Reads the identity of the running Android app.</summary>
    public AndroidAppIdentitySource() : this(ReadProcess)
    {
    }

    /// <summary>
    /// Lets tests supply the package instead of reading the process; the public constructor passes
    /// ReadProcess.
    /// </summary>
    internal AndroidAppIdentitySource(Func<AndroidPackage?> read) => _read = read;

    public IReadOnlyList<AppIdentity> Read()
    {
        var package = _read();
        // A name without Android's package shape yields no identity at all, even when certificates
        // were read.
        if (package is null || !AndroidPackages.IsPackageName(package.Name))
            return Array.Empty<AppIdentity>();

        var identities = new List<AppIdentity>();
        foreach (var certificate in package.Certificates)
        {
            // One identity per certificate: package a.b gives "a.b:" followed by 64 lower-case
            // hexadecimal digits.
            var identity = new AppIdentity(AppIdentityKinds.AndroidApp, Compose(package.Name, certificate));
            // Equal certificates compose equal identities, and record-struct equality drops the
            // repeat.
            if (!identities.Contains(identity))
                identities.Add(identity);
        }
        return identities;
    }

    /// <summary>
    /// Builds the identity for one certificate. The SHA-256 digest is lower-case hexadecimal with
    /// no separators, the form Digital Asset Links publish in "sha256_cert_fingerprints".
    /// </summary>
    internal static string Compose(string packageName, ReadOnlySpan<byte> certificate) =>
        $"{packageName}:{Convert.ToHexStringLower(SHA256.HashData(certificate))}";

    /// <summary>
    /// Finds the running package from "/proc/self/cmdline" and its APK from "/proc/self/maps".
    /// The package counts only when the process can list one of its private data folders.
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "Calls into the operating system and runs only on that platform; the Linux coverage run cannot reach it.")]
    private static AndroidPackage? ReadProcess()
    {
        // Outside Android, or when the SDK version or user id cannot be read, the process presents
        // no identity.
        if (!OperatingSystem.IsAndroid() || AndroidSystemProperties.ReadSdkVersion() is not { } sdkVersion ||
            AndroidPackages.ReadUserId(File.ReadLines("/proc/self/status")) is not { } userId)
            return null;

        // The package must own one of its data folders for this user before its APK is looked up
        // in the maps.
        if (AndroidPackages.FindApk(
                cmdline: File.ReadAllText("/proc/self/cmdline"),
                maps: File.ReadLines("/proc/self/maps"),
                ownsPackage: package => AndroidPackages.DataFolders(package, userId).Any(AndroidPackages.CanList))
            is not var (packageName, apkPath))
            return null;

        // A buffer size of 1 leaves the stream unbuffered; the signature reader seeks to scattered
        // offsets.
        using var stream = new FileStream(apkPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1);
        var certificates = ApkSignatures.ReadCertificates(stream, sdkVersion);
        // A package with no certificates is treated as no package.
        return certificates is { Count: > 0 } ? new AndroidPackage(packageName, certificates) : null;
    }
}

/// <summary>
/// A package together with the DER encoding of every certificate that signed its APK.
/// </summary>
internal sealed record AndroidPackage(string Name, IReadOnlyList<byte[]> Certificates);
