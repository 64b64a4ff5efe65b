/*
 * Keeps the recently opened files newest first, capped at a capacity, and stores them as JSON
 * under one settings key. The constructor reads and cleans the stored value, Add and Remove change
 * the list and then write it back whole, and Clear deletes the key. The stored value may be a JSON
 * array or plain names, one per line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>The designer's list of recently opened files.</summary>
public sealed class RecentFiles : IRecentFiles
{
    /// <summary>The key the list is stored under in the settings store.</summary>
    public const string SettingsKey = "recent-files";

    private readonly ISettingsStore settings;
    private readonly int capacity;
    private readonly List<RecentFile> items;

    /// <summary>Creates a recent files list, reading it from <paramref name="settings"/>.</summary>
    /// <param name="settings">Where the list is kept between runs.</param>
    /// <param name="capacity">How many files to keep; must be at least 1.</param>
    /// <exception cref="ArgumentNullException"><paramref name="settings"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="capacity"/> is less than 1.</exception>
    public RecentFiles(ISettingsStore settings, int capacity = 10)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);

        this.settings = settings;
        this.capacity = capacity;
        // Parse drops unusable names and duplicates and stops at capacity, so the list starts
        // within its rules.
        items = Parse(settings.GetValue(SettingsKey), capacity);
    }

    /// <inheritdoc />
    public IReadOnlyList<RecentFile> Items => items;

    /// <inheritdoc />
    public bool Add(RecentFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // A blank name, or one with a line break, is refused and the list is left untouched.
        if (!CanStore(file.Name))
        {
            return false;
        }

        // Removing the same file first keeps one entry per file and moves a re-added file to the
        // front. Example with capacity 3: [A,B,C] plus B gives [B,A,C]; then adding D gives
        // [D,B,A,C], trimmed to [D,B,A].
        items.RemoveAll(file.IsSameFile);
        items.Insert(0, file);
        if (items.Count > capacity)
        {
            items.RemoveRange(capacity, items.Count - capacity);
        }

        Save();
        return true;
    }

    /// <inheritdoc />
    public void Remove(RecentFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // Nothing is written unless an entry was actually removed.
        if (items.RemoveAll(file.IsSameFile) > 0)
        {
            Save();
        }
    }

    /// <inheritdoc />
    public void Clear()
    {
        items.Clear();
        // Null deletes the key, which Parse later reads as an empty list.
        settings.SetValue(SettingsKey, null);
    }

    private void Save()
    {
        settings.SetValue(SettingsKey, JsonSerializer.Serialize(items, DesignerJsonContext.Default.ListRecentFile));
    }

    private static List<RecentFile> Parse(string? stored, int capacity)
    {
        if (string.IsNullOrEmpty(stored))
        {
            return [];
        }

        IEnumerable<RecentFile> candidates;
        // A leading '[' means JSON; any other text is read as one name per line.
        if (stored.StartsWith('['))
        {
            try
            {
                candidates = JsonSerializer.Deserialize(stored, DesignerJsonContext.Default.ListRecentFile) ?? [];
            }
            catch (JsonException)
            {
                // Malformed JSON gives an empty list instead of failing construction.
                return [];
            }
        }
        else
        {
            candidates = stored.Split('\n').Select(name => new RecentFile(name));
        }

        var parsed = new List<RecentFile>();
        foreach (var file in candidates)
        {
            // Null JSON entries are skipped, and the first of any duplicates wins, matching
            // newest-first order.
            if (file is not null && CanStore(file.Name) && !parsed.Exists(file.IsSameFile))
            {
                parsed.Add(file);
            }

            // This check comes after adding, so the loop ends once capacity entries are kept.
            if (parsed.Count == capacity)
            {
                break;
            }
        }

        return parsed;
    }

    private static bool CanStore(string name)
        => !string.IsNullOrWhiteSpace(name) && !name.Contains('\n', StringComparison.Ordinal) && !name.Contains('\r', StringComparison.Ordinal);
}
