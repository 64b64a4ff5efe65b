using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer;
using Garrarix.Pdf.Designer.ViewModels;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// The main window content: outline, toolbox, page canvas and properties.
/// </summary>
public sealed partial class MainView : UserControl
{
    /// <summary>
    /// Handles the editing keys; true when a key was used.
    /// </summary>
    private bool HandleEditKey(KeyEventArgs e)
    {
        MainViewModel? m = model;
        if (m is null || !m.HasDocument)
        {
            return false;
        }

        // Escape first cancels a gesture in flight, such as a drag or a drag on the ruler.
        if (e.Key == Key.Escape && dragging is not null)
        {
            // These Escape checks come before the text box check, so Escape ends a gesture even
            // while a text box has focus.
            CancelDrag();
            e.Handled = true;
            return true;
        }

        // Escape is used here only when CancelRulerDrag returns true; otherwise it goes on to the
        // later checks.
        if (e.Key == Key.Escape && Canvas.CancelRulerDrag())
        {
            e.Handled = true;
            return true;
        }

        // Text boxes keep their keys.
        if (IsTypingFocused())
        {
            return false;
        }

        // Escape closes the component view when nothing else has the keyboard.
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && m.IsEditingMaster && !IsControlFocused() && m.Canvas.TextEdit is null)
        {
            // Not while a text edit is open, since Escape belongs to that edit. A focused button
            // or list also keeps Escape.
            m.CloseMasterCommand.Execute(null);
            e.Handled = true;
            return true;
        }

        KeyModifiers mods = e.KeyModifiers;
        // Modifiers must match exactly, so Ctrl+Alt+Shift+Z matches none of these. Meta counts as
        // Control, so the macOS command key gives the same shortcuts.
        bool ctrl = mods == KeyModifiers.Control || mods == KeyModifiers.Meta;
        bool ctrlShift = mods == (KeyModifiers.Control | KeyModifiers.Shift) || mods == (KeyModifiers.Meta | KeyModifiers.Shift);
        bool ctrlAlt = mods == (KeyModifiers.Control | KeyModifiers.Alt) || mods == (KeyModifiers.Meta | KeyModifiers.Alt);
        // Plain also covers Shift or Alt alone. So Alt+Up and Alt+Down count as plain and give way
        // to a focused button or list.
        bool plain = !ctrl && !ctrlShift && !ctrlAlt;

        // Buttons, lists and the panels keep the keys without a command modifier.
        if (plain && IsControlFocused())
        {
            return false;
        }

        // The arrangement keys come first, then the keys that walk the outline.
        if (HandleArrangeKey(e, m, ctrlShift))
        {
            return true;
        }

        // The outline walk runs only after the arrangement keys decline the key.
        if (HandleTreeKey(e, m))
        {
            return true;
        }

        // Delete, F2 and Enter need no modifier at all; with Shift held they map to nothing.
        IRelayCommand? command = e.Key switch
        {
            Key.Z when ctrl => m.UndoCommand,
            Key.Z when ctrlShift => m.RedoCommand,
            Key.Y when ctrl => m.RedoCommand,
            Key.C when ctrl => m.CopyElementCommand,
            Key.X when ctrl => m.CutSelectionCommand,
            Key.V when ctrl => m.PasteCommand,
            Key.D when ctrl => m.DuplicateSelectionCommand,
            Key.Delete when mods == KeyModifiers.None => m.DeleteSelectionCommand,
            Key.F2 when mods == KeyModifiers.None => m.EditTextCommand,
            Key.Enter when mods == KeyModifiers.None => m.EditTextCommand,
            Key.K when ctrlShift => m.ShowLinkCommand,
            Key.Up when mods == KeyModifiers.Alt => m.MoveSelectionUpCommand,
            Key.Down when mods == KeyModifiers.Alt => m.MoveSelectionDownCommand,
            Key.P when ctrlAlt => m.ChoosePictureCommand,
            _ => null
        };
        if (command is null)
        {
            return false;
        }

        if (!command.CanExecute(null))
        {
            // Plain keys such as Delete or F2 that cannot run now are left unhandled, so they
            // still reach the focused control. A command shortcut that cannot run is swallowed, so
            // it does nothing else.
            e.Handled = !plain;
            return e.Handled;
        }

