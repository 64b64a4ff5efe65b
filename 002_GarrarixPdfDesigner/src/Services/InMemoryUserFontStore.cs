using System;
using System.Collections.Generic;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>Fonts kept in memory, for when nothing is kept across runs.</summary>
public sealed class InMemoryUserFontStore : IUserFontStore
{
    private readonly List<UserFontFile> fonts = [];

    /// <inheritdoc />
    public IReadOnlyList<UserFontFile> Load() => [.. fonts];

    /// <inheritdoc />
    public bool Save(UserFontFile font)
    {
        ArgumentNullException.ThrowIfNull(font);
        // Saving a file name again replaces the font and moves it to the end; there is no size
        // limit, so Save always returns true.
        fonts.RemoveAll(f => f.FileName == font.FileName);
        fonts.Add(font);
        return true;
    }

    /// <inheritdoc />
    public void Remove(string fileName) => fonts.RemoveAll(f => f.FileName == fileName);
}
