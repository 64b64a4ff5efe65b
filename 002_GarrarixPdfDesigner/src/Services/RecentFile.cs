using System;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>A file the designer opened, kept so the user need not find it again.</summary>
/// <remarks>
/// <paramref name="Bookmark"/> is the platform's way of letting a sandboxed
/// file name that one file again (on iOS a security scoped bookmark the
/// application must resolve before it may read).
/// </remarks>
public sealed record RecentFile(string Name)
{
    /// <summary>The folder the file was in; <see langword="null"/> if unknown.</summary>
    public string? Folder { get; init; }

    /// <summary>Platform bookmark for the file; see the type remarks.</summary>
    public string? Bookmark { get; init; }

    /// <summary>When the file was last opened; <see langword="null"/> if unknown.</summary>
    public DateTimeOffset? OpenedAt { get; init; }

    /// <summary>
    /// <see langword="true"/> if both are this file: the same <see cref="Bookmark"/> where
    /// both have one (a file can legitimately live at more than one path), otherwise the
    /// same <see cref="Name"/> and <see cref="Folder"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="other"/> is <see langword="null"/>.
    /// </exception>
    public bool IsSameFile(RecentFile other)
    {
        ArgumentNullException.ThrowIfNull(other);

        // The bookmark decides only when both sides have one. If either lacks it, name and folder
        // decide, so a bookmarked entry can match an unbookmarked one in the same place.
        if (Bookmark is not null && other.Bookmark is not null)
        {
            return string.Equals(Bookmark, other.Bookmark, StringComparison.Ordinal);
        }

        // Ordinal comparison treats names that differ only in case as different files. Two null
        // folders compare equal.
        return string.Equals(Name, other.Name, StringComparison.Ordinal)
            && string.Equals(Folder, other.Folder, StringComparison.Ordinal);
    }
}
