using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Garrarix.Pdf.Designer;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>The window's view model.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>The edit an outline drag makes, or <see langword="null"/> when it would
    /// change nothing; <paramref name="why"/> explains a refused drop where it can.</summary>
    private Func<EditResult>? PlanSectionMove(int from, int before, out string? why)
    {
        why = null;
        var ed = editor;
        if (ed is null || !CanEdit || from < 0 || from >= sections.Count || before < 0 || before > sections.Count)
            return null;
        var section = sections[from];

        // A section that belongs to a flow together with another region moves within that
        // flow: its neighbour there is the drop target, above or below.
        if (!section.IsFixedPage && ed.SectionsOfUnit(section).Count > 1)
        {
            // The section just below the drop point is preferred as the neighbour; the one just
            // above is used only when the one below is in another unit.
            var neighbour = before < sections.Count && sections[before].Unit == section.Unit
                ? sections[before]
                : before > 0 && sections[before - 1].Unit == section.Unit ? sections[before - 1] : null;
            if (neighbour is null)
            {
                why = "A section moves among the sections of its flow. Drop it between two of them.";
                return null;
            }
            // When dropping at the very end, the neighbour is always the section before the drop
            // point, so the move goes after it. Otherwise, after is true only when the section
            // above the drop point was chosen.
            var after = before == sections.Count || !ReferenceEquals(neighbour, sections[before]);
            return ed.CanMoveSection(section, neighbour, after) ? MoveSectionEdit(section, neighbour, after) : null;
        }

        SourcePosition unit;
        bool last;
        if (before != sections.Count)
        {
            // A section that opens with a break sits inside a flow, so dropping a whole unit
            // before it would split that flow.
            if (sections[before].Break is not null)
            {
                why = "A whole part goes between two parts, not into the middle of a flow.";
                return null;
            }
            (unit, last) = (sections[before].Unit, false);
        }
        else
        {
            (unit, last) = (sections[^1].Unit, true);
        }
        // A move that leaves the order as it is yields no edit and no reason.
        if (!UnitMoveChanges(section.Unit, unit, last))
            return null;
        // The edit is deferred and uses the editor that was read when the move was planned.
        return () => ed.MoveUnit(section.Unit, unit, last);
    }

    /// <summary>One item per page, for a virtualised list.</summary>
    public ObservableCollection<PageStripItem> PageItems { get; } = new();

    /// <summary>The form behind Page section.</summary>
    public PageSetupDialogViewModel PageSetupDialog { get; }

    /// <summary>The page the strip follows; set it to follow another page instead.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentSection), nameof(CurrentPageText), nameof(CanChangePages))]
    public partial PageStripItem? CurrentPageItem { get; set; }

    /// <summary>Whether the page strip is on screen; held as a setting, but not while a
    /// narrow window turns it off.</summary>
    public bool ShowPageStrip
    {
        // A hidden setting always wins. A narrow window hides the strip unless the user forced it
        // on.
        get => !settings.PageStripHidden && (!PageStripTooNarrow || pageStripForced);
        set
        {
            // This compares against the effective visibility, so asking to show a strip hidden
            // only by width still takes effect.
            if (ShowPageStrip == value)
                return;
            settings.PageStripHidden = !value;
            // Turning the strip on in a narrow window forces it past the width rule. Resizing
            // clears the force again.
            pageStripForced = value && PageStripTooNarrow;
            LeaveFocusModeFor(value);
            OnPropertyChanged(nameof(ShowPageStrip));
            OnPropertyChanged(nameof(IsPageStripVisible));
        }
    }

    /// <summary>Whether the window is too small for the panel. Displaying it would squeeze
    /// the editing panes until visual editing is impossible.</summary>
    public bool PageStripTooNarrow
    {
        get => pageStripTooNarrow;
        set => SetPageStripTooNarrow(value, onScreen: true);
    }

    internal void SetPageStripTooNarrow(bool value, bool onScreen)
    {
        if (pageStripTooNarrow == value)
            return;
        // "The panel went away" is only news when it was actually on screen.
        var wasVisible = IsPageStripVisible && onScreen;
        pageStripTooNarrow = value;
        // A change in width ends any earlier forced showing.
        pageStripForced = false;
        OnPropertyChanged(nameof(PageStripTooNarrow));
        OnPropertyChanged(nameof(ShowPageStrip));
        OnPropertyChanged(nameof(IsPageStripVisible));
        if (wasVisible && !IsPageStripVisible)
        {
            StatusText = "The pages panel is hidden to make room";
            Notify(ToastKind.Info, "The pages panel is hidden while the window is narrow.", "Show it", TogglePageStripCommand);
        }
    }

    /// <summary>Whether the page strip is drawn.</summary>
    public bool IsPageStripVisible => ShowPageStrip && PageItems.Count > 0 && !IsFocusMode;

    /// <summary>The definition the selected page belongs to.</summary>
    public PageSection? CurrentSection => CurrentPageItem?.Section ?? (sections.Count > 0 ? sections[0] : null);

    /// <summary>Whether the selected page can be added to, moved, or removed.</summary>
    public bool CanChangePages => CanEdit && CurrentSection is not null;

    /// <summary>A plain description of the selected page, for accessibility.</summary>
    public string CurrentPageText
    {
        get
        {
            if (CurrentPageItem is not { } item)
                return sections.Count == 0
                    ? "The template has no pages of its own; it takes the pages of the template it extends."
                    : string.Empty;
            var kind = item.Section.Kind switch
            {
                PageSectionKind.Page => "a page of its own",
                PageSectionKind.Merge => "a data merge",
                _ => item.Section.StartsWithBreak ? "running text after a section break" : "running text",
            };
            // Invariant culture keeps the numbers free of locale grouping.
            return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"Page {item.Number}: section {item.SectionNumber} of {sections.Count}, {kind}");
        }
    }

    /// <summary>Which pages a section produces, as words: one number or a range.</summary>
    public string PagesOf(PageSection section)
    {
        var index = IndexOf(section);
        // A section that is not mapped is described as "The section".
        if (index < 0 || index >= sectionPages.Count)
            return "The section";
        var (first, last) = sectionPages[index];
        return first == last
            ? $"Page {first.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Pages {first} to {last}");
    }

    /// <summary>The page a location falls on, or <see langword="null"/> when its page
    /// has not been located.</summary>
    internal int? FirstPageOf(SourcePosition position)
    {
        var section = editor?.SectionOf(position);
        if (section is null)
            return null;
        var index = IndexOf(section);
        // A section whose start falls past the pages rendered so far has no page yet.
        if (index < 0 || index >= sectionPages.Count || sectionPages[index].First > Canvas.PageCount)
            return null;
        return sectionPages[index].First;
    }

    [RelayCommand]
    private void TogglePageStrip() => ShowPageStrip = ToggledOutOfFocus(ShowPageStrip);

    /// <summary>Opens a page, wherever the view was.</summary>
    [RelayCommand]
    private void SelectPage(PageStripItem? item)
    {
        if (item is null)
            return;
        CurrentPageItem = item;
        Canvas.GoToPage(item.Number);
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private Task AddPageAsync() => AddPageAtAsync(atEnd: false);

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private Task AddPageAtEndAsync() => AddPageAtAsync(atEnd: true);

    [RelayCommand(CanExecute = nameof(CanChangePages))]
    private async Task DuplicatePageAsync()
    {
        if (editor is null || CurrentSection is not { } section)
            return;
        // A section that shares its flow with other sections is copied on its own;
        // anything else copies its whole unit.
        if (!section.IsFixedPage && editor.SectionsOfUnit(section).Count > 1)
        {
            // Taken before the edit, which changes the section list that PagesOf reads.
            var pages = PagesOf(section);
            await EditAsync(() => editor.DuplicateSection(section)).ConfigureAwait(true);
            // PagesOf yields "Page 3", "Pages 2 to 4" or "The section", so only a range takes the
            // plural verb. The status left by the edit is kept after the note.
            StatusText = pages + (pages.StartsWith("Pages", StringComparison.Ordinal) ? " belong" : " belongs")
                + " to a section of a flow, so the whole section was copied. " + StatusText;
            return;
        }
        var target = PagesOf(section);
        await EditAsync(() => editor.DuplicateUnit(section.Unit)).ConfigureAwait(true);
        if (!section.IsFixedPage)
            StatusText = target + (target.StartsWith("Pages", StringComparison.Ordinal) ? " belong" : " belongs")
                + " to a flow, so the whole flow was copied. " + StatusText;
    }

    [RelayCommand(CanExecute = nameof(CanChangePages))]
    private async Task DeletePageAsync()
    {
        if (editor is null || CurrentSection is not { } section)
            return;
        if (!section.IsFixedPage && editor.SectionsOfUnit(section).Count > 1)
        {
            var pages = PagesOf(section);
            await EditAsync(() => editor.DeleteSection(section)).ConfigureAwait(true);
            // The note mentions undo only when undo is available.
            if (editor.CanUndo)
                StatusText = pages + " belonged to a section of a flow, so the whole section was deleted. Undo (Ctrl+Z) brings it back.";
            return;
        }
        var target = PagesOf(section);
        await EditAsync(() => editor.DeleteUnit(section.Unit)).ConfigureAwait(true);
        if (!section.IsFixedPage && editor.CanUndo)
            StatusText = target + " belonged to a flow, so the whole flow was deleted. Undo (Ctrl+Z) brings it back.";
    }

    [RelayCommand(CanExecute = nameof(CanChangePages))]
    private Task MovePageEarlierAsync() => MoveCurrentAsync(earlier: true);

    [RelayCommand(CanExecute = nameof(CanChangePages))]
    private Task MovePageLaterAsync() => MoveCurrentAsync(earlier: false);

    /// <summary>A page reordered by dragging one onto another.</summary>
    public Task MovePageAsync(int from, int to, bool after)
    {
        if (editor is null || ItemOf(from) is not { } dragged || ItemOf(to) is not { } target)
            return Task.CompletedTask;
        return MovePageToAsync(dragged, PageTargetAt(target, after));
    }

    [RelayCommand(CanExecute = nameof(CanChangePages))]
    private void OpenPageSetupDialog()
    {
        if (editor is null || CurrentSection is not { } section)
        {
            StatusText = "The template has no pages of its own to set up.";
            return;
        }
        PageSetupDialog.Open(section, editor.ReadSetup(section), editor.MasterNames(), PagesOf(section));
    }

    [RelayCommand]
    private Task ConfirmPageSetupDialog()
    {
        if (!PageSetupDialog.IsOpen || editor is null || PageSetupDialog.Section is not { } section)
        {
            PageSetupDialog.Close();
            return Task.CompletedTask;
        }
        var setup = PageSetupDialog.ToSetup();
        // When the form gives no setup, the dialog stays open and nothing is applied.
        if (setup is null)
            return Task.CompletedTask;
        // Read before the dialog closes; every value the edit uses is taken beforehand.
        var whole = PageSetupDialog.IsWholeDocument;
        PageSetupDialog.Close();
        return EditAsync(() => editor.ApplySetup(section, setup, whole));
    }

    [RelayCommand]
    private void CancelPageSetupDialog() => PageSetupDialog.Close();

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private Task InsertSectionBreakAsync(string orientation)
    {
        if (editor is null)
            return Task.CompletedTask;
        // Any other orientation string passes null, setting neither orientation.
        var landscape = orientation switch
        {
            "landscape" => true,
            "portrait" => false,
            _ => (bool?)null,
        };
        var positions = SelectedPositions;
        // With several items selected, the break goes at the last one.
        var selected = HasMultipleSelection && positions.Count > 0
            ? positions[^1] : SelectedOutlineNode?.Position;
        var editorSection = selected is { } at ? editor.SectionOf(at) : null;
        // When the selection gives no section, the break falls back to the selected page's
        // section.
        var section = editorSection ?? CurrentSection;
        return EditAsync(() => editor.InsertSectionBreak(selected, section, landscape));
    }

    private void RefreshPageStrip()
    {
        // The page number is kept from before the rebuild, so the selection stays on the same page
        // number afterwards.
        var before = CurrentPageItem?.Number ?? Canvas.VisiblePage;
        sections = editor?.Sections() ?? Array.Empty<PageSection>();
        sectionPages = MapSections();
        ForgetPageBlocks();

        // Every page belongs to one section; pages past the last mapped one take the
        // last section.
        var destinations = new List<(PageScene Scene, PageSection Section, int SectionNumber, bool First)>();
        for (var s = 0; s < sections.Count && s < sectionPages.Count; s++)
        {
            var (from, to) = sectionPages[s];
            for (var page = from; page <= to && page <= Canvas.Pages.Count; page++)
                destinations.Add((Canvas.Pages[page - 1].Scene, sections[s], s + 1, page == from));
        }
        for (var page = destinations.Count + 1; page <= Canvas.Pages.Count && sections.Count > 0; page++)
            destinations.Add((Canvas.Pages[page - 1].Scene, sections[^1], sections.Count, false));

        // This stays raised while the items are rebuilt and the selection reassigned, and is
        // cleared even if an update throws.
        updatingCurrentPage = true;
        try
        {
            // Surplus items are dropped from the end and the rest are updated in place, so the
            // list keeps its item objects instead of being rebuilt.
            while (PageItems.Count > destinations.Count)
                PageItems.RemoveAt(PageItems.Count - 1);
            // A badge only says something when more than one definition can apply.
            var masters = editor?.Masters().Count ?? 0;
            for (var i = 0; i < destinations.Count; i++)
            {
                var (scene, section, number, first) = destinations[i];
                if (i < PageItems.Count)
                    PageItems[i].Update(scene, section, number, first);
                else
                    PageItems.Add(new PageStripItem(scene, section, number, first));
                // A page shows its master when the document has more than one master, the section
                // names one, or the section is a page of its own.
                PageItems[i].ShowsMaster = masters > 1 || section.Master is not null || section.IsFixedPage;
            }
            // When the old page number no longer exists, the first page is selected, or nothing if
            // there are no pages.
            CurrentPageItem = ItemOf(before) ?? (PageItems.Count > 0 ? PageItems[0] : null);
        }
        finally
        {
            updatingCurrentPage = false;
        }

        OnPropertyChanged(nameof(IsPageStripVisible));
        MarkCurrentPage();
        RefreshPageSetup();
        RefreshMasters();
    }

    /// <summary>The range of preview pages each section produces, found by asking the
    /// renderer's source map where the section's probes land; each section starts after
    /// the start of the one before it.</summary>
    private List<(int First, int Last)> MapSections()
    {
        var pages = Canvas.Pages.Count;
        var first = new List<int>();
        var next = 1;
        foreach (var section in sections)
        {
            int? page = null;
            // Without a current source map, every section falls back to the page after the
            // previous section's start.
            if (sourceMap is { } map && sourceMapIsCurrent && editor is not null)
                // A few positions back: the declarations are often not rendered themselves.
                foreach (var probe in editor.SectionProbes(section, 40))
                {
                    var boxes = map.Locate(probe);
                    if (boxes is { Count: > 0 })
                    {
                        // The first probe that lands anywhere decides the start, taking the lowest
                        // page among its boxes.
                        page = boxes.Min(b => b.PageNumber);
                        break;
                    }
                }
            // Never earlier than the page after the previous section's start.
            var start = Math.Max(page ?? next, next);
            first.Add(start);
            next = start + 1;
        }
        var pairs = new List<(int, int)>();
        for (var i = 0; i < first.Count; i++)
        {
            var after = i + 1 < first.Count ? first[i + 1] - 1 : pages;
            // A start past the last page still gets a one-page range of its own. With 3 pages and
            // 5 unmapped sections, the fourth and fifth sections map to pages 4 and 5, which
            // callers must check against the page count.
            pairs.Add((first[i], Math.Max(first[i], Math.Min(after, pages))));
        }
        return pairs;
    }

    private async Task AddPageAtAsync(bool atEnd)
    {
        if (editor is null)
            return;
        // A placement is given only when adding next to a current page-of-its-own section. Adding
        // at the end, or next to running text, passes none.
        var placement = atEnd || CurrentSection is not { Kind: PageSectionKind.Page } ? (SourcePosition?)null : CurrentSection.Unit;
        var like = CurrentSection is { } section ? editor.ReadSetup(section) : null;
        SourcePosition? added = null;
        await EditAsync(() =>
        {
            var result = editor.AddPage(placement, like);
            added = result.Selection;
            return result;
        }).ConfigureAwait(true);

        // Focus sits on the last unit of the new page: its heading, or what precedes it.
        if (!atEnd && added is { } position)
        {
            SelectEditorPosition(position, followPreview: false);
            // An empty paragraph carries no selectable text: begin editing it at once,
            // so the page is immediately ready to fill in.
            if (editor.RichTextOf(position) is { Length: 0 })
            {
                EditText();
                StatusText = "Page inserted - type the text for it";
            }
        }
        else
        {
            // Read after the edit, so when adding at the end this goes to the new last page.
            Canvas.GoToPage(atEnd ? PageItems.Count : 1);
            FocusCanvas();
        }
    }

    private Task MoveCurrentAsync(bool earlier)
    {
        if (editor is null || CurrentSection is not { } section || CurrentPageItem is not { } item)
            return Task.CompletedTask;

        if (!IsWholeUnit(item))
        {
            // A page that is only part of its unit moves on its own, one place up or down.
            var target = earlier ? PageUpTarget(item) : PageDownTarget(item);
            string? why = null;
            // The page move is planned here only to check it and to get the reason for a refusal.
            if (target is not null && PlanPageMove(item, target, out why) is not null)
                return MovePageToAsync(item, target);
            StatusText = why ?? "This page cannot move further that way.";
            return Task.CompletedTask;
        }

        // Units are listed in the order they first appear among the sections.
        var units = sections.Select(s => s.Unit).Distinct().ToList();
        var current = units.IndexOf(section.Unit);
        var other = earlier ? current - 1 : current + 1;
        if (current < 0 || other < 0 || other >= units.Count)
        {
            StatusText = earlier ? "The page is the first page already." : "The page is the last page already.";
            return Task.CompletedTask;
        }
        // Moving earlier places the unit before the previous unit; moving later places it after
        // the next one.
        return EditAsync(() => editor.MoveUnit(section.Unit, units[other], after: !earlier));
    }

    private PageStripItem? ItemOf(int number) => number < 1 || number > PageItems.Count ? null : PageItems[number - 1];

    private int IndexOf(PageSection section)
    {
        for (var i = 0; i < sections.Count; i++)
        {
            if (sections[i] == section)
                return i;
        }
        return -1;
    }

    private void MarkCurrentPage()
    {
        foreach (var item in PageItems)
            item.IsCurrent = item == CurrentPageItem;
    }

    /// <summary>The canvas scrolled: keep the page strip on the page now in view.</summary>
    private void OnVisiblePageChanged()
    {
        if (ItemOf(Canvas.VisiblePage) is { } page && page != CurrentPageItem)
        {
            // Marks the selection change as coming from scrolling; it is reset even if the
            // assignment throws.
            followingView = true;
            try { CurrentPageItem = page; }
            finally { followingView = false; }
        }
    }

    private void NotifyPageCommands()
    {
        AddPageCommand.NotifyCanExecuteChanged();
        AddPageAtEndCommand.NotifyCanExecuteChanged();
        DuplicatePageCommand.NotifyCanExecuteChanged();
        DeletePageCommand.NotifyCanExecuteChanged();
        MovePageEarlierCommand.NotifyCanExecuteChanged();
        MovePageLaterCommand.NotifyCanExecuteChanged();
        OpenPageSetupDialogCommand.NotifyCanExecuteChanged();
        InsertSectionBreakCommand.NotifyCanExecuteChanged();
        NotifySectionCommands();
        OnPropertyChanged(nameof(CanChangePages));
        OnPropertyChanged(nameof(CurrentPageText));
    }

    /// <summary>The command palette.</summary>
    public CommandPaletteViewModel Palette { get; }

    [RelayCommand]
    private void OpenCommandPalette()
    {
        if (ContentsDialog.IsOpen || About.IsOpen)
            return;
        Palette.Open();
    }

    private void InitializeQuickInsert() => Canvas.QuickInsert.Connect(QuickInsertItems, ChooseQuickInsertAsync);

    /// <summary>The document's quick-insert catalogue: the listed elements first, then the
    /// building blocks that do not target a master.</summary>
    public System.Collections.Generic.IReadOnlyList<QuickInsertItem> QuickInsertItems()
    {
        var items = new System.Collections.Generic.List<QuickInsertItem>();
        // Elements keep the order of QuickInsertElements.
        foreach (var (name, caption) in QuickInsertElements)
        {
            // A name missing from the catalogue is skipped.
            var element = ElementCatalog.Elements.FirstOrDefault(candidate => candidate.Name == name);
            if (element is not null)
                items.Add(new QuickInsertItem(element.Title, element.Description, [element.Markup],
                    new ToolboxItem(element).IconKey, caption + " " + element.Name));
        }
        // Building blocks inserting into headers and footers belong to those pages, not the flow.
        foreach (var item in Toolbox.AllItems.Where(i => i.Block is { } block && block.Target != BlockTarget.Master))
            items.Add(new QuickInsertItem(item.Title, item.Description, item.Markup, item.IconKey, "building block"));
        return items;
    }

    private async Task ChooseQuickInsertAsync(QuickInsertItem item)
    {
        // A choice counts only if the text edit that opened the list is still the canvas's active
        // one.
        if (quickInsertTarget is not { } target || !ReferenceEquals(Canvas.TextEdit, target.Edit))
            return;
        // Cleared first, so a second choice for the same request does nothing.
        quickInsertTarget = null;
        target.Edit.CancelCommand.Execute(null);
        // The insertion replaces the paragraph being typed into, but only while it is unchanged.
        var current = editor?.RichTextOf(target.Position);
        // The paragraph is compared with its text from when the list opened; any change refuses
        // the insertion.
        if (current is null || !current.Equals(target.Original))
        {
            StatusText = "Cannot insert " + item.Title.ToLower() + ": the element changed while you typed.";
            return;
        }
        await EditAsync(() => editor?.ReplaceText(target.Position, "Insert " + item.Title.ToLower(), item.Markup))
            .ConfigureAwait(true);
        if (SelectedOutlineNode is { } node && editor?.RichTextOf(node.Position) is not null)
            EditText();
    }
}
