using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>The object palette — a catalogue of the ways content can be put onto the page.</summary>
/// <remarks>
/// <para>
/// <b>Elements</b>, <b>Building blocks</b>, <b>Header and footer</b> and <b>Form fields</b> are offered
/// in groups that follow the search box. An entry's art is rendered on demand and kept with the entry.
/// </para>
/// <para>
/// The gallery is docked, floating or collapsed. A floating gallery is kept inside the column it
/// lives in, and its place and size are remembered.
/// </para>
/// <para>
/// <b>Favourites</b> and <b>Recently used</b> pin items across the groups and are remembered
/// between sessions. Both show only while the search box is empty.
/// </para>
/// </remarks>
public sealed partial class ToolboxViewModel : ObservableObject
{
    /// <summary>Settings keys. They live in one flat store with every other designer preference.</summary>
    public const string FavouritesKey = "toolbox-favourites";
    public const string RecentKey = "toolbox-recent";
    public const string LayoutKey = "toolbox-layout";

    /// <summary>How many recently used items are kept.</summary>
    public const int RecentCount = 6;

    /// <summary>What the Favourites group says while it is still empty.</summary>
    public const string FavouritesHint = "Click the star of an entry, or right-click it, to keep it here.";

    /// <summary>The least the floating gallery shrinks to.</summary>
    public const double MinFloatWidth = 220;
    public const double MinFloatHeight = 240;

    private readonly ISettingsStore store;
    private readonly ToolboxPreviews? previews;
    /// <summary>The built-ins and the user's blocks, in catalogue order.</summary>
    private readonly List<ToolboxItem> elements;
    private readonly List<ToolboxItem> blocks;
    /// <summary>Entries appended after the built-ins: added actions, then what is not yet available.</summary>
    private readonly List<ToolboxItem> extras = [];
    /// <summary>The fields the group currently offers.</summary>
    private readonly List<ToolboxItem> fields = [];
    private readonly HashSet<string> favourites = new(StringComparer.Ordinal);
    private readonly List<string> recent = [];
    /// <summary>The groups the user has folded shut. What the next launch opens as closed.</summary>
    private readonly HashSet<string> closedSections = new(StringComparer.Ordinal);
    /// <summary>The views already built, so folding a group away and opening it again keeps its rendered art.</summary>
    private readonly Dictionary<string, ToolboxSection> sectionCache = new(StringComparer.Ordinal);
    private string lastSearch = string.Empty;
    private Func<ToolboxItem, string?>? availability;
    private bool loading;
    /// <summary>
    /// Built on the first read of RailEntries and kept.
    /// </summary>
    private IReadOnlyList<ToolboxRailEntry>? railEntries;

    /// <summary>
    /// Infinite means no column is known yet: every limit is off until SetFloatingBounds is called.
    /// </summary>
    private double boundsWidth = double.PositiveInfinity;
    private double boundsHeight = double.PositiveInfinity;

    public ToolboxViewModel(ISettingsStore store, ToolboxPreviews? previews = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        this.store = store;
        this.previews = previews;
        // Set before LoadState so that the property changes it makes (view size, dock mode) reach
        // SaveLayout and return early. Otherwise the first loaded key would write a layout built
        // from defaults back over the stored one.
        loading = true;
        LoadState();
        // Items are built after LoadState because Connect reads the favourites set to light each
        // star.
        elements = ElementCatalog.Elements.Select(e => Connect(new ToolboxItem(e))).ToList();
        blocks = BuildingBlocks.BuiltIn.Concat(BuildingBlocks.LoadUserBlocks(store))
            .Select(b => Connect(new ToolboxItem(b))).ToList();
        extras.AddRange(ToolboxCatalog.Unavailable().Select(Connect));
        loading = false;
        Refresh();
    }

    public event EventHandler<bool>? SectionsChanging;
    public event EventHandler<bool>? SectionsChanged;
    public event EventHandler<ToolboxCategory>? RevealRequested;

    public ObservableCollection<ToolboxSection> Sections { get; } = [];
    public ObservableCollection<ToolboxItem> Blocks { get; } = [];