        command.Execute(null);
        // An edit rebuilds the outline, and a focused row goes with it; the pages then keep the
        // keyboard.
        if (topLevel?.FocusManager?.GetFocusedElement() is null) Canvas.Focus();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Bare arrow keys, Escape and Left walk the outline from outside a tree and
    /// select the element they reach.
    /// </summary>
    private bool HandleTreeKey(KeyEventArgs e, MainViewModel m)
    {
        // Not while a text edit is open on the canvas; a tree that has the
        // keyboard walks by itself.
        if (e.KeyModifiers == KeyModifiers.None && m.Canvas.TextEdit is not { HasEnded: false } &&
            (topLevel?.FocusManager?.GetFocusedElement() is not Visual textFocus || textFocus.FindAncestorOfType<TreeView>(true) is null))
        {
            // Only reached with no modifiers, no open text edit (none, or one that has ended), and
            // focus outside any TreeView. No focus at all counts as outside.
            TreeStep? step = e.Key switch
            {
                Key.Up => TreeStep.Previous,
                Key.Down => TreeStep.Next,
                Key.Escape or Key.Left => TreeStep.Parent,
                Key.Right => TreeStep.FirstChild,
                _ => null
            };
            // When WalkTree moves nowhere, the key stays unhandled and falls through to the
            // shortcut table.
            if (step is TreeStep s && m.WalkTree(s))
            {
                e.Handled = true;
                return true;
            }
        }

        return false;
    }

    private bool IsTypingFocused()
    {
        return topLevel?.FocusManager?.GetFocusedElement() is Visual el
            && (el is TextBox || el.FindAncestorOfType<TextBox>(true) is not null
                || el.FindAncestorOfType<SourceView>(true) is not null
                || el.FindAncestorOfType<AvaloniaEdit.TextEditor>(true) is not null);
    }

    private bool IsControlFocused()
    {
        return topLevel?.FocusManager?.GetFocusedElement() is Visual el
            && (el is Button or MenuItem
                || el.FindAncestorOfType<ComboBox>(true) is not null
                || el.FindAncestorOfType<ListBox>(true) is not null
                || el.FindAncestorOfType<ComboBoxItem>(true) is not null
                || el.FindAncestorOfType<ToolboxPanel>(true) is not null
                || el.FindAncestorOfType<PropertiesPanel>(true) is not null);
    }

    // -- The left column rows: the parts animate in and out --------------------

    private void ApplyLeftRows(bool animate = false)
    {
        if (model is null)
        {
            return;
        }

        // Each part is a weighted row and animates in or out. One part open
        // takes the whole column; with both, the toolbox takes the larger share.
        double toolbox = model.IsToolboxDocked ? (model.ShowOutline ? 1.3 : 1) : 0;
        // With both parts open, the toolbox gets 1.3 of 2.3 shares, about 57 % of the height, and
        // the outline gets the rest.
        int outline = model.ShowOutline ? 1 : 0;

        // The old weights must be read before SetValue below replaces them, or the animation would
        // start at its target.
        double fromWeight = ToolboxWeight;
        double fromOutline = OutlineWeight;
        // The target weights are set at once; an animation runs from the old ones.
        SetValue(ToolboxWeightProperty, toolbox);
        SetValue(OutlineWeightProperty, outline);

        // There is no animation from or to an empty column. When every weight is zero before or
        // after, the rows are set at once.
        bool any = fromWeight + fromOutline > 0 && toolbox + outline > 0;
        bool changed = Math.Abs(fromWeight - toolbox) > 0.001 || Math.Abs(fromOutline - outline) > 0.001;
        if (animate && any && changed && Motion.GetIsEnabled(this))
        {
            CancellationToken token = leftRowsMotion.Restart();
            // Both weights move under one token; the toolbox motion is tracked.
            Task toolboxMotion = Motion.Play(this, ToolboxWeightProperty, fromWeight, toolbox, Motion.Slow, token);
            _ = Motion.Play(this, OutlineWeightProperty, fromOutline, outline, Motion.Slow, token);
            leftRowsMotion.Track(toolboxMotion);
            return;
        }
        leftRowsMotion.Stop();
        SetLeftRows();
    }

