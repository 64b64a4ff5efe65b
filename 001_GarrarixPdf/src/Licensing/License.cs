using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;

namespace Garrarix.Pdf.Licensing;

/// <summary>
/// The licence in effect for this process, and the checks the library runs against it.
/// </summary>
public static class License
{
    /// <summary>
    /// Gate serialises every change to the state fields. Readers take the Volatile fast path and
    /// lock only on a first load or a clock transition.
    /// </summary>
    private static readonly Lock Gate = new();

    private static LicenseEnvironment _environment = LicenseEnvironment.BuiltIn;
    /// <summary>
    /// _state is the effective licence the checks read. _verified is the environment licence before
    /// any replacement is resolved, kept so a later app id can re-resolve against it.
    /// </summary>
    private static LicenseState? _state;
    private static LicenseState? _verified;
    private static string? _appId;

    /// <summary>What the licence in use currently entitles, whether it was verified or not.</summary>
    public static LicenseInfo Current
    {
        get
        {
            // A null state means nothing has loaded yet, or Reset cleared it, and Load then fills
            // it under the lock.
            LicenseState state = Volatile.Read(in _state) ?? Load();
            return (state.IsTimed ? AtClock(state) : state).Info;
        }
    }

    /// <summary>The environment the licence is read from - its clock, variables, and storage.</summary>
    internal static LicenseEnvironment Environment => Volatile.Read(in _environment);

    /// <summary>The app id this process is registered under, or null if none has been registered.</summary>
    internal static string? AppId => Volatile.Read(in _appId);

    /// <summary>
    /// Whether the current licence entitles a feature. This is the only question the rest of the library asks.
    /// </summary>
    /// <remarks>
    /// The check is a mask against data already decoded; the clock is consulted only for a timed licence.
    /// </remarks>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsEnabled(LicensedFeature feature)
    {
        LicenseState state = Volatile.Read(in _state) ?? Load();
        if (state.IsTimed)
        {
            state = AtClock(state);
        }

        // The uint cast rejects negative values. The bound of 64 matters because C# takes a long
        // shift count modulo 64, so feature 64 would otherwise test bit 0.
        return (uint)feature < 64u && ((long)state.Bits & (1L << (int)feature)) is not 0;
    }

    /// <summary>
    /// The check placed at every licensed code path: it returns normally when the feature is entitled.
    /// </summary>
    /// <exception cref="LicenseRequiredException">The current licence does not entitle the feature.</exception>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Require(LicensedFeature feature)
    {
        if (!IsEnabled(feature))
        {
            ThrowRequired(feature);
        }
    }

    /// <summary>
    /// Whether the current licence covers a version of the product, checked against this build's release.
    /// </summary>
    public static LicenseCoverage Covers(string? version, DateOnly? lineDate = null)
        => LicenseCoverage.Check(Current, Environment.Release, version, lineDate);

    /// <summary>
    /// Parses a version into its major and minor components, for asking whether a licence covers one release line; false when the
    /// text is not a version.
    /// </summary>
    public static bool TryParseLine([NotNullWhen(true)] string? version, out int major, out int minor)
    {
        // Surrounding whitespace is ignored, and any third component of the parsed version is
        // discarded.
        if (!string.IsNullOrWhiteSpace(version) && ReleaseDelivery.ParseVersion(version.Trim()) is (int parsedMajor, int parsedMinor, _))
        {
            major = parsedMajor;
            minor = parsedMinor;
            return true;
        }

        major = minor = 0;
        return false;
    }

    /// <summary>This build's release version.</summary>
    public static string ReleaseVersion => Environment.Release.Version;

    /// <summary>This release's line date, or null when the build carries none.</summary>
    public static DateOnly? ReleaseLineDate => Environment.Release.LineDate;

    /// <summary>Whether this build is a prerelease.</summary>
    public static bool IsPrereleaseBuild => Environment.Release.IsPrerelease;

    /// <summary>The preview entitlement this build's release names.</summary>
    public static string ReleasePreviewEntitlement => Environment.Release.PreviewEntitlement;

    /// <summary>The preview series this build's release names, or null when it names none.</summary>
    public static string? ReleasePreviewSeries => Environment.Release.PreviewSeries;

    /// <summary>The end of this build's preview window as a date, or null when it has none.</summary>
    public static DateOnly? ReleasePreviewSecurityUntil => Environment.Release.PreviewSecurityUntil;

    internal static LicenseInfo Use(LicenseState state)
    {
        // The browser adjustment happens before the lock, so the lock covers only the field writes
        // and the replacement lookup.
        state = InRuntime(state, Environment);

        LicenseState current;
        lock (Gate)
        {
            _verified = state;
            current = LicenseReplacements.Resolve(state, Volatile.Read(in _appId), Environment);
            SetState(current);
        }

        return current.Info;
    }

