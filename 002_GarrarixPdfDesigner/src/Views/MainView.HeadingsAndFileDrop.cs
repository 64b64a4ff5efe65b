/*
 * Builds the toolbar's paragraph-style menu, routes keys for the contents dialog, heading
 * shortcuts and error dialog, and runs file drag and drop onto the document. All of these work
 * through the shared model field and return early while it is null. The key handlers return true
 * when a dialog or gesture claims the key, and false to let other handling see it. During a drag,
 * enter and over events update the drag ghost and the canvas indicators. Leave or drop then calls
 * EndFileDrag, and a drop reads the files asynchronously before passing them to the model with the
 * page point under the pointer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class MainView : UserControl
{
    /// <summary>The toolbar's headings menu: paragraph styles, the style tools, and the lists of contents.</summary>
    internal static MenuFlyout BuildHeadingsMenu(MainViewModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // The index in ParagraphStyles is the level, so it is both the command parameter and the
        // digit of the gesture. For example, the third entry gets level 2 and Ctrl+Alt+D2, the
        // same key HandleHeadingKey maps to level 2.
        var styles = MainViewModel.ParagraphStyles.Select((name, level) => new MenuItem
        {
            Header = name,
            Command = m.SetParagraphStyleCommand,
            CommandParameter = level,
            ToggleType = MenuItemToggleType.Radio,
            GroupName = "ToolbarParagraphStyle",
            InputGesture = PlatformGesture("Ctrl+Alt+D" + level.ToString(CultureInfo.InvariantCulture)),
        }).ToList();

        var toc = new MenuItem
        {
            Header = "Table of contents…",
            Command = m.OpenTableOfContentsDialogCommand,
            Icon = IconOf("IconToc"),
        };
        ToolTip.SetTip(toc, "Inserts a table of contents at the selection, or changes the selected one.");
        var figures = new MenuItem
        {
            Header = "List of figures…",
            Command = m.OpenListOfDialogCommand,
            CommandParameter = "figures",
        };
        ToolTip.SetTip(figures, "Inserts a list of the figure captions with their page numbers.");
        var tables = new MenuItem
        {
            Header = "List of tables…",
            Command = m.OpenListOfDialogCommand,
            CommandParameter = "tables",
        };
        ToolTip.SetTip(tables, "Inserts a list of the table captions with their page numbers.");
        var chapters = new MenuItem
        {
            Header = "Chapter list",
            Command = m.ShowChapterListCommand,
            Icon = IconOf("IconBookmark"),
            InputGesture = PlatformGesture("Ctrl+Shift+D4"),
        };
        ToolTip.SetTip(chapters, "Shows the headings of the document. A click jumps to the heading.");
        var styleList = new MenuItem
        {
            Header = "Styles panel",
            Command = m.ShowStyleListCommand,
            Icon = IconOf("IconStyles"),
            InputGesture = PlatformGesture("Ctrl+Shift+D9"),
        };
        ToolTip.SetTip(styleList, "Change a built-in style such as Heading 2 for the whole document, or make your own.");
        var newStyle = new MenuItem
        {
            Header = "New style from selection",
            Command = m.NewStyleFromSelectionCommand,
            Icon = IconOf("IconAdd"),
        };
        ToolTip.SetTip(newStyle, "The look of the selection becomes a new style, and the selection gets it.");
        var updateStyle = new MenuItem
        {
            Header = "Update style to match selection",
            Command = m.UpdateStyleFromSelectionCommand,
            Icon = IconOf("IconSync"),
        };
        ToolTip.SetTip(updateStyle, "The formatting of the selection moves into its style, so every element with the style looks the same.");
        var styleSets = new MenuItem
        {
            Header = "Style sets",
            Icon = IconOf("IconTheme"),
            ItemsSource = ThemeItems(m),
        };

        // The styles list is kept apart from the mixed item list because the Opening handler
        // indexes into it by level.
        var items = new List<object>(styles)
        {
            new Separator(), styleList, newStyle, updateStyle, styleSets,
            new Separator(), toc, figures, tables,
            new Separator(), chapters,
        };
        var flyout = new MenuFlyout
        {
            ItemsSource = items,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
        };
        // The style entries follow the selection each time the menu opens.
        flyout.Opening += (_, _) =>
        {
            // An item is checked only when its index equals SelectedParagraphStyle, so a value
            // that matches no index leaves every style unchecked.
            for (var i = 0; i < styles.Count; i++)
            {
                styles[i].IsEnabled = m.CanSetParagraphStyle;
                styles[i].IsChecked = i == m.SelectedParagraphStyle;
            }
        };
        return flyout;
    }

    /// <summary>
    /// Removes the subscription so the contents dialog of this model no longer moves focus in this
    /// view.
    /// </summary>
    private void DetachChapters(MainViewModel m)
    {
        m.ContentsDialog.PropertyChanged -= OnContentsDialogChanged;
    }

    private void OnContentsDialogChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to IsOpen matter here, and nothing happens without a model.
        if (e.PropertyName != nameof(ContentsDialogViewModel.IsOpen) || model == null) return;
        // The open state is read now, so the posted step acts on the state at the time of this
        // change and not on any later one.
        var open = model.ContentsDialog.IsOpen;
        // Focus moves in a later dispatcher pass, after this notification returns, so the dialog's
        // controls have been updated by then.
        Dispatcher.UIThread.Post(() =>
        {
            if (open)
            {
                (model?.ContentsDialog.IsTableOfContents == true ? TocDepthPicker : ListKindPicker).Focus(NavigationMethod.Tab);
                return;
            }
            Canvas.Focus();
        });
    }

    /// <summary>Escape cancels and Enter confirms the contents dialog while it is open.</summary>
    private bool HandleContentsDialogKey(KeyEventArgs e)
    {
        var model = this.model;
        // Once the dialog is open the method returns true for every key, including keys it leaves
        // unhandled.
        if (model?.ContentsDialog is not { IsOpen: true }) return false;
        var focused = topLevel?.FocusManager?.GetFocusedElement() as Visual;
        var combo = focused?.FindAncestorOfType<ComboBox>(includeSelf: true);
        // While a combo box drop-down is open, Escape and Enter stay with the combo box so it can
        // close or pick, and they do not cancel or confirm the dialog.
        if (combo is not { IsDropDownOpen: true } && e.KeyModifiers == KeyModifiers.None)
        {
            if (e.Key == Key.Escape)
            {
                model.CancelContentsDialogCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && (focused is not Button || focused is ToggleButton))
            {
                model.ConfirmContentsDialogCommand.Execute(null);
                e.Handled = true;
            }
        }
        return true;
    }

    /// <summary>Ctrl+Shift+4 toggles the chapter list; Ctrl+Alt+0..8 set the paragraph style.</summary>
    private bool HandleHeadingKey(KeyEventArgs e)
    {
        var model = this.model;
        if (model is not { HasDocument: true }) return false;
        // The Meta forms accept the Command key where the platform uses it instead of Control.
        if (e.KeyModifiers is (KeyModifiers.Control | KeyModifiers.Shift) or (KeyModifiers.Meta | KeyModifiers.Shift)
            && e.Key is Key.D4 or Key.NumPad4)
        {
            model.ToggleChaptersCommand.Execute(null);
            e.Handled = true;
            return true;
        }
        var styleGesture = e.KeyModifiers is (KeyModifiers.Control | KeyModifiers.Alt) or (KeyModifiers.Meta | KeyModifiers.Alt);
        // The level is the key's offset from its zero key, which relies on the digit keys being
        // consecutive in the enum. NumPad3 gives 3, while D9 or any other key gives -1.
        var level = e.Key switch
        {
            >= Key.NumPad0 and <= Key.NumPad8 => e.Key - Key.NumPad0,
            >= Key.D0 and <= Key.D8 => e.Key - Key.D0,
            _ => -1,
        };
        // Returning false leaves the key for other handlers, including when a text field has
        // focus.
        if (!styleGesture || level < 0 || IsTypingFocused() || !model.CanSetParagraphStyle) return false;
        model.SetParagraphStyleCommand.Execute(level);
        e.Handled = true;
        return true;
    }

    private void OnErrorDialogChanged()
    {
        var open = model?.IsErrorDialogOpen == true;
        if (open)
        {
            // The focused element outside the error layer is remembered so it can be focused again
            // when the dialog closes.
            focusBeforeError = FocusOutside(ErrorDialogLayer);
            SetModal("error", true);
            // The card fades in only when motion is enabled for this view.
            if (Motion.GetIsEnabled(this)) Motion.FadeIn(ErrorDialogCard, -8);
        }
        else
        {
            SetModal("error", false);
        }
        Dispatcher.UIThread.Post(() =>
        {
            if (open)
            {
                (model?.HasDocument == true ? SaveAfterErrorButton : ContinueAfterErrorButton).Focus(NavigationMethod.Tab);
                return;
            }
            // The stored focus is cleared before it is restored, so a later error dialog records
            // its own.
            var previous = focusBeforeError;
            focusBeforeError = null;
            RestoreFocus(previous, null);
        });
    }

    /// <summary>
    /// Keys while the error dialog is open: Escape continues, Ctrl+S saves, Tab moves
    /// between the buttons and Enter or Space presses them; every other key stops here.
    /// </summary>
    private bool HandleErrorDialogKey(KeyEventArgs e)
    {
        var model = this.model;
        if (model is not { IsErrorDialogOpen: true }) return false;
        var modifiers = e.KeyModifiers;
        if (e.Key == Key.Escape && modifiers == KeyModifiers.None)
        {
            model.ContinueAfterErrorCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.S && modifiers == KeyModifiers.Control)
        {
            // Ctrl+S is marked handled even without a document, so it does not reach other save
            // handling behind the dialog.
            if (model.HasDocument) model.SaveAfterErrorCommand.Execute(null);
            e.Handled = true;
        }
        else
        {
            // Tab, Shift+Tab, Enter and Space stay unhandled so normal focus movement and button
            // presses work. Every other key is swallowed.
            var moves = e.Key == Key.Tab && modifiers is KeyModifiers.None or KeyModifiers.Shift;
            var presses = e.Key is Key.Enter or Key.Space && modifiers == KeyModifiers.None;
            if (!moves && !presses) e.Handled = true;
        }
        return true;
    }

    /// <summary>True while a file is being dragged over the document view.</summary>
    internal bool IsFileDragOver { get; private set; }

    private void InitializeFileDrop()
    {
        // Direct and Bubble routing let drags over child controls reach these handlers as well as
        // drags over this view itself.
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragEnterEvent, OnFileDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragOverEvent, OnFileDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragLeaveEvent, OnFileDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnFileDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void OnFileDragOver(object? sender, DragEventArgs e)
    {
        var names = TransferredFiles.NamesOf(e.DataTransfer);
        var picture = TransferredFiles.HasPicture(e.DataTransfer);
        // A drag that carries neither file names nor a picture is left unhandled and shows no
        // ghost.
        if (names.Count == 0 && !picture) return;

        e.Handled = true;
        IsFileDragOver = true;
        var point = e.GetPosition(this);
        // The ghost sits below and to the right of the pointer: a pointer at (100, 50) puts it at
        // (114, 60).
        Avalonia.Controls.Canvas.SetLeft(DragGhost, point.X + 14);
        Avalonia.Controls.Canvas.SetTop(DragGhost, point.Y + 10);
        DragGhost.IsVisible = true;
        // The icon is replaced only when the resource is found and is a Geometry.
        if (Application.Current is { } application
            && application.TryFindResource("IconGroupImages", out var resource)
            && resource is Geometry geometry)
            DragGhostIcon.Data = geometry;

        var model = this.model;
        // A refusal is checked first. Without a model the drop is refused with a waiting message,
        // and any indicator is cleared.
        if (model == null || MainViewModel.DropRefusal(names, picture) != null)
        {
            ShowFileDropState(e, DragGhostTitle(names, picture),
                model == null ? "Wait until the Designer has started." : MainViewModel.DropRefusal(names, picture));
            model?.Canvas.ShowDropIndicator(null);
            return;
        }
        var title = DragGhostTitle(names, picture);
        // Drops that add no pictures are allowed, but they show no position indicator on the
        // canvas.
        if (!model.DropsPictures(names, picture))
        {
            model.Canvas.ShowDropIndicator(null);
            ShowFileDropState(e, title, null);
            return;
        }
        // The hit holds the page number in Item2 and the point on that page in the other two
        // items. Over no page, the pictures are announced as going at the end.
        if (DocumentCanvas.PagePointOf(this.InputHitTest(point) as Visual, point, this) is not { } hit)
        {
            model.Canvas.ShowDropIndicator(null);
            ShowFileDropState(e, title + " (at the end)", null);
            return;
        }
        // Alt fixes the picture at the pointer instead of placing it in the flow.
        if ((e.KeyModifiers & KeyModifiers.Alt) != 0)
        {
            model.Canvas.ShowDropIndicator(null);
            // A zero-size box at the pointer shows the fixed position, and the status text it
            // produces is then shown on the ghost.
            model.Canvas.ShowDragStatus(new PageBox(hit.Item2, hit.Item3, hit.Item4, 0, 0));
            ShowFileDropState(e, "Fixed on page " + hit.Item2.ToString(CultureInfo.InvariantCulture) + ": " + model.Canvas.DragStatus, null);
            return;
        }
        model.Canvas.ShowDragStatus(null);
        // The flow target is asked for an image at the point, and the indicator is drawn only when
        // that target allows it. Its refusal or note goes to the ghost.
        var target = model.DropTargetAt(hit.Item2, hit.Item3, hit.Item4, null, ["image"]);
        model.Canvas.ShowDropIndicator(target is { IsAllowed: true } ? target : null);
        ShowFileDropState(e, title, target?.Refusal, target?.Note);
    }

    private void OnFileDragLeave(object? sender, DragEventArgs e)
    {
        if (!IsFileDragOver) return;
        var point = e.GetPosition(this);
        // Leave also fires when the pointer crosses onto a child control, so the drag ends only
        // when the point lies outside this view's bounds. A point exactly on an edge counts as
        // outside.
        if (point.X > 0 && point.Y > 0 && point.X < Bounds.Width && point.Y < Bounds.Height) return;
        EndFileDrag();
    }

    /// <summary>
    /// Because the method is async void, failures are caught here and shown as a toast.
    /// OutOfMemoryException is left to propagate.
    /// </summary>
    private async void OnFileDrop(object? sender, DragEventArgs e)
    {
        var sources = TransferredFiles.NamesOf(e.DataTransfer);
        var picture = TransferredFiles.HasPicture(e.DataTransfer);
        if (sources.Count == 0 && !picture) return;

        e.Handled = true;
        e.DragEffects = DragDropEffects.Copy;
        var point = e.GetPosition(this);
        // The Alt state and the page hit are taken before the ghost is hidden and before any
        // await, so they reflect the moment of the drop.
        var fixedPage = (e.KeyModifiers & KeyModifiers.Alt) != 0;
        var hit = DocumentCanvas.PagePointOf(this.InputHitTest(point) as Visual, point, this);
        EndFileDrag();
        var model = this.model;
        if (model == null) return;
        try
        {
            var files = await TransferredFiles.ReadAsync(e.DataTransfer).ConfigureAwait(true);
            // With no page under the pointer the point is null, and the model decides the
            // placement.
            await model.DropFilesAsync(files, hit is { } h ? new PagePoint(h.Item2, h.Item3, h.Item4) : (PagePoint?)null, fixedPage).ConfigureAwait(true);
        }
        catch (Exception problem) when (problem is not OutOfMemoryException)
        {
            model.Notify(ToastKind.Error, "The drop failed: " + problem.Message);
        }
    }

    /// <summary>Shows on the drag ghost what the drop would do, or why it is refused.</summary>
    private void ShowFileDropState(DragEventArgs e, string title, string? refusal, string? note = null)
    {
        // A refusal turns the drag effect to None, which marks the drop as not accepted. Otherwise
        // the effect is Copy.
        e.DragEffects = refusal == null ? DragDropEffects.Copy : DragDropEffects.None;
        DragGhostText.Text = title;
        DragGhost.Classes.Set("refused", refusal != null);
        var detail = refusal ?? note;
        // The refusal takes precedence over the note, and the hint is hidden when there is
        // neither.
        DragGhostHint.Text = refusal ?? note ?? string.Empty;
        DragGhostHint.IsVisible = detail != null;
    }

    /// <summary>
    /// Resets the ghost, its refused look, and both canvas indicators. Both the leave handler and
    /// the drop handler call it.
    /// </summary>
    private void EndFileDrag()
    {
        IsFileDragOver = false;
        DragGhost.IsVisible = false;
        DragGhost.Classes.Set("refused", false);
        DragGhostHint.IsVisible = false;
        model?.Canvas.ShowDropIndicator(null);
        model?.Canvas.ShowDragStatus(null);
    }

    /// <summary>The drag ghost's title: the pictures, a template, sample data, or the files.</summary>
    private static string DragGhostTitle(IReadOnlyList<string> names, bool picture)
    {
        // Image files take precedence, then a template, sample data, a picture without file names,
        // and finally the file names. For example, two image names plus one data file give "2
        // pictures".
        var pictures = names.Count(n => ImageImport.KindOf(n) == DroppedFileKind.Image);
        if (pictures > 0)
            return pictures == 1
                ? "Picture: " + names.First(n => ImageImport.KindOf(n) == DroppedFileKind.Image)
                : pictures.ToString(CultureInfo.InvariantCulture) + " pictures";
        var template = names.FirstOrDefault(n => ImageImport.KindOf(n) == DroppedFileKind.Template);
        if (template != null) return "Open " + template;
        var data = names.FirstOrDefault(n => ImageImport.KindOf(n) == DroppedFileKind.Data);
        if (data != null) return "Sample data: " + data;
        if (picture) return "Picture";
        // Only one name is shown as it is; several unrecognised names are counted, as in "3
        // files".
        return names.Count == 1 ? names[0] : names.Count.ToString(CultureInfo.InvariantCulture) + " files";
    }

    /// <summary>
    /// The dragging field is set while an element is dragged inside the view.
    /// </summary>
    internal bool IsDragging => dragging != null;

    /// <summary>
    /// True only when a drag is in progress and its current position accepts the drop.
    /// </summary>
    internal bool IsDropAllowed => dragging is { CanDrop: true };

    public double ToolboxWeight
    {
        get => GetValue(ToolboxWeightProperty);
        set => SetValue(ToolboxWeightProperty, value);
    }

    public double OutlineWeight
    {
        get => GetValue(OutlineWeightProperty);
        set => SetValue(OutlineWeightProperty, value);
    }

    /// <summary>The platform's command modifier, Control when the platform names none.</summary>
    internal static KeyModifiers CommandModifier =>
        Application.Current?.PlatformSettings?.HotkeyConfiguration.CommandModifiers is { } modifiers && modifiers != KeyModifiers.None
            ? modifiers
            : KeyModifiers.Control;
}
