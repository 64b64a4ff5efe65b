/*
 * Finds font files by walking a list of folders and everything under them, by default the usual
 * system and user font folders of Windows, macOS and Linux, and opens a found file for reading.
 * GetFonts scans the disk again on every call; nothing is cached.
 */
namespace Garrarix.Pdf.Designer.Services;

/// <summary>The desktop's font provider: the font files in the operating system's and the user's font folders.</summary>
public sealed class SystemFontProvider : IFontProvider
{
    /// <summary>
    /// Extensions are matched case-insensitively, so ".TTF" counts; unlike the asset store's list,
    /// no .woff or .woff2 files are taken.
    /// </summary>
    private static readonly string[] Extensions = [".ttf", ".otf", ".ttc", ".otc"];

    private readonly IReadOnlyList<string> folders;

    /// <summary>Looks in the usual font folders of Windows, macOS and Linux.</summary>
    public SystemFontProvider()
        : this(DefaultFolders())
    {
    }

    /// <summary>Looks in the given folders and everything under them.</summary>
    public SystemFontProvider(IReadOnlyList<string> folders)
    {
        ArgumentNullException.ThrowIfNull(folders);
        this.folders = folders;
    }

    /// <inheritdoc />
    public IReadOnlyList<FontFileInfo> GetFonts()
    {
        // Inaccessible subfolders are skipped instead of throwing, so one locked folder does not
        // end the scan.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        // Ordinal comparison: the same file reached through two overlapping listed folders is kept
        // once, but paths differing only in case are kept twice.
        return folders.Where(Directory.Exists)
            .SelectMany(folder => Directory.EnumerateFiles(folder, "*", options))
            .Where(file => Extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.Ordinal)
            .Select(file => new FontFileInfo(Path.GetFileName(file), file))
            .ToList();
    }

    /// <inheritdoc />
    public Stream Open(FontFileInfo font)
    {
        ArgumentNullException.ThrowIfNull(font);
        // Location holds the full path found by GetFonts; the caller disposes the stream.
        return File.OpenRead(font.Location);
    }

    private static string[] DefaultFolders()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Entries that do not exist on this system, including an empty path, are dropped by the
        // Directory.Exists filter in GetFonts.
        return
        [
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts"),
            "/Library/Fonts",
            "/System/Library/Fonts",
            Path.Combine(home, "Library", "Fonts"),
            "/usr/share/fonts",
            "/usr/local/share/fonts",
            Path.Combine(home, ".fonts"),
            Path.Combine(home, ".local", "share", "fonts"),
        ];
    }
}