    private void SetLeftRows()
    {
        RowDefinitions rows = LeftStack.RowDefinitions;
        double toolbox = Math.Max(0, ToolboxWeight);
        double outline = Math.Max(0, OutlineWeight);
        // Negative weights count as zero. A weight of 0.001 or less gives a fixed zero height
        // rather than a tiny star row.
        rows[0].Height = toolbox > 0.001 ? new GridLength(toolbox, GridUnitType.Star) : new GridLength(0);
        rows[2].Height = outline > 0.001 ? new GridLength(outline, GridUnitType.Star) : new GridLength(0);
    }

    /// <summary>
    /// The right-click menus for the canvas and for the outline. One builder so
    /// a command added later may not be missed on one surface.
    /// </summary>
    private void AttachEditMenus(MainViewModel m)
    {
        // Each surface gets its own build. Menu items are controls with one parent, and each
        // menu's Opening hook refreshes its own submenus.
        Canvas.ContextMenu = BuildEditMenu(m);
        OutlineTree.ContextMenu = BuildEditMenu(m);
    }

    internal static ContextMenu BuildEditMenu(MainViewModel m)
    {
        ArgumentNullException.ThrowIfNull(m);

        // The insert submenus list the elements that may go at each place.
        MenuItem insertInside = InsertMenu("Insert inside", "Adds an element as the last element inside the selection. The menu lists the elements that may go there.", m, m.InsertInsideCommand, DropPlacement.Inside);
        MenuItem insertBefore = InsertMenu("Insert before", "Adds an element in front of the selection. The menu lists the elements that may go there.", m, m.InsertBeforeCommand, DropPlacement.Before);
        MenuItem insertAfter = InsertMenu("Insert after", "Adds an element after the selection. The menu lists the elements that may go there.", m, m.InsertAfterCommand, DropPlacement.After);

        // The wrappers, then the conditional and the repeating container, whose
        // data paths are read when their submenus open.
        MenuItem wrap = new() { Header = "Wrap in", Icon = IconOf("IconGroupLayout"), ItemsSource = Editing.ElementCatalog.Wrappers.Select(Wrapper).ToList() };
        ToolTip.SetTip(wrap, "Puts the selection into a new container, such as a box.");
        // The fields are read at each opening, so data paths that appear later are listed.
        MenuItem wrapIf = RebuiltOnOpening(new() { Header = "Show only if (if)", Icon = IconOf("IconData") }, () => ConditionItems(m));
        MenuItem wrapFor = RebuiltOnOpening(new() { Header = "Repeat for each (for)", Icon = IconOf("IconRepeat") }, () => RepeatItems(m));
        // The wrappers list holds MenuItems, so the cast relies on covariance. The copy appends
        // the separator and the if and for items.
        wrap.ItemsSource = new List<object>((IEnumerable<object>)wrap.ItemsSource!) { new Separator(), wrapIf, wrapFor };

        // The paragraph styles, one item per style.
        List<MenuItem> styles = MainViewModel.ParagraphStyles
            .Select((_, i) => new MenuItem
            {
                Header = MainViewModel.ParagraphStyles[i],
                Command = m.SetParagraphStyleCommand,
                CommandParameter = i,
            })
            .ToList();
        MenuItem style = new() { Header = "Paragraph style", Icon = IconOf("IconHeading"), ItemsSource = styles };
        ToolTip.SetTip(style, "Makes the selection body text or a heading. Headings make the chapters and the bookmarks.");

        // The arrangement, layout, table and picture menus follow the selection
        // and are refreshed when the menu opens.
        (MenuItem arrange, System.Action refreshArrange) = ArrangeMenu(m);
        (MenuItem layout, MenuItem columns, MenuItem font, System.Action refreshLayout) = LayoutMenus(m);
        (MenuItem table, System.Action refreshTable) = TableMenu(m);
        (MenuItem picture, System.Action refreshPicture) = PictureMenu(m);
        picture.Header = "Picture";

        MenuItem quickInsert = Item("Quick insert", null, m.QuickInsertCommand, "IconAdd");
        MenuItem field = RebuiltOnOpening(new() { Header = "Field", Icon = IconOf("IconField") }, () => FieldItems(m));
        ToolTip.SetTip(field, "Puts a page or document field, or a field of the data, at the text cursor or at the end of the selected text.");
        MenuItem hide = Item("Hide", "Ctrl+Shift+H", m.ToggleHideSelectionCommand, "IconHidden");
        ToolTip.SetTip(hide, "Hides the element on the page while you design. The file and the PDF keep it.");
        MenuItem lockItem = Item("Lock", "Ctrl+Shift+L", m.ToggleLockSelectionCommand, "IconLock");
        ToolTip.SetTip(lockItem, "A locked element cannot be selected, moved or resized on the page. Select it in the outline. The file does not change.");
        MenuItem toSource = Item("Show in AXT", null, m.ShowSelectionInSourceCommand, "IconSource");
        ToolTip.SetTip(toSource, "Opens the AXT source with the cursor on the element.");
        ToolTip.SetTip(quickInsert, "Puts a heading, a list, a table or a building block in the place of the text. You can also type / in an empty text box on the page.");

        ContextMenu menu = new()
        {
            ItemsSource = new object[]
            {
                Item("Edit text", "F2", m.EditTextCommand, "IconEdit"),
                quickInsert,
                field,
                style,
                insertInside,
                insertBefore,
                insertAfter,
                new Separator(),
                Item("Cut", "Ctrl+X", m.CutSelectionCommand, "IconCut"),
                Item("Copy", "Ctrl+C", m.CopyElementCommand, "IconCopy"),
                Item("Paste", "Ctrl+V", m.PasteCommand, "IconPaste"),
                Item("Duplicate", "Ctrl+D", m.DuplicateSelectionCommand, "IconDuplicate"),
                Item("Delete", "Delete", m.DeleteSelectionCommand, "IconDelete"),
                new Separator(),
                Item("Move up", "Alt+Up", m.MoveSelectionUpCommand, "IconMoveUp"),
                Item("Move down", "Alt+Down", m.MoveSelectionDownCommand, "IconMoveDown"),
                wrap,
                Item("Unwrap", null, m.UnwrapSelectionCommand, "IconUnwrap"),
                Item("Select the parent", null, m.SelectParentCommand, "IconOutline"),
                arrange,
                layout,
                columns,
                font,
                table,
                picture,
                new Separator(),
                Item("Table of contents…", null, m.OpenTableOfContentsDialogCommand, "IconToc"),
                ListOfItem(m),
                new Separator(),
                hide,
                lockItem,
                new Separator(),
                Item("Show properties", null, m.ShowSelectionPropertiesCommand, "IconProperties"),
                toSource,
                new Separator(),
                Item("Save as a building block", null, m.SaveSelectionAsBlockCommand, "IconGroupBlocks"),
            },
        };
        // The selection can change between openings, so these submenus are refreshed on every
        // opening.
        menu.Opening += (_, _) =>
        {
            refreshArrange();
            refreshPicture();
            refreshLayout();
            refreshTable();
        };
        return menu;

        // One wrapper entry: the container goes to the wrap command as its parameter.
        MenuItem Wrapper(Editing.WrapContainer container) => new()
        {
            Header = container.Title,
            Command = m.WrapSelectionCommand,
            CommandParameter = container,
        };
    }

