namespace Garrarix.Pdf.Designer.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garrarix.Pdf.Designer.Editing;

/// <summary>
/// What the Table panel shows and does about the selected table's columns: one row per column,
/// and the commands that add, change, and remove columns.
/// </summary>
public sealed partial class TableColumnsViewModel : ObservableObject
{
    readonly Func<int, ColumnPart, string, Task> set;
    readonly Func<Task> add;
    readonly Func<int, Task> remove;

    /// <summary>The columns in document order; empty when no table is selected.</summary>
    public ObservableCollection<TableColumnItem> Columns { get; } = [];

    /// <summary>Whether a table with columns is selected.</summary>
    [ObservableProperty]
    public partial bool HasTable { get; private set; }

    /// <summary>
    /// Whether the selected table can be changed now. The columns are shown either way.
    /// </summary>
    [ObservableProperty]
    public partial bool CanEdit { get; private set; }

    /// <summary>What the panel last reported about the selected table's columns, or null.</summary>
    [ObservableProperty]
    string? error;

    /// <summary>The item fields the columns may use.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<string> ItemFields { get; private set; } = [];

    /// <param name="set">Asks to change one part of a column.</param>
    /// <param name="add">Asks to append a column to the end of every row.</param>
    /// <param name="remove">Asks to remove the column at an index from every row.</param>
    public TableColumnsViewModel(
        Func<int, ColumnPart, string, Task> set,
        Func<Task> add,
        Func<int, Task> remove)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(add);
        ArgumentNullException.ThrowIfNull(remove);
        this.set = set;
        this.add = add;
        this.remove = remove;
    }

    /// <summary>
    /// Shows a table's columns, or removes them when no table is selected, by updating the
    /// existing rows so a value still being edited is not discarded.
    /// </summary>
    /// <param name="columns">The selected table's columns, or null when none is selected.</param>
    /// <param name="itemFields">The item fields the columns may use.</param>
    /// <param name="canEdit">Whether the selected table can be changed now.</param>
    public void Show(IReadOnlyList<TableColumn>? columns, IReadOnlyList<string> itemFields, bool canEdit)
    {
        ArgumentNullException.ThrowIfNull(itemFields);
        // An empty list counts as no table but still goes through the trim below. That empties
        // Columns but keeps Error; only null clears Error.
        HasTable = columns is not null && columns.Count > 0;
        CanEdit = canEdit;
        ItemFields = itemFields;
        if (columns is null)
        {
            Columns.Clear();
            Error = null;
            return;
        }
        while (Columns.Count > columns.Count) Columns.RemoveAt(Columns.Count - 1);
        for (var i = 0; i < columns.Count; i++)
        {
            // Removal is offered only when more than one column exists and the table is editable,
            // so a table's only column is not offered for removal.
            if (i < Columns.Count) Columns[i].Update(columns[i], columns.Count > 1 & canEdit, itemFields, canEdit);
            else
            {
                // The index is fixed at creation. It stays right because rows are only ever added
                // or removed at the end.
                var item = new TableColumnItem(i, Commit, RemoveAsync);
                item.Update(columns[i], columns.Count > 1 & canEdit, itemFields, canEdit);
                Columns.Add(item);
            }
        }
    }

    /// <summary>Asks for a new column at the end of the selected table.</summary>
    [RelayCommand]
    private Task AddColumnAsync() => add();

    Task RemoveAsync(int index) => remove(index);

    /// <summary>
    /// This sends the item's own Index, so the change goes to the column at that row's position.
    /// </summary>
    void Commit(TableColumnItem item, ColumnPart part, string value) =>
        set(item.Index, part, value);
}
