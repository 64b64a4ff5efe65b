using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Garrarix.Pdf.Licensing;

/// <summary>
/// One release line of the products covered by a subscription, stated in a licence.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Holds"/> answers whether a particular release is named by a set of records.
/// </para>
/// <para>
/// A record names a line once and either lists the patches it grants, in <see cref="Patches"/>, or sets
/// <see cref="AllPatches"/> for the whole line, so a subscription's delivery need not enumerate every release.
/// </para>
/// </remarks>
internal sealed record ReleaseDelivery(int Major, int Minor, IReadOnlyList<int> Patches, bool AllPatches = false)
{
    /// <summary>The most records a licence may carry.</summary>
    public const int MaxDeliveries = 256;

    /// <summary>The most patches one record may name.</summary>
    public const int MaxPatches = 1024;

    /// <summary>The line of the release, for example <c>1.3</c>.</summary>
    public string Line => string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}");

    /// <summary>
    /// The versions the record grants, spelled in full. A <see cref="AllPatches"/> record has no finite expansion,
    /// so for it this is a single <c>1.3.*</c> entry, which no release version can equal.
    /// </summary>
    public IEnumerable<string> Versions => AllPatches
        ? [string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.*")]
        : Patches.Select(p => string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{p}"));

    /// <summary>Whether the first of <paramref name="deliveries"/> that names this release's line grants it.</summary>
    /// <param name="patch">
    /// The release's own patch, or <see langword="null"/> when the release has none; a release without a patch is
    /// granted by any record of its line.
    /// </param>
    public static bool Holds(IReadOnlyList<ReleaseDelivery> deliveries, int major, int minor, int? patch)
    {
        foreach (ReleaseDelivery delivery in deliveries)
        {
            if (delivery.Major != major || delivery.Minor != minor)
            {
                continue;
            }
            // Only the first record of the line decides. With records 1.3 {0, 2} and then 1.3 for
            // all patches, release 1.3.1 is refused because the second record is never reached.
            return patch is not int p || delivery.AllPatches || delivery.Patches.Contains(p);
        }
        // When no record names the release's line, the release is not granted.
        return false;
    }

    /// <summary>
    /// Reads the line and the patch out of a release version string, for use where a record must be matched against
    /// the classic string its license carries.
    /// </summary>
    /// <returns>
    /// The parsed <paramref name="version"/>, or <see langword="null"/> when it is not two to four numeric
    /// components separated by dots. A two-component version has no patch.
    /// </returns>
    public static (int Major, int Minor, int? Patch)? ParseVersion(string version)
    {
        // The prerelease suffix and build metadata are cut off before splitting, so 1.3.2-rc.1+abc
        // reads as 1.3.2.
        string[] components = version.Split('-', '+')[0].Split('.');
        if (components.Length is < 2 or > 4)
        {
            return null;
        }
        var numbers = new int[components.Length];
        for (int i = 0; i < components.Length; i++)
        {
            // NumberStyles.None rejects signs, spaces and empty components such as the middle of
            // 1..2, and a value beyond int range also fails; any of these leaves the whole version
            // unparsed.
            if (!int.TryParse(components[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
            {
                return null;
            }
        }
        // A fourth component must still be numeric, but it is not returned.
        return (numbers[0], numbers[1], components.Length is > 2 ? numbers[2] : null);
    }

    /// <summary>Names the records in a form suitable for <c>LicenseInfo.ReleaseBinding</c>.</summary>
    public static string Describe(IReadOnlyList<ReleaseDelivery> deliveries)
    {
        // An all-patches record is shown as "every 1.3 release" rather than as its 1.3.*
        // placeholder.
        var items = deliveries.SelectMany(d => d.AllPatches
            ? [string.Create(CultureInfo.InvariantCulture, $"every {d.Line} release")]
            : d.Versions).ToList();
        // More than twelve items are cut short: fifteen give the first twelve followed by "and 3
        // more".
        return items.Count > 12
            ? string.Join(", ", items.Take(12)) + string.Create(CultureInfo.InvariantCulture, $" and {items.Count - 12} more")
            : string.Join(", ", items);
    }
}
