using System.Globalization;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// The desktop crash log: each report goes into its own text file in a folder, and the working
/// copy of the document, when there is one, into a file beside it under its own name.
/// </summary>
public sealed class FileCrashLog : ICrashLog
{
    private readonly string folder;

    /// <summary>Creates a log that writes into <paramref name="folder"/>, made on the first write.</summary>
    public FileCrashLog(string folder)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        this.folder = folder;
    }

    /// <summary>The folder beside the designer's settings: <c>Crashes</c>.</summary>
    public static string DefaultFolder => Path.Combine(
        Path.GetDirectoryName(FileSettingsStore.DefaultPath)!, "Crashes");

    /// <summary>Writes the report's details, and the document's copy if any; returns the report's path.</summary>
    public string Write(CrashReport report, CrashSnapshot? document)
    {
        ArgumentNullException.ThrowIfNull(report);
        Directory.CreateDirectory(folder);
        var stamp = report.Time.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
        var path = Unique(Path.Combine(folder, $"crash-{stamp}.txt"));
        var text = report.Details;
        if (document is not null)
        {
            // The copy keeps the document's own name, so the author knows it again.
            var copy = Unique(Path.Combine(folder, $"{stamp}-{Path.GetFileName(document.Name)}"));
            File.WriteAllText(copy, document.Text);
            text += Environment.NewLine + "Document copy: " + copy + Environment.NewLine;
        }

        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>The path itself, or with a number before its extension when it is taken.</summary>
    private static string Unique(string path)
    {
        var candidate = path;
        for (var n = 2; File.Exists(candidate); n++)
        {
            candidate = Path.Combine(Path.GetDirectoryName(path)!,
                $"{Path.GetFileNameWithoutExtension(path)}-{n}{Path.GetExtension(path)}");
        }

        return candidate;
    }
}