    /// <summary>
    /// The arrangement menu: the six align commands and the two distribute commands,
    /// enabled as the selection allows when the menu opens.
    /// </summary>
    internal static (MenuItem, System.Action) ArrangeMenu(MainViewModel m)
    {
        List<MenuItem> align = MainViewModel.AlignCommands
            .Select(a => new MenuItem
            {
                Header = a.Label,
                Command = m.AlignSelectionCommand,
                CommandParameter = a.Edge,
                InputGesture = PlatformGesture(a.Key),
                Icon = IconOf(a.Icon),
            })
            .ToList();
        MenuItem across = new() { Header = "Distribute across", Command = m.DistributeSelectionCommand, CommandParameter = false, InputGesture = PlatformGesture("Alt+Shift+H"), Icon = IconOf("IconDistributeAcross") };
        MenuItem down = new() { Header = "Distribute down", Command = m.DistributeSelectionCommand, CommandParameter = true, InputGesture = PlatformGesture("Alt+Shift+V"), Icon = IconOf("IconDistributeDown") };
        MenuItem menu = new()
        {
            Header = "Arrange",
            Icon = IconOf("IconAlignLeft"),
            ItemsSource = align.Cast<object>().Append(new Separator()).Append(across).Append(down).ToList(),
        };
        ToolTip.SetTip(menu, "Lines up placed elements, or spaces three or more of them evenly.");

        void Refresh()
        {
            menu.IsEnabled = m.CanAlignSelection;
            across.IsEnabled = down.IsEnabled = m.CanDistributeSelection;
        }

        Refresh();
        return (menu, Refresh);
    }

