using System.Globalization;
using Garrarix.Pdf.Designer.Editing;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>One master page's row in the Pages panel's master list.</summary>
public sealed partial class MasterItem : ObservableObject
{
    public MasterItem(MasterInfo info)
    {
        // Rejecting null here means the derived properties never have to handle a missing Info.
        ArgumentNullException.ThrowIfNull(info);
        Info = info;
    }

    /// <summary>What the master page is.</summary>
    public MasterInfo Info { get; private set; }

    /// <summary>The master page's name.</summary>
    public string Name => Info.Name;

    /// <summary>The master page's display name.</summary>
    public string DisplayName => Info.DisplayName;

    /// <summary>How many sections use the master page, as text.</summary>
    /// <returns>"Not used", "1 section" or "N sections".</returns>
    public string UsesText =>
        Info.Uses switch
        {
            0 => "Not used",
            1 => "1 section",
            _ => string.Create(CultureInfo.InvariantCulture, $"{Info.Uses} sections"),
        };

    /// <summary>A sentence describing the master page and its use.</summary>
    public string Description =>
        "Master page " + DisplayName + (Info.Uses == 0 ? ", not used" : ", used by " + UsesText);

    /// <summary>Whether the master page's name is being edited inline.</summary>
    [ObservableProperty]
    private bool isEditing;

    /// <summary>Showing a changed master page.</summary>
    /// <param name="info">What the master page is now.</param>
    /// <remarks>A no-op while <paramref name="info" /> equals the current one.</remarks>
    public void Update(MasterInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        // Nothing is raised when the info compares equal, so repeating the same update causes no
        // rebinding.
        if (info == Info)
        {
            return;
        }

        // Info has a private setter, so this is the only place it changes after construction.
        Info = info;
        // Every property that reads Info is raised here. A new property derived from Info needs
        // its own call, or bound views will show stale text.
        OnPropertyChanged(nameof(Info));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(UsesText));
        OnPropertyChanged(nameof(Description));
    }
}
