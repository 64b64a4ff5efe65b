namespace Garrarix.Pdf.Licensing;

/// <summary>
/// Replacement licences: the licences a licence service hands an application for its app id, saved per
/// user and found again at the next start.
/// </summary>
/// <remarks>
/// A replacement counts only when it verifies like any licence, is bound to the registered app id, and is
/// the licence in use or newer than it. The folders are <c>Garrarix/Pdf/Licences/&lt;app id&gt;</c> under the
/// user's local application data and, for licences an administrator places for every user, under the
/// machine's common application data.
/// </remarks>
internal static class LicenseReplacements
{
    /// <summary>The extension of a saved replacement licence.</summary>
    public const string Extension = ".lic";

    /// <summary>The longest app id that is used as a folder name.</summary>
    public const int MaxFolderNameLength = 128;

    /// <summary>
    /// The effective licence for <paramref name="appId"/>: the verified licence narrowed to the app id, or
    /// the newest usable replacement saved for it.
    /// </summary>
    public static LicenseState Resolve(LicenseState verified, string? appId, LicenseEnvironment environment)
    {
        // Without an app id there is neither a binding to check nor a folder to look in.
        if (appId is null)
            return verified;

        LicenseState effective = LicenseVerifier.ForApp(verified, appId);
        if (environment.IsBrowser || !IsFolderName(appId))
            return effective;

        foreach (string path in Candidates(appId, environment))
        {
            byte[] bytes;
            try
            {
                bytes = environment.ReadFile(path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                  or ArgumentException or NotSupportedException)
            {
                // A file that cannot be read is passed over, as a file that is not there.
                continue;
            }

            LicenseState candidate = LicenseVerifier.ForApp(
                LicenseVerifier.Verify(bytes, LicenseSource.Replacement, path, environment), appId);
            if (candidate.Info.IsValid && IsUsable(candidate, appId) && Supersedes(effective, candidate))
                effective = candidate;
        }

        return effective;
    }

    /// <summary>Whether a replacement is bound to the app id it is used for.</summary>
    public static bool IsUsable(LicenseState candidate, string appId) =>
        string.Equals(candidate.Info.AppId, appId, StringComparison.Ordinal);

    /// <summary>The refusal of a replacement that is not bound to the app id.</summary>
    public static LicenseState NotUsable(LicenseState candidate, string appId) => new(0,
        LicenseVerifier.WithProblem(candidate.Info, LicenseProblem.AppIdMismatch, LicenseMessages.NotUsable(candidate.Info, appId)), null);

    /// <summary>The refusal of a replacement that is not newer than the licence in use.</summary>
    public static LicenseState NotNewer(LicenseState candidate, LicenseState effective) => new(0,
        LicenseVerifier.WithProblem(candidate.Info, LicenseProblem.NotNewer, LicenseMessages.NotNewer(candidate.Info, effective.Info)), null);

    /// <summary>
    /// Whether <paramref name="candidate"/> takes the place of <paramref name="effective"/>: a licence in
    /// force replaces one that is refused, and of two in force the one with the later end of updates, or
    /// with the same end the later issued, wins.
    /// </summary>
    public static bool Supersedes(LicenseState effective, LicenseState candidate)
    {
        LicenseInfo current = effective.Info, next = candidate.Info;
        if (!next.IsValid)
            return false;
        if (!current.IsValid)
            return true;

        int updates = Nullable.Compare(next.UpdatesUntil, current.UpdatesUntil);
        return updates > 0 || updates == 0 && Nullable.Compare(next.ValidFrom, current.ValidFrom) > 0;
    }

    /// <summary>
    /// Whether an app id is safe as one folder name: ASCII letters, digits, dots, dashes and underscores,
    /// beginning with a letter or digit.
    /// </summary>
    public static bool IsFolderName(string appId) =>
        appId.Length is > 0 and <= MaxFolderNameLength && char.IsAsciiLetterOrDigit(appId[0]) &&
        appId.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_') &&
        !appId.Contains("..", StringComparison.Ordinal);

    /// <summary>The name a replacement is saved under: its fingerprint, so one licence is one file.</summary>
    public static string FileName(LicenseInfo info)
    {
        string fingerprint = info.Fingerprint ?? throw new ArgumentException("A replacement licence without a fingerprint is not saved.", nameof(info));
        int colon = fingerprint.IndexOf(':', StringComparison.Ordinal);
        return fingerprint[(colon + 1)..] + Extension;
    }

    /// <summary>
    /// Reads a licence file, but no more than one byte past the largest licence, so that a huge file is
    /// refused as too large without being read whole.
    /// </summary>
    public static byte[] ReadBounded(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var buffer = new byte[LicenseVerifier.MaxInputLength + 1];
        int total = 0, read;
        while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
            total += read;
        return buffer[..total];
    }

    /// <summary>The replacement files saved for an app id in the user's folder, newest name order.</summary>
    public static IReadOnlyList<string> FindInFolders(string appId) =>
        UserFolder(appId) is { } folder && Directory.Exists(folder)
            ? [.. Directory.EnumerateFiles(folder, "*" + Extension).Order(StringComparer.Ordinal)]
            : [];

    /// <summary>The machine-wide folder an administrator placed replacements in for an app id; null when there is none.</summary>
    public static string? FindOpenMachineFolder(string appId)
    {
        string root = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
        if (string.IsNullOrEmpty(root))
            return null;
        string folder = Path.Combine(root, "Garrarix", "Pdf", "Licences", appId);
        return Directory.Exists(folder) ? folder : null;
    }

    /// <summary>Saves a replacement in the user's folder for the app id and returns its path.</summary>
    public static string WriteToUserFolder(string appId, string fileName, byte[] licence)
    {
        string folder = UserFolder(appId) ?? throw new PlatformNotSupportedException("This platform has no folder for licence files.");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, fileName);
        File.WriteAllBytes(path, licence);
        return path;
    }

    private static string? UserFolder(string appId)
    {
        string root = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        return string.IsNullOrEmpty(root) ? null : Path.Combine(root, "Garrarix", "Pdf", "Licences", appId);
    }

    private static IEnumerable<string> Candidates(string appId, LicenseEnvironment environment)
    {
        foreach (string path in environment.FindReplacements(appId))
            yield return path;

        if (environment.FindOpenMachineFolder(appId) is { } machine && Directory.Exists(machine))
            foreach (string path in Directory.EnumerateFiles(machine, "*" + Extension).Order(StringComparer.Ordinal))
                yield return path;
    }
}
