using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Templates.Syntax;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// The document bar's table gallery and table commands, one template element
/// at a time.
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>The ribbon tab holding the table commands.</summary>
    public static int TableRibbonTab => 5;

    /// <summary>The rows and columns the insert-table grid offers.</summary>
    public static int TableGridSize => 8;

    /// <summary>Whether the selection is inside a table.</summary>
    public bool IsInTable =>
        !HasMultipleSelection && SelectedOutlineNode is { } node && editor?.TableOf(node.Position) != null;

    /// <summary>Whether the selection is in a table cell — the column commands' rule.</summary>
    public bool IsInTableCell =>
        !HasMultipleSelection && SelectedOutlineNode is { } node && editor?.CellOf(node.Position) != null;

    /// <summary>Whether the selection is in a table row — the row commands' rule.</summary>
    public bool IsInTableRow =>
        !HasMultipleSelection && SelectedOutlineNode is { } node && editor?.RowOf(node.Position) != null;

    /// <summary>Whether the selection is inside a <c>repeat</c>.</summary>
    public bool IsSelectionRepeated =>
        !HasMultipleSelection && SelectedOutlineNode is { } node && editor?.RepeatOf(node.Position) != null;

    /// <summary>Whether the selection is in the table's header band.</summary>
    public bool IsHeaderRow =>
        !HasMultipleSelection && SelectedOutlineNode is { } node && editor?.RowOf(node.Position) is { } row && row.LocalName == "head";

    /// <summary>Whether the selected row's header state may be flipped — a row that is not a footer, directly in its table.</summary>
    public bool CanToggleHeaderRow =>
        !HasMultipleSelection && SelectedOutlineNode is { } node && editor != null
        && editor.RowOf(node.Position) is { } row && row.LocalName != "foot"
        && editor.TableOf(node.Position) is { } table && ReferenceEquals(row.Parent, table);

    /// <summary>Whether the selection cell can merge rightward.</summary>
    public bool CanMergeCellRight =>
        !HasMultipleSelection && SelectedOutlineNode is { } node && editor?.CellOf(node.Position) is { } place
        && place.Row.Elements().SkipWhile(c => !ReferenceEquals(c, place.Cell)).Skip(1).FirstOrDefault() is { LocalName: "cell" } next
        && editor.CellOf(TemplateEditor.PositionOf(next)) is { } rightPlace
        // The next cell starts right after this one and spans the same rows.
        && rightPlace.Column == place.Column + place.Span && rightPlace.RowSpan == place.RowSpan;

    /// <summary>Whether the selection cell can merge downward.</summary>
    public bool CanMergeCellBelow =>
        !HasMultipleSelection && SelectedOutlineNode is { } node && editor?.CellBelow(node.Position) != null;

    /// <summary>Whether the selection cell can split back into ones it merged.</summary>
    public bool CanSplitCell =>
        !HasMultipleSelection && SelectedOutlineNode is { } node && editor?.CellOf(node.Position) is { } place
        && (place.Span > 1 || place.RowSpan > 1);

    /// <summary>Whether a repeat could wrap the selection — a table row, or an element that is not the root.</summary>
    public bool CanRepeatSelection =>
        !HasMultipleSelection && SelectedOutlineNode is { } node && editor != null
        && (editor.RowOf(node.Position) is { } row ? row.LocalName == "row"
            : editor.ElementAt(node.Position) is { Parent: AxtElement } && editor.CanWrap(node.Position));

    /// <summary>The selection's repeat in a label's words, or empty without one.</summary>
    public string RepeatText =>
        SelectedOutlineNode is { } node && editor?.RepeatOf(node.Position) is { } repeat
            ? DesignMarks.Label(repeat) ?? string.Empty
            : string.Empty;

    /// <summary>The selection's column track sizes in words, or empty outside a table.</summary>
    public string ColumnWidthsText
    {
        get
        {
            if (SelectedOutlineNode is not { } node || editor?.TableOf(node.Position) is not { } table)
                return string.Empty;
            var tracks = TemplateEditor.Tracks(table.GetAttribute("columns"));
            // Declared tracks are used only when there is one per column. Otherwise an even split
            // is shown, so three columns show "1fr 1fr 1fr".
            return tracks is { Count: > 0 } && tracks.Count == TemplateEditor.ColumnCount(table)
                ? string.Join(' ', tracks)
                : string.Join(' ', Enumerable.Repeat("1fr", TemplateEditor.ColumnCount(table)));
        }
    }

    /// <summary>The coordinates of the cell <paramref name="selected"/> is in (null without a cell or a layout).</summary>
    private PageBox? TableAddButtonCell(SourcePosition selected)
    {
        // Locate the cell itself, not the selection inside it.
        if (editor?.CellOf(selected) is not { } place
            || sourceMap?.Locate(TemplateEditor.PositionOf(place.Cell)) is not { Count: > 0 } boxes)
            return null;
        // Locate can return several boxes for one cell; the button is anchored on the first.
        return boxes[0];
    }

    internal Task PressTableAddButtonAsync(TableAddButton button)
    {
        ArgumentNullException.ThrowIfNull(button);
        // A row button inserts below and a column button inserts to the right, the same as the
        // bar's commands.
        var command = button.IsRow ? InsertRowBelowCommand : InsertColumnRightCommand;
        // The CanExecute check means a press after the selection has left a row or cell does
        // nothing.
        return command.CanExecute(null) ? command.ExecuteAsync(null) : Task.CompletedTask;
    }

    /// <summary>
    /// Row commands need a row, while the column commands below need a cell. The bool chooses the
    /// side: false inserts above or left, true inserts below or right.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsInTableRow))]
    private Task InsertRowAboveAsync() =>
        TableEditAsync(p => editor!.InsertRow(p, false), "Select a cell of a table first.");

    [RelayCommand(CanExecute = nameof(IsInTableRow))]
    private Task InsertRowBelowAsync() =>
        TableEditAsync(p => editor!.InsertRow(p, true), "Select a cell of a table first.");

    [RelayCommand(CanExecute = nameof(IsInTableCell))]
    private Task InsertColumnLeftAsync() =>
        TableEditAsync(p => editor!.InsertColumn(p, false), "Select a cell of a table first.");

    [RelayCommand(CanExecute = nameof(IsInTableCell))]
    private Task InsertColumnRightAsync() =>
        TableEditAsync(p => editor!.InsertColumn(p, true), "Select a cell of a table first.");

    [RelayCommand(CanExecute = nameof(IsInTableRow))]
    private Task DeleteTableRowAsync() =>
        TableEditAsync(p => editor!.DeleteRow(p), "Select a cell of a table first.");

    [RelayCommand(CanExecute = nameof(IsInTableCell))]
    private Task DeleteTableColumnAsync() =>
        TableEditAsync(p => editor!.DeleteColumn(p), "Select a cell of a table first.");

    /// <summary>
    /// Deleting the whole table only needs the selection to be somewhere inside it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsInTable))]
    private Task DeleteTableAsync() =>
        TableEditAsync(p => editor!.DeleteTable(p), "Select a cell of a table first.");

    /// <summary>
    /// Enabled only when the next sibling is a cell that starts where this one ends and spans the
    /// same rows.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMergeCellRight))]
    private Task MergeCellRightAsync() =>
        TableEditAsync(p => editor!.MergeCellRight(p), "Select a cell of a table first.");

    [RelayCommand(CanExecute = nameof(CanMergeCellBelow))]
    private Task MergeCellBelowAsync() =>
        TableEditAsync(p => editor!.MergeCellBelow(p), "Select a cell of a table first.");

    [RelayCommand(CanExecute = nameof(CanSplitCell))]
    private Task SplitCellAsync() =>
        TableEditAsync(p => editor!.SplitCell(p), "Select a cell of a table first.");

    /// <summary>
    /// Footers are excluded, and so are rows that are not direct children of their table.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanToggleHeaderRow))]
    private Task ToggleHeaderRowAsync() =>
        TableEditAsync(p => editor!.ToggleHeaderRow(p), "Select a cell of a table first.");

    [RelayCommand(CanExecute = nameof(IsInTable))]
    private Task DistributeColumnsAsync() =>
        TableEditAsync(p => editor!.DistributeColumns(p), "Select a cell of a table first.");
}
