using System.Globalization;

namespace Garrarix.Pdf.Licensing;

/// <summary>
/// The sentences the licence check tells its refusals with. Each refusal is a few short sentences: what
/// was found, why it does not count, and what to do.
/// </summary>
internal static class LicenseMessages
{
    /// <summary>Where the licence was found.</summary>
    public static string FoundIn(LicenseSource source, string? path) => source switch
    {
        LicenseSource.Code when path is not null => $"The licence registered from the file {path} is not used.",
        LicenseSource.Code => "The licence registered in code is not used.",
        LicenseSource.EnvironmentVariable => "The licence in the GARRARIX_PDF_LICENSE environment variable is not used.",
        LicenseSource.EnvironmentFile => $"The licence file {path} named by GARRARIX_PDF_LICENSE_FILE is not used.",
        LicenseSource.Replacement when path is not null => $"The replacement licence {path} is not used.",
        LicenseSource.Replacement => "The replacement licence is not used.",
        _ => "No licence is used."
    };

    /// <summary>The refusal of a licensed feature, as the exception tells it.</summary>
    public static string Required(LicensedFeature feature, LicenseInfo info, ReleaseInfo release)
    {
        string asked = $"{Capital(LicensedFeatures.DisplayName(feature))} needs a Garrarix.PDF licence that includes it.";
        if (info.IsValid)
            return $"{asked} Your licence {info.ShortId} ({info.Licensee}) does not include {LicensedFeatures.Key(feature)}.";

        return info.ProblemKind is LicenseProblem.NotFound
            ? $"{asked} No licence was found: register one with GarrarixLicense.Register, or set GARRARIX_PDF_LICENSE or GARRARIX_PDF_LICENSE_FILE. This is Garrarix.PDF {release.Version}."
            : $"{asked} {info.Problem}";
    }

    /// <summary>A licence whose updates ended before the release line started.</summary>
    public static string[] NotCovered(LicenseInfo info, ReleaseInfo release)
    {
        string until = info.UpdatesUntil is { } day ? Date(day) : "an unknown day";
        string started = release.LineDate is { } line ? $"started on {Date(line)}" : "has no known start";
        string earlier = release.PreviousLine is { } previous
            ? $"Renew the licence's updates, or use a release of the {previous} line."
            : "Renew the licence's updates.";
        return
        [
            $"Your licence {info.ShortId} ({info.Licensee}) includes updates until {until}.",
            $"The Garrarix.PDF {release.Line} release line {started}, after its updates ended.",
            earlier
        ];
    }

    /// <summary>A licence that names the releases it delivers, without this one.</summary>
    public static string[] NotDelivered(LicenseInfo info, string version) =>
    [
        $"Your licence {info.ShortId} ({info.Licensee}) delivers {(info.Deliveries is { } deliveries ? ReleaseDelivery.Describe(deliveries) : "every release")}.",
        $"Garrarix.PDF {version} is not among them. Use one of the releases it delivers."
    ];

    /// <summary>A prerelease build without a matching preview licence, or a preview licence on a stable build.</summary>
    public static string[] PreviewMismatch(LicenseInfo info, ReleaseInfo release) => info.Preview is { } preview
        ? release.IsPrerelease
            ? [
                $"Your licence {info.ShortId} ({info.Licensee}) is a prerelease licence for {PreviewEntitlement.Describe(preview)}.",
                $"This build of Garrarix.PDF {release.Version} has {release.PreviewDescription}. Ask for a prerelease licence for this build."
            ]
            : [
                $"Your licence {info.ShortId} ({info.Licensee}) is a prerelease licence for {PreviewEntitlement.Describe(preview)}.",
                $"Garrarix.PDF {release.Version} is a stable release, which does not accept it. Use your regular licence."
            ]
        : [
            $"Garrarix.PDF {release.Version} is a prerelease with {release.PreviewDescription}.",
            $"Your licence {info.ShortId} ({info.Licensee}) is not a prerelease licence. Use a stable release, or ask for a prerelease licence for this build."
        ];

    /// <summary>A licence bound to another app id.</summary>
    public static string[] AppIdMismatch(LicenseInfo info, string appId) =>
    [
        $"Your licence {info.ShortId} ({info.Licensee}) is for the app id {info.AppId ?? "(none)"}.",
        $"This process registered the app id {appId}, so the licence enables nothing here."
    ];

    /// <summary>A licence bound to application identities the process does not present.</summary>
    public static string[] AppIdentityMismatch(LicenseInfo info, IReadOnlyList<AppIdentity> expected, IReadOnlyList<AppIdentity> actual) =>
    [
        $"Your licence {info.ShortId} ({info.Licensee}) runs only in an application that is {AppIdentities.Describe(expected)}.",
        actual.Count == 0
            ? "This process presents no application identity."
            : $"This process is {AppIdentities.Describe(actual)}."
    ];

    /// <summary>A trial that has not started.</summary>
    public static string TrialNotStarted(DateTimeOffset start) =>
        $"Your trial licence starts on {Instant(start)}. Until then it enables nothing.";

    /// <summary>A trial that has ended.</summary>
    public static string TrialEnded(DateTimeOffset end) =>
        $"Your trial licence ended on {Instant(end)}. Buy a licence to go on using the licensed features.";

    /// <summary>A replacement that is not bound to the app id it was imported for.</summary>
    public static string[] NotUsable(LicenseInfo info, string appId) =>
    [
        $"The replacement licence {info.ShortId} ({info.Licensee}) is not bound to the app id {appId}.",
        "A replacement licence must name the app id it replaces a licence for, as a folder name of letters, digits, dots, dashes and underscores. It was not saved."
    ];

    /// <summary>A replacement that is not newer than the licence in use.</summary>
    public static string[] NotNewer(LicenseInfo candidate, LicenseInfo effective) =>
    [
        $"The replacement licence {candidate.ShortId} ({candidate.Licensee}) is not newer than the licence {effective.ShortId} in use.",
        "It was not saved."
    ];

    private static string Capital(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>A fixed culture and pattern keep the messages the same on every machine.</summary>
    private static string Date(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string Instant(DateTimeOffset instant) =>
        instant.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);
}
