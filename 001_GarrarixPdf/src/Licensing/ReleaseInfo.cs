using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Garrarix.Pdf.Licensing;

/// <summary>
/// The release a build of Garrarix.PDF carries, as declared by its compiled stamp.
/// </summary>
/// <remarks>
/// <para>
/// The stamp is what the packaging step writes into a shipped assembly. Every value on the
/// <see cref="GarrarixReleaseAttribute"/> below defaults to empty.
/// </para>
/// <para>
/// Building the value needs no hardware and no state, so it is pure: <see cref="FromAssembly"/> is the only thing
/// that touches <see cref="Assembly"/>. <see cref="Current"/> reads the stamp once, when the library first
/// does.
/// </para>
/// </remarks>
[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class GarrarixReleaseAttribute : System.Attribute
{
    /// <summary>
    /// Unset named arguments stay empty, and FromAttribute treats empty the same as an absent
    /// value.
    /// </summary>
    public string Version { get; set; } = string.Empty;
    public string LineDate { get; set; } = string.Empty;
    public string Official { get; set; } = string.Empty;
    public string Entitlement { get; set; } = string.Empty;
    public string Series { get; set; } = string.Empty;
    public string SecurityUntil { get; set; } = string.Empty;
}

/// <param name="Version">
/// The release version, in dotted form. Any part may carry a hyphen suffix, and the three forms
/// <c>1.0.0-alpha.2.license.9231</c>, <c>1.0.0-beta.2</c> and <c>1.0.0-rc.2</c> all name a prerelease. What
/// separates them lies in the suffix labels tested by <see cref="HasPrereleaseLabel"/> and
/// <see cref="IsDevelopmentVersion"/>, not in how many dots the string has.
/// </param>
/// <param name="LineDate">
/// The day the release line was taken from, or <see langword="null"/> when the stamp has no valid date.
/// </param>
/// <param name="IsOfficial">
/// Whether the build says it is an official release. <see cref="Fault"/> reports an official build whose stamp is
/// incomplete.
/// </param>
internal sealed record ReleaseInfo(string Version, DateOnly? LineDate, bool IsOfficial = false)
{
    /// <summary>
    /// The release the library is running, read from the compiled stamp.
    /// </summary>
    /// <remarks>
    /// It is read once, the first time the library asks, and never again. The build counts as official unless the
    /// test hook is available.
    /// </remarks>
    public static ReleaseInfo Current { get; } = FromStamp(
        "GARRARIX-PDF-RELEASE;version=1.0.0;lineDate=2026-12-06;official=true;entitlement=;series=;securityUntil=;END",
        compiledOfficial: !LicenseTestHook.IsAvailable);

    /// <summary>The longest preview entitlement or series name accepted.</summary>
    public const int MaxPreviewNameLength = 64;

    /// <summary>
    /// An exact preview entitlement id, such as <c>1.0.0-alpha.2.license.9231</c>, or <see langword="null"/> for a
    /// normal release.
    /// </summary>
    public string? PreviewEntitlement { get; init; }

    /// <summary>
    /// An exact preview series, such as <c>1.0.0-alpha.2</c>, or <see langword="null"/> for a normal release.
    /// </summary>
    public string? PreviewSeries { get; init; }

    /// <summary>The end of security support for the preview, or <see langword="null"/> when none is stamped.</summary>
    public DateOnly? PreviewSecurityUntil { get; init; }

    /// <summary>
    /// A non-official build whose version merely carries a hyphen label counts as a prerelease only
    /// when it stamps an entitlement or a series.
    /// </summary>
    public bool IsPrerelease =>
        PreviewEntitlement is not null || PreviewSeries is not null || (IsOfficial && HasPrereleaseLabel(Version));

    public string PreviewDescription
    {
        get
        {
            string? entitlement = PreviewEntitlement, series = PreviewSeries;
            // When both identifiers are present they combine into one phrase. When neither is
            // present the result is "no preview entitlement".
            return entitlement is not null && series is not null ?
                "the preview entitlement " + entitlement + " in the series " + series :
                entitlement is not null ? "the preview entitlement " + entitlement :
                series is not null ? "the preview series " + series :
                "no preview entitlement";
        }
    }

    /// <summary>Why this release is faulty, or <see langword="null"/> if it is fine.</summary>
    /// <remarks>
    /// Only an official build can be faulty: when its version is not valid, when it has no line date, when a
    /// prerelease version lacks a complete preview entitlement, or when a stable version carries one. Locked
    /// features then stay off.
    /// </remarks>
    public string? Fault =>
        IsOfficial && HasVersion() && LineDate is not null &&
                ((HasPrereleaseLabel(Version) && PreviewEntitlement is not null && PreviewSeries is not null && PreviewSecurityUntil is not null) ||
                 (!HasPrereleaseLabel(Version) && PreviewEntitlement is null && PreviewSeries is null && PreviewSecurityUntil is null))
            ? null
            : IsOfficial && HasVersion() && LineDate is null
                ? "This build of Garrarix.PDF is marked as an official release, but it has no release line date. Locked features stay off. Use a published release package."
                : IsOfficial && HasVersion()
                    ? HasPrereleaseLabel(Version)
                        ? "This build of Garrarix.PDF is marked as an official release, but its prerelease version " + Version + " has no complete preview entitlement (id, series and end of security support). Locked features stay off. Use a published release package."
                        : "This build of Garrarix.PDF is marked as an official release, but its stable version " + Version + " carries a preview entitlement. Locked features stay off. Use a published release package."
                    : IsOfficial
                        ? "This build of Garrarix.PDF is marked as an official release, but it has no valid version. Locked features stay off. Use a published release package."
                        : null;

    /// <summary>
    /// Whether a version string carries a prerelease label: a hyphen suffix. <c>1.0.0-alpha.2.license.9231</c>,
    /// <c>1.0.0-beta.2</c> and <c>1.0.0-rc.2</c> all count; build metadata after the plus sign does not.
    /// </summary>
    public static bool HasPrereleaseLabel(string version) => version.Split('+')[0].Contains('-', StringComparison.Ordinal);

    /// <summary>
    /// Whether <paramref name="version"/> carries an <c>alpha</c> prerelease label: a label that is <c>alpha</c> or
    /// begins with <c>alpha.</c>. The comparison ignores case.
    /// </summary>
    public static bool IsDevelopmentVersion(string version)
    {
        // Build metadata is dropped first, so a hyphen after the plus sign, as in 1.0.0+build-5,
        // is not a label.
        string core = version.Split('+')[0];
        int hyphen = core.IndexOf('-', StringComparison.Ordinal);
        // A version with no hyphen before any plus sign has no label at all.
        if (hyphen < 0)
        {
            return false;
        }
        // The label is everything after the first hyphen. 1.0.0-alpha.2 gives alpha.2 and counts,
        // while 1.0.0-alphabet and 1.0.0-beta.alpha do not.
        ReadOnlySpan<char> label = core.AsSpan(hyphen + 1);
        return label.Equals("alpha", StringComparison.OrdinalIgnoreCase)
            || label.StartsWith("alpha.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether a string is acceptable as a preview entitlement or series identifier: an ASCII letter or digit first,
    /// then ASCII letters, digits, dots, dashes or underscores, bounded to <see cref="MaxPreviewNameLength"/>
    /// characters.
    /// </summary>
    /// <remarks>
    /// The rule is shared, never re-derived. Accepting and re-escaping characters like commas or equals would allow
    /// two different identifiers to collapse into the same token or stamp pair.
    /// </remarks>
    public static bool IsPreviewName([NotNullWhen(true)] string? value) =>
        !string.IsNullOrEmpty(value) && value.Length <= MaxPreviewNameLength && char.IsAsciiLetterOrDigit(value[0]) &&
        value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>
    /// Reads the release off a stamped assembly.
    /// </summary>
    public static ReleaseInfo FromAssembly(Assembly assembly) => FromAttribute(
        assembly.GetCustomAttribute<GarrarixReleaseAttribute>(), compiledOfficial: false);

    /// <remarks>
    /// <paramref name="compiledOfficial"/> marks the release official whatever the attribute says; otherwise the
    /// attribute's <c>official</c> value decides. Values that do not parse are left out.
    /// </remarks>
    public static ReleaseInfo FromAttribute(GarrarixReleaseAttribute? attribute, bool compiledOfficial = false) => new(
        string.IsNullOrEmpty(attribute?.Version) ? "0.0.0" : attribute.Version,
        DateOnly.TryParseExact(attribute?.LineDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateOnly line) ? line : null,
        IsOfficial: compiledOfficial || string.Equals(attribute?.Official, "true", StringComparison.OrdinalIgnoreCase))
    {
        PreviewEntitlement = IsPreviewName(attribute?.Entitlement) ? attribute.Entitlement : null,
        PreviewSeries = IsPreviewName(attribute?.Series) ? attribute.Series : null,
        PreviewSecurityUntil = DateOnly.TryParseExact(attribute?.SecurityUntil, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateOnly securityUntil) ? securityUntil : null,
    };

    /// <summary>
    /// Parses one stamp line of semicolon-separated <c>name=value</c> fields, such as the payload between
    /// <c>GARRARIX-PDF-RELEASE;</c> and <c>;END</c>.
    /// </summary>
    /// <remarks>
    /// Entries without a name and unknown names are skipped.
    /// </remarks>
    public static ReleaseInfo FromStamp(string stamp, bool compiledOfficial = false)
    {
        // Parsing starts from an attribute whose fields are all empty, so any field the stamp
        // omits is read as absent.
        var attribute = new GarrarixReleaseAttribute();
        foreach (string entry in stamp.Split(';'))
        {
            int equals = entry.IndexOf('=', StringComparison.Ordinal);
            // An index of -1 skips fields with no equals sign, such as the GARRARIX-PDF-RELEASE
            // header and the END trailer. An index of 0 skips an entry whose name is empty.
            if (equals <= 0)
            {
                continue;
            }
            // The value runs from the first equals sign to the end, so it may itself contain
            // equals signs. An empty value stays empty and is later read as absent.
            string value = entry[(equals + 1)..];
            // Names match case-sensitively, and a repeated name overwrites the earlier value, so
            // the last one wins.
            switch (entry[..equals])
            {
                case "version":
                    attribute.Version = value;
                    break;
                case "lineDate":
                    attribute.LineDate = value;
                    break;
                case "official":
                    attribute.Official = value;
                    break;
                case "entitlement":
                    attribute.Entitlement = value;
                    break;
                case "series":
                    attribute.Series = value;
                    break;
                case "securityUntil":
                    attribute.SecurityUntil = value;
                    break;
            }
        }
        // Raw strings go through FromAttribute, so a stamp and an assembly attribute obey the same
        // parsing and validation rules.
        return FromAttribute(attribute, compiledOfficial);
    }

    /// <summary>True when the version has three numeric components, at least one of them not zero.</summary>
    private bool HasVersion()
    {
        string[] components = Version.Split('-', '+')[0].Split('.');
        if (components.Length != 3)
        {
            return false;
        }
        bool anyNonZero = false;
        foreach (string component in components)
        {
            // NumberStyles.None rejects signs, spaces and empty components, and so does a value
            // beyond int range.
            if (!int.TryParse(component, NumberStyles.None, CultureInfo.InvariantCulture, out int n))
            {
                return false;
            }
            // An all-zero version fails, so the 0.0.0 that FromAttribute substitutes for a missing
            // version reads as having no valid version.
            anyNonZero |= n != 0;
        }
        return anyNonZero;
    }

    /// <summary>
    /// The (major, minor) line of the version, for recognising releases of one line and predecessors of another.
    /// </summary>
    private (int Major, int Minor) MajorMinor()
    {
        string[] components = Version.Split('-', '+')[0].Split('.');
        int major = components.Length > 0 && int.TryParse(components[0], NumberStyles.None, CultureInfo.InvariantCulture, out int a)
            ? a : 0;
        int minor = components.Length > 1 && int.TryParse(components[1], NumberStyles.None, CultureInfo.InvariantCulture, out int b)
            ? b : 0;
        return (major, minor);
    }

    /// <summary>The release line as <c>major.minor</c>, the unit a subscription is bought by.</summary>
    public string Line
    {
        get
        {
            (int major, int minor) = MajorMinor();
            return $"{major}.{minor}";
        }
    }

    /// <summary>
    /// The release line before this one: <c>1.2.x</c> for 1.3.0, <c>1.x</c> for 2.0.0. Null when both major and
    /// minor are zero.
    /// </summary>
    public string? PreviousLine
    {
        get
        {
            (int major, int minor) = MajorMinor();
            if (minor > 0)
            {
                return $"{major}.{minor - 1}.x";
            }
            return major > 0 ? $"{major - 1}.x" : null;
        }
    }
}
