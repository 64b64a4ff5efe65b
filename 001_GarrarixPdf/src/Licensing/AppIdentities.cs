namespace Garrarix.Pdf.Licensing;

/// <summary>
/// Collects the identities the running process can prove about itself.
/// </summary>
internal static class AppIdentities
{
    /// <summary>The most identities a single license carries.</summary>
    public const int MaxPerLicense = 16;

    /// <summary>The longest identity value a license carries.</summary>
    public const int MaxValueLength = 1024;

    /// <summary>
    /// The identities the running process presents about itself, read once. A source that fails
    /// simply contributes nothing.
    /// </summary>
    public static IReadOnlyList<AppIdentity> Current() => Process.Value;

    /// <summary>Reads and combines the identities of every source, in order, tolerating failure.</summary>
    public static IReadOnlyList<AppIdentity> ReadAll(IEnumerable<IAppIdentitySource> sources)
    {
        var identities = new List<AppIdentity>();
        foreach (IAppIdentitySource source in sources)
        {
            try
            {
                // Any exception from a source is swallowed so that the remaining sources still
                // run. A source that throws contributes nothing.
                identities.AddRange(source.Read());
            }
            catch (Exception)
            {
            }
        }
        return identities;
    }

    /// <summary>Reports whether the running process proves at least one required identity.</summary>
    public static bool Satisfies(IReadOnlyList<AppIdentity> required, IReadOnlyList<AppIdentity> current)
    {
        // Any one match is enough, and an empty required list is never satisfied.
        foreach (AppIdentity identity in required)
        {
            foreach (AppIdentity candidate in current)
            {
                if (identity.Matches(candidate))
                    return true;
            }
        }
        return false;
    }

    /// <summary>Describes a set of identities for an error message.</summary>
    public static string Describe(IEnumerable<AppIdentity> identities) => string.Join(" or ", identities);

    private static IEnumerable<IAppIdentitySource> BuiltInSources()
    {
        // Each platform check is independent. Where several apply, every matching source is read
        // and their identities are combined.
        if (OperatingSystem.IsWindows())
            yield return new WindowsAppIdentitySource();

        if (OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst())
            yield return new AppleAppIdentitySource();

        if (OperatingSystem.IsIOS() || OperatingSystem.IsTvOS())
        {
            //Mac Catalyst also reports itself as iOS; it is already covered by the source above.
            if (!OperatingSystem.IsMacCatalyst())
                yield return new AppleKeychainIdentitySource();
        }

        if (OperatingSystem.IsAndroid())
            yield return new AndroidAppIdentitySource();
    }

    /// <summary>
    /// The default Lazy mode runs the sources once per process, on first use, even when several
    /// threads ask at once.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<AppIdentity>> Process =
        new(() => ReadAll(BuiltInSources()));
}
