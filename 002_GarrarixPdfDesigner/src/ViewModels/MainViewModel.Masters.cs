using System.Globalization;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>Drives the designer window: the template, the rendered pages, the caret and the status line.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Whether the chosen master page has a first page of its own.</summary>
    [ObservableProperty]
    public partial bool MasterDifferentFirstPage { get; set; }

    /// <summary>Whether the chosen master page has different headers and footers for odd and even pages.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MasterHeaderText), nameof(MasterFooterText))]
    public partial bool MasterDifferentOddEven { get; set; }

    /// <summary>The label of the header button, which names the odd page header when odd and even pages differ.</summary>
    public string MasterHeaderText => MasterDifferentOddEven ? "Odd page header" : "Header";

    /// <summary>The label of the footer button, which names the odd page footer when odd and even pages differ.</summary>
    public string MasterFooterText => MasterDifferentOddEven ? "Odd page footer" : "Footer";

    /// <summary>The master page open for editing, if any.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditingMaster), nameof(EditingMasterText), nameof(EditingMasterTitle))]
    [NotifyCanExecuteChangedFor(nameof(CloseMasterCommand))]
    public partial MasterItem? EditingMaster { get; set; }

    /// <summary>Whether a master page is open for editing.</summary>
    public bool IsEditingMaster => EditingMaster != null;

    /// <summary>The status shown while a master page is open for editing.</summary>
    public string EditingMasterText => EditingMaster is { } master
        ? "Master page " + master.DisplayName + ": its header, footer and layers repeat on every page that uses it. Press Escape to go back to the pages."
        : string.Empty;

    /// <summary>The title shown while a master page is open for editing.</summary>
    public string EditingMasterTitle => EditingMaster is { } master ? "Master page " + master.DisplayName : string.Empty;

    /// <summary>Raised when the view should open the rename box for the chosen master page.</summary>
    public event EventHandler? RenameMasterRequested;

    // The chosen master page in words, for the status line.
    private string SelectedMasterWords => SelectedMaster is { } master ? "the master page " + master.DisplayName : "the master page";

    /// <summary>Shows the list of master pages in the left panel, where it is also reachable from the toolbar and the View menu.</summary>
    [RelayCommand]
    private void ShowMasterList()
    {
        // The panel shows one list at a time, so the others are turned off.
        ShowChapters = false;
        ShowStyles = false;
        ShowMasters = true;
        ShowOutline = true;
    }

    /// <summary>Shows or hides the master pages panel, like the outline, the styles and the chapters one.</summary>
    [RelayCommand]
    private void ToggleMasters()
    {
        // Hides the panel only when it already shows the master pages; otherwise it switches the
        // panel to them.
        if (ShowOutline && ShowMasters)
            ShowOutline = false;
        else
            ShowMasterList();
    }

    /// <summary>Opens the rename box for the chosen master page, showing the list of master pages.</summary>
    [RelayCommand(CanExecute = nameof(HasSelectedMaster))]
    private void BeginRenameMaster()
    {
        ShowMasterList();
        RenameMasterRequested?.Invoke(this, EventArgs.Empty);
        StatusText = "Type the new name of " + SelectedMasterWords + " and press Enter.";
    }

    /// <summary>Switches whether the chosen master page has a different first page.</summary>
    [RelayCommand(CanExecute = nameof(HasSelectedMaster))]
    private void ToggleDifferentFirstPage() => MasterDifferentFirstPage = !MasterDifferentFirstPage;

    /// <summary>Switches whether the chosen master page has different headers and footers for odd and even pages.</summary>
    [RelayCommand(CanExecute = nameof(HasSelectedMaster))]
    private void ToggleDifferentOddEven() => MasterDifferentOddEven = !MasterDifferentOddEven;

    // Tells the commands that need an open document to check again whether they can run.
    private void NotifyMasterCommands()
    {
        // These depend on whether a document is open, which changes with the editor.
        AddMasterCommand.NotifyCanExecuteChanged();
        EditPageMasterAreaCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Adds a master page, modelled on the chosen one or else on the one the current section uses.</summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private Task AddMasterAsync()
    {
        if (editor == null) return Task.CompletedTask;
        // Null when nothing is chosen and the section names no master page.
        var like = SelectedMaster?.Name ?? CurrentSection?.Master;
        return MasterEditAsync(() =>
        {
            var result = editor.AddMaster(like);
            // The new master page's name is read from the element the edit selected, so the
            // rebuild can choose it.
            masterToSelect = result.Selection is { } at ? editor.ElementAt(at)?.GetAttribute("name") : null;
            return result;
        });
    }

    /// <summary>Adds a copy of the chosen master page, with the selection moving to the copy.</summary>
    [RelayCommand(CanExecute = nameof(HasSelectedMaster))]
    private Task DuplicateMasterAsync()
    {
        if (SelectedMaster is not { } master || editor == null) return Task.CompletedTask;
        return MasterEditAsync(() =>
        {
            var result = editor.DuplicateMaster(master.Name);
            // The duplicate may give no result, and then no name is asked for.
            masterToSelect = result?.Selection is { } at ? editor.ElementAt(at)?.GetAttribute("name") : null;
            return result;
        });
    }

    /// <summary>Deletes the chosen master page, closing it first when it is open for editing.</summary>
    [RelayCommand(CanExecute = nameof(HasSelectedMaster))]
    private Task DeleteMasterAsync()
    {
        if (SelectedMaster is not { } master || editor == null) return Task.CompletedTask;
        // Closed first, so the master page is no longer open when the list is rebuilt without it.
        if (EditingMaster == master) CloseMaster();
        return MasterEditAsync(() => editor.DeleteMaster(master.Name));
    }

    /// <summary>Renames the chosen master page to the name in the rename box, keeping it selected.</summary>
    [RelayCommand(CanExecute = nameof(HasSelectedMaster))]
    private Task RenameMasterAsync()
    {
        if (SelectedMaster is not { } master || editor == null) return Task.CompletedTask;
        // Only surrounding spaces are removed; an empty name is refused before any edit.
        var name = MasterNameText.Trim();
        if (name.Length == 0)
        {
            StatusText = "Type a name for the master page, such as 'cover'.";
            return Task.CompletedTask;
        }
        // The new name is what the rebuild looks for, so the renamed master page stays chosen.
        masterToSelect = name;
        // Lets the rebuild keep the master page open when it is renamed while being edited.
        renamedFrom = (master.Name, name);
        return MasterEditAsync(() => editor.RenameMaster(master.Name, name));
    }

    /// <summary>Applies the size and margins in the side panel to the chosen master page.</summary>
    [RelayCommand(CanExecute = nameof(HasSelectedMaster))]
    private Task ApplyMasterSetupAsync()
    {
        if (SelectedMaster is not { } master || editor == null) return Task.CompletedTask;
        var size = MasterSizeText.Trim();
        var margin = MasterMarginText.Trim();
        // Each space-separated part must be a length, so "20mm 1in" passes and "20mm wide" does
        // not; an empty box is allowed, and the size box is not checked.
        if (margin.Length > 0 && margin.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(part => !Lengths.TryParse(part, out _)))
        {
            StatusText = "Cannot set the margins: '" + margin + "' is not a length, such as 20mm or 1in.";
            return Task.CompletedTask;
        }
        // An empty box is passed as null.
        return MasterEditAsync(() => editor.SetAttributes(master.Info.Position, "Set up the master page " + master.DisplayName, [
            new("size", size.Length == 0 ? null : size),
            new("margin", margin.Length == 0 ? null : margin)]));
    }

    /// <summary>Gives the section the cursor is on the chosen master page, the same as naming it in that section's setup.</summary>
    [RelayCommand(CanExecute = nameof(HasSelectedMaster))]
    private Task UseMasterForSectionAsync()
    {
        if (SelectedMaster is not { } master || editor == null || CurrentSection is not { } section)
        {
            StatusText = "There is no page to give the master to.";
            return Task.CompletedTask;
        }
        // A copy of the section's setup with only the master page changed.
        var setup = editor.ReadSetup(section) with { Master = master.Name };
        var pages = PagesOf(section);
        return MasterEditAsync(() => WithStatus(editor.ApplySetup(section, setup, false), pages + " now use the master page " + master.DisplayName));
    }

    /// <summary>Opens the chosen master page for editing: its header, footer and layers repeat on every page that uses it.</summary>
    [RelayCommand(CanExecute = nameof(HasSelectedMaster))]
    private void EditMaster()
    {
        if (SelectedMaster is { } master) OpenMaster(master);
    }

    /// <summary>Edits the header, footer or layers of the chosen master page, opening it for editing and making sure the area exists.</summary>
    [RelayCommand(CanExecute = nameof(HasSelectedMaster))]
    private async Task EditMasterAreaAsync(string? parameter)
    {
        if (SelectedMaster is not { } master || editor == null
            || !TryParseArea(parameter, out var area, out var pages)) return;
        var name = master.Name;
        // The header and footer exist in up to two flavours, so a request for "all pages" has to keep the only flavour there
        // is rather than create a second one beside it, and then open the one it changed.
        if (pages == MasterPages.All && area is MasterArea.Header or MasterArea.Footer && editor.HasDifferentOddEven(name))
            pages = MasterPages.Odd;
        MasterItem? opened;
        // This stays null when the edit does not run, and then the caret is not moved.
        SourcePosition? at = null;
        await MasterEditAsync(() =>
        {
            var (position, result) = editor.EnsureArea(name, area, pages);
            at = position;
            return result;
        }).ConfigureAwait(true);
        // The edit rebuilt the tree, so the master is found again by its name.
        opened = MasterItems.FirstOrDefault(m => m.Name == name);
        if (opened != null) OpenMaster(opened);
        if (at is { } target)
            // Put the caret where the area's content begins.
            if (editor.AreaOf(name, area, pages) is { } element)
            {
                var first = element.Elements().FirstOrDefault();
                // An empty area puts the caret on the area element itself.
                Select(first == null ? TemplateEditor.PositionOf(element) : TemplateEditor.PositionOf(first));
                var phrase = TemplateEditor.AreaWords(area, pages);
                // Everything up to the first space is dropped; with no space, IndexOf gives -1 and
                // the whole phrase is kept.
                StatusText = "Editing the " + phrase[(phrase.IndexOf(' ', StringComparison.Ordinal) + 1)..]
                    + " of the master page " + master.DisplayName + ". Press Escape to go back to the pages.";
            }
    }

    /// <summary>Edits the header, footer or layers of the master page the current section uses, making that master page first when it does not exist yet.</summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task EditPageMasterAreaAsync(string? parameter)
    {
        if (editor == null || !TryParseArea(parameter, out var area, out var pages)) return;
        var master = CurrentSection?.Master;
        if (editor.MasterNamed(master) == null) // The master page does not exist yet, so making the area makes it.
            await MasterEditAsync(() => editor.EnsureArea(master, area, pages).Item2).ConfigureAwait(true);
        var element = editor.MasterNamed(master); // Re-read once the edit has rebuilt the tree.
        // Matched by the element rather than by name, since the section's master name may be null.
        if (MasterItems.FirstOrDefault(m => ReferenceEquals(editor.ElementAt(m.Info.Position), element)) is { } item)
        {
            SelectedMaster = item; // Choose the section's master page, whose area is then edited.
            // The chosen master page is now the section's, so its area is opened and made if
            // needed.
            await EditMasterAreaAsync(parameter).ConfigureAwait(true);
        }
    }

    /// <summary>Closes the master page being edited, going back to the pages.</summary>
    [RelayCommand(CanExecute = nameof(IsEditingMaster))]
    private void CloseMaster()
    {
        if (EditingMaster is not { } master) return;
        master.IsEditing = false;
        EditingMaster = null;
        // The opposite of opening: a selection inside the master page is dropped once the pages
        // are back.
        if (SelectedOutlineNode is { } node && editor?.MasterAround(node.Position) != null) SelectedOutlineNode = null;
        RefreshMasterOverlays();
        StatusText = "Back to the pages.";
    }

    /// <summary>Inserts a header or footer building block into a master page: the one the target is in, else the one being edited, else the one the current section uses.</summary>
    private Task InsertMasterPieceAsync(ToolboxItem item, BuildingBlock block, SourcePosition? target, DropPlacement placement, string? label)
    {
        // Any target other than Header goes to the footer.
        var area = block.Target == BlockTarget.Header ? MasterArea.Header : MasterArea.Footer;
        var title = label ?? "Insert " + item.Title.ToLower(CultureInfo.CurrentCulture);
        var markup = item.Markup;
        // Where the target is inside a master page, the piece goes into that master page's area.
        if (target is { } at && editor.MasterAround(at) is { } master)
        {
            var masterName = NameOrNull(master.GetAttribute("name"));
            // Only an area of the same kind as the block counts; a header block dropped into a
            // footer goes into the master page's header instead.
            if (editor.AreaAround(at) is { } around && around.LocalName == TemplateEditor.AreaElementName(area)
                && editor.ElementAt(at) is { } dropped)
                // Dropped on the area itself, or into an element that takes blocks, the piece goes inside; a drop inside
                // anything else goes after it.
                return EditThenOpenAsync(Noting(item,
                    () => editor.Insert(title, markup, at, dropped == around || (ElementCatalog.AcceptsBlocks(dropped.LocalName) && placement == DropPlacement.Inside)
                        ? DropPlacement.Inside
                        : placement == DropPlacement.Inside ? DropPlacement.After : placement)), masterName);
            return EditThenOpenAsync(Noting(item, () => editor.InsertInArea(masterName, area, markup, title)), masterName);
        }
        // Otherwise the master page being edited, or else the one the current section uses.
        string? fallbackMaster;
        if (EditingMaster is { } editing)
            fallbackMaster = editing.Name;
        else
        {
            // A fixed page with no master page is refused; any other section passes its master
            // page on, which may be null.
            if (CurrentSection is { IsFixedPage: true, Master: null })
            {
                StatusText = "Cannot insert " + item.Title + ": this page has no master page. Open Masters in the left panel and click Use for this section first.";
                return Task.CompletedTask;
            }
            fallbackMaster = CurrentSection?.Master;
        }
        return EditThenOpenAsync(Noting(item, () => editor.InsertInArea(fallbackMaster, area, markup, title)), fallbackMaster);
    }

    /// <summary>Applies an edit that rebuilds the pages, then opens the master page it changed unless a master page is already open.</summary>
    private async Task EditThenOpenAsync(Func<EditResult> edit, string? master)
    {
        // The selection is scrolled into view only on the render this edit causes.
        revealSelectionAfterRender = true;
        await MasterEditAsync(edit).ConfigureAwait(true);
        revealSelectionAfterRender = false;
        // Open the master page the piece went into, keeping the status the edit left.
        var opened = EditingMaster == null ? MasterItems.FirstOrDefault(m => m.Name == master) : null;
        if (opened != null)
        {
            // OpenMaster replaces the status with the general master page text, so the message the
            // edit left is put back afterwards.
            var status = StatusText;
            OpenMaster(opened);
            StatusText = status;
        }
    }

    /// <summary>Opens one master page for editing, closing any other, and warns about it when it is newly opened.</summary>
    private void OpenMaster(MasterItem master)
    {
        // This must be worked out before EditingMaster changes below; reopening the master page
        // already open gives no new warning.
        var freshlyOpened = !ReferenceEquals(EditingMaster, master);
        if (EditingMaster != null) EditingMaster.IsEditing = false;
        master.IsEditing = true;
        EditingMaster = master;
        // Outline selections outside the master page are dropped, since only positions inside it
        // can be selected while it is open.
        if (SelectedOutlineNode is { } node && editor?.MasterAround(node.Position) == null) SelectedOutlineNode = null;
        RefreshMasterOverlays();
        StatusText = EditingMasterText;
        if (freshlyOpened) WarnSharedMaster(master);
    }

    /// <summary>Runs an edit that rebuilds the master pages, asking for the master page it names to be selected afterwards.</summary>
    private Task MasterEditAsync(Func<EditResult?> edit)
    {
        // RefreshMasters reads this flag and clears it, together with masterToSelect.
        selectMasterPending = true;
        return EditAsync(edit);
    }

    // While a master page is open for editing, only positions inside it can be selected.
    private bool SelectableInMasterMode(SourcePosition position)
    {
        // With no master page open, every position can be selected.
        if (EditingMaster is not { } master || editor == null) return true;
        var around = editor.MasterAround(position);
        // Compared by reference with the element the open master page's name finds now, as the
        // tree is rebuilt after each edit.
        return around != null && ReferenceEquals(around, editor.MasterNamed(master.Name));
    }

    // Brings the master items up to date with the rebuilt tree, keeping the chosen master page and the one open for editing.
    private void RefreshMasters()
    {
        // This only holds while the same editor is in use, which is what masterEditor tracks.
        if (!ReferenceEquals(masterEditor, editor))
        {
            // Another document was opened, so the selections from before point into pages that are gone.
            masterEditor = editor;
            EditingMaster = null;
            SelectedMaster = null;
        }
        var masters = editor?.Masters() ?? Array.Empty<MasterInfo>();
        var selectedName = selectMasterPending && masterToSelect != null ? masterToSelect : SelectedMaster?.Name;
        // The index is taken before the items are updated, so when the chosen master page is
        // deleted, the selection falls to the one that moves into its slot.
        var selectedIndex = SelectedMaster != null ? MasterItems.IndexOf(SelectedMaster) : -1;
        var editingName = EditingMaster?.Name;
        // When a name was asked for, the old index is not used as a fallback, so a missing name
        // falls to the first master page rather than to whichever item now sits at the old slot.
        var forcedSelection = selectMasterPending && masterToSelect != null;
        // Both requests are cleared before SelectedMaster is set below, so an edit made while it
        // changes does not inherit them.
        masterToSelect = null;
        selectMasterPending = false;
        while (MasterItems.Count > masters.Count) MasterItems.RemoveAt(MasterItems.Count - 1);
        for (var i = 0; i < masters.Count; i++)
            if (i < MasterItems.Count) MasterItems[i].Update(masters[i]);
            else MasterItems.Add(new MasterItem(masters[i]));
        // Lookup order: the requested or current name, then the old position, then the first
        // master page; with no master pages this gives null.
        var selected = MasterItems.FirstOrDefault(m => m.Name == selectedName)
            ?? (!forcedSelection && selectedIndex >= 0 && selectedIndex < MasterItems.Count ? MasterItems[selectedIndex] : null)
            ?? MasterItems.FirstOrDefault();
        // Setting the same item raises no change, so its setup is reloaded directly in case the
        // edit changed it.
        if (!ReferenceEquals(selected, SelectedMaster)) SelectedMaster = selected;
        else LoadSelectedMaster();
        var editing = EditingMaster == null ? null : MasterItems.FirstOrDefault(m => m.Name == editingName);
        // A rename makes the open master page's old name vanish, so it is found again by the new
        // name recorded in renamedFrom.
        if (EditingMaster != null && editing == null && renamedFrom is { } from && from.Item1 == editingName)
            editing = MasterItems.FirstOrDefault(m => m.Name == from.Item2);
        // The rename record is used only for this rebuild.
        renamedFrom = null;
        // At most one item is marked as being edited.
        foreach (var master in MasterItems) master.IsEditing = ReferenceEquals(master, editing);
        if (!ReferenceEquals(editing, EditingMaster)) EditingMaster = editing;
        RefreshMasterOverlays();
    }
}