    /// <summary>
    /// Registers the application's NuGet id, resolves any replacement licence against it, and re-applies the effective licence.
    /// </summary>
    /// <remarks>
    /// A process must belong to a single app id in its lifetime: registering a second one throws, and registering the same one again is
    /// a no-op.
    /// </remarks>
    internal static LicenseInfo UseAppId(string appId)
    {
        lock (Gate)
        {
            string? registered = Volatile.Read(in _appId);
            if (registered is not null)
            {
                // The comparison is ordinal, so ids differing only in case count as different apps
                // and throw.
                if (!string.Equals(registered, appId, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        $"This process already uses the app id {registered}. One process serves one app id: run another product in its own process.");
                }

                return Current;
            }

            Volatile.Write(ref _appId, appId);

            // With no verified licence yet, nothing is applied here, and the first Load resolves
            // the replacement using the stored id.
            if (Volatile.Read(in _verified) is { } verified)
            {
                LicenseState effective = LicenseReplacements.Resolve(verified, appId, Environment);

                // A trial that had already ended stays ended under the new bindings.
                if (effective.IsTimed && Volatile.Read(in _state)?.Info is { ProblemKind: LicenseProblem.TrialEnded })
                {
                    // Started ?? effective picks the licence the trial opens into, falling back to
                    // the effective one.
                    effective = LicenseVerifier.TrialEnded(effective.Started ?? effective);
                }

                SetState(effective);
            }
        }

        return Current;
    }

    /// <summary>
    /// Applies a replacement licence the application got from its licence service: it must be valid and bound to the registered app id,
    /// and either carry the fingerprint of the effective licence or supersede it.
    /// </summary>
    /// <remarks>
    /// Importing is saving: once the candidate passes these checks it is written at the environment's storage location under the app id
    /// folder (<see cref="LicenseReplacements.FileName"/>) and re-read from there, so an imported licence and one restored from storage
    /// are the same licence.
    /// </remarks>
    /// <exception cref="InvalidOperationException"><see cref="UseAppId"/> has not been called.</exception>
    /// <exception cref="PlatformNotSupportedException">The runtime has no storage location to save the replacement to.</exception>
    internal static LicenseInfo ImportReplacement(byte[] licence)
    {
        string appId = AppId ?? throw new InvalidOperationException(
            "State the app id with GarrarixLicense.RegisterAppId(appId) before importing a replacement licence file.");

        LicenseEnvironment environment = Environment;
        LicenseState candidate = LicenseVerifier.ForApp(
            LicenseVerifier.Verify(licence, LicenseSource.Replacement, environment: environment), appId);
        // In a browser the candidate is only reported, adjusted for the browser. Nothing is saved
        // and the running licence is unchanged.
        if (environment.IsBrowser)
        {
            return LicenseVerifier.InBrowser(candidate).Info;
        }

        if (!candidate.Info.IsValid)
        {
            return candidate.Info;
        }

        // A replacement that cannot be used is never saved, so the running licence is left untouched.
        if (!LicenseReplacements.IsUsable(candidate, appId))
        {
            return LicenseReplacements.NotUsable(candidate, appId).Info;
        }

        // An app id that is not a safe folder name would let the saved file land outside the licences folder, so nothing is saved.
        if (!LicenseReplacements.IsFolderName(appId))
        {
            return LicenseReplacements.NotUsable(candidate, appId).Info;
        }

        LicenseState effective;

        // Decide against the effective licence, including any replacement already saved for this app id.
        string path;
        LicenseState stored;
        lock (Gate)
        {
            // An import can come before the first read, so the environment licence is verified
            // here if nothing has done so yet. _state is not set at this point.
            _verified ??= InRuntime(FromEnvironment(environment), environment);
            effective = LicenseReplacements.Resolve(_verified, appId, environment);
        }

        // A candidate with the effective licence's fingerprint passes too, so re-importing the
        // same file is accepted and saved again.
        if (!string.Equals(effective.Info.Fingerprint, candidate.Info.Fingerprint, StringComparison.Ordinal)
            && !LicenseReplacements.Supersedes(effective, candidate))
        {
            return LicenseReplacements.NotNewer(candidate, effective).Info;
        }

        // The file is written outside the lock, so feature checks continue during the I/O. The
        // second lock then re-resolves from whatever storage now holds.
        path = (environment.WriteReplacement ?? throw new PlatformNotSupportedException("This platform cannot store a replacement licence file."))(
            appId, LicenseReplacements.FileName(candidate.Info), licence);
        lock (Gate)
        {
            _verified ??= InRuntime(FromEnvironment(environment), environment);
            stored = LicenseReplacements.Resolve(_verified, appId, environment);
            SetState(stored);
        }

        // If the resolved licence is not the candidate, the candidate is verified again with the
        // saved path. The caller thus gets the result for the file just written.
        return string.Equals(stored.Info.Fingerprint, candidate.Info.Fingerprint, StringComparison.Ordinal)
            ? stored.Info
            : LicenseVerifier.ForApp(LicenseVerifier.Verify(licence, LicenseSource.Replacement, path, environment), appId).Info;
    }

