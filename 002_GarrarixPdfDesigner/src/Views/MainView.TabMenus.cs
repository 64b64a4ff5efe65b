/*
 * Holds the window's handling of the document tab strip, the save prompt, the text colour button
 * and where the toolbox sits. Tab menus are built fresh each time they open, from the model's
 * tabs, templates and commands. Key presses reach HandleTabKey, which gives the save prompt first
 * claim, then a focused tab header, then the window-wide shortcuts. During a drag, TrackTabHover
 * records the hovered tab and its start time, and a one-shot timer calls SwitchTabDuringDrag,
 * which acts only if that same hover is still in place. The text colour picker and the toolbox
 * panel are each one control object that is moved between hosts or reused, so their state
 * survives.
 */
using System;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class MainView
{
    /// <summary>
    /// Builds the context menu for one tab. The Close and Close others shortcut hints appear only
    /// on the active tab's menu, because those keys have no tab parameter. The Close all hint
    /// appears on every tab's menu.
    /// </summary>
    private void OpenTabMenu(DocumentTab tab, Control anchor)
    {
        if (this.model is not { } m) return;
        var items = new System.Collections.Generic.List<object>
        {
            Item("_Close", m.CloseTabCommand, tab, tab.IsActive ? MainViewModel.CloseTabKey : null),
            Item("Close _others", m.CloseOtherTabsCommand, tab, tab.IsActive ? "Ctrl+Alt+W" : null),
            Item("Close _all", m.CloseAllTabsCommand, tab, "Ctrl+Alt+Shift+W"),
            new Separator(),
            Item("Copy _path", m.CopyTabPathCommand, tab, null),
        };
        // The Reveal entry exists only when the model can reveal files. It stays disabled for a
        // tab with no folder, for example a document that was never saved.
        if (m.RevealFile is not null) items.Add(new MenuItem
        {
            Header = "_Reveal in the file manager",
            Command = m.RevealTabCommand,
            CommandParameter = tab,
            IsEnabled = !string.IsNullOrEmpty(tab.Folder),
        });
        // A new menu is built on each opening and kept in TabMenu, so the items always reflect the
        // tab's current state.
        TabMenu = new ContextMenu { ItemsSource = items };
        // A null anchor falls back to the tab strip itself.
        TabMenu.Open(anchor ?? DocumentTabList);
    }

    /// <summary>
    /// Lists every tab as a radio item with the active one checked. A tab titled "Report" with the
    /// hint "docs" reads "Report (docs)". Choosing an item runs ActivateTabCommand with that tab.
    /// </summary>
    private void OpenTabListMenu()
    {
        if (this.model is not { } m) return;
        TabListMenu = new ContextMenu
        {
            ItemsSource = m.Tabs.Select<DocumentTab, object>(tab => new MenuItem
            {
                Header = tab.HasHint ? $"{tab.Title} ({tab.Hint})" : tab.Title,
                Command = m.ActivateTabCommand,
                CommandParameter = tab,
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = tab.IsActive,
                [ToolTip.TipProperty] = tab.Tip,
            }).ToList(),
            // Beneath the chevron, aligned to its right edge.
            Placement = PlacementMode.BottomEdgeAlignedRight,
        };
        TabListMenu.Open(TabOverflowButton);
    }

    /// <summary>
    /// Offers the new-tab choices as one menu under the new tab button.
    /// </summary>
    private void OpenNewTabMenu()
    {
        if (this.model is not { } m) return;
        // Blank over starters over the file dialog.
        var items = MainViewModel.Blanks.Concat(MainViewModel.Starters).Select<TemplateChoice, object>(t => new MenuItem
        {
            Header = t.Title,
            Command = m.NewTemplateCommand,
            CommandParameter = t,
            [ToolTip.TipProperty] = t.Description,
        }).ToList();
        // The separator goes right after the blanks. With 2 blanks and 3 starters, the blanks sit
        // at 0–1, the separator at 2 and the starters at 3–5, before the final separator and Open.
        items.Insert(MainViewModel.Blanks.Count, new Separator());
        items.Add(new Separator());
        items.Add(new MenuItem { Header = "_Open…", Command = m.OpenCommand, InputGesture = PlatformGesture("Ctrl+O") });
        new ContextMenu { ItemsSource = items, Placement = PlacementMode.BottomEdgeAlignedRight }.Open(NewTabButton);
    }

    // Steps from the keyboard for a focused tab: Left / Right move along the strip, Home / End to its ends,
    // Enter or Space activates it, Delete closes it, Shift+F10 or the menu key opens its menu.
    private bool HandleFocusedTabKey(Avalonia.Input.KeyEventArgs e, MainViewModel m)
    {
        // Acts only when keyboard focus is on a tab header bound to a DocumentTab. Otherwise the
        // key is left to the caller.
        if (topLevel?.FocusManager?.GetFocusedElement() is not DocumentTabHeader { DataContext: DocumentTab tab } header) return false;
        var at = m.Tabs.IndexOf(tab);
        var modifiers = e.KeyModifiers;
        // Moves are clamped to the strip. With 5 tabs and focus on index 4, Right gives Min(4, 5)
        // = 4, so focus stays put but the key is still consumed.
        var toward = e.Key switch
        {
            Avalonia.Input.Key.Left when modifiers == Avalonia.Input.KeyModifiers.None => (int?)Math.Max(0, at - 1),
            Avalonia.Input.Key.Right when modifiers == Avalonia.Input.KeyModifiers.None => (int?)Math.Min(m.Tabs.Count - 1, at + 1),
            Avalonia.Input.Key.Home when modifiers == Avalonia.Input.KeyModifiers.None => 0,
            Avalonia.Input.Key.End when modifiers == Avalonia.Input.KeyModifiers.None => m.Tabs.Count - 1,
            _ => null,
        };
        if (toward is { } destination)
        {
            // Marked handled even when the destination is the current tab, so arrows at either end
            // don't leak to other handlers.
            e.Handled = true;
            // If no header is found for the destination tab, the key is still consumed and focus
            // does not move.
            var next = HeaderOf(m.Tabs[destination]);
            if (next is not null)
            {
                // Directional focus moves only the keyboard focus. The tab is not activated until
                // Enter or Space.
                next.Focus(Avalonia.Input.NavigationMethod.Directional);
                next.BringIntoView();
            }
            return true;
        }
        switch (e.Key, modifiers)
        {
            case (Avalonia.Input.Key.Enter, Avalonia.Input.KeyModifiers.None):
            case (Avalonia.Input.Key.Space, Avalonia.Input.KeyModifiers.None):
                e.Handled = true;
                m.ActivateTabAsync(tab);
                return true;
            case (Avalonia.Input.Key.Delete, Avalonia.Input.KeyModifiers.None):
                e.Handled = true;
                m.CloseTabAsync(tab);
                return true;
            case (Avalonia.Input.Key.F10, Avalonia.Input.KeyModifiers.Shift):
            case (Avalonia.Input.Key.Apps, Avalonia.Input.KeyModifiers.None):
                e.Handled = true;
                // The header is passed as the anchor so the menu opens at the focused tab rather
                // than at the strip.
                OpenTabMenu(tab, header);
                return true;
        }
        return false;
    }

    // While an item drags, the tab under the pointer becomes the working one after a dwell, so its pages can
    // take the drop instead of only the one that was active at the pick-up. Returns whether the pointer is
    // over a tab.
    private bool TrackTabHover(DragState drag, Point point)
    {
        // Only drags that carry something to drop, Insert, InsertAndDrop and Move, can switch
        // tabs. Any other kind clears the hover.
        if (this.model is null || drag.Kind is not (DragKind.Insert or DragKind.InsertAndDrop or DragKind.Move))
        {
            hoveredTab = null;
            return false;
        }
        var tab = TabAt(point);
        // Hovering the active tab still reports being over a tab, but it starts no dwell because
        // nothing would change.
        if (tab is null || tab.IsActive)
        {
            hoveredTab = null;
            return tab is not null;
        }
        // The timer is armed only when the hovered tab changes. Staying on one tab keeps the first
        // start time, and leaving and coming back restarts the clock.
        if (!ReferenceEquals(tab, hoveredTab))
        {
            hoveredTab = tab;
            hoveredTabSince = DateTime.UtcNow;
            // Every armed timer fires. SwitchTabDuringDrag discards the ones whose hover has since
            // changed or been reset.
            DispatcherTimer.RunOnce(() => SwitchTabDuringDrag(tab), TabHoverTime);
        }
        return true;
    }

    // The dwell is over: show the tab under the drag. A dragged selection is taken out of its own tab first
    // and carried on as an item to insert.
    private async void SwitchTabDuringDrag(DocumentTab tab)
    {
        // Bails out if the drag ended, the pointer moved to another tab, or the current hover
        // began too recently. The 50 ms slack lets a timer that fires slightly early still count.
        // A timer left over from an earlier hover of the same tab fails the elapsed check and
        // yields to the newer one.
        if (this.model is not { } m || dragging is not { } drag || !ReferenceEquals(hoveredTab, tab)
            || DateTime.UtcNow - hoveredTabSince < TabHoverTime - TimeSpan.FromMilliseconds(50))
            return;
        try
        {
            // An insert drag already carries its item. A move takes the selection out of the
            // current tab. A null result leaves the drag unchanged and skips the switch.
            var held = drag.Kind is DragKind.Insert or DragKind.InsertAndDrop ? drag.Item : m.TakeSelectionForOtherTab();
            if (held is null) return;
            ClearDragVisuals();
            // The drag is replaced by an Insert that keeps the start point, title and icon, so the
            // drop lands as an insertion into the newly shown tab.
            dragging = new DragState(DragKind.Insert, drag.Start, drag.Title)
            {
                Item = held, Names = MainViewModel.NamesOf(held), Icon = drag.Icon,
            };
            // The ghost is shown before the tab switch is awaited.
            DragGhost.IsVisible = true;
            await m.ActivateTabAsync(tab).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The method is async void, so failures become a toast instead of escaping to the
            // dispatcher. Out-of-memory errors are not caught.
            m.Notify(ToastKind.Error, "Cannot show the tab: " + ex.Message);
        }
    }

    private bool HandleTabKey(Avalonia.Input.KeyEventArgs e)
    {
        if (this.model is not { } m) return false;
        var modifiers = e.KeyModifiers;

        // While the save prompt is open it claims every key. Escape cancels, and Enter saves
        // unless a button has focus, in which case Enter presses that button. Tab, Shift+Tab,
        // Enter and Space pass on so buttons can be reached and pressed, and every other key is
        // swallowed.
        if (m.IsSavePromptOpen)
        {
            var focused = topLevel?.FocusManager?.GetFocusedElement();
            if (e.Key == Avalonia.Input.Key.Escape && modifiers == Avalonia.Input.KeyModifiers.None)
            {
                m.SavePromptCancelCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == Avalonia.Input.Key.Enter && modifiers == Avalonia.Input.KeyModifiers.None && focused is not Button)
            {
                m.SavePromptSaveCommand.Execute(null);
                e.Handled = true;
            }
            else if (!((e.Key == Avalonia.Input.Key.Tab && modifiers is Avalonia.Input.KeyModifiers.None or Avalonia.Input.KeyModifiers.Shift)
                       || (e.Key is Avalonia.Input.Key.Enter or Avalonia.Input.Key.Space && modifiers == Avalonia.Input.KeyModifiers.None)))
            {
                e.Handled = true;
            }
            return true;
        }
        // Tab shortcuts are off when there is no document or when any modal, the palette or the
        // contents dialog is open.
        if (!m.HasDocument || openModals.Count > 0 || m.Palette.IsOpen || m.ContentsDialog.IsOpen) return false;

        // A focused tab header gets the keys before the window-wide shortcuts do.
        if (HandleFocusedTabKey(e, m)) return true;

        // Meta counts as Control in every combination below. Each flag requires an exact modifier
        // set, so Ctrl+Shift does not satisfy ctrl.
        var ctrl = modifiers == Avalonia.Input.KeyModifiers.Control || modifiers == Avalonia.Input.KeyModifiers.Meta;
        var ctrlShift = modifiers == (Avalonia.Input.KeyModifiers.Control | Avalonia.Input.KeyModifiers.Shift) || modifiers == (Avalonia.Input.KeyModifiers.Shift | Avalonia.Input.KeyModifiers.Meta);
        var alt = modifiers == Avalonia.Input.KeyModifiers.Alt;
        var ctrlAlt = modifiers == (Avalonia.Input.KeyModifiers.Control | Avalonia.Input.KeyModifiers.Alt) || modifiers == (Avalonia.Input.KeyModifiers.Alt | Avalonia.Input.KeyModifiers.Meta);
        var ctrlAltShift = modifiers == (Avalonia.Input.KeyModifiers.Control | Avalonia.Input.KeyModifiers.Shift | Avalonia.Input.KeyModifiers.Alt) || modifiers == (Avalonia.Input.KeyModifiers.Alt | Avalonia.Input.KeyModifiers.Shift | Avalonia.Input.KeyModifiers.Meta);

        IRelayCommand? command = e.Key switch
        {
            Avalonia.Input.Key.Tab when ctrl => m.NextTabCommand,
            Avalonia.Input.Key.Tab when ctrlShift => m.PreviousTabCommand,
            Avalonia.Input.Key.PageDown when ctrl => m.NextTabCommand,
            Avalonia.Input.Key.PageUp when ctrl => m.PreviousTabCommand,
            Avalonia.Input.Key.PageDown when alt => m.NextTabCommand,
            Avalonia.Input.Key.PageUp when alt => m.PreviousTabCommand,
            Avalonia.Input.Key.W when modifiers == (Avalonia.Input.KeyModifiers.Alt | Avalonia.Input.KeyModifiers.Shift) => m.CloseTemplateCommand,
            Avalonia.Input.Key.W when ctrlAlt => m.CloseOtherTabsCommand,
            Avalonia.Input.Key.W when ctrlAltShift => m.CloseAllTabsCommand,
            _ => null,
        };

        object? parameter = null;
        // Ctrl with 1, 2 or 3, on the top row or the keypad, picks Design, Split or Source view.
        // This is checked only when no tab command matched.
        if (command is null && ctrl)
        {
            DocumentViewMode? mode = e.Key switch
            {
                Avalonia.Input.Key.D1 or Avalonia.Input.Key.NumPad1 => DocumentViewMode.Design,
                Avalonia.Input.Key.D2 or Avalonia.Input.Key.NumPad2 => DocumentViewMode.Split,
                Avalonia.Input.Key.D3 or Avalonia.Input.Key.NumPad3 => DocumentViewMode.Source,
                _ => null,
            };
            if (mode is { } chosen)
            {
                command = m.SetViewModeCommand;
                parameter = chosen;
            }
        }

        if (command is null) return false;
        // The key is consumed even when the command cannot run, so the shortcut never falls
        // through to another handler.
        e.Handled = true;
        if (command.CanExecute(parameter)) command.Execute(parameter);
        return true;
    }

    // The save prompt is modal: focus goes to its Save button while it is open and back to where it was
    // once it closes.
    private void OnSavePromptChanged()
    {
        // A missing model counts as a closed prompt.
        var open = this.model?.IsSavePromptOpen ?? false;
        SetModal("save", open);
        if (open)
        {
            // Remembers focus from outside the prompt layer, so it can be restored once the prompt
            // closes.
            focusBeforePrompt = FocusOutside(SavePromptLayer);
            // Posted so the Save button is focused on a later dispatcher pass, after the prompt is
            // shown.
            Dispatcher.UIThread.Post(() => SavePromptSaveButton.Focus(Avalonia.Input.NavigationMethod.Tab));
        }
        else
        {
            // The saved element is copied and cleared first, so a later prompt never restores a
            // stale target.
            var focusRestore = focusBeforePrompt;
            focusBeforePrompt = null;
            Dispatcher.UIThread.Post(() => RestoreFocus(focusRestore));
        }
    }

    /// <summary>
    /// Walks up from the source visual through its ancestors and returns the first DocumentTab
    /// found in a control's DataContext. Anything that is not a Visual gives null.
    /// </summary>
    private static DocumentTab? TabOf(object? source) =>
        source is Visual visual ? visual.GetSelfAndVisualAncestors().OfType<Control>().Select(c => c.DataContext).OfType<DocumentTab>().FirstOrDefault() : null;

    // The flyout attached to the text colour button, which holds the colour picker.
    private PopupFlyoutBase? MoreColorsFlyout => FlyoutBase.GetAttachedFlyout(TextColorButton) as PopupFlyoutBase;

    /// <summary>
    /// One picker instance for the window's lifetime. AttachTextColors puts it in its host only
    /// once.
    /// </summary>
    internal ColorPickerPanel TextColorPicker { get; } = new("Text colour", showAutomatic: true);

    // The text colour button: its drop-down lists the colours, and its attached flyout holds the colour
    // picker, which the model asks for through MoreTextColorsRequested.
    private void AttachTextColors(MainViewModel m)
    {
        TextColorButton.Flyout = Flyout(() => ColorItems(m));
        // Removing the handler before adding it keeps repeated attaches from subscribing twice.
        TextColorButton.TemplateApplied -= OnTextColorTemplateApplied;
        TextColorButton.TemplateApplied += OnTextColorTemplateApplied;
        // Paired with DetachTextColors, which removes this same subscription.
        m.MoreTextColorsRequested += OnMoreTextColorsRequested;
        // A picker with no parent has not been placed yet. The host insert and the Picked and
        // flyout handlers are wired only on that first call.
        if (TextColorPicker.Parent is null)
        {
            MoreColorsHost.Children.Add(TextColorPicker);
            TextColorPicker.Picked += OnTextColorPicked;
            // Each opening seeds the picker and focuses its hex box; closing hands focus back to a running text edit.
            if (MoreColorsFlyout is { } flyout)
            {
                // Without a model or a start colour, the picker opens at "#b91c1c".
                flyout.Opening += (_, _) => TextColorPicker.Start(model?.MoreColorsStart ?? "#b91c1c");
                flyout.Opened += (_, _) => { TextColorPicker.HexBox.Focus(); TextColorPicker.HexBox.SelectAll(); };
                flyout.Closed += (_, _) =>
                {
                    if (model?.Canvas.TextEdit is { HasEnded: false } edit)
                        edit.RequestFocus();
                };
            }
        }
    }

    private void DetachTextColors(MainViewModel m) => m.MoreTextColorsRequested -= OnMoreTextColorsRequested;

    private void OnTextColorTemplateApplied(object? sender, Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
    {
        // The split button's drop-down part exists only after its template is applied. The method
        // leaves without effect if the template has no such part.
        if (e.NameScope.Find<Button>("PART_SecondaryButton") is not { } drop) return;
        ToolTip.SetTip(drop, "More text colours: the colours of the menu and More colours");
        AutomationProperties.SetName(drop, "More text colours");
    }

    private void OnTextColorPicked(object? sender, string hex)
    {
        if (model is { } m && m.SetCustomTextColorCommand.CanExecute(hex))
            m.SetCustomTextColorCommand.Execute(hex);
        // The flyout closes after a pick even when the command refuses the colour.
        MoreColorsFlyout?.Hide();
    }

    private void OnMoreTextColorsRequested(object? sender, EventArgs e)
    {
        if (model is { } m)
        {
            // Expands the ribbon and selects its first tab, so the text colour button can be on
            // screen before the flyout opens on it.
            m.IsRibbonCollapsed = false;
            m.SelectedRibbonTab = 0;
        }
        // On the next pass, once the button is on screen.
        Dispatcher.UIThread.Post(() => MoreColorsFlyout?.ShowAt(TextColorButton), DispatcherPriority.Loaded);
    }

    // The bar under the text colour button shows the last used colour while text can be formatted;
    // otherwise the base bar shows instead.
    private void PaintTextColorBar()
    {
        // The bar needs both the ability to format text and a colour string that parses. An
        // unparsable LastTextColor shows the base bar instead.
        if (model is { CanFormatText: true } m && Color.TryParse(m.LastTextColor, out var colour))
        {
            TextColorBar.Background = new SolidColorBrush(colour);
            TextColorBar.IsVisible = true;
        }
        else
        {
            TextColorBar.IsVisible = false;
        }
        // Exactly one of the two bars is visible after each paint.
        TextColorBase.IsVisible = !TextColorBar.IsVisible;
    }

    // Repaints the bar when the last colour or the ability to format text changes.
    private void OnTextColorModelChanged(System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.LastTextColor) or nameof(MainViewModel.CanFormatText))
            PaintTextColorBar();
    }

    private void InitializeToolboxPlace()
    {
        // Keeps the floating toolbox's limits in step with the layer's size as it changes.
        ToolboxLayer.SizeChanged += (_, e) => model?.Toolbox.SetFloatingBounds(e.NewSize.Width, e.NewSize.Height);
        FloatingResizeGrip.PointerPressed += OnToolboxGripPressed;
        FloatingResizeGrip.PointerMoved += OnToolboxGripMoved;
        FloatingResizeGrip.PointerReleased += OnToolboxGripReleased;
    }

    // Same Panel object either way, so its state survives the move; only the host and where the panel
    // sits change.
    private void PlaceToolbox()
    {
        var floating = model?.IsToolboxFloating ?? false;
        // Each branch runs only when the panel's current parent doesn't match the mode, so
        // repeated calls do nothing.
        if (floating && this.ToolboxPanel.Parent != FloatingToolbox)
        {
            LeftStack.Children.Remove(this.ToolboxPanel);
            FloatingToolbox.Child = this.ToolboxPanel;
            var bounds = ToolboxLayer.Bounds;
            // Before layout the layer has zero size, so the bounds are set later by the
            // SizeChanged handler.
            if (bounds.Width > 0 && bounds.Height > 0) model?.Toolbox.SetFloatingBounds(bounds.Width, bounds.Height);
            Motion.FadeIn(FloatingCard, 8, toolboxMotion.Restart());
        }
        else if (!floating && this.ToolboxPanel.Parent == FloatingToolbox)
        {
            FloatingToolbox.Child = null;
            // The row is reset to 0 before the panel goes back to the top of LeftStack.
            Grid.SetRow(this.ToolboxPanel, 0);
            LeftStack.Children.Insert(0, this.ToolboxPanel);
            Motion.FadeIn(this.ToolboxPanel, 8, toolboxMotion.Restart());
        }
    }

    private void ShowToolboxRail()
    {
        // Runs only in rail mode. Otherwise nothing happens.
        if (model?.IsToolboxRail ?? false) Motion.FadeIn(ToolboxRail, 8, toolboxMotion.Restart());
    }

    // Size mode switch: replay the enter animation so the panel doesn't pop.
    private void ShowToolboxViewSize() => Motion.FadeIn(ToolboxPanel, 0, toolboxMotion.Restart());

    // Left-click a rail group button: pop a flyout with that group's items.
    private void OnRailEntryClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Needs both a rail button bound to a ToolboxRailEntry and a model.
        if (sender is not Button { DataContext: ToolboxRailEntry entry } button || model is not { } m) return;
        var items = new System.Collections.Generic.List<object>();
        foreach (var item in m.Toolbox.ItemsOf(entry.Category))
        {
            var menu = new MenuItem
            {
                Header = item.Title,
                Command = m.InsertItemCommand,
                CommandParameter = item,
                IsEnabled = item.IsEnabled || item.IsAction,
                Icon = IconOf(item.IconKey),
            };
            ToolTip.SetTip(menu, item.ToolTip);
            items.Add(menu);
        }
        // An empty category shows one disabled line, its catalog hint or "Nothing here yet." when
        // there is no hint.
        if (items.Count == 0) items.Add(new MenuItem { Header = ToolboxCatalog.EmptyHintOf(entry.Category) is { Length: > 0 } hint ? hint : "Nothing here yet.", IsEnabled = false });
        items.Add(new Separator());
        // The last entry opens the full toolbox at this category through the entry's own command.
        items.Add(new MenuItem { Header = "Open the toolbox at " + entry.Title, Command = entry.Command, CommandParameter = entry.Category, Icon = IconOf("IconDock") });
        var flyout = new MenuFlyout { ItemsSource = items, Placement = PlacementMode.RightEdgeAlignedTop };
        flyout.ShowAt(button);
        // Marked handled so the click is not processed again further up the tree.
        e.Handled = true;
    }
}
