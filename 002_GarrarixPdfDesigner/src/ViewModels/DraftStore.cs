using System.Text.Json;
using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>Keeps one draft in the settings, so it outlives the process.</summary>
public sealed class DraftStore
{
    /// <summary>The settings key the draft is kept under.</summary>
    public const string DraftKey = "draft";

    /// <summary>The largest source kept, in characters; a larger draft is not kept.</summary>
    public const int MaxSourceLength = 4 * 1024 * 1024;

    private readonly ISettingsStore store;

    /// <summary>Keeps the draft in <paramref name="store"/>.</summary>
    public DraftStore(ISettingsStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        this.store = store;
    }

    /// <summary>The kept draft, or null when there is none or it cannot be read.</summary>
    public Draft? Load()
    {
        try
        {
            return store.GetValue(DraftKey) is { Length: > 0 } text ? JsonSerializer.Deserialize<Draft>(text) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Keeps <paramref name="draft"/> in place of the last one; false when it is too
    /// large or the settings cannot be written.</summary>
    public bool Save(Draft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (draft.Source.Length > MaxSourceLength)
        {
            return false;
        }
        try
        {
            store.SetValue(DraftKey, JsonSerializer.Serialize(draft));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Drops the kept draft.</summary>
    public void Clear()
    {
        try
        {
            store.SetValue(DraftKey, null!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Nothing more to do: the draft comes back next time and can be discarded then.
        }
    }
}
