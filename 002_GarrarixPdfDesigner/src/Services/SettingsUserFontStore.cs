using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>A font file the user added.</summary>
public sealed record UserFontFile(string FileName, byte[] Content);

/// <summary>Fonts the user added, kept where settings are kept.</summary>
/// <remarks>
/// This is the layer that keeps the file name.
/// </remarks>
public sealed class SettingsUserFontStore : IUserFontStore
{
    /// <summary>The key the names of the added fonts are kept under.</summary>
    public const string IndexKey = "user-fonts";

    /// <summary>The beginning of the key each font's bytes are kept under.</summary>
    public const string FontKeyPrefix = "user-font:";

    /// <summary>The largest font the store keeps, in bytes.</summary>
    public const int MaxBytes = 1024 * 1024 + 512 * 1024; // 1.5 MiB.

    private readonly ISettingsStore store;

    public SettingsUserFontStore(ISettingsStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        this.store = store;
    }

    /// <inheritdoc />
    public IReadOnlyList<UserFontFile> Load()
    {
        List<UserFontFile> fonts = [];
        foreach (string name in Index())
        {
            // A name in the index with no stored bytes is skipped but stays in the index.
            string? content = Read(FontKeyPrefix + name);
            if (string.IsNullOrEmpty(content)) continue;

            try { fonts.Add(new UserFontFile(name, Convert.FromBase64String(content))); }
            catch (FormatException) { } // A corrupt value must not stop the other fonts from loading.
        }
        return fonts;
    }

    /// <inheritdoc />
    public bool Save(UserFontFile font)
    {
        ArgumentNullException.ThrowIfNull(font);
        // A font over MaxBytes is refused before anything is written; at 1.5 MiB, 1,572,864 bytes
        // would become 2,097,152 Base64 characters.
        if (font.Content.Length > MaxBytes) return false;

        List<string> names = Index();
        // Saving a file name again replaces its bytes and keeps its place in the index.
        if (!names.Contains(font.FileName, StringComparer.Ordinal)) names.Add(font.FileName);

        // The bytes are written before the index, and the index only when they succeed, so a
        // failed write never adds a name that has no bytes.
        return Write(FontKeyPrefix + font.FileName, Convert.ToBase64String(font.Content))
            && Write(IndexKey, JsonSerializer.Serialize(names, UserFontJsonContext.Default.ListString));
    }

    /// <inheritdoc />
    public void Remove(string fileName)
    {
        ArgumentNullException.ThrowIfNull(fileName);

        List<string> names = Index();
        names.RemoveAll(name => string.Equals(name, fileName, StringComparison.Ordinal));

        // The index is cleared first, so if the bytes cannot then be cleared, no name points at
        // them and Load never reads them. An empty index is written as no value.
        Write(IndexKey, names.Count == 0 ? null : JsonSerializer.Serialize(names, UserFontJsonContext.Default.ListString));
        Write(FontKeyPrefix + fileName, null);
    }

    /// <summary>The names of the fonts the user added, in the order they were added.</summary>
    private List<string> Index()
    {
        string? json = Read(IndexKey);
        if (string.IsNullOrEmpty(json)) return [];

        // A damaged index reads as empty, so every added font drops out of Load, and the next Save
        // replaces the index with that one name.
        try { return JsonSerializer.Deserialize(json, UserFontJsonContext.Default.ListString) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>A setting, or no setting when the store cannot be read.</summary>
    /// <remarks>
    /// A damaged settings file must not stop the Designer starting with its bundled fonts;
    /// the warning is what the person who finds their added font gone is pointed at next.
    /// </remarks>
    private string? Read(string key)
    {
        try { return store.GetValue(key); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            System.Diagnostics.Trace.TraceWarning("Cannot read the setting {0}: {1}", key, exception.Message);
            return null;
        }
    }

    /// <summary>Keep the setting; false when the store cannot be written.</summary>
    private bool Write(string key, string? value)
    {
        try { store.SetValue(key, value); return true; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            System.Diagnostics.Trace.TraceWarning("Cannot save the setting {0}: {1}", key, exception.Message);
            return false;
        }
    }
}
