using System;
using System.Runtime.CompilerServices;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>Convenience members over <see cref="IRecentFiles"/>.</summary>
public static class RecentFilesExtensions
{
    /// <summary>Adds a name with no folder or bookmark.</summary>
    /// <param name="recentFiles">The recent files.</param>
    /// <param name="name">The file's display name.</param>
    /// <returns><see langword="true"/> if it was added.</returns>
    public static bool Add(this IRecentFiles recentFiles, string name)
    {
        ArgumentNullException.ThrowIfNull(recentFiles);
        ArgumentNullException.ThrowIfNull(name);

        // With RecentFiles, a blank name or one containing a line break is refused and false is
        // returned instead of an exception.
        return recentFiles.Add(new RecentFile(name));
    }
}
