using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// Glue between <see cref="MainViewModel"/> and the pieces the view owns outright.
/// </summary>
public sealed partial class MainView : UserControl
{
    // ---- Table menu -----------------------------------------------------------------

    internal static (MenuItem, Action) TableMenu(MainViewModel m)
    {
        var header = Item("Header row", null, m.ToggleHeaderRowCommand, "IconHeading");
        header.ToggleType = MenuItemToggleType.CheckBox;

        var repeat = new MenuItem
        {
            Header = "Repeat for each item of",
            Icon = IconOf("IconRepeat"),
        };
        // SubmenuOpened fires each time the submenu opens, so the repeat choices are rebuilt from
        // the model's state at that moment rather than when the menu was built.
        repeat.SubmenuOpened += (_, _) => FillRepeatMenu(m, repeat);
        // This disabled placeholder gives the entry a submenu to open; with no items it would
        // never raise SubmenuOpened.
        repeat.ItemsSource = new object[]
        {
            new MenuItem { Header = "…", IsEnabled = false },
        };

        var rowEntries = new List<MenuItem>
        {
            Item("Insert a row above", "Alt+Shift+Up", m.InsertRowAboveCommand, "IconRowAbove"),
            Item("Insert a row below", "Alt+Shift+Down", m.InsertRowBelowCommand, "IconRowBelow"),
            Item("Delete the row", "Alt+Shift+Back", m.DeleteTableRowCommand, "IconDelete"),
            header,
            repeat,
        };
        var cellEntries = new List<MenuItem>
        {
            Item("Insert a column left", "Alt+Shift+Left", m.InsertColumnLeftCommand, "IconColumnLeft"),
            Item("Insert a column right", "Alt+Shift+Right", m.InsertColumnRightCommand, "IconColumnRight"),
            Item("Delete the column", "Alt+Shift+Delete", m.DeleteTableColumnCommand, "IconDelete"),
            Item("Merge with the cell right", "Ctrl+Alt+M", m.MergeCellRightCommand, "IconMerge"),
            Item("Merge with the cell below", null, m.MergeCellBelowCommand, "IconMerge"),
            Item("Split the cell", null, m.SplitCellCommand, "IconSplit"),
        };

        var menu = new MenuItem
        {
            Header = "Table",
            Icon = IconOf("IconTable"),
            ItemsSource = rowEntries.Cast<object>()
                .Append(new Separator())
                .Concat(cellEntries)
                .Concat(new object[]
                {
                    new Separator(),
                    Item("Make the columns even", null, m.DistributeColumnsCommand, "IconDistributeAcross"),
                    Item("Select the table", null, m.SelectTableCommand, "IconTable"),
                    Item("Delete the table", null, m.DeleteTableCommand, "IconDelete"),
                })
                .ToList(),
        };
        ToolTip.SetTip(menu, "Rows, columns and cells of the table, as on the Table tab of the ribbon.");

        // The caller gets Refresh back so it can re-run it whenever the table state changes. The
        // row and cell lists are captured so Refresh reaches the same instances that sit in the
        // menu.
        void Refresh() => RefreshTableMenu(m, menu, header, repeat, rowEntries, cellEntries);

        Refresh();
        return (menu, Refresh);
    }

    /// <summary>Fills the repeat submenu with the lists the selection can be repeated for.</summary>
    private static void FillRepeatMenu(MainViewModel m, MenuItem repeat) => repeat.ItemsSource = RepeatItems(m);

    /// <summary>
    /// Shows the Table menu only inside a table, enables the row and cell entries where they
    /// apply and re-reads the header-row check.
    /// </summary>
    private static void RefreshTableMenu(MainViewModel m, MenuItem menu, MenuItem header, MenuItem repeat,
        List<MenuItem> rowEntries, List<MenuItem> cellEntries)
    {
        menu.IsVisible = m.IsInTable;
        foreach (var entry in rowEntries)
        {
            entry.IsEnabled = m.IsInTableRow;
        }
        foreach (var entry in cellEntries)
        {
            entry.IsEnabled = m.IsInTableCell;
        }
        header.IsChecked = m.IsHeaderRow;
        repeat.IsEnabled = m.IsInTableRow && m.CanRepeatSelection;
    }

    // ---- Tabs -----------------------------------------------------------------------

