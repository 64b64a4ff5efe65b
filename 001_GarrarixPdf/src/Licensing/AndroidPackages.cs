using System.Globalization;
using System.Security;

namespace Garrarix.Pdf.Licensing;

/// <summary>
/// Derives an Android package name from the paths the kernel publishes for the process and cross-
/// checks it against the package's private data folder. Owning that folder is the evidence that
/// a package name belongs to the process that is asking.
/// </summary>
internal static class AndroidPackages
{
    /// <summary>
    /// Android gives each user a range of 100,000 uids, so uid 1010123 belongs to user 10.
    /// </summary>
    private const int PerUserRange = 100_000;
    private const int MaxPackageNameLength = 255;

    /// <summary>
    /// Finds the APK belonging to the process. The name comes from "/proc/self/cmdline"; anything
    /// after a colon names a secondary process of the package and is stripped.
    /// </summary>
    public static (string PackageName, string ApkPath)? FindApk(
        string cmdline, IEnumerable<string> maps, Func<string, bool> ownsPackage)
    {
        // Arguments are separated by NUL, and only the first one, the process name, is used.
        string executable = cmdline.Split('\0')[0];
        int separator = executable.IndexOf(':', StringComparison.Ordinal);
        // For example, "a.b:remote" gives "a.b".
        string packageName = separator < 0 ? executable : executable[..separator];

        // Ownership is proved before the maps are scanned, so a name the process cannot back never
        // reaches the APK lookup.
        if (!IsPackageName(packageName) || !ownsPackage(packageName))
            return null;

        foreach (string line in maps)
        {
            // The mapped path is the only field that contains '/'. Lines without a path are
            // skipped.
            int pathStart = line.IndexOf('/', StringComparison.Ordinal);
            if (pathStart < 0)
                continue;

            string path = line[pathStart..].TrimEnd();
            // The first mapping of this package's base.apk wins.
            if (PackageOfApk(path) == packageName)
                return (packageName, path);
        }

        return null;
    }

    /// <summary>
    /// Reads the Linux user id from "/proc/&lt;pid&gt;/status" and returns the Android user that
    /// application user id belongs to.
    /// </summary>
    public static int? ReadUserId(IEnumerable<string> status)
    {
        foreach (string line in status)
        {
            if (!line.StartsWith("Uid:", StringComparison.Ordinal))
                continue;

            // The first field after "Uid:" is the real uid. The effective, saved and filesystem
            // uids that follow are ignored.
            string[] fields = line[4..].Split(['\t', ' '], StringSplitOptions.RemoveEmptyEntries);
            // NumberStyles.None admits digits only. Only the first "Uid:" line counts, and if it
            // is malformed the result is null rather than a later line.
            return fields.Length == 0 || !int.TryParse(
                fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out int userId)
                    ? null
                    : userId / PerUserRange;
        }
        return null;
    }

    /// <summary>
    /// The paths at which Android creates an application's private data folder: one inside the
    /// credential-encrypted storage, one inside the device-encrypted storage.
    /// </summary>
    public static IEnumerable<string> DataFolders(string package, int userId)
    {
        string user = userId.ToString(CultureInfo.InvariantCulture);
        // For example, user 0 and package a.b give /data/user/0/a.b and /data/user_de/0/a.b.
        yield return "/data/user/" + user + "/" + package;
        yield return "/data/user_de/" + user + "/" + package;
    }

    /// <summary>
    /// Reports whether the running process may list a folder.
    /// "UnauthorizedAccessException" is what a folder owned by another user returns even when it
    /// exists, which is why "Directory.Exists" cannot be used here.
    /// </summary>
    public static bool CanList(string folder)
    {
        try
        {
            using var entries = Directory.EnumerateFileSystemEntries(folder).GetEnumerator();
            // MoveNext touches the folder so that a denial surfaces here. An empty folder still
            // counts, because the result is ignored.
            entries.MoveNext();
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            // A missing folder (DirectoryNotFoundException is an IOException) and a denied one
            // both mean "not owned". Other exceptions propagate.
            return false;
        }
    }

    /// <summary>
    /// Derives the owning package from an APK path, or refuses when the path does not have
    /// Android's installation shape. Requiring the shape keeps an APK of any other name from
    /// becoming an identity.
    /// </summary>
    public static string? PackageOfApk(string path)
    {
        if (!path.StartsWith("/data/app/", StringComparison.Ordinal) &&
            !path.StartsWith("/mnt/expand/", StringComparison.Ordinal))
            return null;

        // Rejecting "/../" and "/./" stops a path from matching an installation prefix while
        // pointing outside it.
        if (!path.EndsWith("/base.apk", StringComparison.Ordinal) ||
            path.Contains("/../", StringComparison.Ordinal) ||
            path.Contains("/./", StringComparison.Ordinal))
            return null;

        string directory = path[..^"/base.apk".Length];
        // The package folder is the last directory before base.apk, so
        // "/data/app/~~r/a.b-s/base.apk" gives "a.b-s".
        string name = directory[(directory.LastIndexOf('/') + 1)..];
        // A package name cannot contain '-', so the first hyphen ends it: "a.b-s" gives "a.b".
        int suffix = name.IndexOf('-', StringComparison.Ordinal);
        string packageName = suffix < 0 ? name : name[..suffix];

        return IsPackageName(packageName) ? packageName : null;
    }

    /// <summary>Reports whether a name has Android's application package shape.</summary>
    public static bool IsPackageName(string name)
    {
        // A name that is empty or longer than 255 characters is refused before splitting.
        if (name.Length is > MaxPackageNameLength or 0)
            return false;

        int segments = 0;
        foreach (string segment in name.Split('.'))
        {
            // Every segment must be non-empty and start with an ASCII letter, so leading, trailing
            // or doubled dots fail.
            if (segment.Length == 0 || !char.IsAsciiLetter(segment[0]))
                return false;

            foreach (char character in segment)
            {
                if (!char.IsAsciiLetterOrDigit(character) && character != '_')
                    return false;
            }
            segments++;
        }
        // "a.b" passes; "ab" does not.
        return segments >= 2;
    }
}
