/*
 * Holds the table commands and the tab handling of the main view model. Most table commands follow
 * one pattern. They check the editor and the selected outline node, write a hint to StatusText
 * when the check fails, and otherwise hand a closure to EditAsync that returns an EditResult.
 * TableEditAsync shares that check among several of them. NotifyTableState must run after the
 * selection changes so that table buttons and derived properties refresh. Activating a tab parks
 * the shown one before restoring the other. CloseTabAsync asks about unsaved changes, and the
 * close-others and close-all loops stop at the first tab that stays open.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Checks the typed widths before any edit. The list from TemplateEditor.Tracks must have one
    /// entry per column. Each entry must be a length that Lengths.TryParse accepts, the word auto,
    /// or a positive number followed by fr. For example, in a three-column table 30mm, 1fr and auto
    /// pass, while 0fr or a fourth entry is rejected with a status message.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsInTable))]
    private Task SetColumnWidthsAsync(string? text)
    {
        // Declared outside the condition so the assignment inside it can fill it. Because of
        // short-circuiting, it is only assigned once editor and selection are known to exist.
        AxtElement? table;
        if (editor is null || SelectedOutlineNode is not { } selected || (table = editor.TableOf(selected.Position)) is null)
        {
            StatusText = "Select a table or a cell of it first.";
            return Task.CompletedTask;
        }
        var tracks = TemplateEditor.Tracks(text);
        var columns = TemplateEditor.ColumnCount(table);
        if (tracks.Count != columns)
        {
            StatusText = "Give one width per column: the table has " + columns.ToString(System.Globalization.CultureInfo.InvariantCulture) + " columns, such as \"" + ColumnWidthsText + "\".";
            return Task.CompletedTask;
        }
        // Finds the first entry that fits none of the three forms. For a share, t[..^2] cuts off
        // "fr", so a bare "fr" leaves an empty number that fails to parse. Invariant culture keeps
        // 1.5fr valid in every locale, and -1fr parses but fails the share > 0 test.
        var wrong = tracks.FirstOrDefault(t => !Lengths.TryParse(t, out _)
            && t != "auto"
            && !(t.EndsWith("fr", StringComparison.Ordinal)
                && double.TryParse(t[..^2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var share)
                && share > 0));
        if (wrong is not null)
        {
            StatusText = "'" + wrong + "' is no width. Write a length such as 30mm, a share such as 1fr, or auto.";
            return Task.CompletedTask;
        }
        // Reads the position now, so the deferred edit works on the element that was selected when
        // the command ran.
        var position = selected.Position;
        return EditAsync(() => editor.SetColumnWidths(position, tracks, "Set the column widths"));
    }

    /// <summary>Draws or clears the lines of the selected table.</summary>
    [RelayCommand(CanExecute = nameof(IsInTable))]
    private Task SetTableLinesAsync(TableLinesChoice? choice)
    {
        // A null choice does nothing and leaves the status line as it is.
        if (choice is not null)
        {
            return TableEditAsync(position =>
            {
                // The editor is non-null here because TableEditAsync checks it before calling this
                // closure. The attribute goes on the table element, found from the selected cell.
                var table = editor!.TableOf(position);
                if (table is null)
                {
                    return null;
                }
                var result = editor.SetAttributes(
                    TemplateEditor.PositionOf(table),
                    "Set the lines: " + choice.Name.ToLower(System.Globalization.CultureInfo.CurrentCulture),
                    [new("lines", choice.Value)]);
                // Puts the selection back on the original position, so the selection stays where
                // the user was instead of following the table element the attribute was written
                // to.
                return result is null ? null : result with { Selection = position };
            }, "Select a cell of a table first.");
        }
        return Task.CompletedTask;
    }

    /// <summary>Shades the selected table cell, or removes the shading.</summary>
    [RelayCommand(CanExecute = nameof(IsInTableCell))]
    private Task SetCellShadingAsync(ShadingChoice? choice)
    {
        if (choice is not null)
        {
            return TableEditAsync(position =>
            {
                // The shading is written on the cell element itself. An empty Color picks the
                // removal label for the edit.
                var place = editor!.CellOf(position);
                if (place is null)
                {
                    return null;
                }
                var result = editor.SetAttributes(
                    TemplateEditor.PositionOf(place.Cell),
                    choice.Color.Length == 0 ? "Remove the shading" : "Shade the cell",
                    [new("fill", choice.Color)]);
                return result is null ? null : result with { Selection = position };
            }, "Select a cell of a table first.");
        }
        return Task.CompletedTask;
    }

    /// <summary>Selects the table the selected element is inside, so that it can be changed as a whole.</summary>
    [RelayCommand(CanExecute = nameof(IsInTable))]
    private void SelectTable()
    {
        // Does nothing unless all three lookups succeed, including finding the table's node in
        // Outline. Parents are expanded first so the newly selected node is visible in the tree.
        if (SelectedOutlineNode is { } node && editor?.TableOf(node.Position) is { } table
            && OutlineNode.Find(Outline, TemplateEditor.PositionOf(table)) is { } tableNode)
        {
            tableNode.ExpandParents();
            SelectedOutlineNode = tableNode;
        }
    }

    /// <summary>Repeats the selected element for every item of a list.</summary>
    [RelayCommand(CanExecute = nameof(CanRepeatSelection))]
    private Task RepeatSelectionAsync(string? path)
    {
        // Needs a non-blank list path and exactly one selected element. Otherwise only the hint is
        // shown.
        if (editor is null || string.IsNullOrWhiteSpace(path) || SelectedOutlineNode is not { } selected || HasMultipleSelection)
        {
            StatusText = "Select one row or block to repeat it for every item of a list.";
            return Task.CompletedTask;
        }
        return EditAsync(() => editor.RepeatFor(selected.Position, path));
    }

    /// <summary>Shows the selected element only when the condition is true.</summary>
    [RelayCommand(CanExecute = nameof(CanRepeatSelection))]
    private Task ShowOnlyIfAsync(string? test)
    {
        // Same checks as for repeating, with the condition text in place of the list path.
        if (editor is null || string.IsNullOrWhiteSpace(test) || SelectedOutlineNode is not { } selected || HasMultipleSelection)
        {
            StatusText = "Select one row or block to show it only on a condition.";
            return Task.CompletedTask;
        }
        return EditAsync(() => editor.ShowOnlyIf(selected.Position, test));
    }

    /// <summary>The fields of the template and of the data that are not lists, for the condition box.</summary>
    public IReadOnlyList<string> ConditionFields()
    {
        var paths = new List<string>();
        // Template schema paths come first, then data fields, in their own order. Lists, paths
        // containing "..", and paths already added are skipped, compared ordinally.
        foreach (var (path, node) in TemplateSchema().Flatten())
        {
            if (node.Kind != DataFieldKind.List && !path.Contains("..", StringComparison.Ordinal) && !paths.Contains(path, StringComparer.Ordinal))
            {
                paths.Add(path);
            }
        }
        foreach (var field in DataFields().Where(static f => !f.IsList))
        {
            if (!paths.Contains(field.Path, StringComparer.Ordinal))
            {
                paths.Add(field.Path);
            }
        }
        return paths;
    }

    /// <summary>Stops repeating the selected element.</summary>
    [RelayCommand(CanExecute = nameof(IsSelectionRepeated))]
    private Task StopRepeatAsync() => TableEditAsync(position => editor!.StopRepeat(position), "Select a repeated row or block.");

    /// <summary>The lists of the template and the data fields, for repeating a row or a block.</summary>
    public IReadOnlyList<string> RepeatLists()
    {
        var paths = new List<string>();
        foreach (var (path, node) in TemplateSchema().Flatten())
        {
            // Unlike ConditionFields, schema paths are not checked against each other here; only
            // the data-field paths below are checked for duplicates.
            if (node.Kind == DataFieldKind.List && !path.Contains("..", StringComparison.Ordinal))
            {
                paths.Add(path);
            }
        }
        foreach (var field in DataFields().Where(static f => f.IsList))
        {
            if (!paths.Contains(field.Path, StringComparer.Ordinal))
            {
                paths.Add(field.Path);
            }
        }
        return paths;
    }

    /// <summary>The fields of one item of the list the selected element is repeated for, with their full paths.</summary>
    public IReadOnlyList<DataField> ItemFields()
    {
        var fields = new List<DataField>();
        if (editor is null || SelectedOutlineNode is not { } node || editor.ElementAt(node.Position) is not { } selected)
        {
            return fields;
        }
        var schema = TemplateSchema();
        // Walks from the selected element up through its AxtElement parents, so the innermost for
        // loop is read first and outer loops follow. For each="line in items", the separator is
        // the index of " in ". The name is then "line", and the text after it goes to
        // DataSchema.PathOf. An item with a field price yields line.price.
        for (var ancestor = selected; ancestor is not null; ancestor = ancestor.Parent as AxtElement)
        {
            if (ancestor.LocalName != "for")
            {
                continue;
            }
            if (ancestor.GetAttribute("each") is not { } each)
            {
                continue;
            }
            var separator = each.IndexOf(" in ", StringComparison.Ordinal);
            // -1 means the text has no " in ", and 0 would leave an empty loop name; both skip
            // this ancestor.
            if (separator <= 0)
            {
                continue;
            }
            var name = each[..separator].Trim();
            var list = DataSchema.PathOf(each[(separator + 4)..]);
            if (list is null || FindByPath(schema.Root, list)?.Item is not { } item)
            {
                continue;
            }
            // A list of plain values repeats once for every value, and the item has no field of its own.
            if (item.Fields.Count == 0)
            {
                // The loop name alone is offered, as in "line" for a list of plain strings.
                fields.Add(new DataField(name, false, string.Empty));
            }
            foreach (var (field, fieldNode) in item.Fields)
            {
                fields.Add(new DataField(name + "." + field, fieldNode.Kind == DataFieldKind.List, string.Empty));
            }
        }
        return fields;
    }

    /// <summary>
    /// The table of the selected element and the size and position of its box on one page; <c>null</c>
    /// when the selection is not a sized table on that page.
    /// </summary>
    public TableColumns? TableColumnsOn(int pageNumber)
    {
        // Returns null unless the selection is in a table, the table is not locked, and it has a
        // box of positive width on the requested page. Column widths are then worked out against
        // that box width.
        if (!IsInTable || editor is null || SelectedOutlineNode is not { } node || editor.TableOf(node.Position) is not { } table)
        {
            return null;
        }
        var position = TemplateEditor.PositionOf(table);
        if (IsLocked(position) || BoxOn(position, pageNumber) is not { Width: > 0 } box)
        {
            return null;
        }
        return new TableColumns(position, box, TemplateEditor.ColumnWidths(table, box.Width));
    }

    /// <summary>Shows the columns of the resized table while its line is being dragged.</summary>
    public void ShowColumnWidths(IReadOnlyList<double> widths)
    {
        ArgumentNullException.ThrowIfNull(widths, nameof(widths));
        // The widths are shown converted by Lengths.ToMillimetres and are not applied until
        // ResizeTableColumnsAsync runs.
        StatusText = "Column widths: " + string.Join(", ", widths.Select(Lengths.ToMillimetres)) + ". Release to apply.";
    }

    /// <summary>Rewrites the widths of the columns of the resized table as one edit.</summary>
    public Task ResizeTableColumnsAsync(TableColumns columns, IReadOnlyList<double> widths)
    {
        ArgumentNullException.ThrowIfNull(columns, nameof(columns));
        ArgumentNullException.ThrowIfNull(widths, nameof(widths));
        // Keeps the current selection after the edit, and falls back to the table when nothing is
        // selected.
        var selection = SelectedOutlineNode?.Position ?? columns.Table;
        // Each width w becomes w / PointsPerMillimetre, formatted with at most three decimals so
        // trailing zeros drop, and then gets "mm" added. A quotient of 30 becomes 30mm, and
        // 12.3456 becomes 12.346mm.
        return EditAsync(() => editor!.SetColumnWidths(columns.Table, widths.Select(w => (w / Lengths.PointsPerMillimetre).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "mm").ToArray(), "Resize the columns", selection));
    }

    /// <summary>Reads a table size such as 3 x 4; true when both parts are whole numbers from 1 to 20.</summary>
    public static bool TryParseTableSize(string? size, out int rows, out int columns)
    {
        // Both outputs start at zero. A later parse can still leave a value in rows or columns
        // when the method returns false, so callers should go by the return value. Example: "3 x
        // 4" splits into "3 " and " 4", which trim to 3 and 4. "3x4x5" has three parts, and "21x2"
        // is out of range, so both give false.
        rows = columns = 0;
        var parts = (size ?? string.Empty).Split('x', 'X', '×');
        return parts.Length == 2
            && int.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out rows)
            && int.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out columns)
            && rows is >= 1 and <= 20
            && columns is >= 1 and <= 20;
    }

    /// <summary>Tab and Shift+Tab in a cell: commit it, then enter the next or previous cell.</summary>
    private async Task MoveToCellAsync(InlineTextEdit edit, SourcePosition position, bool forward)
    {
        // Gives up silently when the position is not inside a table cell.
        if (editor?.TableOf(position) is not { } table || editor.CellOf(position) is not { } origin)
        {
            return;
        }
        var tablePosition = TemplateEditor.PositionOf(table);
        // The cell's index is taken before committing, because the commit can rewrite the template
        // and move source positions. After the edit, the positions are read again and the same
        // index is applied to the fresh list.
        int index = editor.CellPositions(tablePosition).ToList().IndexOf(TemplateEditor.PositionOf(origin.Cell));
        edit.CommitCommand.Execute(null);
        // Waits for the commit's edit to finish before reading cell positions again.
        await LastEdit.ConfigureAwait(true);
        var cells = editor.CellPositions(tablePosition);
        // With forward movement, a cell missing from the list (index -1) leads to the first cell.
        // Shift+Tab in the first cell gives -1, which hits the final branch and does not move.
        var target = index + (forward ? 1 : -1);
        SourcePosition cell;
        if (target >= 0 && target < cells.Count)
        {
            cell = cells[target];
        }
        else if (forward && cells.Count > 0)
        {
            // Tab behind the last cell adds a row and enters its first cell.
            var last = cells[^1];
            await EditAsync(() => editor.InsertRow(last, true)).ConfigureAwait(true);
            // The inserted row is found through the selection that the insert edit leaves behind;
            // with no selection the move stops.
            if (SelectedOutlineNode is not { } created)
            {
                return;
            }
            cell = created.Position;
            StatusText = "Added a row: Tab in the last cell starts a new row.";
        }
        else
        {
            return;
        }
        // A cell without rich text gives a length of 0.
        var textLength = editor.RichTextOf(cell)?.Length ?? 0;
        BeginWriting(cell, true, 0, textLength, null);
    }

    /// <summary>Applies one edit to the selected element when it is a table cell or the table itself.</summary>
    private Task TableEditAsync(Func<SourcePosition, EditResult?> edit, string hint = "Select a cell of a table first.")
    {
        // Multiple selection is refused, so each closure receives exactly one position.
        if (editor is null || SelectedOutlineNode is not { } selected || HasMultipleSelection)
        {
            StatusText = hint;
            return Task.CompletedTask;
        }
        return EditAsync(() => edit(selected.Position));
    }

    /// <summary>Asks the table buttons to follow the selection, and follows it on the ribbon itself.</summary>
    private void NotifyTableState()
    {
        if (SelectedRibbonTab == TableRibbonTab && !IsInTable)
        {
            // Leaving a table over the table tab shows the last other one, so that clicking a paragraph
            // does not leave a row of buttons that all do nothing.
            SelectedRibbonTab = lastRibbonTab;
        }
        // These properties are computed from the selection and do not raise changes themselves, so
        // each one is announced here.
        OnPropertyChanged(nameof(IsInTable));
        OnPropertyChanged(nameof(IsInTableCell));
        OnPropertyChanged(nameof(IsInTableRow));
        OnPropertyChanged(nameof(IsSelectionRepeated));
        OnPropertyChanged(nameof(IsHeaderRow));
        OnPropertyChanged(nameof(CanToggleHeaderRow));
        OnPropertyChanged(nameof(CanMergeCellRight));
        OnPropertyChanged(nameof(CanMergeCellBelow));
        OnPropertyChanged(nameof(CanSplitCell));
        OnPropertyChanged(nameof(CanRepeatSelection));
        OnPropertyChanged(nameof(RepeatText));
        OnPropertyChanged(nameof(ColumnWidthsText));
        OnPropertyChanged(nameof(TableLinesValue));
        ToggleTableLinePartCommand.NotifyCanExecuteChanged();
        SetColumnWidthPresetCommand.NotifyCanExecuteChanged();
        // Refreshes the CanExecute state of the table commands listed here.
        foreach (var command in new CommunityToolkit.Mvvm.Input.IRelayCommand[]
        {
            InsertRowAboveCommand, InsertRowBelowCommand, DeleteTableRowCommand, ToggleHeaderRowCommand,
            InsertColumnLeftCommand, InsertColumnRightCommand, DeleteTableColumnCommand,
            MergeCellRightCommand, MergeCellBelowCommand, SplitCellCommand, SetCellShadingCommand,
            DeleteTableCommand, DistributeColumnsCommand, SetTableLinesCommand,
            SelectTableCommand, StopRepeatCommand, RepeatSelectionCommand, ShowOnlyIfCommand, SetColumnWidthsCommand
        })
        {
            command.NotifyCanExecuteChanged();
        }
    }



    /// <summary>The open templates, one tab each.</summary>
    public ObservableCollection<DocumentTab> Tabs { get; }

    /// <summary>The tab shown in the window.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ViewMode), nameof(IsDesignView), nameof(IsSplitView), nameof(IsSourceView), nameof(IsSplitVertical), nameof(ShowsPages), nameof(ShowsSourcePane))]
    [NotifyCanExecuteChangedFor(nameof(CopyTabPathCommand), nameof(RevealTabCommand))]
    public partial DocumentTab? ActiveTab { get; private set; }

    /// <summary>
    /// Gates CloseOtherTabsCommand: closing the others only makes sense with at least two tabs.
    /// </summary>
    public bool HasManyTabs => Tabs.Count > 1;

    public bool HasUnsavedTabs => Tabs.Any(IsTabModified);

    /// <summary>How the active tab shows the template: pages, source, or both.</summary>
    public DocumentViewMode ViewMode
    {
        // With no active tab, the ShowSource flag picks split or design; source-only view is only
        // possible through a tab.
        get => ActiveTab?.ViewMode ?? (ShowSource ? DocumentViewMode.Split : DocumentViewMode.Design);
        set => SetViewMode(value);
    }

    public bool IsDesignView
    {
        get => ViewMode == DocumentViewMode.Design;
        // Each of these radio-style setters passes its own mode and the new flag to SetViewModeIf.
        set => SetViewModeIf(value, DocumentViewMode.Design);
    }

    public bool IsSplitView
    {
        get => ViewMode == DocumentViewMode.Split;
        set => SetViewModeIf(value, DocumentViewMode.Split);
    }

    public bool IsSourceView
    {
        get => ViewMode == DocumentViewMode.Source;
        set => SetViewModeIf(value, DocumentViewMode.Source);
    }

    public bool ShowsPages => ViewMode != DocumentViewMode.Source;

    public bool ShowsSourcePane => ViewMode != DocumentViewMode.Design;

    public bool IsSplitVertical
    {
        get => ActiveTab?.IsSplitVertical ?? false;
        set
        {
            // Only an actual change is announced and written to the session.
            if (ActiveTab is { } tab && tab.IsSplitVertical != value)
            {
                tab.IsSplitVertical = value;
                OnPropertyChanged(nameof(IsSplitVertical));
                SaveSession();
            }
        }
    }

    [ObservableProperty]
    public partial bool IsSavePromptOpen { get; private set; }

    [ObservableProperty]
    public partial string SavePromptText { get; private set; }

    /// <summary>Shows a file in the file manager of the system.</summary>
    public Action<string>? RevealFile { get; set; }

    public event EventHandler<Vector>? ScrollRestoreRequested;

    public event EventHandler? SessionChanged;

    /// <summary>Parks the active tab and shows the given one.</summary>
    [RelayCommand]
    public async Task ActivateTabAsync(DocumentTab? tab)
    {
        // Ignores null, the tab already shown, and tabs not in Tabs. The shown tab is parked
        // before the other is restored, so its state is stored first.
        if (tab is null || tab == ActiveTab || !Tabs.Contains(tab))
        {
            return;
        }
        await ParkActiveAsync().ConfigureAwait(true);
        await RestoreAsync(tab).ConfigureAwait(true);
    }

    /// <summary>
    /// Steps one tab forward through StepTabAsync; PreviousTab passes -1 instead.
    /// </summary>
    [RelayCommand]
    private Task NextTabAsync() => StepTabAsync(1);

    [RelayCommand]
    private Task PreviousTabAsync() => StepTabAsync(-1);

    /// <summary>Closes a tab, or the active one, after asking to save its changes; false when it stays open.</summary>
    public async Task<bool> CloseTabAsync(DocumentTab? tab)
    {
        // A null argument means the active tab.
        tab ??= ActiveTab;
        if (tab is null || !Tabs.Contains(tab))
        {
            return false;
        }
        if (IsTabModified(tab))
        {
            // A modified tab is brought to front first, so the save prompt and the save act on it.
            await ActivateTabAsync(tab).ConfigureAwait(true);
            switch (await AskSaveAsync(tab).ConfigureAwait(true))
            {
                case SavePromptAnswer.Cancel:
                    return false;
                case SavePromptAnswer.Discard:
                    DropDraftOfActive();
                    break;
                case SavePromptAnswer.Save:
                    await SaveCommand.ExecuteAsync(null).ConfigureAwait(true);
                    // If saving leaves another tab active, or the document still modified (for
                    // example when no file was chosen), the tab stays open.
                    if (ActiveTab != tab || IsModified)
                    {
                        return false;
                    }
                    break;
            }
        }
        await RemoveTabAsync(tab).ConfigureAwait(true);
        return true;
    }

    [RelayCommand]
    private async Task CloseTab(DocumentTab? tab)
    {
        await CloseTabAsync(tab).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(HasManyTabs))]
    private async Task CloseOtherTabsAsync(DocumentTab? keep)
    {
        keep ??= ActiveTab;
        // Iterates over a copy, because CloseTabAsync removes tabs from Tabs. The first tab that
        // stays open stops the loop. When keep is null, every tab is offered for closing and the
        // final activation returns at once.
        foreach (var tab in Tabs.Where(t => t != keep).ToList())
        {
            if (!await CloseTabAsync(tab).ConfigureAwait(true))
            {
                return;
            }
        }
        await ActivateTabAsync(keep).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(HasAnyTab))]
    private async Task CloseAllTabsAsync()
    {
        // Same copy-and-stop rule as closing the other tabs.
        foreach (var tab in Tabs.ToList())
        {
            if (!await CloseTabAsync(tab).ConfigureAwait(true))
            {
                return;
            }
        }
    }

    [RelayCommand(CanExecute = nameof(HasDocument))]
    private async Task CopyTabPathAsync(DocumentTab? tab)
    {
        tab ??= ActiveTab;
        if (tab is null)
        {
            return;
        }
        try
        {
            // Clipboard failures only reach the status line; an OutOfMemoryException is not
            // caught.
            await Clipboard.SetTextAsync(tab.Path).ConfigureAwait(true);
            StatusText = "Copied the path " + tab.Path;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            StatusText = "Cannot copy to the clipboard: " + ex.Message;
        }
    }
}
