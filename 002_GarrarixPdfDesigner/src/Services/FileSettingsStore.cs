using System.Text.Json;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// The desktop's settings store: every value is kept in one JSON file, rewritten on each change,
/// so preferences, recent files and the open tabs outlive the process.
/// </summary>
public sealed class FileSettingsStore : ISettingsStore
{
    private readonly string path;
    private readonly Dictionary<string, string> values;
    private readonly Lock gate = new();

    /// <summary>Reads the file at <paramref name="path"/>; a missing or unreadable file starts empty.</summary>
    public FileSettingsStore(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        this.path = path;
        values = Read(path);
    }

    /// <summary>The file under the user's application data folder.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "Garrarix PDF Designer", "settings.json");

    /// <inheritdoc />
    public string? GetValue(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        using (gate.EnterScope())
            return values.TryGetValue(key, out var value) ? value : null;
    }

    /// <inheritdoc />
    public void SetValue(string key, string? value)
    {
        ArgumentNullException.ThrowIfNull(key);
        using (gate.EnterScope())
        {
            if (value is null)
            {
                values.Remove(key);
            }
            else
            {
                values[key] = value;
            }
            // Written beside the file and moved over it, so a crash mid-write leaves the old file whole.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(values));
            File.Move(temporary, path, overwrite: true);
        }
    }

    private static Dictionary<string, string> Read(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) is { } read
                    ? new Dictionary<string, string>(read, StringComparer.Ordinal)
                    : new(StringComparer.Ordinal)
                : new(StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new(StringComparer.Ordinal);
        }
    }
}
