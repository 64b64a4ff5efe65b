using System.Collections.ObjectModel;
using Garrarix.Pdf.Designer.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

#pragma warning disable IDE0130 // The Designer project owns this namespace for code-behind parity.
namespace Garrarix.Pdf.Designer.ViewModels;
#pragma warning restore IDE0130

// The brand-font picker backing the designer header's font chip: a filterable list of
// font families, each previewed in a sample line.
//
// The installed families take a moment to enumerate, so the viewmodel starts on the built-in
// list and the view swaps the real one in when it arrives.

/// <summary>The font picker behind the designer header's font chip.</summary>
public sealed partial class FontPickerViewModel : ObservableObject
{
    /// <summary>The line every family is previewed with: letters and digits.</summary>
    public const string SampleText = "The quick brown fox jumps over the lazy dog. 0123456789";

    /// <summary>
    /// A null category means no narrowing, and the one shared instance lets Refresh put back the
    /// very object that may already be selected.
    /// </summary>
    private static readonly FontCategoryFilter AllFonts = new("All", null);

    private readonly Action<string> choose;

    private IReadOnlyList<FontChoice> all = FontCatalog.BuiltIn;

    /// <summary>Takes the family the author picked.</summary>
    /// <param name="choose">Called for the pick; an empty string stands for the automatic stack.</param>
    public FontPickerViewModel(Action<string> choose)
    {
        ArgumentNullException.ThrowIfNull(choose);

        this.choose = choose;
        // Set before Refresh so the change handler has a selection to filter by, and Refresh finds
        // a null category and keeps All.
        this.SelectedCategory = AllFonts;
        this.Refresh(FontCatalog.BuiltIn);
    }

    /// <summary>The category chips, built from the families in the current list.</summary>
    public ObservableCollection<FontCategoryFilter> Categories { get; } = [];

    /// <summary>The families the search and category filters leave standing, in display order.</summary>
    public ObservableCollection<FontChoice> Results { get; } = [];

    /// <summary>Gets or sets what the filter is narrowing by.</summary>
    [ObservableProperty]
    public partial string Search { get; set; } = string.Empty;

    /// <summary>Gets or sets the category the list is narrowed to.</summary>
    [ObservableProperty]
    public partial FontCategoryFilter SelectedCategory { get; set; }

    /// <summary>Gets the family previewed in the sample strip.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewFamily), nameof(PreviewCaption), nameof(HasHighlight))]
    [NotifyCanExecuteChangedFor(nameof(UseHighlightedCommand))]
    public partial FontChoice? Highlighted { get; set; }

    /// <summary>Gets a value indicating whether a family is highlighted.</summary>
    public bool HasHighlight => this.Highlighted is not null;

    /// <summary>The family the preview renders with: the highlighted family, else the body font.</summary>
    public string PreviewFamily => this.Highlighted?.Family ?? FontCatalog.BuiltIn[0].Family;

    /// <summary>The family and its details for the preview's caption.</summary>
    public string PreviewCaption
        => this.Highlighted is { } font ? $"{font.Family} · {font.Details}" : "Pick a font to see a preview";

    /// <summary>Gets a value indicating whether the filter leaves nothing to pick.</summary>
    public bool IsEmpty => this.Results.Count == 0;

    /// <summary>Replaces the family list and recomputes what the filters leave standing.</summary>
    /// <remarks>The enumeration settles after the picker opens, not synchronously.</remarks>
    /// <param name="families">The real system fonts.</param>
    public void Refresh(IReadOnlyList<FontChoice> families)
    {
        ArgumentNullException.ThrowIfNull(families);

        this.all = families;

        // Only chips something can land under.
        var present = FontCatalog.Categories
            .Where(c => families.Any(f => f.Category == c))
            .ToList();
        // Matched by category value rather than by instance, because every chip except AllFonts is
        // rebuilt below as a new object.
        var wanted = this.SelectedCategory?.Category;

        this.Categories.Clear();
        this.Categories.Add(AllFonts);

        foreach (var category in present)
        {
            this.Categories.Add(new(FontCatalog.CategoryName(category), category));
        }

        // The category the author had selected stays selected when it is still offered.
        this.SelectedCategory = this.Categories.FirstOrDefault(c => c.Category == wanted) ?? AllFonts;

        // Still needed after the line above, because when the same AllFonts instance stays
        // selected the setter raises no change and the new list would otherwise go unfiltered.
        this.Filter();
    }

    /// <summary>Follows the author's keyboard selection in the list into the preview.</summary>
    /// <param name="family">The selected family.</param>
    public void HighlightFamily(string family)
        => this.Highlighted = this.Results.FirstOrDefault(f => string.Equals(f.Family, family?.Trim(), StringComparison.OrdinalIgnoreCase));

    [RelayCommand]
    private void Use(FontChoice? font)
    {
        // A null parameter picks nothing, rather than being taken as the automatic stack.
        if (font is not null)
        {
            this.choose(font.Family);
        }
    }

    [RelayCommand(CanExecute = nameof(HasHighlight))]
    private void UseHighlighted() => this.Use(this.Highlighted);

    /// <summary>
    /// The empty string is the signal for the automatic stack.
    /// </summary>
    [RelayCommand]
    private void UseAutomatic() => this.choose(string.Empty);

    private void Filter()
    {
        var needle = this.Search.Trim();
        var wanted = this.SelectedCategory?.Category;

        // Held across the filter, so a pick still standing after it is left standing too.
        var highlighted = this.Highlighted;

        this.Results.Clear();

        foreach (var font in this.all)
        {
            if (wanted is not null && font.Category != wanted)
            {
                continue;
            }

            // An empty search keeps every family. Otherwise the match is a case-insensitive
            // substring, so "SER" keeps any family whose name contains "ser".
            if (needle.Length == 0 || font.Family.Contains(needle, StringComparison.OrdinalIgnoreCase))
            {
                this.Results.Add(font);
            }
        }

        // A family the filters hid loses its highlight, which also disables UseHighlightedCommand
        // and returns the preview to the body font.
        this.Highlighted = highlighted is not null && this.Results.Contains(highlighted) ? highlighted : null;
        // IsEmpty is computed from Results, so it has to be announced by hand after every refill.
        this.OnPropertyChanged(nameof(this.IsEmpty));
    }

    /// <summary>
    /// Every edit to the search text refilters right away.
    /// </summary>
    partial void OnSearchChanged(string value) => this.Filter();

    partial void OnSelectedCategoryChanged(FontCategoryFilter value) => this.Filter();
}