    internal static void Reset(LicenseEnvironment environment)
    {
        lock (Gate)
        {
            // Clearing _state makes the next read run Load against the new environment.
            Volatile.Write(ref _environment, environment);
            SetState(null);
            Volatile.Write(ref _appId, null);
            _verified = null;
        }
    }

    private static void SetState(LicenseState? state) => Volatile.Write(ref _state, state);

    /// <summary>
    /// Applies the current moment to a licence's trial: once the trial window opens the started licence applies, and once the window
    /// closes the licence is ended.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static LicenseState AtClock(LicenseState state)
    {
        DateTimeOffset now = Environment.Clock.GetUtcNow();

        LicenseState effective = state;
        // A started licence replaces the pre-start one only once the trial start has passed. The
        // end is then tested on whichever licence applies, so a window that has both opened and
        // closed ends in one call.
        if (state.Started is { } full && state.TrialStart is { } trialStart && now >= trialStart)
        {
            effective = full;
        }

        if (effective.TrialEnd is { } trialEnd && now >= trialEnd)
        {
            effective = LicenseVerifier.TrialEnded(effective);
        }

        if (ReferenceEquals(effective, state))
        {
            return state;
        }

        // Publish only if the state is still the one this call started from, so a Use, Reset or
        // import that ran meanwhile is not overwritten. The computed licence is returned either
        // way.
        lock (Gate)
        {
            if (ReferenceEquals(Volatile.Read(in _state), state))
            {
                SetState(effective);
            }
        }

        return effective;
    }

    /// <summary>
    /// The first read: verifies the licence the environment provides and resolves any replacement for the registered app id.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static LicenseState Load()
    {
        lock (Gate)
        {
            // Re-read under the lock, because another thread may have loaded while this one
            // waited.
            LicenseState? state = Volatile.Read(in _state);
            if (state is null)
            {
                LicenseEnvironment environment = Volatile.Read(in _environment);
                _verified = InRuntime(FromEnvironment(environment), environment);
                state = LicenseReplacements.Resolve(_verified, Volatile.Read(in _appId), environment);
                SetState(state);
            }

            return state;
        }
    }

    private static LicenseState InRuntime(LicenseState state, LicenseEnvironment environment)
        => environment.IsBrowser ? LicenseVerifier.InBrowser(state) : state;

    /// <summary>
    /// The licence the environment names: the licence text itself, else a path to a licence file, else none.
    /// </summary>
    private static LicenseState FromEnvironment(LicenseEnvironment environment)
    {
        // The licence text wins over a file path, and a variable holding only whitespace counts as
        // unset.
        string? license = environment.GetVariable("GARRARIX_PDF_LICENSE");
        if (!string.IsNullOrWhiteSpace(license))
        {
            return LicenseVerifier.Verify(Encoding.UTF8.GetBytes(license), LicenseSource.EnvironmentVariable, environment: environment);
        }

        string? path = environment.GetVariable("GARRARIX_PDF_LICENSE_FILE");
        if (!string.IsNullOrWhiteSpace(path))
        {
            return GarrarixLicense.VerifyFile(path, LicenseSource.EnvironmentFile, environment);
        }

        return LicenseVerifier.NotFound();
    }

    /// <summary>
    /// Kept out of line so the throw path stays out of the inlined Require.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    [DoesNotReturn]
    private static void ThrowRequired(LicensedFeature feature)
    {
        // Current is read again, so the exception reports the licence as it stands when thrown,
        // with any clock transition applied.
        LicenseInfo current = Current;
        throw new LicenseRequiredException(feature, current, LicenseMessages.Required(feature, current, Environment.Release));
    }
}

/// <summary>
/// An application identity, parsed.
/// </summary>
public sealed class LicenseAppIdentity
{
    internal LicenseAppIdentity(string kind, string value)
    {
        Kind = kind;
        Value = value;
    }

    public string Kind { get; }

    public string Value { get; }

    /// <summary>The kind followed by the quoted value.</summary>
    public override string ToString() => Kind + " \"" + Value + "\"";
}