    private void InitializeTabs()
    {
        // Each tab shows through its header, built in BuildDocumentTab.
        DocumentTabList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<DocumentTab>(BuildDocumentTab);
        // Tunnel sees the press before the tab's own controls can mark it handled, so
        // middle-close, right-click and drag start always get a look.
        DocumentTabList.AddHandler(PointerPressedEvent, OnTabPointerPressed, RoutingStrategies.Tunnel);
        // handledEventsToo is true so moves and releases still arrive after a child control has
        // handled them; otherwise a drag could never end.
        DocumentTabList.AddHandler(PointerMovedEvent, OnTabPointerMoved, RoutingStrategies.Bubble, true);
        DocumentTabList.AddHandler(PointerReleasedEvent, OnTabPointerReleased, RoutingStrategies.Bubble, true);
        DocumentTabList.AddHandler(Button.ClickEvent, OnTabCloseClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        DocumentTabList.AddHandler(DocumentTabHeader.SelectRequestedEvent,
            (_, e) =>
            {
                if (model is { } m && TabOf(e.Source) is { } tab) _ = m.ActivateTabAsync(tab);
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Tunnel so the strip scrolls sideways before the ScrollViewer can consume the wheel.
        TabStripScroller.AddHandler(PointerWheelChangedEvent, OnTabStripWheel, RoutingStrategies.Tunnel);
        TabStripScroller.ScrollChanged += (_, _) => UpdateTabOverflow();
        TabStripScroller.SizeChanged += (_, _) => UpdateTabOverflow();
        TabOverflowButton.Click += (_, _) => OpenTabListMenu();
        NewTabButton.Click += (_, _) => OpenNewTabMenu();

        // Drop the text labels once the window is too narrow for them all.
        CenterArea.SizeChanged += (_, e) =>
        {
            if (e.WidthChanged)
                ViewModeSwitch.Classes.Set("iconsOnly", e.NewSize.Width < ViewSwitchLabelsMinWidth);
        };

        // Keep split/vertical within the pages' height as the window is resized, not
        // only while the splitter happens to be dragged.
        ViewHost.SizeChanged += (_, e) =>
        {
            if (e.WidthChanged || e.HeightChanged) ArrangeCentre();
        };

        // The view-mode toggle buttons follow the actual view mode rather than their own
        // click toggling.
        foreach (var button in new[] { DesignViewButton, SplitViewButton, SourceViewButton })
            button.Click += (_, _) =>
                ToggleSync.Resync(button, () => model is { } m && (button == DesignViewButton
                    ? m.IsDesignView
                    : button == SplitViewButton ? m.IsSplitView : m.IsSourceView));
    }

    /// <summary>The tab strip's own context menu.</summary>
    internal ContextMenu? TabMenu { get; private set; }

    /// <summary>The overflow chevron's list of every open tab.</summary>
    internal ContextMenu? TabListMenu { get; private set; }

    private void AttachTabs(MainViewModel m)
    {
        m.ScrollRestoreRequested += OnScrollRestoreRequested;
        m.SessionChanged += OnSessionChanged;
        BringActiveTabIntoView();
    }

    private void DetachTabs(MainViewModel m)
    {
        m.ScrollRestoreRequested -= OnScrollRestoreRequested;
        m.SessionChanged -= OnSessionChanged;
        // Detaching drops any pending debounced save rather than letting it fire later.
        sessionTimer?.Stop();
    }

    /// <summary>
    /// Write the session back shortly after the last layout change — debounced, so
    /// resizing the window writes once, not on every pixel.
    /// </summary>
    private void OnSessionChanged(object? sender, EventArgs e)
    {
        // The timer is created once and reused. Its tick stops it, so each burst of changes saves
        // exactly once.
        sessionTimer ??= new DispatcherTimer(SessionSaveDelay, DispatcherPriority.Background,
            (_, _) =>
            {
                sessionTimer?.Stop();
                model?.SaveSession();
            });
        // Stop then Start restarts the full delay, so every new change pushes the save back.
        sessionTimer.Stop();
        sessionTimer.Start();
    }

    private void BringActiveTabIntoView()
    {
        // Loaded priority lets the strip realize its containers first; before that HeaderOf
        // returns null.
        Dispatcher.UIThread.Post(() =>
        {
            if (model?.ActiveTab is { } tab && HeaderOf(tab) is { } header) header.BringIntoView();
            UpdateTabOverflow();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Keep the strip's hidden edges readable: the chevron only exists while some tab is
    /// out of sight, and an edge fades out only while the strip continues beyond it.
    /// </summary>
    private void UpdateTabOverflow()
    {
        var viewport = TabStripScroller.Viewport.Width;
        double offset = TabStripScroller.Offset.X, extent = TabStripScroller.Extent.Width;
        var hidden = extent - viewport;
        // Half a pixel of slack, so rounding in extent or viewport doesn't show the chevron for a
        // strip that fits.
        TabOverflowButton.IsVisible = hidden > 0.5;

        if (hidden <= 0.5 || viewport <= 0)
        {
            TabStripScroller.OpacityMask = null;
            return;
        }

        // The faded band is as wide as the edge that scrolls while dragging, as a
        // fraction of the viewport.
        var fade = Math.Min(MainView.PageDragScrollEdge / viewport, 0.25);
        // Each edge goes transparent only if content lies beyond it. For example, with a 40-pixel
        // edge and a 400-pixel viewport, the band is 0.1 of the width. Any viewport under 160
        // pixels hits the 0.25 cap.
        var canScrollBack = offset > 0.5;                      // back toward the first tab
        var canScrollForward = offset < hidden - 0.5;          // forward toward "+"

        TabStripScroller.OpacityMask = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(canScrollBack ? Colors.Transparent : Colors.Black, 0),
                new GradientStop(Colors.Black, fade),
                new GradientStop(Colors.Black, 1 - fade),
                new GradientStop(canScrollForward ? Colors.Transparent : Colors.Black, 1),
            },
        };
    }

    private void OnTabStripWheel(object? sender, PointerWheelEventArgs e)
    {
        // A vertical wheel over a strip that fits nothing sideways should still move it.
        var delta = Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y) ? e.Delta.X : e.Delta.Y;
        // This returns unhandled when nothing can scroll, so the wheel still reaches whatever is
        // below. It also keeps the clamp's upper bound from going negative.
        if (delta == 0 || TabStripScroller.Extent.Width <= TabStripScroller.Viewport.Width) return;
        // One wheel step (delta 1) moves 48 pixels, and a positive delta scrolls back toward the
        // first tab. The offset stays within 0 to extent minus viewport.
        TabStripScroller.Offset = new Vector(
            Math.Clamp(TabStripScroller.Offset.X - delta * 48,
                0, TabStripScroller.Extent.Width - TabStripScroller.Viewport.Width),
            0);
        e.Handled = true;
    }

    /// <summary>The header presenting <paramref name="tab"/>, once the strip has made one.</summary>
    internal DocumentTabHeader? HeaderOf(DocumentTab tab)
    {
        if (model is not { } m) return null;
        var index = m.Tabs.IndexOf(tab);
        // The index is -1 for a tab not in Tabs, and the container is null while the strip hasn't
        // realized one for that index.
        if (index < 0 || DocumentTabList.ContainerFromIndex(index) is not { } container) return null;
        return container.GetSelfAndVisualDescendants()
            .OfType<DocumentTabHeader>().FirstOrDefault();
    }

    internal DocumentTab? TabAt(Point point)
    {
        // Only the strip's viewport accepts a header: a tab scrolled out of it is still
        // laid out under points that the buttons beside the strip own.
        if (TabStripScroller.TranslatePoint(default, this) is not { } stripOrigin
            || !new Rect(stripOrigin, TabStripScroller.Bounds.Size).Contains(point))
        {
            return null;
        }

        // Only realized containers are tested, so a point over a tab without a container yields
        // null.
        foreach (var container in DocumentTabList.GetRealizedContainers())
        {
            if (container.DataContext is not DocumentTab tab) continue;
            if (container.TranslatePoint(default, this) is not { } origin) continue;

            var bounds = new Rect(origin, container.Bounds.Size);
            if (bounds.Contains(point)) return tab;
        }

        return null;
    }

    // ---- Layout ---------------------------------------------------------------------

    /// <summary>
    /// Arrange ViewHost's columns/rows, and the source panel's placement, for the
    /// current view mode, vertical-split setting and source width.
    /// <para>
    /// Re-running this on every layout pass must not reset a width the user set by
    /// dragging the grid splitter — so a grid shape (columns, rows, or single-surface)
    /// is only rebuilt when it actually changes.
    /// </para>
    /// </summary>
    private void ArrangeCentre()
    {
        // With no model this behaves as Design view. The vertical setting only matters in Split.
        var mode = model?.ViewMode ?? DocumentViewMode.Design;
        var vertical = (model?.IsSplitVertical ?? false) && mode == DocumentViewMode.Split;
        // The requested source width is clamped to 0 through SourceExtent.
        var width = Math.Max(0, Math.Min(SourceExtent, fittedSourceWidth));
        var shape = mode == DocumentViewMode.Source ? "source" : vertical ? "rows" : "columns";

        // Same side-by-side shape: keep the existing grid and only set the source
        // column's width, capped so the pages keep their minimum width. A sub-pixel
        // (< 0.01) difference counts as the same width.
        if (shape == "columns" && arrangedShape == shape && ViewHost.ColumnDefinitions.Count == 3)
        {
            var total = ViewHost.Bounds.Width;
            // The 6 is the splitter's width. For example, with a 1000-pixel host and a 600-pixel
            // page minimum, the source gets at most 394. Before the first layout (width 0) the
            // requested width is used uncapped.
            var sourceGap = total > 0 ? Math.Min(width, Math.Max(0, total - CanvasMinWidth - 6)) : width;
            // The column is also rewritten when it is no longer a pixel width, even at the same
            // value.
            if (Math.Abs(ViewHost.ColumnDefinitions[2].Width.Value - sourceGap) >= 0.01
                || !ViewHost.ColumnDefinitions[2].Width.IsAbsolute)
            {
                ViewHost.ColumnDefinitions[2].Width = new GridLength(sourceGap);
            }
            // Under one pixel the panel and splitter are hidden rather than shown as a sliver.
            SourcePanel.IsVisible = sourceGap >= 1;
            SourceSplitter.IsVisible = SourcePanel.IsVisible;
            shownSourceWidth = sourceGap;
            return;
        }

        // Source/rows: same shape as last time, so just keep visibility in step
        // (opening/closing a document still shows/hides the panel).
        if (shape == arrangedShape && shape != "columns")
        {
            // The source-only shape shows the panel only with a document open. Rows show it
            // whenever the requested width is at least one pixel.
            var showSource = shape == "source"
                ? model?.HasDocument == true
                : width >= 1;
            SourcePanel.IsVisible = showSource;
            SourceSplitter.IsVisible = shape == "rows" && showSource;
            return;
        }

        // The shape changed, so the grid is rebuilt from scratch. Every branch below must set its
        // own definitions and cell placements.
        arrangedShape = shape;
        ViewHost.ColumnDefinitions.Clear();
        ViewHost.RowDefinitions.Clear();
        // The pages sit at the first cell in every shape; this resets any row or column left over
        // from the previous shape.
        Grid.SetColumn(PagesArea, 0);
        Grid.SetRow(PagesArea, 0);

        if (mode == DocumentViewMode.Source)
        {
            PagesArea.IsVisible = false;
            SourceSplitter.IsVisible = false;
            Grid.SetColumn(SourcePanel, 0);
            Grid.SetRow(SourcePanel, 0);
            SourcePanel.Margin = new Thickness(8, 0, 8, 8);
            SourcePanel.IsVisible = model?.HasDocument == true;
            // Zero here because there is no source column. DraggedSourceWidth only reads it in a
            // side-by-side split.
            shownSourceWidth = 0;
            return;
        }

        if (vertical)
        {
            // Pages on top, the splitter, the source below — each pane with its own
            // minimum height.
            ViewHost.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star) { MinHeight = 120 });
            ViewHost.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            ViewHost.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star) { MinHeight = 80 });

            PagesArea.IsVisible = true;

            SourceSplitter.ResizeDirection = GridResizeDirection.Rows;
            // NaN clears the fixed width left from the column layout, so the splitter stretches
            // across the row.
            SourceSplitter.Width = double.NaN;
            SourceSplitter.Height = 6;

            Grid.SetColumn(SourceSplitter, 0);
            Grid.SetRow(SourceSplitter, 1);
            Grid.SetColumn(SourcePanel, 0);
            Grid.SetRow(SourcePanel, 2);
            SourcePanel.Margin = new Thickness(8, 0, 8, 8);
            SourcePanel.IsVisible = width >= 1;
            SourceSplitter.IsVisible = SourcePanel.IsVisible;
            shownSourceWidth = 0;
            return;
        }

