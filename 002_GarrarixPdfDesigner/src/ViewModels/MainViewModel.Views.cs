using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// The toasts, and the commands the menus, the ribbon and the keys bind to that no other piece
/// holds: headings and tables from the Insert menu, the link and colour editors, the panels and
/// the toolbox's place.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>The clipboard of the window the designer runs in, which the app hands in; one in memory until then.</summary>
    public IClipboardService Clipboard { get; init; } = new MemoryClipboard();

    /// <summary>Puts a theme on the app's look; the app hands it in, and a change of
    /// <see cref="Theme"/> calls it.</summary>
    public Action<ThemeChoice>? ApplyTheme { get; init; }

    /// <summary>Whether a layout is running, so the empty canvas says it is on its way.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanvasEmptyTitle), nameof(CanvasEmptyText))]
    public partial bool IsBusy { get; private set; }

    /// <summary>The window's size, place and panels as last kept.</summary>
    public WindowLayout Layout => settings.Layout;

    /// <summary>Keeps the window's size, place and panels for the next run.</summary>
    public void SaveLayout(WindowLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        settings.Layout = layout;
    }

    /// <summary>What Undo would take back; typing not yet written counts as a step.</summary>
    public string UndoTip => HasUnsavedWriting ? "Undo typing (Ctrl+Z)"
        : editor?.UndoLabel is { } label ? $"Undo: {label} (Ctrl+Z)" : "Nothing to undo";

    /// <summary>What Redo would do again.</summary>
    public string RedoTip => !HasUnsavedWriting && editor?.RedoLabel is { } label
        ? $"Redo: {label} (Ctrl+Y)" : "Nothing to redo";

    /// <summary>The toasts on screen, oldest first; at most <see cref="MaxToasts"/>.</summary>
    public ObservableCollection<ToastItem> Toasts { get; } = [];

    /// <summary>The link under the caret, or of the selected text; empty for none.</summary>
    [ObservableProperty]
    public partial string LinkAddress { get; set; } = string.Empty;

    /// <summary>Raised for the view to open the link editor of the ribbon.</summary>
    public event EventHandler? LinkEditorRequested;

    /// <summary>Shows a toast, with a button when <paramref name="actionText"/> and
    /// <paramref name="action"/> are given. The oldest toast gives way past <see cref="MaxToasts"/>.</summary>
    public ToastItem Notify(ToastKind kind, string text, string? actionText = null, System.Windows.Input.ICommand? action = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        var toast = new ToastItem(kind, text) { ActionText = actionText, Action = action };
        while (Toasts.Count >= MaxToasts)
        {
            Toasts.RemoveAt(0);
        }

        Toasts.Add(toast);
        return toast;
    }

    /// <summary>Takes a toast off the screen; one already gone is left alone.</summary>
    [RelayCommand]
    private void DismissToast(ToastItem? toast)
    {
        if (toast is not null)
        {
            Toasts.Remove(toast);
        }
    }

    /// <summary>Which status lines are shown as a toast as well: a refusal or a failure as an
    /// error. Other lines stay in the status bar alone.</summary>
    private static ToastKind? ToastFor(string status) =>
        status.StartsWith("Cannot ", StringComparison.Ordinal)
        || status.Contains(" could not ", StringComparison.Ordinal)
        || status.Contains(" failed", StringComparison.Ordinal)
            ? ToastKind.Error
            : null;

    /// <summary>Inserts a heading of a level from 1 to 6 at the selection.</summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private Task InsertHeadingAsync(int level)
    {
        var name = "h" + Math.Clamp(level, 1, 6).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var element = ElementCatalog.Elements.First(candidate => candidate.Name == name);
        return InsertItemAsync(new ToolboxItem(element.Title, element.Description, [element.Markup]));
    }

    /// <summary>Opens the link editor of the ribbon for the text being formatted.</summary>
    [RelayCommand(CanExecute = nameof(CanFormatText))]
    private void ShowLink() => LinkEditorRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Opens the colour picker for any colour as #rrggbb.</summary>
    [RelayCommand(CanExecute = nameof(CanFormatText))]
    private void ShowMoreTextColors() => MoreTextColorsRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Colours the text with a colour from the picker, given as #rrggbb.</summary>
    [RelayCommand(CanExecute = nameof(CanSetCustomTextColor))]
    private Task SetCustomTextColorAsync(string? hex) =>
        ColorValues.ToHex(hex) is { } value
            ? SetTextColorAsync(new ColorChoice(NameOfColor(value), value))
            : Task.CompletedTask;

    private bool CanSetCustomTextColor(string? hex) => CanFormatText && ColorValues.ToHex(hex) is not null;

    /// <summary>Keeps a chosen colour as the one the colour button applies next; automatic is not kept.</summary>
    private void RememberTextColor(ColorChoice color)
    {
        if (!color.IsAutomatic && ColorValues.ToHex(color.Value) is { } value)
        {
            LastTextColor = value;
        }
    }

    /// <summary>Tells the colour commands that the text they format has changed.</summary>
    private void NotifyTextColorCommands()
    {
        ApplyLastTextColorCommand.NotifyCanExecuteChanged();
        ShowMoreTextColorsCommand.NotifyCanExecuteChanged();
        SetCustomTextColorCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void ToggleOutline() => ShowOutline = ToggledOutOfFocus(ShowOutline);

    /// <summary>Shows the toolbox in a place: docked, floating or collapsed.</summary>
    [RelayCommand]
    private void PlaceToolbox(ToolboxDockMode mode)
    {
        ShowToolbox = true;
        Toolbox.DockMode = mode;
    }

    /// <summary>Shows the toolbox in its next place: docked, then floating, then collapsed.</summary>
    [RelayCommand]
    private void CycleToolboxPlace()
    {
        ShowToolbox = true;
        Toolbox.CyclePlaceCommand.Execute(null);
    }

    /// <summary>Switches the toolbox between icons with names and icons alone.</summary>
    [RelayCommand]
    private void ToggleToolboxViewSize() => Toolbox.ToggleViewSizeCommand.Execute(null);

    /// <summary>The widths typed into the Table tab's box and not applied yet.</summary>
    private string typedColumnWidths = string.Empty;

    /// <summary>The Table tab's column widths box: it opens on the table's own widths, and takes
    /// what is typed for <see cref="SetTableColumnWidthsCommand"/> to apply.</summary>
    public string TableColumnWidthsText
    {
        get => ColumnWidthsText;
        set
        {
            typedColumnWidths = value ?? string.Empty;
            SetTableColumnWidthsCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Applies the typed widths to the selected table.</summary>
    [RelayCommand(CanExecute = nameof(CanSetTableColumnWidths))]
    private Task SetTableColumnWidthsAsync() => SetColumnWidthsAsync(typedColumnWidths);

    /// <summary>Whether the typed widths give one width per column of the selected table.</summary>
    private bool CanSetTableColumnWidths() =>
        SelectedOutlineNode is { } node && editor?.TableOf(node.Position) is { } table
        && TemplateEditor.Tracks(typedColumnWidths).Count == TemplateEditor.ColumnCount(table);
}
