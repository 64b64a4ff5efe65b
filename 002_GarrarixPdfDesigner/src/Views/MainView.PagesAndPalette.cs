/*
 * Gives the page strip its drag feedback and handles the page-setup and command-palette keys, the
 * palette's focus and the layout menus. ShowPageDrop and ShowSectionDrop clear old marks, then put
 * a style class on one realized ListBoxItem and record it in dropMarks so ClearDropMarks can undo
 * it. MarkDragged does the same through draggedItems, and EndPageDrag resets all drag state. The
 * key handlers return true when they claim a key, so callers can stop there. AttachPalette and
 * DetachPalette wire OnPaletteChanged, which saves focus when the palette opens and restores it
 * when it closes. LayoutMenus builds three menus plus a Refresh action that syncs them with the
 * model.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// With BeforePage set, the page just before that index gets "dropPage": BeforePage 3 marks the
    /// item at index 2, and BeforePage 0 asks for index -1, which ElementAtOrDefault turns into
    /// null, so nothing is marked. Otherwise the last page of the target section gets "dropAfter",
    /// and a section with no pages gets no mark.
    /// </summary>
    void ShowPageDrop(PageDropTarget? target)
    {
        ClearDropMarks();

        if (target is null || model is not { } m)
            return;

        if (target.BeforePage is { } before)
        {
            Mark(m.PageItems.ElementAtOrDefault(before - 1), "dropPage");
            return;
        }

        Mark(m.PageItems.LastOrDefault(p => MainViewModel.SectionIndexOf(p) == target.Section), "dropAfter");
    }

    /// <summary>
    /// The first page of section "before" gets "dropBefore". If no page has that section index, as
    /// for a drop past the last section, the last page gets "dropAfter" instead. An empty strip
    /// gets no mark.
    /// </summary>
    void ShowSectionDrop(int? before)
    {
        ClearDropMarks();

        if (before is not { } at || model is not { } m)
            return;

        var firstOfSection = m.PageItems.FirstOrDefault(p => MainViewModel.SectionIndexOf(p) == at);
        if (firstOfSection is not null) Mark(firstOfSection, "dropBefore");
        else Mark(m.PageItems.LastOrDefault(), "dropAfter");
    }

    /// <summary>
    /// An item with no container from ContainerFromItem is skipped silently. Recording each
    /// container in dropMarks is what lets ClearDropMarks remove the class later.
    /// </summary>
    void Mark(PageStripItem? item, string mark)
    {
        if (item is null) return;
        if (PageStripList.ContainerFromItem(item) is ListBoxItem container)
        {
            container.Classes.Add(mark);
            dropMarks.Add(container);
        }
    }

    /// <summary>
    /// Only the three drop classes are removed, so "dragging" marks set by MarkDragged stay until
    /// EndPageDrag.
    /// </summary>
    void ClearDropMarks()
    {
        foreach (var item in dropMarks)
        {
            item.Classes.Remove("dropBefore");
            item.Classes.Remove("dropAfter");
            item.Classes.Remove("dropPage");
        }
        dropMarks.Clear();
    }

    /// <summary>
    /// A pressed page wins: only that page is marked. Otherwise every page whose section index
    /// equals sectionPressed is marked, so dragging a section shows all its pages.
    /// </summary>
    void MarkDragged()
    {
        if (model is not { } m) return;

        var items = pagePressed is not null
            ? [pagePressed]
            : m.PageItems.Where(p => MainViewModel.SectionIndexOf(p) == sectionPressed).ToList();

        foreach (var item in items)
            if (PageStripList.ContainerFromItem(item) is ListBoxItem container)
            {
                container.Classes.Add("dragging");
                draggedItems.Add(container);
            }
    }

    /// <summary>
    /// Clears the press and drop state, stops autoscroll and removes every class the drag added to
    /// the list and its containers. The drag can then start fresh.
    /// </summary>
    void EndPageDrag()
    {
        pagePressed = null;
        sectionPressed = null;
        pageDragging = false;
        pageDrop = null;
        sectionDrop = null;
        StopPageDragScroll();
        PageStripList.Classes.Set("dragOver", false);
        PageStripList.Classes.Set("noDrop", false);
        ClearDropMarks();

        foreach (var item in draggedItems)
            item.Classes.Remove("dragging");
        draggedItems.Clear();
    }

    /// <summary>
    /// Walks up from the visual itself but stops at the first ListBoxItem. Only a DockPanel with
    /// class "sectionHeader" inside that same item counts, never one further out.
    /// </summary>
    static bool IsOnSectionHeader(Visual visual)
    {
        for (Visual? node = visual; node is not null and not ListBoxItem; node = node.GetVisualParent())
        {
            if (node is DockPanel dock && dock.Classes.Contains("sectionHeader"))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The true argument lets the visual itself match when it is a ListBoxItem.
    /// </summary>
    static ListBoxItem? ItemUnder(Visual? visual)
        => visual?.FindAncestorOfType<ListBoxItem>(true);

    /// <summary>
    /// Only IsOpen changes matter. The state is read now, but focus moves in a posted callback,
    /// after the current change has finished: the size picker when the dialog opens, the canvas
    /// when it closes.
    /// </summary>
    void OnPageSetupDialogChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PageSetupDialogViewModel.IsOpen) || model is null)
            return;

        var open = model.PageSetupDialog.IsOpen;

        Dispatcher.UIThread.Post(() =>
        {
            if (open) SetupSizePicker.Focus(NavigationMethod.Tab);
            else Canvas.Focus();
        });
    }

    /// <summary>
    /// While the page-setup dialog is open this returns true for every key, even unhandled ones, so
    /// no page shortcut acts behind the dialog. When a combo box drop-down is open, keys are left
    /// to the combo box.
    /// </summary>
    bool HandlePagesKey(KeyEventArgs e)
    {
        if (model is not { } m)
            return false;

        if (m.PageSetupDialog.IsOpen)
        {
            var focused = topLevel?.FocusManager?.GetFocusedElement() as Visual;
            var combo = focused?.FindAncestorOfType<ComboBox>(true);

            if (combo is null || !combo.IsDropDownOpen)
            {
                if (e.KeyModifiers == KeyModifiers.None)
                {
                    if (e.Key == Key.Escape)
                    {
                        m.CancelPageSetupDialogCommand.Execute(null);
                        e.Handled = true;
                    }
                    else if (e.Key == Key.Enter && (focused is not Button || focused is ToggleButton))
                    {
                        m.ConfirmPageSetupDialogCommand.Execute(null);
                        e.Handled = true;
                    }
                }
            }
            return true;
        }

        if (!m.HasDocument)
            return false;

        // A command chord is exactly Ctrl+Shift or Shift+Meta; any other modifier set does not
        // match.
        var command = e.KeyModifiers is (KeyModifiers.Control | KeyModifiers.Shift) or (KeyModifiers.Shift | KeyModifiers.Meta);

        if (command && e.Key is Key.D5 or Key.NumPad5)
        {
            m.TogglePageStripCommand.Execute(null);
            e.Handled = true;

            return true;
        }

        if (command && e.Key is Key.D6 or Key.NumPad6)
        {
            m.ToggleMastersCommand.Execute(null);
            e.Handled = true;
    
            return true;
        }

        // Ctrl+Enter or Meta+Enter inserts a page break only when no text input has focus and the
        // command can run. Otherwise the key falls through with false.
        if (e.KeyModifiers is KeyModifiers.Control or KeyModifiers.Meta &&
            e.Key == Key.Enter &&
            !IsTypingFocused() && m.InsertPageBreakCommand.CanExecute(null))
        {
            m.InsertPageBreakCommand.Execute(null);
            e.Handled = true;

            return true;
        }

        return false;
    }

    /// <summary>
    /// Adding Tunnel lets the handlers see events before child controls do. Because these handlers
    /// skip handled events, once OnPaletteTapped sets Handled, its bubble registration is not
    /// called.
    /// </summary>
    void InitializePalette()
    {
        PaletteList.AddHandler(InputElement.TappedEvent, OnPaletteTapped, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        PaletteLayer.AddHandler(InputElement.PointerPressedEvent, OnPaletteLayerPressed, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Must be paired with DetachPalette on the old model, or a replaced model's palette would keep
    /// driving this view.
    /// </summary>
    void AttachPalette(MainViewModel next)
    {
        next.Palette.PropertyChanged += OnPaletteChanged;
    }

    void DetachPalette(MainViewModel previous)
    {
        previous.Palette.PropertyChanged -= OnPaletteChanged;
    }

    /// <summary>
    /// Ctrl+K or Meta+K toggles the palette. While it is open, every key returns true so other
    /// shortcuts stay quiet. Only unmodified keys move, run or close; PageDown and PageUp step by 8
    /// entries.
    /// </summary>
    bool HandlePaletteKey(KeyEventArgs e)
    {
        if (model is not { } m)
            return false;

        if (e.Key == Key.K && e.KeyModifiers is KeyModifiers.Control or KeyModifiers.Meta)
        {
            if (m.Palette.IsOpen) m.Palette.Close();
            else m.OpenCommandPaletteCommand.Execute(null);
            e.Handled = true;
            return true;
        }

        if (!m.Palette.IsOpen)
            return false;

        if (e.KeyModifiers == KeyModifiers.None)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    m.Palette.Close();
                    e.Handled = true;
                    break;
                case Key.Enter:
                    // The run is fire-and-forget; the null argument lets the palette use its
                    // current selection.
                    _ = m.Palette.RunCommand.ExecuteAsync(null);
                    e.Handled = true;
                    break;
                case Key.Down:
                    m.Palette.Move(1);
                    e.Handled = true;
                    break;
                case Key.Up:
                    m.Palette.Move(-1);
                    e.Handled = true;
                    break;
                case Key.PageDown:
                    m.Palette.Move(8);
                    e.Handled = true;
                    break;
                case Key.PageUp:
                    m.Palette.Move(-8);
                    e.Handled = true;
                    break;
            }
        }

        return true;
    }

    /// <summary>
    /// Opening saves the focused element first, before the search box takes focus. Focus and scroll
    /// reset are posted at Loaded priority so they run once the palette is laid out. The fade-in
    /// runs only when Motion is enabled for this view.
    /// </summary>
    void OnPaletteChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (model is not { } m)
            return;

        if (e.PropertyName == nameof(CommandPaletteViewModel.IsOpen))
        {
            if (m.Palette.IsOpen)
            {
                focusBeforePalette = topLevel?.FocusManager?.GetFocusedElement();

                Dispatcher.UIThread.Post(() =>
                {
                    PaletteSearch.Focus(NavigationMethod.Tab);
                    ResetPaletteScroll();
                }, DispatcherPriority.Loaded);

                if (Motion.GetIsEnabled(this))
                    Motion.FadeIn(PaletteCard, -8);
            }
            else RestoreFocusAfterPalette();
        }
        else if (e.PropertyName == nameof(CommandPaletteViewModel.SelectedEntry))
        {
            if (m.Palette.SelectedEntry is { } entry)
                PaletteList.ScrollIntoView(entry);
        }
        else if (e.PropertyName == nameof(CommandPaletteViewModel.Query))
        {
            ResetPaletteScroll();
        }
    }

    /// <summary>
    /// Scrolls the list back to the top and forces a new measure. Then, after layout, it brings the
    /// selected entry back into view, so a new query never leaves the selection scrolled out of
    /// sight.
    /// </summary>
    void ResetPaletteScroll()
    {
        var scroll = PaletteList.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        if (scroll is not null)
            scroll.Offset = default;

        PaletteList.InvalidateMeasure();

        Dispatcher.UIThread.Post(() =>
        {
            if (model?.Palette is { IsOpen: true } palette && palette.SelectedEntry is { } selected)
                PaletteList.ScrollIntoView(selected);
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Clears the saved element first so a later close never reuses it. An unfinished rich-text
    /// edit asks for focus back through its edit. Otherwise the saved element is used if it is
    /// still visible, attached and accepts focus. As a last resort the canvas takes focus when a
    /// document is open.
    /// </summary>
    void RestoreFocusAfterPalette()
    {
        var previous = focusBeforePalette;
        focusBeforePalette = null;

        if (previous is RichTextBox { Edit: { HasEnded: false } edit })
        {
            edit.RequestFocus();
            return;
        }

        if (previous is Visual { IsEffectivelyVisible: true } visual && visual.IsAttachedToVisualTree() &&
            previous.Focus())
            return;

        if (model?.HasDocument == true)
            Canvas.Focus();
    }

    /// <summary>
    /// The entry comes from the DataContext of the ListBoxItem under the tap; taps outside an item
    /// are ignored.
    /// </summary>
    void OnPaletteTapped(object? sender, TappedEventArgs e)
    {
        if (model is null) return;
        if (e.Source is not Visual visual) return;
        if (visual.FindAncestorOfType<ListBoxItem>(true) is not { DataContext: PaletteEntry entry })
            return;

        e.Handled = true;
        _ = model.Palette.RunCommand.ExecuteAsync(entry);
    }

    /// <summary>
    /// Only presses whose source is the layer itself close the palette; presses that bubble up from
    /// the card do not.
    /// </summary>
    void OnPaletteLayerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source != PaletteLayer)
            return;

        model?.Palette.Close();
        e.Handled = true;
    }

    /// <summary>
    /// The Refresh action finds menu items by index, so positions[i] must stay in the order of
    /// PositionChoices[i], and wraps[i] in the order of TextWrapChoices[i]. Select keeps that
    /// order. Each standard's label is the StandardName of its "address-window" zone, falling back
    /// to the id.
    /// </summary>
    internal static (MenuItem Position, MenuItem Wrap, MenuItem Standard, Action Refresh) LayoutMenus(MainViewModel m)
    {
        ArgumentNullException.ThrowIfNull(m);

        List<MenuItem> positions = [.. MainViewModel.PositionChoices.Select(c =>
        {
            MenuItem item = new()
            {
                Header = c.Label,
                Command = m.SetPositionCommand,
                CommandParameter = c.Mode,
                ToggleType = MenuItemToggleType.Radio,
                GroupName = "Position",
                Icon = IconOf(c.Icon),
            };
            ToolTip.SetTip(item, c.Description);
            return item;
        })];

        MenuItem position = new()
        {
            Header = "Position",
            Icon = IconOf("IconPosition"),
            ItemsSource = positions,
        };
        ToolTip.SetTip(position, "Puts the block in line with the text, at the left or right edge with the text around it, or fixed on the page. Alt and a drag on the page fix it where you drop it.");

        List<MenuItem> wraps = [.. MainViewModel.TextWrapChoices.Select(c =>
        {
            MenuItem item = new()
            {
                Header = c.Label,
                Command = m.SetTextWrapCommand,
                CommandParameter = c.Mode,
                ToggleType = MenuItemToggleType.Radio,
                GroupName = "TextWrap",
                Icon = IconOf(c.Icon),
            };
            ToolTip.SetTip(item, c.Description);
            return item;
        })];

        MenuItem wrap = new()
        {
            Header = "Wrap text",
            Icon = IconOf("IconWrapSquare"),
            ItemsSource = wraps,
        };
        ToolTip.SetTip(wrap, "How the text flows around the block.");

        List<(string Id, MenuItem Item)> standards = [.. LetterZones.Standards.Select(id =>
        {
            var name = LetterZones.Find(id, "address-window")?.StandardName ?? id;
            MenuItem item = new()
            {
                Header = name,
                Command = m.SnapToStandardCommand,
                CommandParameter = id,
                ToggleType = MenuItemToggleType.Radio,
                GroupName = "LetterStandard",
            };
            ToolTip.SetTip(item, $"Snaps the address window to the window of {name}.");
            return (id, item);
        })];

        MenuItem standard = new()
        {
            Header = "Letter standard",
            Icon = IconOf("IconGroupLetters"),
            ItemsSource = standards.Select(s => (object)s.Item).ToList(),
        };
        ToolTip.SetTip(standard, "Puts the address window in the window zone of a letter standard. Drag it away for a free position.");

        return (position, wrap, standard, () =>
        {
            position.IsEnabled = wrap.IsEnabled = m.CanPositionSelection;

            for (var i = 0; i < positions.Count; i++)
                positions[i].IsChecked = MainViewModel.PositionChoices[i].Mode == m.SelectedPositionMode;

            for (var i = 0; i < wraps.Count; i++)
                wraps[i].IsChecked = MainViewModel.TextWrapChoices[i].Mode == m.SelectedTextWrap;

            // With no selected outline node the zone is null, so no standard is checked.
            var zone = m.SelectedOutlineNode is { } node ? m.ZoneOf(node.Position) : null;

            // The parent menu shows when the command can run without an id. Each child shows when
            // it can run with its own id and is checked when the selected node's zone belongs to
            // that standard.
            standard.IsVisible = m.SnapToStandardCommand.CanExecute(null);
            foreach (var (id, item) in standards)
            {
                item.IsVisible = m.SnapToStandardCommand.CanExecute(id);
                item.IsChecked = zone?.Standard == id;
            }
        });
    }
}
