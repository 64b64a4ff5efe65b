using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Licensing;

/// <summary>
/// Everything the licence check takes from outside the library, gathered into one value.
/// </summary>
internal sealed class LicenseEnvironment
{
    /// <summary>The environment variable that names a licence.</summary>
    public const string LicenseVariable = "GARRARIX_PDF_LICENSE";

    /// <summary>The environment variable that names a licence file.</summary>
    public const string LicenseFileVariable = "GARRARIX_PDF_LICENSE_FILE";

    /// <summary>The trusted roots.</summary>
    public required IReadOnlyList<TrustedRoot> Roots { get; init; }

    /// <summary>The revocations withdrawn after release.</summary>
    public required RevocationTable Revocations { get; init; }

    /// <summary>What the build says about itself.</summary>
    public required ReleaseInfo Release { get; init; }

    /// <summary>The clock; <see cref="TimeProvider.System"/> in the built-in environment.</summary>
    public required TimeProvider Clock { get; init; }

    /// <summary>Reads a process environment variable; null when it is not set.</summary>
    public required Func<string, string?> GetVariable { get; init; }

    /// <summary>Reads a file whole.</summary>
    public required Func<string, byte[]> ReadFile { get; init; }

    /// <summary>Whether this runs in a browser, which has no file system.</summary>
    public bool IsBrowser { get; init; }

    /// <summary>
    /// Writes a licence file into the per-user licence folder and returns the path it
    /// wrote; null when there is none.
    /// </summary>
    public Func<string, string, byte[], string>? WriteReplacement { get; init; }

    /// <summary>The licence files found in the discovery folders.</summary>
    public Func<string, IReadOnlyList<string>> FindReplacements { get; init; } = _ => [];

    /// <summary>The folder of an open-machine licence, or null when there is none.</summary>
    public Func<string, string?> FindOpenMachineFolder { get; init; } = _ => null;

    /// <summary>The application identities of this deployment; none by default.</summary>
    public Func<IReadOnlyList<AppIdentity>> GetAppIdentities { get; init; } =
        () => [];

    /// <summary>The environment of a release build.</summary>
    public static LicenseEnvironment BuiltIn { get; } = new()
    {
        Roots = TrustedRoots.BuiltIn,
        Revocations = RevocationTable.BuiltIn,
        Release = ReleaseInfo.Current,
        Clock = TimeProvider.System,
        GetVariable = Environment.GetEnvironmentVariable,
        ReadFile = LicenseReplacements.ReadBounded,
        IsBrowser = OperatingSystem.IsBrowser(),
        FindReplacements = LicenseReplacements.FindInFolders,
        FindOpenMachineFolder = LicenseReplacements.FindOpenMachineFolder,
        WriteReplacement = LicenseReplacements.WriteToUserFolder,
        GetAppIdentities = AppIdentities.Current
    };
}

/// <summary>
/// Test seams. They install a licence environment without changing the non-test build.
/// </summary>
internal static class LicenseTestHook
{
    /// <summary>True in the build with the test seam; always false here.</summary>
    public static bool IsAvailable => false;

    /// <summary>
    /// Installs the environment and returns a scope that reinstalls the built-in environment
    /// when disposed. Throws in a build without the test seam.
    /// </summary>
    public static IDisposable Use(LicenseEnvironment environment)
    {
        // The null check runs first, so a null environment throws ArgumentNullException even in
        // this build.
        ArgumentNullException.ThrowIfNull(environment);
        // IsAvailable is false here, so Use always throws once the argument is not null, and Reset
        // is never reached.
        if (!IsAvailable)
            throw new InvalidOperationException("A release build cannot replace the licence environment or its root keys.");

        // The scope restores BuiltIn, not whatever environment was installed before Use. Nested
        // scopes therefore do not bring back the outer one.
        License.Reset(environment);
        return new Scope();
    }

    private sealed class Scope : IDisposable
    {
        /// <summary>
        /// The field is an int so that Interlocked.Exchange can be used on it.
        /// </summary>
        private int _disposed;

        public void Dispose()
        {
            // Only the first Dispose resets the environment, even under concurrent calls; later
            // calls do nothing.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                License.Reset(LicenseEnvironment.BuiltIn);
        }
    }
}