    /// <summary>
    /// The arrangement keys: Alt with a letter aligns the placed selection, Alt+Shift+H and
    /// Alt+Shift+V distribute it, and the arrow keys nudge it (ten times as far with Shift)
    /// while placed content that moves is selected and no text is being edited.
    /// </summary>
    private bool HandleArrangeKey(KeyEventArgs e, MainViewModel m, bool ctrlShift)
    {
        KeyModifiers mods = e.KeyModifiers;
        if (mods == KeyModifiers.Alt)
        {
            foreach (var (_, key, _, edge) in MainViewModel.AlignCommands)
            {
                if (KeyGesture.Parse(key).Key == e.Key)
                {
                    return Run(m.AlignSelectionCommand, edge);
                }
            }
        }

        if (mods == (KeyModifiers.Alt | KeyModifiers.Shift) && e.Key is Key.H or Key.V)
        {
            return Run(m.DistributeSelectionCommand, e.Key == Key.V);
        }

        if ((mods is KeyModifiers.None or KeyModifiers.Shift || ctrlShift) && m.CanAlignSelection && m.Canvas.TextEdit is not { HasEnded: false })
        {
            double step = (mods == KeyModifiers.None ? MainViewModel.NudgeMillimetres : MainViewModel.LargeNudgeMillimetres) * Editing.Lengths.PointsPerMillimetre;
            (double dx, double dy)? move = e.Key switch
            {
                Key.Left => (-step, 0),
                Key.Right => (step, 0),
                Key.Up => (0, -step),
                Key.Down => (0, step),
                _ => null,
            };
            if (move is { } d)
            {
                _ = m.NudgeSelectionAsync(d.dx, d.dy);
                e.Handled = true;
                return true;
            }
        }

        return false;

        bool Run(System.Windows.Input.ICommand command, object parameter)
        {
            // A shortcut that cannot run now is swallowed, like the other command shortcuts.
            if (command.CanExecute(parameter)) command.Execute(parameter);
            e.Handled = true;
            return true;
        }
    }

    /// <summary>
    /// The item that inserts a list of figures or tables, or changes the selected one.
    /// </summary>
    private static MenuItem ListOfItem(MainViewModel m)
    {
        MenuItem item = new()
        {
            Header = "List of figures or tables…",
            Command = m.OpenListOfDialogCommand,
            CommandParameter = "figures",
            Icon = IconOf("IconToc"),
        };
        ToolTip.SetTip(item, "Inserts a list of the captions of figures or tables with their page numbers, or changes the selected one.");
        return item;
    }

    /// <summary>
    /// Gives <paramref name="item"/> a disabled placeholder, so it has a submenu and SubmenuOpened can fire, and
    /// replaces it with <paramref name="items"/> at each opening, read afresh. SubmenuOpened also arrives from
    /// the submenus inside; only the item's own opening rebuilds it, so the submenu being opened is not replaced.
    /// </summary>
    private static MenuItem RebuiltOnOpening(MenuItem item, Func<List<object>> items)
    {
        item.ItemsSource = new object[] { new MenuItem { Header = "…", IsEnabled = false } };
        item.SubmenuOpened += (_, e) =>
        {
            if (ReferenceEquals(e.Source, item)) item.ItemsSource = items();
        };
        return item;
    }