        // Cap the source panel's width against the room actually available, leaving
        // the pages their minimum width.
        var available = ViewHost.Bounds.Width;
        if (available > 0)
        {
            width = Math.Min(width, Math.Max(0, available - CanvasMinWidth - 6));
        }

        ViewHost.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 0 });
        ViewHost.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        // The source column is a fixed pixel width; the pages take the rest.
        ViewHost.ColumnDefinitions.Add(new ColumnDefinition(width, GridUnitType.Pixel));

        PagesArea.IsVisible = true;

        SourceSplitter.ResizeDirection = GridResizeDirection.Columns;
        // This 6 is the same gap subtracted when capping the source width.
        SourceSplitter.Width = 6;
        SourceSplitter.Height = double.NaN;

        Grid.SetRow(SourceSplitter, 0);
        Grid.SetColumn(SourceSplitter, 1);
        Grid.SetRow(SourcePanel, 0);
        Grid.SetColumn(SourcePanel, 2);
        SourcePanel.Margin = new Thickness(0, 0, 8, 8);
        SourcePanel.IsVisible = width >= 1;
        SourceSplitter.IsVisible = SourcePanel.IsVisible;

        // Remembered so a width changed by the splitter can be told apart from the one
        // set here (see DraggedSourceWidth).
        shownSourceWidth = width;
    }

    /// <summary>
    /// The source panel's width in pixels, only when it differs from the width last set
    /// by <see cref="ArrangeCentre"/> — i.e. the grid splitter changed it directly.
    /// <see langword="null"/> outside a side-by-side split or when the column isn't an
    /// absolute pixel width or hasn't changed.
    /// </summary>
    private double? DraggedSourceWidth()
    {
        if (model is { ViewMode: DocumentViewMode.Split } m
            && !m.IsSplitVertical
            && ViewHost.ColumnDefinitions.Count > 2)
        {
            var actual = ViewHost.ColumnDefinitions[2].Width;
            // The column must be a positive pixel width at least half a pixel away from the width
            // last set, so rounding alone never reads as a drag.
            if (actual.IsAbsolute && actual.Value > 0 && Math.Abs(actual.Value - shownSourceWidth) >= 0.5)
            {
                return actual.Value;
            }
        }
        return null;
    }

    private void OnScrollRestoreRequested(object? sender, Vector offset) =>
        // One tick: let the switched page lay out first.
        Dispatcher.UIThread.Post(() => Canvas.ScrollTo(offset), DispatcherPriority.Loaded);

    // ---- Tab pointer handling -------------------------------------------------------

    private void OnTabPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (model is not { } m || TabOf(e.Source) is not { } tab) return;

        // Button state is read against the tab list. Middle closes, right opens the menu, and left
        // may start a drag.
        var props = e.GetCurrentPoint(DocumentTabList).Properties;
        if (props.IsMiddleButtonPressed)
        {
            // Fire-and-forget, like every other caller of CloseTabAsync.
            e.Handled = true;
            _ = m.CloseTabAsync(tab);
        }
        else if (props.IsRightButtonPressed)
        {
            e.Handled = true;
            OpenTabMenu(tab, e.Source as Control);
        }
        else if (props.IsLeftButtonPressed
            && (e.Source as Visual)?.FindAncestorOfType<Button>(true) == null)
        {
            // Anything but a button on the tab can start a drag.
            pressedTab = tab;
            pressedTabAt = e.GetPosition(this);
            movingTab = false;
        }
    }

    private void OnTabPointerMoved(object? sender, PointerEventArgs e)
    {
        if (pressedTab is not { } tab || model is not { } m) return;

        var point = e.GetPosition(this);
        // Only horizontal movement counts. Less than 5 pixels from the press is still a click.
        if (!movingTab && Math.Abs(point.X - pressedTabAt.X) < 5) return;

        if (!movingTab)
        {
            movingTab = true;
            // The dragging class is added once, when the move first passes the threshold.
            HeaderOf(tab)?.Classes.Add("dragging");
        }

        if (TabAt(point) is { } over && over != tab)
        {
            // The dragged tab takes the hovered tab's index, so it swaps past tabs one by one as
            // the pointer crosses them.
            m.MoveTab(tab, m.Tabs.IndexOf(over), false);
            // The moved tab lands in a new container; give it the style back.
            Dispatcher.UIThread.Post(() => HeaderOf(tab)?.Classes.Add("dragging"), DispatcherPriority.Loaded);
        }
    }

    private void OnTabPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Drag state is cleared before any early return, so every release ends the drag even if
        // the model is gone.
        var tab = pressedTab;
        var wasMoving = movingTab;
        pressedTab = null;
        movingTab = false;
        if (tab is not { } t || model is not { } m) return;

        // The class is stripped from every realized header, since the dragged tab may have changed
        // containers during the move.
        foreach (var header in DocumentTabList.GetRealizedContainers().SelectMany(c => c.GetSelfAndVisualDescendants().OfType<DocumentTabHeader>()))
            header.Classes.Remove("dragging");
        // The new order is saved once, when the drag ends, instead of on every move.
        if (wasMoving) m.SaveSession();
        // Every press selects, drag or not.
        _ = m.ActivateTabAsync(t);
    }

    private void OnTabCloseClick(object? sender, RoutedEventArgs e)
    {
        if (model is not { } m) return;
        // Only the close button itself — clicking anywhere else on a tab selects it, since
        // the whole header is the hit target rather than just its title.
        if (e.Source is not Button { Name: "CloseTabButton" } close) return;
        // The tab comes from the button's DataContext, since the click is routed to the list
        // rather than to the tab.
        if (close.DataContext is not DocumentTab tab) return;
        e.Handled = true;
        _ = m.CloseTabAsync(tab);
    }
}
