using System;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>A file the user has chosen, already read into memory.</summary>
/// <remarks>
/// <para>
/// <paramref name="Bookmark"/> is whatever the platform returned when the file was
/// picked: on iOS a security scoped bookmark the application must resolve before it
/// may read the file again, <see langword="null"/> on platforms that hand over a
/// plain path. It is carried so a later save writes back to the right place; code
/// that works with a single path should prefer <see cref="SavedFile"/>.
/// </para>
/// </remarks>
public sealed record OpenedFile(string Name, byte[] Content)
{
    /// <summary>The folder the file was read from; <see langword="null"/> if unknown.</summary>
    public string? Folder { get; init; }

    /// <summary>Platform bookmark for the file; see the type remarks.</summary>
    public string? Bookmark { get; init; }

    /// <summary>The file's last-modified time; <see langword="null"/> if unknown.</summary>
    public DateTimeOffset? Modified { get; init; }
}