    private static MenuItem InsertMenu(string header, string tip, MainViewModel m, System.Windows.Input.ICommand command, DropPlacement? placement)
    {
        MenuItem result = new() { Header = header, ItemsSource = ElementGroups(m, command, placement), Icon = IconOf("IconAdd") };

        // Recompute when the submenu opens, so cardinality is current.
        result.SubmenuOpened += (_, e) =>
        {
            // SubmenuOpened also arrives from the nested group submenus. Only this menu's own
            // opening rebuilds the list. Rebuilding on a group's opening would replace the submenu
            // that is being opened.
            if (ReferenceEquals(e.Source, result))
            {
                result.ItemsSource = ElementGroups(m, command, placement);
            }
        };
        ToolTip.SetTip(result, tip);
        return result;
    }

    /// <summary>
    /// The items for one insert submenu, per group.
    /// </summary>
    internal static System.Collections.Generic.List<object> ElementGroups(MainViewModel m, System.Windows.Input.ICommand command, DropPlacement? placement)
    {
        IEnumerable<ToolboxItem> items = m.InsertableElements(placement);
        List<object> groups = items
            .GroupBy(i => i.Group!.Value)
            .OrderBy(g => g.Key)
            .Select(g => (object)new MenuItem
            {
                Header = ToolboxViewModel.GroupTitle(g.Key),
                Icon = IconOf(ToolboxIcons.KeyOf(g.Key)),
                ItemsSource = g.Select(i =>
                {
                    MenuItem item = new()
                    {
                        Header = i.Title,
                        Command = command,
                        CommandParameter = i,
                    };
                    if (i.Description.Length > 0)
                    {
                        ToolTip.SetTip(item, i.Description);
                    }
                    return (object)item;
                }).ToList(),
            })
            .ToList();
        // A disabled hint when no element fits.
        return groups.Count > 0 ? groups : [new MenuItem { Header = m.HasDocument ? "No element can go here. Select another place." : "Open a template first.", IsEnabled = false }];
    }

    private static MenuItem Item(string header, string? gesture, System.Windows.Input.ICommand command, string icon)
    {
        MenuItem item = new() { Header = header, Command = command, Icon = IconOf(icon) };
        // ⌘ is the command key on macOS; the other platforms want Ctrl.
        if (gesture is not null)
        {
            item.InputGesture = PlatformGesture(gesture);
        }
        return item;
    }

    /// <summary>
    /// Parses a key gesture and puts the platform's command modifier where it
    /// says Ctrl.
    /// </summary>
    internal static KeyGesture PlatformGesture(string gesture)
    {
        KeyGesture parsed = KeyGesture.Parse(gesture);
        // Gestures without Ctrl, such as F2 or Alt+Up, stay as parsed.
        if (!parsed.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            return parsed;
        }
        // & binds tighter than |, so Control is cleared first and then CommandModifier is added.
        // Ctrl+Shift+H becomes Shift+H plus the command modifier; Shift and Alt stay.
        return new KeyGesture(parsed.Key, parsed.KeyModifiers & ~KeyModifiers.Control | CommandModifier);
    }

    private void OnCanvasFocusRequested(object? sender, System.EventArgs e) => Canvas.Focus();

    private void OnPropertiesRequested(object? sender, System.EventArgs e)
    {
        // The field name is taken now, before the post, so a later change to PropertiesFocus does
        // not alter which field gets focus. Without a model it is empty.
        string wanted = model?.PropertiesFocus ?? string.Empty;
        // Focus the wanted field after the layout settles.
        Dispatcher.UIThread.Post(() =>
        {
            // The properties are a docked panel; it is opened when it is closed.
            if (model is { ShowProperties: false } shown) shown.ShowProperties = true;
            (PropertiesPanel.Child as PropertiesPanel)?.FocusAttribute(wanted);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// A line icon from the design resources, for a menu header; null when it is
    /// missing, which renders the header alone.
    /// </summary>
    private static PathIcon? IconOf(string key)
    {
        if (Avalonia.Application.Current is not null
            && Avalonia.Application.Current.TryFindResource(key, out object? resource)
            && resource is Avalonia.Media.Geometry path)
        {
            return new PathIcon { Data = path, Width = 14, Height = 14 };
        }
        return null;
    }
}
