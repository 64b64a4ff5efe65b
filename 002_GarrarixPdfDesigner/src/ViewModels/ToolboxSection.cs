using System.Collections.ObjectModel;
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// One group of tools in the toolbox: an expander with its title and a button
/// per tool it holds.
/// </summary>
public sealed partial class ToolboxSection : ObservableObject
{
    /// <summary>
    /// Optional: when it is absent, toggling only changes IsExpanded.
    /// </summary>
    private readonly System.Action<ToolboxSection>? toggled;

    /// <summary>The tools the group holds.</summary>
    public ObservableCollection<ToolboxItem> Items { get; } = [];

    public ToolboxSection(
        string key,
        string title,
        string iconKey,
        ToolboxCategory? category,
        System.Action<ToolboxSection>? toggled = null)
    {
        Key = key;
        Title = title;
        IconKey = iconKey;
        Category = category;
        this.toggled = toggled;

        // CountText and ShowsEmptyHint depend on Items.Count, which the generated properties do
        // not track, so both are raised by hand on every add, remove or reset.
        Items.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(CountText));
            OnPropertyChanged(nameof(ShowsEmptyHint));
        };
    }

    /// <summary>Stable across sessions, so the group keeps its open state.</summary>
    public string Key { get; }

    /// <summary>The group title.</summary>
    public string Title { get; }

    /// <summary>The group's icon resource key.</summary>
    public string IconKey { get; }

    /// <summary>The category the section holds, or null for the pinned ones.</summary>
    public ToolboxCategory? Category { get; }

    /// <summary>
    /// The line shown when the open group has no tools.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsEmptyHint))]
    public partial string EmptyHint { get; set; } = string.Empty;

    /// <summary>The group's tool count: the header shows it when the group is closed.</summary>
    public string CountText => Items.Count.ToString(CultureInfo.CurrentCulture);

    /// <summary>Whether the group reports that it has nothing to show.</summary>
    public bool ShowsEmptyHint => IsOpen && Items.Count == 0 && EmptyHint.Length > 0;

    /// <summary>Whether the group is shown: the user opened it. Independent of search.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOpen), nameof(ShowsEmptyHint),
        nameof(ExpandIconKey), nameof(ToggleTip))]
    public partial bool IsExpanded { get; set; } = true;

    /// <summary>Whether the group is being shown for search rather than by the user.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOpen), nameof(ShowsEmptyHint))]
    public partial bool IsSearching { get; set; }

    /// <summary>Whether the group's tools are on screen: it is expanded, or a search is showing it.</summary>
    public bool IsOpen => IsExpanded || IsSearching;

    /// <summary>The group header's glyph: the sideways arrow while closed, the expand arrow while open.</summary>
    public string ExpandIconKey => IsOpen ? "IconExpand" : "IconChevronRight";

    /// <summary>The group header's tip: what clicking it will do.</summary>
    public string ToggleTip
        => (IsExpanded ? "Collapse " : "Expand ") + Title + " (Left and Right arrow keys)";

    /// <summary>
    /// This generates ToggleCommand, which the group header binds to.
    /// </summary>
    [RelayCommand]
    private void Toggle()
    {
        // The toggle goes through SetExpanded so that the toggled callback also fires for a header
        // click.
        SetExpanded(!IsExpanded);
    }

    /// <summary>Expands or collapses the group, raising the toggled callback on a change only.</summary>
    public void SetExpanded(bool expanded)
    {
        // When the state is unchanged this does nothing, so the callback fires only on a real
        // change.
        if (IsExpanded == expanded)
        {
            return;
        }

        // The state is set before the callback runs, so the callback reads the new value of
        // IsExpanded.
        IsExpanded = expanded;
        toggled?.Invoke(this);
    }
}