    /// <summary>What the Header / footer group shows: the master pieces, wherever they're filed.</summary>
    /// <remarks>Built-in and user alike — the group is a home for them, not a second catalogue.</remarks>
    public ObservableCollection<ToolboxItem> HeaderFooter { get; } = [];

    public bool HasBlocks => Blocks.Count > 0;
    public bool HasHeaderFooter => HeaderFooter.Count > 0;

    /// <summary>
    /// True when there are no sections at all, and an empty Favourites group counts as empty.
    /// </summary>
    public bool IsEmpty => Sections.All(s => s.Items.Count == 0);

    /// <summary>The search box's text; the groups follow it.</summary>
    [ObservableProperty] public partial string SearchText { get; set; } = string.Empty;

    /// <summary>Whether the entries show as icons alone.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ViewSizeTip), nameof(ViewSizeName), nameof(ViewSizeIconKey))]
    public partial bool IsCompact { get; set; }

    /// <summary>Where the gallery sits: docked, floating or collapsed.</summary>
    [ObservableProperty] public partial ToolboxDockMode DockMode { get; set; }
    [ObservableProperty] public partial double FloatX { get; set; } = 24;
    [ObservableProperty] public partial double FloatY { get; set; } = 24;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CardWidth))] public partial double FloatWidth { get; set; } = 290;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CardHeight))] public partial double FloatHeight { get; set; } = 480;

    /// <summary>The gallery's <i>drawn</i> width: the card's size, gripped back onto the page's column when that is what it has to be.</summary>
    /// <remarks>
    /// Only a card wider than the column it lives in is drawn at the column's width.
    /// <see cref="FloatWidth"/> keeps the size the gallery was given, so widening the column
    /// again restores it unchanged.
    /// </remarks>
    public double CardWidth => Fit(FloatWidth, boundsWidth, MinFloatWidth);

    /// <summary>The gallery's drawn height, gripped back onto its column too.</summary>
    public double CardHeight => Fit(FloatHeight, boundsHeight, MinFloatHeight);

    /// <summary>
    /// Only true acts; setting false is ignored, so unchecking one choice leaves the mode alone.
    /// </summary>
    public bool IsDocked { get => DockMode == ToolboxDockMode.Docked; set { if (value) { DockMode = ToolboxDockMode.Docked; } } }
    public bool IsFloating { get => DockMode == ToolboxDockMode.Floating; set { if (value) { DockMode = ToolboxDockMode.Floating; } } }
    public bool IsCollapsed { get => DockMode == ToolboxDockMode.Collapsed; set { if (value) { DockMode = ToolboxDockMode.Collapsed; } } }
    public string ViewSizeTip => $"{ViewSizeName} (Ctrl+Shift+8)";
    public string ViewSizeName => IsCompact ? "Show icons with names" : "Show icons only";

    public string ViewSizeIconKey => IsCompact ? "IconViewList" : "IconViewGrid";

    /// <summary>Every entry in the palette, in the order the collections show them.</summary>
    public IEnumerable<ToolboxItem> AllItems => elements.Concat(blocks).Concat(fields).Concat(extras);

    /// <summary>What has been pinned, in catalogue order.</summary>
    public IEnumerable<ToolboxItem> Favourites => AllItems.Where(i => favourites.Contains(i.Id));

    /// <summary>What was used last, most recent first. Forgets itself when the item does.</summary>
    public IEnumerable<ToolboxItem> Recent =>
        recent.Select(id => AllItems.FirstOrDefault(i => i.Id == id)).OfType<ToolboxItem>();

    /// <summary>One entry per category, Custom aside, each revealing its group.</summary>
    public IReadOnlyList<ToolboxRailEntry> RailEntries => railEntries ??=
        new List<ToolboxRailEntry>(Enum.GetValues<ToolboxCategory>()
            .Where(c => c != ToolboxCategory.Custom)
            .Select(c => new ToolboxRailEntry(c, ToolboxCatalog.TitleOf(c), ToolboxCatalog.IconOf(c), RevealCommand))).AsReadOnly();

    /// <summary>Puts actions ahead of the other extras.</summary>
    public void AddActions(IEnumerable<ToolboxItem> actions)
    {
        ArgumentNullException.ThrowIfNull(actions);
        // Each batch goes ahead of earlier ones and of the unavailable entries.
        extras.InsertRange(0, actions.Select(Connect));
        Refresh();
    }

    /// <summary>
    /// The designer calls this when the document has something that will serve as sample data.
    /// </summary>
    public void SetFields(IEnumerable<FieldChoice> choices)
    {
        ArgumentNullException.ThrowIfNull(choices);
        var wanted = choices.Where(c => !string.IsNullOrWhiteSpace(c.Path)).Take(60)
            .Select(c => MainViewModel.FieldItem(c.Path, c.Detail)).ToList();
        // A list with the same ids in the same order keeps the existing items and their art, and
        // skips the rebuild. Blank paths are dropped and at most 60 choices are taken.
        if (wanted.Select(i => i.Id).SequenceEqual(fields.Select(f => f.Id), StringComparer.Ordinal))
        {
            return;
        }

        fields.Clear();
        fields.AddRange(wanted.Select(Connect));
        Refresh();
    }

    /// <summary>
    /// <paramref name="reason"/> decides an element's availability, told in the users terms, and is
    /// re-read whenever the document it depends on (or its selection) changes.
    /// </summary>
    public void UpdateAvailability(Func<ToolboxItem, string?> reason)
    {
        ArgumentNullException.ThrowIfNull(reason);
        availability = reason;
        UpdateAvailability();
    }

    /// <summary>Re-reads availability, without replacing what decides it.</summary>
    public void UpdateAvailability()
    {
        foreach (var item in AllItems)
        {
            // The item's own reason wins. Without a callback only that reason applies.
            item.DisabledReason = item.UnavailableReason ?? availability?.Invoke(item);
        }
    }

    /// <summary>Remember that an item was used. Pinning is the user's to do.</summary>
    public void NoteUsed(ToolboxItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Using the newest item again changes nothing, so neither the store nor the groups are
        // touched.
        if (recent.Count > 0 && recent[0] == item.Id)
        {
            return;
        }

        // Moves the id to the front. With [a,b,c,d,e,f], using d gives [d,a,b,c,e,f], and using a
        // new g then drops f.
        recent.Remove(item.Id);
        recent.Insert(0, item.Id);
        if (recent.Count > RecentCount)
        {
            recent.RemoveRange(RecentCount, recent.Count - RecentCount);
        }
        Save(RecentKey, string.Join('\n', recent));
        // Availability is unchanged, so only the groups are rebuilt.
        Filter();
    }

    /// <summary>Pin to, or unpin from, Favourites — the item's own star, and the entry in its menu.</summary>
    [RelayCommand]
    public void ToggleFavourite(ToolboxItem? item)
    {
        if (item is null)
        {
            return;
        }
        if (!favourites.Remove(item.Id))
        {
            favourites.Add(item.Id);
        }
        // The same id can appear more than once across the lists; every copy shows the same star.
        foreach (var twin in AllItems.Where(i => i.Id == item.Id))
        {
            twin.IsFavourite = favourites.Contains(item.Id);
        }
        // An empty set clears the key. Ordinal order makes the stored text independent of the
        // set's order.
        Save(FavouritesKey, favourites.Count == 0 ? null : string.Join('\n', favourites.Order(StringComparer.Ordinal)));
        Filter();
    }

    /// <summary>Moves a floating gallery by a delta, keeping it within its column — the header's grip.</summary>
    public void MoveFloating(double dx, double dy)
    {
        FloatX += dx;
        FloatY += dy;
        ClampFloating();
    }

    /// <summary>Grows or shrinks a floating gallery by a delta, within the column it sits in.</summary>
    public void ResizeFloating(double dx, double dy)
    {
        // Never bigger than the room left in the column from where the card sits.
        var maxWidth = double.IsFinite(boundsWidth) ? boundsWidth - FloatX : double.MaxValue;
        var maxHeight = double.IsFinite(boundsHeight) ? boundsHeight - FloatY : double.MaxValue;
        // The base is the drawn size, so a drag grows what the user sees rather than a larger
        // stored width. With a column of 1000 and FloatX 900 the room is 100; the minimum of 220
        // wins, and ClampFloating then moves the card back to X 780. With no column yet the limit
        // is double.MaxValue, so there is no upper bound.
        FloatWidth = Math.Max(MinFloatWidth, Math.Min(CardWidth + dx, maxWidth));
        FloatHeight = Math.Max(MinFloatHeight, Math.Min(CardHeight + dy, maxHeight));
        ClampFloating();
    }

    /// <summary>The room in the column — not the sheet.</summary>
    public void SetFloatingBounds(double width, double height)
    {
        // Zero, negative, NaN and infinite sizes are ignored, and the last good bounds are kept.
        if (width <= 0 || height <= 0 || !double.IsFinite(width) || !double.IsFinite(height))
        {
            return;
        }
        boundsWidth = width;
        boundsHeight = height;
        // CardWidth and CardHeight read the bounds, which raise no change of their own, so they
        // are announced here. With a least width of 220: FloatWidth 290 in a column of 250 draws
        // at 250, in a column of 200 draws at 200, and with no column draws at 290.
        OnPropertyChanged(nameof(CardWidth));
        OnPropertyChanged(nameof(CardHeight));
        ClampFloating();
    }

    private void ClampFloating()
    {
        // The card's own size: the card is gripped narrower than FloatWidth whenever the column
        // is, and a position chosen against the bigger figure would put it past the right edge.
        var maxX = double.IsFinite(boundsWidth) ? Math.Max(0, boundsWidth - CardWidth) : double.MaxValue;
        var maxY = double.IsFinite(boundsHeight) ? Math.Max(0, boundsHeight - CardHeight) : double.MaxValue;
        FloatX = Math.Clamp(FloatX, 0, maxX);
        FloatY = Math.Clamp(FloatY, 0, maxY);
    }

    /// <summary>The size the card should be: what it was given, within the column and upwards of the least it reads at.</summary>
    private static double Fit(double wanted, double bounds, double least) =>
        double.IsFinite(bounds) ? Math.Max(Math.Min(wanted, bounds), Math.Min(least, bounds)) : wanted;

    /// <summary>Records the gallery's shape — its view size, dock mode, floating place and size, and folded groups.</summary>
    /// <remarks>Skipped while the saved layout is being loaded.</remarks>
    public void SaveLayout()
    {
        if (loading)
        {
            return;
        }
        var settings = new List<string>
        {
            $"view={(IsCompact ? "icons" : "names")}",
            $"dock={DockMode.ToString().ToLowerInvariant()}",
            FormattableString.Invariant($"float={Math.Round(FloatX)},{Math.Round(FloatY)}"),
            FormattableString.Invariant($"size={Math.Round(FloatWidth)},{Math.Round(FloatHeight)}"),
        };
        if (closedSections.Count > 0)
        {
            settings.Add("closed=" + string.Join(',', closedSections.Order(StringComparer.Ordinal)));
        }
        Save(LayoutKey, string.Join('\n', settings));
    }

    /// <summary>Keeps markup as a block of the user's own — one the document can be built from again.</summary>
    /// <remarks>
    /// The id is unique and never reads as a builtin id, so removing the block cannot remove a
    /// built-in with it. The title gets a number until it is free in the list.
    /// </remarks>
    public BuildingBlock AddUserBlock(OutlineNode node, string markup)
    {
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(markup);

        var basis = "My " + node.Name + (node.HasDetail ? " " + node.Detail : string.Empty);
        var title = basis;
        for (var n = 2; blocks.Any(b => b.Title == title); n++)
        {
            title = basis + " " + n.ToString(CultureInfo.InvariantCulture);
        }

        // The title is bumped first, against every block including built-ins: "My Table" taken
        // gives "My Table 2", then "My Table 3".
        var block = new BuildingBlock("user-" + Guid.NewGuid().ToString("N")[..12], title, "Your building block", [markup]) { IsUserBlock = true };
        blocks.Add(Connect(new ToolboxItem(block)));
        BuildingBlocks.SaveUserBlocks(store, blocks.Select(b => b.Block!));
        Refresh();
        return block;
    }

    /// <summary>Forgets a block of the user's own, returning the position it was in so undo can put it back.</summary>
    public int RemoveUserBlock(BuildingBlock block)
    {
        ArgumentNullException.ThrowIfNull(block);
        // Taken before removal. It is -1 when no user block has that id; a built-in with the id is
        // never matched.
        var index = blocks.FindIndex(b => b.Block?.Id == block.Id && b.IsUserBlock);
        blocks.RemoveAll(b => b.Block?.Id == block.Id && b.IsUserBlock);
        BuildingBlocks.SaveUserBlocks(store, blocks.Select(b => b.Block!));
        Filter();
        return index;
    }

    /// <summary>Puts a removed block back, where it was.</summary>
    public void RestoreUserBlock(BuildingBlock block, int index)
    {
        ArgumentNullException.ThrowIfNull(block);
        // A block already present, built-in or user, is not added twice.
        if (blocks.Any(b => b.Block?.Id == block.Id))
        {
            return;
        }

        // A negative index appends, and one past the end is held at the end, so a -1 from
        // RemoveUserBlock still restores.
        blocks.Insert(index < 0 ? blocks.Count : Math.Min(index, blocks.Count), Connect(new ToolboxItem(block)));
        BuildingBlocks.SaveUserBlocks(store, blocks.Select(b => b.Block!));
        Refresh();
    }

    /// <summary>The heading a group wears.</summary>
    public static string GroupTitle(ToolboxGroup group) => group switch
    {
        ToolboxGroup.Text => "Text",
        ToolboxGroup.Layout => "Layout",
        ToolboxGroup.Tables => "Tables",
        ToolboxGroup.Images => "Images",
        ToolboxGroup.Charts => "Charts",
        ToolboxGroup.Barcodes => "Barcodes",
        ToolboxGroup.Letters => "Letters",
        ToolboxGroup.Data => "Data",
        ToolboxGroup.Forms => "Form fields",
        _ => "Custom",
    };

    /// <summary>Switches between icons with names and icons alone.</summary>
    [RelayCommand]
    private void ToggleViewSize() => IsCompact = !IsCompact;

    /// <summary>Sets the gallery's dock mode explicitly.</summary>
    [RelayCommand]
    private void Dock() => DockMode = ToolboxDockMode.Docked;

    [RelayCommand]
    private void Float() => DockMode = ToolboxDockMode.Floating;

    [RelayCommand]
    private void Collapse() => DockMode = ToolboxDockMode.Collapsed;

    [RelayCommand]
    private void CyclePlace() => DockMode = DockMode switch
    {
        ToolboxDockMode.Docked => ToolboxDockMode.Floating,
        ToolboxDockMode.Floating => ToolboxDockMode.Collapsed,
        _ => ToolboxDockMode.Docked,
    };

    /// <summary>What a rail entry lists, by what it contains.</summary>
    public IReadOnlyList<ToolboxItem> ItemsOf(ToolboxCategory category) => new List<ToolboxItem>(
        AllItems.Where(i => i.Category == category).OrderBy(ToolboxCatalog.RankOf)).AsReadOnly();

    /// <summary>Docks the gallery, clears the search and opens one group.</summary>
    [RelayCommand]
    private void Reveal(ToolboxCategory category)
    {
        // Clearing the search rebuilds the groups through OnSearchTextChanged, so the lookup sees
        // the unfiltered groups. If the category has no group, RevealRequested is still raised.
        DockMode = ToolboxDockMode.Docked;
        SearchText = string.Empty;
        var section = Sections.FirstOrDefault(s => s.Category == category);
        if (section is not null && !section.IsExpanded)
        {
            section.ToggleCommand.Execute(null);
        }
        RevealRequested?.Invoke(this, category);
    }

    /// <summary>Gives an item the callback that fills its art in.</summary>
    private ToolboxItem Connect(ToolboxItem item)
    {
        item.ConnectPreview(LoadPreviewAsync);
        item.IsFavourite = favourites.Contains(item.Id);
        return item;
    }

    /// <summary>Draws an element's sample document and hands it to the item.</summary>
    private async Task LoadPreviewAsync(ToolboxItem item)
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so Preview and PreviewCrop are
            // set there and not on a pool thread.
            var scene = await (previews ?? ToolboxPreviews.Shared).GetAsync(item).ConfigureAwait(true);
            // The crop is set before Preview so that whatever reacts to Preview already finds the
            // matching crop. A null scene clears the crop.
            item.PreviewCrop = scene is null ? null : ToolboxPreviews.ContentBounds(scene);
            item.Preview = scene;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Trace.TraceWarning("Cannot preview {0}: {1}", item.Title, ex.Message);
        }
    }

    private void Refresh()
    {
        // Reasons are set before the groups are rebuilt.
        UpdateAvailability();
        Filter();
    }

    /// <summary>
    /// Rebuilds the groups from the search box. Leaves each group's art alone when the entries
    /// in it did not change — an in-progress render restarting from nothing is exactly the
    /// flicker the renders exist to avoid.
    /// </summary>
    private void Filter()
    {
        var searching = !string.IsNullOrWhiteSpace(SearchText);
        var fresh = !string.Equals(lastSearch, SearchText, StringComparison.Ordinal);
        lastSearch = SearchText;

        var wanted = new List<(string Key, string Title, string Icon, ToolboxCategory? Category, List<ToolboxItem> Items, string EmptyHint)>();
        if (!searching)
        {
            // Favourites is always shown while not searching, even when empty, so that its hint
            // can show. Recently used only appears once it holds something.
            wanted.Add(("favourites", "Favourites", "IconStarFilled", null, Favourites.ToList(), FavouritesHint));
            var used = Recent.ToList();
            if (used is { Count: > 0 })
            {
                wanted.Add(("recent", "Recently used", "IconRecent", null, used, string.Empty));
            }
        }
        foreach (var category in Enum.GetValues<ToolboxCategory>())
        {
            var items = AllItems.Where(i => i.Category == category && i.Matches(SearchText))
                .OrderBy(ToolboxCatalog.RankOf).ToList();
            var hint = ToolboxCatalog.EmptyHintOf(category);
            // While searching, groups with no matches are dropped. Otherwise a group with a
            // non-empty hint stays to show that hint.
            if (items.Count != 0 || (!searching && hint.Length != 0))
            {
                wanted.Add((category.ToString(), ToolboxCatalog.TitleOf(category), ToolboxCatalog.IconOf(category), category, items, hint));
            }
        }

        // Raised before any collection changes; fresh is true only when the search text differs
        // from the last rebuild.
        SectionsChanging?.Invoke(this, fresh);
        for (var i = 0; i < wanted.Count; i++)
        {
            var (key, title, icon, category, items, hint) = wanted[i];
            // Cached groups keep their own open or closed state. closedSections decides it only
            // when a group is first built.
            if (!sectionCache.TryGetValue(key, out var section))
            {
                section = new ToolboxSection(key, title, icon, category, OnSectionToggled) { IsExpanded = !closedSections.Contains(key) };
                sectionCache[key] = section;
            }
            section.EmptyHint = hint;
            section.IsSearching = searching;
            Sync(section.Items, items);
            // Every position before i already holds wanted[0..i-1], so sections no longer wanted
            // drift to the end and are trimmed below.
            var at = Sections.IndexOf(section);
            if (at < 0)
            {
                Sections.Insert(i, section);
            }
            else if (at != i)
            {
                Sections.Move(at, i);
            }
        }
        while (Sections.Count > wanted.Count)
        {
            Sections.RemoveAt(Sections.Count - 1);   // folded away, ready to open the next time
        }

        // Each block lands in exactly one of Blocks or HeaderFooter.
        var loose = blocks.Where(b => b.Matches(SearchText)).ToList();
        Sync(Blocks, loose.Where(b => !b.IsMasterPiece).ToList());
        Sync(HeaderFooter, loose.Where(b => b.IsMasterPiece).ToList());
        OnPropertyChanged(nameof(HasBlocks));
        OnPropertyChanged(nameof(HasHeaderFooter));
        OnPropertyChanged(nameof(IsEmpty));
        SectionsChanged?.Invoke(this, fresh);
    }

    /// <summary>Brings a list in line with what should be in it, reordering the tiles that exist.</summary>
    /// <remarks>
    /// Clearing and refilling would tear down every visual, and a render still in flight for one
    /// of them would write to a tile already gone.
    /// </remarks>
    private static void Sync(ObservableCollection<ToolboxItem> list, List<ToolboxItem> wanted)
    {
        for (var i = 0; i < wanted.Count; i++)
        {
            // Places wanted[i] at position i, moving it from later in the list if it is already
            // there, else inserting it. Positions before i are settled, so only later ones are
            // searched. List [a,b,c] with wanted [c,a] moves c to the front, keeps a, then trims
            // b.
            if (i >= list.Count || !ReferenceEquals(list[i], wanted[i]))
            {
                var held = -1;
                for (var k = i + 1; k < list.Count; k++)
                {
                    if (ReferenceEquals(list[k], wanted[i]))
                    {
                        held = k;
                        break;
                    }
                }
                if (held >= 0)
                {
                    list.Move(held, i);
                }
                else
                {
                    list.Insert(i, wanted[i]);
                }
            }
        }
        while (list.Count > wanted.Count)
        {
            list.RemoveAt(list.Count - 1);
        }
    }

    private void OnSectionToggled(ToolboxSection section)
    {
        if (section.IsExpanded)
        {
            closedSections.Remove(section.Key);
        }
        else
        {
            closedSections.Add(section.Key);
        }
        SaveLayout();
    }

    partial void OnSearchTextChanged(string value) => Filter();

    partial void OnIsCompactChanged(bool value) => SaveLayout();

    partial void OnDockModeChanged(ToolboxDockMode value)
    {
        OnPropertyChanged(nameof(IsDocked));
        OnPropertyChanged(nameof(IsFloating));
        OnPropertyChanged(nameof(IsCollapsed));
        // FloatX, FloatY and the float size have no such hook; they are not saved here.
        SaveLayout();
    }

    /// <summary>What the last session pinned, used, opened and where it put the gallery down.</summary>
    private void LoadState()
    {
        foreach (var id in Lines(Read(FavouritesKey)))
        {
            favourites.Add(id);
        }
        // Distinct and Take hold the loaded list to the same rules NoteUsed keeps.
        recent.AddRange(Lines(Read(RecentKey)).Distinct(StringComparer.Ordinal).Take(RecentCount));
        foreach (var line in Lines(Read(LayoutKey)))
        {
            var at = line.IndexOf('=', StringComparison.Ordinal);
            // Skips lines with no '=' and lines with an empty key. The value is everything after
            // the first '='.
            if (at <= 0)
            {
                continue;
            }
            var value = line[(at + 1)..];
            switch (line[..at])
            {
                case "view":
                    // Any value other than "icons" means names.
                    IsCompact = value == "icons";
                    break;
                case "dock":
                    // TryParse also accepts numeric text naming no member; IsDefined turns that
                    // away and keeps the default mode.
                    if (Enum.TryParse(value, true, out ToolboxDockMode mode) && Enum.IsDefined(mode))
                    {
                        DockMode = mode;
                    }
                    break;
                case "float":
                {
                    var parts = value.Split(',');
                    if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                    {
                        // Held to 0–4000 on load; ClampFloating fits them to the column once
                        // bounds arrive.
                        FloatX = Math.Clamp(x, 0, 4000);
                        FloatY = Math.Clamp(y, 0, 4000);
                    }
                    break;
                }
                case "size":
                {
                    var parts = value.Split(',');
                    if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var w) && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var h))
                    {
                        // At least the minimum size, at most 2000.
                        FloatWidth = Math.Clamp(w, MinFloatWidth, 2000);
                        FloatHeight = Math.Clamp(h, MinFloatHeight, 2000);
                    }
                    break;
                }
                case "closed":
                    // Names of groups that no longer exist just stay in the set.
                    foreach (var name in value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        closedSections.Add(name);
                    }
                    break;
            }
        }
    }

    private static string[] Lines(string? text) =>
        string.IsNullOrEmpty(text) ? [] : text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private string? Read(string key)
    {
        try
        {
            return store.GetValue(key);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Trace.TraceWarning("Cannot read the toolbox settings: {0}", ex.Message);
            return null;
        }
    }

    private void Save(string key, string? value)
    {
        try
        {
            store.SetValue(key, value);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The in-memory state stays as it is; the next save writes the whole value again.
            Trace.TraceWarning("Cannot save the toolbox settings: {0}", ex.Message);
        }
    }
}
