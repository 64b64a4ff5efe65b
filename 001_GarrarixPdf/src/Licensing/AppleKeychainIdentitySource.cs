using System.Runtime.InteropServices;

namespace Garrarix.Pdf.Licensing
{
    /// <summary>
    /// Reads iOS's app identity from the code's own signing, and proves it.
    /// </summary>
    /// <remarks>
    /// The probe writes one throwaway Keychain item, reads back the access group the
    /// operating system stamped on it, and always deletes it. The team prefix of that group,
    /// together with the bundle identifier, forms the identity. A simulator is refused
    /// unless a test root is present.
    /// </remarks>
    internal sealed class AppleKeychainIdentitySource : IAppIdentitySource
    {
        /// <summary>
        /// Injected so tests can supply an app without touching the Keychain.
        /// </summary>
        private readonly Func<AppleKeychainApp?> _read;

        public AppleKeychainIdentitySource()
            : this(ReadProcess)
        {
        }

        internal AppleKeychainIdentitySource(Func<AppleKeychainApp?> read)
        {
            _read = read;
        }

        /// <summary>
        /// Empty whenever any piece is missing: no app, no usable prefix, or no composed identity.
        /// It never returns a partial entry.
        /// </summary>
        public IReadOnlyList<AppIdentity> Read()
        {
            AppleKeychainApp? app = _read();
            if (app is null)
                return Array.Empty<AppIdentity>();

            string? prefix = Prefix(app.AccessGroup);
            if (prefix is null)
                return Array.Empty<AppIdentity>();

            string? compound = AppleAppIdentitySource.Compose(prefix, app.BundleId);
            return compound is null
                ? Array.Empty<AppIdentity>()
                : [new AppIdentity("apple-app", compound)];
        }

        /// <summary>The team: everything before the first full stop in "TEAMID.com.example.app".</summary>
        internal static string? Prefix(string? accessGroup)
        {
            // A null group yields -1, which the range check below rejects.
            int dot = accessGroup?.IndexOf('.', StringComparison.Ordinal) ?? -1;
            // The dot must have at least one character on each side: "ABCDE12345.com.example.app"
            // gives "ABCDE12345". ".app" and "ABCDE12345." give null.
            return dot > 0 && dot < accessGroup!.Length - 1 ? accessGroup[..dot] : null;
        }

        /// <summary>Whether this process is a simulator, on the two channels one comes from.</summary>
        /// <remarks>
        /// <paramref name="simulatorUdid"/> comes from the process's environment;
        /// <paramref name="runtimeIdentifier"/> is the runtime's own identifier.
        /// </remarks>
        internal static bool IsSimulator(string? runtimeIdentifier, string? simulatorUdid)
        {
            // Either channel alone is enough to mark a simulator.
            if (!string.IsNullOrEmpty(simulatorUdid))
                return true;
            // The runtime identifier is matched case-insensitively; a null identifier counts as no
            // match.
            return runtimeIdentifier?.Contains("simulator", StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>Whether probing is permitted for this process.</summary>
        /// <remarks>
        /// <paramref name="testBuild"/> wins, so the behaviour under test holds where it is run.
        /// </remarks>
        internal static bool Trusts(bool testBuild, bool simulator)
            => testBuild || !simulator;

        /// <summary>
        /// The checks run in this order so that no Keychain item is written unless the platform and
        /// trust checks have both passed.
        /// </summary>
        private static AppleKeychainApp? ReadProcess()
        {
            // Mac Catalyst also reports OperatingSystem.IsIOS(); it is not probed here.
            if (!OperatingSystem.IsIOS() && !OperatingSystem.IsTvOS()
                || OperatingSystem.IsMacCatalyst())
                return null;

            // A test root allows probing even on a simulator; without one, only a device is
            // probed.
            if (!Trusts(
                    TrustedRoots.TestRoot != null,
                    IsSimulator(RuntimeInformation.RuntimeIdentifier,
                        Environment.GetEnvironmentVariable("SIMULATOR_UDID"))))
                return null;

            // The probe returns null when the Keychain is unreachable, which Read maps to an empty
            // list.
            return AppleKeychain.ReadSelf();
        }
    }

    /// <summary>The running application as iOS admitted to being, by its access group and bundle.</summary>
    internal sealed record AppleKeychainApp(string AccessGroup, string? BundleId);
}
