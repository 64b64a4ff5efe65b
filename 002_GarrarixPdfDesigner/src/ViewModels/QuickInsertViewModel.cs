/*
 * Drives a menu that opens when the editor text starts with a slash. Connect must be called first
 * to supply the item source and the handler for a pick. Update opens a session only on a bare "/",
 * reads the source once at that point, and then filters the cached items by the text after the
 * slash. Dismiss hides the menu but keeps the session, so further typing stays closed. Text
 * without a leading slash, or with a newline, ends the session.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garrarix.Pdf;

namespace Garrarix.Pdf.Designer.ViewModels;

public sealed partial class QuickInsertViewModel : ObservableObject
{
    Func<IReadOnlyList<QuickInsertItem>> source = () => [];
    Func<QuickInsertItem, Task> choose = _ => Task.CompletedTask;
    IReadOnlyList<QuickInsertItem> items = [];
    bool started;
    bool dismissed;

    public ObservableCollection<QuickInsertItem> Results { get; } = [];

    [ObservableProperty]
    public partial bool IsOpen { get; private set; }
    [ObservableProperty]
    public partial string Filter { get; private set; } = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Announcement))]
    public partial QuickInsertItem? SelectedItem { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HeaderText))]
    public partial bool ReplacesText { get; private set; }

    public string HeaderText => ReplacesText ? "REPLACE WITH" : "INSERT";
    public string Announcement => SelectedItem is { } item ? $"{item.Title}. {item.Description}" : string.Empty;

    public void Begin(string? original)
    {
        Reset();
        ReplacesText = !string.IsNullOrWhiteSpace(original);
    }

    public void Connect(Func<IReadOnlyList<QuickInsertItem>> entries, Func<QuickInsertItem, Task> chosen)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(chosen);
        source = entries;
        choose = chosen;
    }

    public void Update(string? text)
    {
        text ??= string.Empty;
        // Text without a leading slash, or spanning lines, ends the session and clears the
        // dismissed flag, so a later bare "/" can reopen the menu.
        if (!text.StartsWith('/') || text.Contains('\n', StringComparison.Ordinal))
        {
            started = false;
            dismissed = false;
            Hide();
            return;
        }
        if (!started)
        {
            // A session starts only from a bare "/"; text such as "/ta" arriving before one is
            // ignored.
            if (text != "/")
                return;
            started = true;
            items = source();
        }

        Filter = text[1..];
        Results.Clear();
        foreach (var item in items.Where(i => i.Matches(Filter)))
            Results.Add(item);
        SelectedItem = Results.FirstOrDefault();
        IsOpen = !dismissed && Results.Count > 0;
    }

    public void Dismiss() { dismissed = true; Hide(); }
    public void Reset() { started = false; dismissed = false; Hide(); }

    public void Move(int delta)
    {
        if (Results.Count == 0)
            return;
        var index = SelectedItem is null ? -1 : Results.IndexOf(SelectedItem);
        // Selection wraps both ways. With 3 results, index 0 and delta -1 give ((-1 % 3) + 3) % 3
        // = 2; no selection counts as -1, so delta +1 picks the first item.
        SelectedItem = Results[((index + delta) % Results.Count + Results.Count) % Results.Count];
    }

    [RelayCommand]
    public Task ChooseAsync(QuickInsertItem? item)
    {
        item ??= SelectedItem;
        // Picks are ignored while the menu is closed, including after Dismiss; state is reset
        // before the handler runs.
        if (item is null || !IsOpen)
            return Task.CompletedTask;
        Reset();
        return choose(item);
    }

    void Hide()
    {
        IsOpen = false;
        Results.Clear();
        SelectedItem = null;
        Filter = string.Empty;
    }
}
