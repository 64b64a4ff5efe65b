using System;
using System.Threading.Tasks;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>One command, setting, element, or file the palette can fetch.</summary>
public sealed class PaletteEntry
{
    private readonly Func<bool> canRun;
    private readonly Func<Task> run;
    private string? id;

    /// <summary>Names one entry.</summary>
    public PaletteEntry(PaletteCategory category, string title, Func<Task> run, Func<bool>? canRun = null)
    {
        // The title must carry visible text, because Id falls back to it and AccessibleName begins
        // with it.
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(run);

        Category = category;
        Title = title;
        this.run = run;
        // Without a predicate the entry is always enabled.
        this.canRun = canRun ?? (() => true);
    }

    /// <summary>The kind of thing this entry names.</summary>
    public PaletteCategory Category { get; }

    /// <summary>What it is called.</summary>
    public string Title { get; }

    /// <summary>A word the name does not carry, for example where a file lives.</summary>
    public string Detail { get; init; } = string.Empty;

    /// <summary>The chord the entry answers to, or nothing.</summary>
    public string Shortcut { get; init; } = string.Empty;

    /// <summary>Everything else a person might type, separated by commas.</summary>
    public string Keywords { get; init; } = string.Empty;

    /// <summary>An identity for remembering recent entries, where the parameters also vary; the title when none is given.</summary>
    public string Id
    {
        // Entries that share a title and set no id share one identity when recent entries are
        // remembered.
        get => id ?? Title;
        init => id = value;
    }

    /// <summary>Why an entry that does not apply is shown but is not start-able.</summary>
    public string UnavailableReason { get; init; } = "It does not apply to the selection.";

    /// <summary>Whether a person may start it now.</summary>
    public bool IsEnabled { get; private set; } = true;

    /// <summary>Whether there is anything worth showing under the title.</summary>
    public bool HasDetail => Detail.Length > 0;

    /// <summary>Whether the entry answers to a chord.</summary>
    public bool HasShortcut => Shortcut.Length > 0;

    /// <summary>The kind, in words a screen reader speaks.</summary>
    public string CategoryText => CategoryName(Category);

    /// <summary>The whole entry, in one breath.</summary>
    public string AccessibleName => Title + ", " + CategoryText
        + (HasShortcut ? ", " + Shortcut : string.Empty)
        + (IsEnabled ? string.Empty : ", not available now");

    /// <summary>The words a kind of entry carries.</summary>
    public static string CategoryName(PaletteCategory category)
    {
        // Any value not listed, including numbers outside the enum, reads as Recent file.
        return category switch
        {
            PaletteCategory.Command => "Command",
            PaletteCategory.Setting => "Setting",
            PaletteCategory.Element => "Element",
            PaletteCategory.BuildingBlock => "Building block",
            PaletteCategory.Sample => "Sample",
            _ => "Recent file",
        };
    }

    /// <summary>Works out whether the entry applies right now.</summary>
    public void Refresh()
    {
        // IsEnabled keeps this result until the next call, and nothing else sets it, so
        // AccessibleName reflects the last refresh.
        IsEnabled = canRun();
    }

    /// <summary>Does what the entry names.</summary>
    public Task RunAsync()
    {
        // IsEnabled is not consulted here, and the delegate's task is returned to the caller
        // unawaited.
        return run();
    }
}
