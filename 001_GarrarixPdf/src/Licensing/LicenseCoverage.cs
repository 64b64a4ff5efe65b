/*
 * Decides whether a licence covers one given version of the library and reports the verdict as a
 * LicenseCoverage with a status and a full-sentence message. Check parses the version into a
 * release line and runs Preview for the prerelease rules. It then tries, in turn, the trial rule,
 * a missing end of updates, the licence's delivery list, and finally a comparison of the line's
 * start date with that end of updates. When no date is given for the line, it infers one from the
 * build if the asked version shares or precedes the build's line. Each branch returns at once, so
 * the order of the checks decides which verdict wins.
 */
using System.Globalization;

namespace Garrarix.Pdf.Licensing;

/// <summary>
/// Whether a licence covers one version of Garrarix.PDF.
/// </summary>
public sealed class LicenseCoverage
{
    internal LicenseCoverage(string version, string line, DateOnly? lineDate,
        LicenseCoverageStatus status, string message)
    {
        Version = version;
        Line = line;
        LineDate = lineDate;
        Status = status;
        Message = message;
    }

    /// <summary>
    /// The version that was asked about, as it was written.
    /// </summary>
    public string Version { get; }

    /// <summary>
    /// The release line it belongs to, as in 2.1.
    /// </summary>
    public string Line { get; }

    /// <summary>
    /// When the line's first release came out, when it is known.
    /// </summary>
    public DateOnly? LineDate { get; }

    /// <summary>
    /// Unknown is returned where the check lacks a date, an end of updates or a preview entitlement
    /// to decide by.
    /// </summary>
    public LicenseCoverageStatus Status { get; }

    /// <summary>
    /// True when the licence permits producing output with this version.
    /// </summary>
    public bool IsCovered => Status is LicenseCoverageStatus.Covered;

    /// <summary>
    /// What the licence does about this version, in full sentences.
    /// </summary>
    public string Message { get; }

    public override string ToString() => Message;

    /// <summary>
    /// Checks one version against a licence.
    /// This reads no file, so it is deterministic.
    /// </summary>
    internal static LicenseCoverage Check(LicenseInfo info, ReleaseInfo build, string version, DateOnly? lineDate)
    {
        // The version must contain text; it is trimmed before parsing and stored trimmed, so "
        // 2.1.0 " gives Version "2.1.0" and Line "2.1".
        ArgumentException.ThrowIfNullOrWhiteSpace(version);

        if (ReleaseDelivery.ParseVersion(version.Trim()) is not { } numbers)
            throw new ArgumentException($"'{version}' is not a version such as 2.1.0.", nameof(version));
        var line = $"{numbers.Major}.{numbers.Minor}";

        var release = new ReleaseInfo(version.Trim(), lineDate, false);
        // An invalid licence ends the check here unless its problem is NotCovered or NotDelivered;
        // such licences still go on to be judged for this version.
        if (!info.IsValid && info.ProblemKind is not (LicenseProblem.NotCovered or LicenseProblem.NotDelivered))
            return new LicenseCoverage(release.Version, line, lineDate, LicenseCoverageStatus.NotCovered,
                $"No valid licence covers Garrarix.PDF {line}. {info.Problem}");

        // The prerelease rules run before everything else, so a preview licence is never judged by
        // an end of updates.
        var preview = Preview(info, build, release.Version, line, lineDate);
        if (preview is not null)
            return preview;

        // A trial licence covers every version without any date check; the message names its end
        // day only when ValidUntil is set, taken as a UTC date.
        if (info.Kind is LicenseKind.Trial)
            return new LicenseCoverage(release.Version, line, lineDate, LicenseCoverageStatus.Covered,
                "Your trial licence covers every release of Garrarix.PDF" +
                (info.ValidUntil is { } trialEnds ? " until it ends on " + Date(DateOnly.FromDateTime(trialEnds.UtcDateTime)) : string.Empty) + ".");

        // A commercial licence names the day its updates end.
        if (info.UpdatesUntil is not { } until)
            return new LicenseCoverage(release.Version, line, lineDate, LicenseCoverageStatus.Unknown,
                $"Your licence {info.ShortId} ({info.Licensee}) names no end of its updates, so this release cannot " +
                $"tell whether it covers Garrarix.PDF {line}.");

        // A licence that names the releases it delivers decides by them.
        if (info.Deliveries is { } deliveries && !ReleaseDelivery.Holds(deliveries, numbers.Major, numbers.Minor, numbers.Patch))
            return new LicenseCoverage(release.Version, line, lineDate, LicenseCoverageStatus.NotCovered,
                string.Join(' ', LicenseMessages.NotDelivered(info, release.Version)));

        // If the build's own version cannot be parsed, built is null and neither inference below
        // applies.
        var built = ReleaseDelivery.ParseVersion(build.Version);
        var sameLine = built is { } buildNumbers && buildNumbers.Major == numbers.Major && buildNumbers.Minor == numbers.Minor;
        // Only a version in the build's own line borrows build.LineDate. If the build has no date
        // either, that version is reported covered without any date check.
        if (lineDate is null && sameLine)
        {
            // A version of this build's release line started when the build's line did.
            lineDate = build.LineDate;
            // The release is rebuilt so that the final NotCovered message receives the borrowed
            // date.
            release = new ReleaseInfo(release.Version, lineDate, false);
            if (lineDate is null)
                return new LicenseCoverage(release.Version, line, null, LicenseCoverageStatus.Covered,
                    $"Your licence {info.ShortId} ({info.Licensee}) covers this build of Garrarix.PDF {line}.");
        }

        // This branch handles a version in an earlier line than the build, for example 2.1 or 1.9
        // against a 2.3 build, ordered by (major, minor). If the build's line started before the
        // end of updates, the earlier line started earlier still and is covered.
        if (lineDate is null && built is not null && (numbers.Major, numbers.Minor) is var (pdf, library) && (pdf < built.Value.Major || pdf == built.Value.Major && library < built.Value.Minor)
            && build.LineDate is { } earlierLine && earlierLine < until)
            return new LicenseCoverage(release.Version, line, lineDate, LicenseCoverageStatus.Covered,
                $"Your licence {info.ShortId} ({info.Licensee}) covers Garrarix.PDF {line}: it includes updates until {Date(until)}, and the {line} release line started before the {build.Line} line, which it covers.");

        // With still no date, the answer stays Unknown and the message asks for the release day of
        // the line's .0 version.
        if (lineDate is null)
            return new LicenseCoverage(release.Version, line, lineDate, LicenseCoverageStatus.Unknown,
                $"This release does not know when the {line} release line started. Your licence {info.ShortId} ({info.Licensee}) " +
                $"covers every release line that started before {Date(until)}. Give the day the {line}.0 release came out to check it.");

        // The comparison is strict, so a line that started on the very day updates end is not
        // covered.
        if (lineDate is { } started && started < until)
            return new LicenseCoverage(release.Version, line, lineDate, LicenseCoverageStatus.Covered,
                $"Your licence {info.ShortId} ({info.Licensee}) covers Garrarix.PDF {line}: it includes updates until {Date(until)}, and the {line} release line started on {Date(lineDate.Value)}.");

        return new LicenseCoverage(release.Version, line, lineDate, LicenseCoverageStatus.NotCovered,
            string.Join(' ', new[] { $"Your licence does not cover Garrarix.PDF {line}." }.Concat(LicenseMessages.NotCovered(info, release))));
    }

