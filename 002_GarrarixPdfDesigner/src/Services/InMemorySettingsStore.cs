using System;
using System.Collections.Generic;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>A settings store that forgets when the process does.</summary>
/// <remarks>
/// The fallback for a host that has not wired platform storage: the
/// designer works, the recent list does not survive it.
/// </remarks>
public sealed class InMemorySettingsStore : ISettingsStore
{
    /// <summary>
    /// Keys are ordinal, so they must match exactly and culture plays no part.
    /// </summary>
    private readonly Dictionary<string, string> values = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public string? GetValue(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return values.TryGetValue(key, out var value) ? value : null;
    }

    /// <inheritdoc />
    public void SetValue(string key, string? value)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Storing null removes the key, so a later GetValue returns null, the same as for a key
        // never set.
        if (value is null)
        {
            values.Remove(key);
        }
        else
        {
            values[key] = value;
        }
    }
}
