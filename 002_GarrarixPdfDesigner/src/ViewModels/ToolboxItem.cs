using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

using Avalonia;

using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Rendering;

using CommunityToolkit.Mvvm.ComponentModel;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// A tool the toolbox offers: a building block, or a plain catalog element.
/// </summary>
public sealed partial class ToolboxItem : ObservableObject
{
    /// <summary>What makes the tool available, when something does.</summary>
    public ToolboxRequirement? Requirement { get; init; }

    /// <summary>Extra words the search matches besides the title and description.</summary>
    public string Keywords { get; init; } = string.Empty;

    /// <summary>Non-null when the tool cannot run here: what would enable it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEnabled), nameof(ToolTip), nameof(CanDrag),
        nameof(HasDisabledReason), nameof(DetailText))]
    public partial string? DisabledReason { get; set; }

    /// <summary>
    /// The help text shortened to its first sentence: the narrow toolbox cannot
    /// carry a paragraph per element.
    /// </summary>
    public string ShortDescription
    {
        get
        {
            // The first ". " ends the first sentence. A period at the very end has no space after
            // it, so a one-sentence description is kept whole. For example, "Draws a line. Set its
            // width." gives end 12 and returns "Draws a line.".
            int end = Description.IndexOf(". ", System.StringComparison.Ordinal);
            // end is -1 when no ". " is found, and 0 when the text opens with one; both keep the
            // full description rather than cutting to nothing.
            return end <= 0 ? Description : Description[..(end + 1)];
        }
    }

    /// <summary>The line the button shows under its title: the disabled reason, or the short description.</summary>
    public string? DetailText => DisabledReason ?? ShortDescription;

    /// <summary>The command a button tool runs, or null for a text snippet.</summary>
    public ICommand? Command { get; init; }

    /// <summary>Why the tool is unavailable, when it is.</summary>
    public string? UnavailableReason { get; init; }

    /// <summary>The icon resource key the button shows, overriding the derived one.</summary>
    public string? Icon { get; init; }

    /// <summary>
    /// Builds a tool with the given title, help text and markup. It starts in the Blocks category
    /// with an Id taken from the title, and an initializer can override either.
    /// </summary>
    public ToolboxItem(
        string title,
        string description,
        IReadOnlyList<string> markup)
    {
        // A null title, description or markup throws ArgumentNullException; empty strings and an
        // empty markup list are accepted.
        System.ArgumentNullException.ThrowIfNull(title);
        System.ArgumentNullException.ThrowIfNull(description);
        System.ArgumentNullException.ThrowIfNull(markup);

        Title = title;
        Description = description;
        Markup = markup;
        // Two tools with the same title get the same Id unless one sets its own, for example
        // "Table" gives "entry:Table".
        Id = "entry:" + title;
        Category = ToolboxCategory.Blocks;
    }

    /// <summary>A tool for one element of the catalog, in the category its element belongs to;
    /// its Id is the element's name.</summary>
    public ToolboxItem(CatalogElement element)
        : this(element.Title, element.Description, [element.Markup])
    {
        Element = element;
        Group = element.Group;
        Id = element.Name;
        Category = ToolboxCatalog.CategoryOf(element);
        Keywords = ToolboxCatalog.KeywordsOf(element.Name);
    }

    /// <summary>A tool for a building block, in the category the block belongs to; its Id is the block's.</summary>
    public ToolboxItem(BuildingBlock block)
        : this(block.Title, block.Description, block.Markup)
    {
        Block = block;
        Id = block.Id;
        Category = ToolboxCatalog.CategoryOf(block);
        Keywords = ToolboxCatalog.KeywordsOf(block.Id);
    }

    /// <summary>Stable across sessions: the recently used toolbox keeps the user's list by this.</summary>
    public string Id { get; init; }

    /// <summary>The category the entry belongs to, or is pinned to.</summary>
    public ToolboxCategory Category { get; init; }

    /// <summary>The name the tool's button shows.</summary>
    public string Title { get; }

    /// <summary>What the element does: shown under the title, and in the hover tip.</summary>
    public string Description { get; }

    /// <summary>
    /// The toolbox pins favourites to the top.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FavouriteTip), nameof(FavouriteIconKey))]
    public partial bool IsFavourite { get; set; }

    /// <summary>The favourite button's tip: what clicking it will do.</summary>
    public string FavouriteTip =>
        IsFavourite ? "Remove from favourites" : "Add to favourites: it shows at the top of the toolbox";

    /// <summary>The icon resource key of the favourite button: the star, filled when lit.</summary>
    public string FavouriteIconKey => IsFavourite ? "IconStarFilled" : "IconStar";

    /// <summary>
    /// What the element looks like, drawn with the one render path: the button
    /// then shows the element rather than a picture of one.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPreview), nameof(ShowsThumbnail))]
    public partial PageScene? Preview { get; set; }

    /// <summary>
    /// The part of <see cref="Preview"/> the button shows: an element is laid on
    /// a letter page, and its outlined skeleton would otherwise read as the
    /// whole page rather than one element on it.
    /// </summary>
    [ObservableProperty]
    public partial Rect? PreviewCrop { get; set; }

    public bool HasPreview => Preview is not null;

    /// <summary>True when the button draws the element: a block with a preview.</summary>
    public bool ShowsThumbnail => IsBlock && Preview is not null;

    /// <summary>True for an item that inserts a building block.</summary>
    public bool IsBlock => Block is not null;

    /// <summary>Whether the tool can be used right now.</summary>
    public bool IsEnabled => DisabledReason is null;

    /// <summary>Whether the disabled reason is shown under the tool.</summary>
    public bool HasDisabledReason => DisabledReason is not null;

    /// <summary>True for a button tool: it runs its command instead of inserting markup.</summary>
    public bool IsAction => Command is not null;

    /// <summary>Whether the tool can be dragged. Disabled and action items are not draggable.</summary>
    public bool CanDrag => IsEnabled && !IsAction && Markup.Count > 0;

    /// <summary>The tooltip the button shows: what it does and, when disabled, what is missing.</summary>
    public string ToolTip
    {
        get
        {
            // The space is added only after a non-empty description, so an item without one starts
            // its tip directly with the sentence below.
            string description = Description.Length > 0 ? Description + " " : string.Empty;

            if (DisabledReason is not null)
            {
                return description + "Not available: " + DisabledReason;
            }

            if (IsAction)
            {
                return description + "Double-click it or press Enter.";
            }

            // IsMasterPiece is true only when Block is non-null, so Block can be read here without
            // a null check.
            return description + (IsMasterPiece
                ? "Double-click or drag it onto the page: it goes into the "
                  + (Block!.Target == BlockTarget.Header ? "header" : "footer")
                  + " of the master page of this page, and repeats on every page."
                : "Drag it onto the page or the outline, or double-click to insert it at the selection.");
        }
    }

    /// <summary>The snippet inserted at the selection: one line or several.</summary>
    public IReadOnlyList<string> Markup { get; }

    /// <summary>
    /// The catalog element behind the tool: its help text, choice-list values and
    /// empty-region geometry. Absent (null) for building blocks and action tools.
    /// </summary>
    public CatalogElement? Element { get; }

    /// <summary>
    /// The building block behind the tool: an assembly of elements inserted as
    /// one block. Absent for plain catalog elements and for action tools.
    /// </summary>
    public BuildingBlock? Block { get; }

    /// <summary>The group the entry's element belongs to, used for its fallback icon.</summary>
    public ToolboxGroup? Group { get; }

    /// <summary>
    /// The icon resource key the button shows: the tool's own, or one derived
    /// from its block, element or category.
    /// </summary>
    public string IconKey => Icon ?? Block switch
    {
        { IsUserBlock: true } => "IconGroupBlocks",
        { } => ToolboxCatalog.IconOf(Id) ?? "IconGroupBlocks",
        _ => Element switch
        {
            { } => ToolboxCatalog.IconOf(Element.Name) ?? GroupIconKey(Group),
            _ => ToolboxCatalog.IconOf(Category),
        },
    };

    /// <summary>
    /// The small tag on the button: the one fact a bare glyph cannot carry.
    /// </summary>
    public string Badge
        => Element is null ? string.Empty : ToolboxCatalog.BadgeOf(Element.Name);

    public bool HasBadge => Badge.Length > 0;

    /// <summary>The group icons: one glyph per group, the blocks glyph for none.</summary>
    public static string GroupIconKey(ToolboxGroup? group) => group switch
    {
        ToolboxGroup.Text => "IconGroupText",
        ToolboxGroup.Layout => "IconGroupLayout",
        ToolboxGroup.Tables => "IconData",
        ToolboxGroup.Images => "IconGroupImages",
        ToolboxGroup.Charts => "IconGroupCharts",
        ToolboxGroup.Barcodes => "IconGroupBarcodes",
        ToolboxGroup.Letters => "IconGroupLetters",
        ToolboxGroup.Data => "IconField",
        ToolboxGroup.Forms => "IconGroupForms",
        ToolboxGroup.Custom => "IconGroupCustom",
        _ => "IconGroupBlocks",
    };

    /// <summary>
    /// Whether the block is a master piece: it goes into the header or footer
    /// of the master page rather than into the page itself.
    /// </summary>
    public bool IsMasterPiece => Block?.Target
        is BlockTarget.Header or BlockTarget.Footer;

    /// <summary>True when the block was authored in the designer rather than shipped.</summary>
    public bool IsUserBlock => Block?.IsUserBlock ?? false;

    /// <summary>
    /// Whether the tool matches a search's words: every word must appear, in any
    /// order. A blank search matches all.
    /// </summary>
    public bool Matches(string? search)
    {
        // A null, empty or whitespace-only search shows every tool.
        if (string.IsNullOrWhiteSpace(search))
        {
            return true;
        }

        // The fields are joined with spaces, and search words never contain a space, so no word
        // can match across the boundary of two fields.
        string haystack = string.Join(' ', Title, Element?.Name ?? string.Empty, Description,
            Keywords, ToolboxCatalog.TitleOf(Category), ToolboxCatalog.KeywordsOf(Category));

        // TrimEntries drops surrounding whitespace such as tabs, and RemoveEmptyEntries skips
        // repeated spaces. For example, "  bar  code " gives the two words "bar" and "code".
        foreach (string word in search.Split(' ', System.StringSplitOptions.RemoveEmptyEntries
                                                 | System.StringSplitOptions.TrimEntries))
        {
            // This is a case-insensitive substring test, so "tab" matches "Table". One missing
            // word rejects the tool.
            if (!haystack.Contains(word, System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    // An element's drawing costs a real render and a real shaping pass. The
    // toolbox builds all the tiles at once, but only the ones shown are drawn.
    private System.Func<ToolboxItem, Task>? previewLoader;
    /// <summary>
    /// Set once and never cleared, so a tool asks its loader at most once, whatever the load does.
    /// </summary>
    private bool previewRequested;

    /// <summary>
    /// Asks for the tool's preview to be drawn, once, when its button shows.
    /// </summary>
    public void RequestPreview()
    {
        // This returns without marking the request, so a tool that gets its loader later can still
        // draw when its button next shows. Tools without markup have nothing to draw.
        if (previewRequested || previewLoader is null || Markup.Count == 0)
        {
            return;
        }

        // The flag is set before the loader runs, so a repeated request while the load is running
        // does not start a second one.
        previewRequested = true;
        // The task is not awaited, so showing the button does not wait for the drawing.
        _ = previewLoader(this);
    }

    /// <summary>
    /// Gives the tool a way to draw its preview on demand.
    /// </summary>
    internal void ConnectPreview(System.Func<ToolboxItem, Task> loader)
    {
        // This replaces any earlier loader. If a preview was already requested, the new loader is
        // not called.
        previewLoader = loader;
    }
}