    /// <summary>
    /// Returns a verdict when the prerelease rules decide the case, or null to let Check continue;
    /// null comes only for a licence without Preview and a version that is not a prerelease.
    /// </summary>
    private static LicenseCoverage? Preview(LicenseInfo info, ReleaseInfo build, string version, string line,
        DateOnly? lineDate)
    {
        var sameVersion = string.Equals(version, build.Version, StringComparison.Ordinal);
        // For the build's own version, the build's flag decides; for any other version, a
        // prerelease label counts only when the version is not a development version.
        var isPrerelease = sameVersion ? build.IsPrerelease : ReleaseInfo.HasPrereleaseLabel(version) && !ReleaseInfo.IsDevelopmentVersion(version);

        if (info.Preview is { } licenced)
        {
            var description = PreviewEntitlement.Describe(licenced);

            // A preview licence is refused by every version that has no prerelease label.
            if (!ReleaseInfo.HasPrereleaseLabel(version))
                return new LicenseCoverage(version, line, lineDate, LicenseCoverageStatus.NotCovered,
                    $"Your licence {info.ShortId} ({info.Licensee}) is a prerelease licence for {description}. " +
                    $"Stable releases such as Garrarix.PDF {version} do not accept it.");

            if (sameVersion)
            {
                if (!build.IsPrerelease)
                    return new LicenseCoverage(version, line, lineDate, LicenseCoverageStatus.NotCovered,
                        string.Join(' ', LicenseMessages.PreviewMismatch(info, build)));

                // When called from Check, an invalid licence here can only carry a NotCovered or
                // NotDelivered problem, and its problem lines become the message.
                if (!info.IsValid)
                    return new LicenseCoverage(version, line, lineDate, LicenseCoverageStatus.NotCovered,
                        string.Join(' ', info.ProblemLines));

                return new LicenseCoverage(version, line, lineDate, LicenseCoverageStatus.Covered,
                    $"Your prerelease licence {info.ShortId} ({info.Licensee}) covers this build of Garrarix.PDF {version}, " +
                    $"which has {build.PreviewDescription}.");
            }

            // A labelled version that is not a prerelease at this point is a development version,
            // which does not accept a preview licence.
            if (!isPrerelease)
                return new LicenseCoverage(version, line, lineDate, LicenseCoverageStatus.NotCovered,
                    $"Your licence {info.ShortId} ({info.Licensee}) is a prerelease licence for {description}. " +
                    $"Garrarix.PDF {version} is a development build of develop, which carries no preview entitlement and does not accept it.");

            // Another prerelease's entitlement is not known to this build, so the answer is
            // Unknown.
            return new LicenseCoverage(version, line, lineDate, LicenseCoverageStatus.Unknown,
                $"Your licence {info.ShortId} ({info.Licensee}) is a prerelease licence for {description}. This " +
                $"release cannot tell which preview entitlement Garrarix.PDF {version} has. Check it with that build.");
        }

        if (!isPrerelease) return null;

        if (!sameVersion)
            return new LicenseCoverage(version, line, lineDate, LicenseCoverageStatus.NotCovered,
                $"Your licence {info.ShortId} ({info.Licensee}) is not a prerelease licence. Garrarix.PDF {version} is a " +
                $"prerelease, and a prerelease accepts only a prerelease licence that names its preview entitlement. " +
                $"Use a stable release, or ask for a prerelease licence for that build.");

        // The build's own prerelease, met with a licence that has no Preview entitlement, gets the
        // mismatch message.
        return new LicenseCoverage(version, line, lineDate, LicenseCoverageStatus.NotCovered,
            string.Join(' ', LicenseMessages.PreviewMismatch(info, build)));
    }

    /// <summary>
    /// Uses yyyy-MM-dd with the invariant culture so the messages read the same in every locale.
    /// </summary>
    private static string Date(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
