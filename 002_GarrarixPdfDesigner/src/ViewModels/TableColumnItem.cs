using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Garrarix.Pdf.Designer.Editing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace Garrarix.Pdf.Designer.ViewModels
{
    /// <summary>
    /// One column of the selected table: its width, header and first-row cell. The
    /// raw markup is copied into the controls while the panel refreshes, and that
    /// copy is not written back to the editor; edits the user makes are.
    /// </summary>
    public sealed partial class TableColumnItem : ObservableObject
    {
        private readonly Action<TableColumnItem, ColumnPart, string> commit;
        private readonly Func<int, Task> remove;
        /// <summary>
        /// Raised while Update copies a column in, so the change handlers below do not send that
        /// copy back to the editor as a user edit.
        /// </summary>
        private bool updating;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RemoveCommand))]
        public partial bool CanRemove { get; private set; }
        [ObservableProperty]
        private string header = string.Empty;
        [ObservableProperty]
        private string value = string.Empty;
        [ObservableProperty]
        private string width = string.Empty;
        [ObservableProperty]
        public partial bool CanEditHeader { get; private set; }
        [ObservableProperty]
        public partial bool CanEditValue { get; private set; }
        [ObservableProperty]
        public partial bool CanEditWidth { get; private set; }
        [ObservableProperty]
        public partial IReadOnlyList<string> ItemFields { get; private set; } = Array.Empty<string>();

        public TableColumnItem(int index, Action<TableColumnItem, ColumnPart, string> commit, Func<int, Task> remove)
        {
            ArgumentNullException.ThrowIfNull(commit);
            ArgumentNullException.ThrowIfNull(remove);
            // Index is 0-based, while Title and RemoveName add 1, so index 0 shows as "Column 1".
            Index = index;
            this.commit = commit;
            this.remove = remove;
        }

        /// <summary>0-based position of the column, in document order.</summary>
        public int Index { get; }

        /// <summary>Shown over the column's panel.</summary>
        public string Title
            => "Column " + (Index + 1).ToString(CultureInfo.InvariantCulture);

        /// <summary>What a screen reader announces on the remove button.</summary>
        public string RemoveName
            => "Remove column " + (Index + 1).ToString(CultureInfo.InvariantCulture);

        /// <summary>Hint shown until a cell is typed in.</summary>
        public string HeaderWatermark
            => CanEditHeader ? string.Empty : "No header cell";

        /// <summary>Hint shown until a cell is typed in.</summary>
        public string ValueWatermark
            => CanEditValue ? "Text or {field}" : "Edit the cell on the page";

        /// <summary>Copies one column's state into fields, with commits off.</summary>
        public void Update(TableColumn column, bool canRemove, IReadOnlyList<string> itemFields, bool canEdit)
        {
            ArgumentNullException.ThrowIfNull(column);
            ArgumentNullException.ThrowIfNull(itemFields);
            // This is set before any property is assigned, so every generated change handler fired
            // by these assignments sees it. The finally clears it even if a setter or handler
            // throws; otherwise no later user edit would ever commit.
            updating = true;
            try
            {
                Header = column.Header ?? string.Empty;
                Value = column.Value ?? string.Empty;
                Width = column.Width;
                // A missing header or value still shows as empty text but stays read-only, so
                // typing cannot create a cell the column does not have.
                CanEditHeader = canEdit && column.Header is not null;
                CanEditValue = canEdit && column.Value is not null;
                CanEditWidth = canEdit;
                CanRemove = canRemove;
                ItemFields = itemFields;
                // Both watermarks are computed from CanEditHeader and CanEditValue, and nothing
                // else announces them, so the view is told here after those flags change.
                OnPropertyChanged(nameof(HeaderWatermark));
                OnPropertyChanged(nameof(ValueWatermark));
            }
            finally
            {
                updating = false;
            }
        }

        [RelayCommand(CanExecute = nameof(CanRemove))]
        private Task RemoveAsync()
            => remove(Index);

        partial void OnHeaderChanged(string value)
        {
            // A commit needs both checks: none happens during Update, and none for a part that is
            // read-only.
            if (!updating && CanEditHeader)
            {
                commit(this, ColumnPart.Header, value);
            }
        }

        partial void OnValueChanged(string value)
        {
            if (!updating && CanEditValue)
            {
                commit(this, ColumnPart.Value, value);
            }
        }

        partial void OnWidthChanged(string value)
        {
            if (!updating && CanEditWidth)
            {
                commit(this, ColumnPart.Width, value);
            }
        }
    }
}
