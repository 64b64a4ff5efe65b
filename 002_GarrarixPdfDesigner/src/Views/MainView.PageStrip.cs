/*
 * Builds the menus of the pages panel and handles its keys, its context menu and dragging pages or
 * sections along the page list. The menu builders return fresh lists of entries bound to
 * MainViewModel commands, and the key and button handlers run those same commands. A drag starts
 * from a press that records the page or the section header under the pointer. Each move past a
 * small threshold asks the view model where a drop would land and whether it is allowed, shows the
 * result, and scrolls near the list's edges on a timer. On release the recorded drop is handed to
 * the view model, and focus goes back to the current page. The press, drag and drop fields are
 * shared by these handlers and set in that order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class MainView : UserControl
{
    // ---- The pages panel's keys and its context menu -----------------------

    /// <summary>The menu the menu button on a section's header opens; its entries are the ones the
    /// header's context menu shows too.</summary>
    internal MenuFlyout? SectionHeaderMenu { get; private set; }

    /// <summary>The section submenu of a page's context menu: the ways to add a section, then the
    /// commands for the section the page belongs to.</summary>
    internal static MenuItem SectionMenu(MainViewModel m)
    {
        // The underscores in headers mark access keys, the same way as in the entries below.
        var menu = new MenuItem { Header = "_Section", Icon = IconOf("IconSectionBreak") };
        // The collection expression spreads the entries of SectionAddItems first, so the ways to
        // add a section come before the commands for the page's own section.
        List<object> items =
        [
            .. SectionAddItems(m),
            new Separator(),
            Entry("D_uplicate the section", m.DuplicateSectionCommand, null, "IconDuplicate", null,
                "Copies the section break, the content and the master page of this section."),
            Entry("Move the section _up", m.MoveSectionEarlierCommand, "Alt+Shift+Up", "IconMoveUp", null, MoveSectionUpTip),
            Entry("Move the section do_wn", m.MoveSectionLaterCommand, "Alt+Shift+Down", "IconMoveDown", null, MoveSectionDownTip),
            Entry("_Join with the previous section", m.JoinSectionCommand, null, null, null,
                "The section break becomes a plain page break: the pages take the master page of the section before."),
            Entry("_Own header and footer", m.OwnSectionMasterCommand, null, "IconMasterPage", null,
                "Gives this section a copy of the master page it shares, so its header and footer can change on their own."),
            new Separator(),
            Entry("_Delete the section", m.DeleteSectionCommand, null, "IconDelete", null,
                "Deletes the section break and the content of this section. Undo brings it back."),
        ];
        // Every call builds new entries, so the submenu is bound to the model passed in at that
        // moment.
        menu.ItemsSource = items;
        return menu;
    }

    /// <summary>
    /// Both entries use one command and differ only in the fifth argument, "header" or "footer".
    /// </summary>
    internal static List<object> RemoveAreaItems(MainViewModel m) =>
    [
        Entry("Remove the _header", m.RemovePageMasterAreaCommand, null, "IconBlockHeader", "header",
            "Removes the header of the master page of this page, on every page. Undo brings it back."),
        Entry("Remove the _footer", m.RemovePageMasterAreaCommand, null, "IconBlockFooter", "footer",
            "Removes the footer of the master page of this page, on every page. Undo brings it back."),
    ];

    /// <summary>
    /// One entry per element of PageBreakKinds, in that order: Item1 is the kind's key, and Item3
    /// goes into the last argument, where other entries pass their tip text.
    /// </summary>
    internal static List<object> PageBreakItems(MainViewModel m) =>
        MainViewModel.PageBreakKinds.Select(kind =>
        {
            // Any key other than "next", "blank" or "right" gets the left-hand label.
            string header = kind.Item1 switch
            {
                "next" => "_Next page",
                "blank" => "_Blank page",
                "right" => "Next _right-hand page",
                _ => "Next _left-hand page",
            };
            // Only "next" shows Ctrl+Enter and only "blank" gets its own icon. The cast to object
            // lets the list match the other builders, which mix entries with separators.
            return (object)Entry(header, m.InsertPageBreakCommand,
                kind.Item1 == "next" ? "Ctrl+Enter" : null,
                kind.Item1 == "blank" ? "IconBlankPage" : "IconPageBreak",
                kind.Item1, kind.Item3);
        }).ToList();

    /// <summary>
    /// The three entries share InsertSectionBreakCommand and differ only in the fifth argument:
    /// "same", "landscape" or "portrait".
    /// </summary>
    internal static List<object> SectionBreakItems(MainViewModel m) =>
    [
        Entry("_Next page", m.InsertSectionBreakCommand, null, "IconSectionBreak", "same",
            "A new page with the same setup, which can then be changed on its own."),
        Entry("Next page, _landscape", m.InsertSectionBreakCommand, null, "IconLandscape", "landscape",
            "The pages after the break are landscape."),
        Entry("Next page, _portrait", m.InsertSectionBreakCommand, null, "IconPortrait", "portrait",
            "The pages after the break are portrait."),
    ];

    /// <summary>
    /// A new context menu with a new set of entries on every call.
    /// </summary>
    internal static ContextMenu BuildPageMenu(MainViewModel m) => new() { ItemsSource = PageMenuItems(m) };

    /// <summary>The entries of a page's context menu. The shortcuts shown beside them are the ones
    /// the pages panel handles in <see cref="OnPageStripKeyDown"/>.</summary>
    internal static List<object> PageMenuItems(MainViewModel m) =>
    [
        Entry("_Add a page to this section", m.AddPageCommand, "Insert", "IconAddPage", null,
            "An empty page at the end of this section, with its master page."),
        Entry("Add a page at the _end", m.AddPageAtEndCommand, null, null, null, null),
        Entry("D_uplicate the page", m.DuplicatePageCommand, null, "IconDuplicate", null, null),
        Entry("_Delete the page", m.DeletePageCommand, "Delete", "IconDelete", null, null),
        new Separator(),
        Entry("Move the page _up", m.MovePageEarlierCommand, "Alt+Up", "IconMoveUp", null, MovePageUpTip),
        Entry("Move the page do_wn", m.MovePageLaterCommand, "Alt+Down", "IconMoveDown", null, MovePageDownTip),
        new Separator(),
        SectionMenu(m),
        Entry("Page _setup…", m.OpenPageSetupDialogCommand, null, "IconPageSetup", null, null),
    ];

    /// <summary>The entries of a section header's menu, from its menu button and its context menu alike.</summary>
    internal static List<object> SectionHeaderItems(MainViewModel m) =>
    [
        Entry("Move the section _up", m.MoveSectionEarlierCommand, "Alt+Shift+Up", "IconMoveUp", null, MoveSectionUpTip),
        Entry("Move the section do_wn", m.MoveSectionLaterCommand, "Alt+Shift+Down", "IconMoveDown", null, MoveSectionDownTip),
        new Separator(),
        Entry("A section _before this one", m.AddSectionBeforeCommand, null, "IconSectionBreak", null,
            "A new section before this section, with the same page setup."),
        Entry("A section a_fter this one", m.AddSectionAfterCommand, "Alt+Insert", "IconSectionBreak", null,
            "A new section after this section, with a copy of its master page."),
        Entry("_Add a page to this section", m.AddPageCommand, "Insert", "IconAddPage", null,
            "An empty page at the end of this section; after a page of its own, a new page after it."),
        Entry("D_uplicate the section", m.DuplicateSectionCommand, null, "IconDuplicate", null,
            "Copies the section break, the content and the master page of this section."),
        Entry("Page _setup…", m.OpenPageSetupDialogCommand, null, "IconPageSetup", null, null),
        new Separator(),
        Entry("_Join with the previous section", m.JoinSectionCommand, null, null, null,
            "The section break becomes a plain page break: the pages take the master page of the section before."),
        Entry("_Own header and footer", m.OwnSectionMasterCommand, null, "IconMasterPage", null,
            "Gives this section a copy of the master page it shares, so its header and footer can change on their own."),
        Entry("D_elete the section", m.DeleteSectionCommand, null, "IconDelete", null,
            "Deletes the section break and the content of this section. Undo brings it back."),
    ];

    /// <summary>
    /// The checks run in order: Escape during a drag, then the menu keys, then Insert, then the
    /// move and delete table. A key counts as handled only when something is done with it.
    /// </summary>
    private void OnPageStripKeyDown(object? sender, KeyEventArgs e)
    {
        // With no view model no key is handled, and the list keeps its default keys.
        if (model is not { } m)
        {
            return;
        }
        // Escape only counts while a drag is on; otherwise it falls through to the table, finds
        // nothing and stays unhandled.
        if (e.Key == Key.Escape && pageDragging)
        {
            e.Handled = true;
            EndPageDrag();
            m.ShowPageDragHint("The move is cancelled.");
            return;
        }
        // Shift+F10 and the Menu key are the usual keyboard ways to open a context menu. The key
        // is marked handled even when the menu cannot open.
        if ((e.Key == Key.F10 && e.KeyModifiers == KeyModifiers.Shift) || e.Key == Key.Apps)
        {
            e.Handled = true;
            OpenPageMenuAtCurrent();
            return;
        }
        // Plain Insert adds a page and Alt+Insert adds a section after. The method returns even
        // when the command cannot run, which leaves the key unhandled. Ctrl+Insert and other
        // combinations reach the table and match nothing.
        if (e.Key == Key.Insert && e.KeyModifiers is KeyModifiers.None or KeyModifiers.Alt)
        {
            IAsyncRelayCommand add = e.KeyModifiers == KeyModifiers.Alt ? m.AddSectionAfterCommand : m.AddPageCommand;
            if (add.CanExecute(null))
            {
                e.Handled = true;
                // Started without awaiting, so unlike the table's commands no focus step follows.
                add.Execute(null);
            }
            return;
        }
        // Modifiers must match exactly: Alt+Shift+Up moves the section, but Ctrl+Alt+Up matches
        // nothing.
        IAsyncRelayCommand? command = (e.Key, e.KeyModifiers) switch
        {
            (Key.Up, KeyModifiers.Alt) => m.MovePageEarlierCommand,
            (Key.Down, KeyModifiers.Alt) => m.MovePageLaterCommand,
            (Key.Up, KeyModifiers.Alt | KeyModifiers.Shift) => m.MoveSectionEarlierCommand,
            (Key.Down, KeyModifiers.Alt | KeyModifiers.Shift) => m.MoveSectionLaterCommand,
            (Key.Delete, KeyModifiers.None) => m.DeletePageCommand,
            _ => null,
        };
        // A command that cannot run leaves the key unhandled, so other handlers still see it.
        if (command is not null && command.CanExecute(null))
        {
            e.Handled = true;
            // Not awaited; the focus step runs once the command has finished.
            _ = RunAndKeepFocusAsync(command);
        }
    }

    /// <summary>Opens the page menu below the current page, for the keyboard.</summary>
    private void OpenPageMenuAtCurrent()
    {
        // A page that is scrolled out of the list may have no container, and then no menu opens.
        if (model?.CurrentPageItem is not { } item || pageMenu is null
            || PageStripList.ContainerFromItem(item) is not ListBoxItem container)
        {
            return;
        }
        // The entries are rebuilt on each opening, so they match the current model.
        pageMenu.ItemsSource = PageMenuItems(model);
        pageMenu.PlacementTarget = container;
        // Keyboard opening places the menu under the page; the pointer path resets the target and
        // placement.
        pageMenu.Placement = PlacementMode.BottomEdgeAlignedLeft;
        pageMenu.Open(PageStripList);
    }

    private async Task RunAndKeepFocusAsync(IAsyncRelayCommand command)
    {
        // ConfigureAwait(true) keeps the continuation on the UI thread, where the post below is
        // made.
        await command.ExecuteAsync(null).ConfigureAwait(true);
        // Posted rather than called, so it runs after the dispatcher work already queued, such as
        // rebuilding the list.
        Dispatcher.UIThread.Post(FocusCurrentPage);
    }

    /// <summary>Gives the keyboard focus back to the current page once the list has been rebuilt.</summary>
    private void FocusCurrentPage()
    {
        if (model?.CurrentPageItem is not { } item || !PageStrip.IsVisible)
        {
            return;
        }
        // Scrolling and then forcing a layout pass creates the container before it is looked up.
        PageStripList.ScrollIntoView(item);
        PageStripList.UpdateLayout();
        if (PageStripList.ContainerFromItem(item) is ListBoxItem container)
        {
            // Directional marks the focus as coming from the keyboard.
            container.Focus(NavigationMethod.Directional);
        }
    }

    /// <summary>
    /// The header's buttons are told apart by their style classes; a button with neither class is
    /// left alone.
    /// </summary>
    private void OnPageStripButtonClick(object? sender, RoutedEventArgs e)
    {
        if (model is not { } m || e.Source is not Button button || button.DataContext is not PageStripItem item)
        {
            return;
        }
        // The command receives the button's item, so the page is added to that button's section,
        // not the current page's.
        if (button.Classes.Contains("sectionAddPage"))
        {
            e.Handled = true;
            m.AddPageToSectionOfCommand.Execute(item);
            return;
        }
        if (button.Classes.Contains("sectionMenu"))
        {
            e.Handled = true;
            // The header's item is selected first, since the menu's entries carry no item of their
            // own.
            m.SelectPageCommand.Execute(item);
            // A new flyout on every click, kept in SectionHeaderMenu.
            SectionHeaderMenu = new MenuFlyout
            {
                ItemsSource = SectionHeaderItems(m),
                Placement = PlacementMode.BottomEdgeAlignedRight,
            };
            SectionHeaderMenu.ShowAt(button);
        }
    }

    /// <summary>Fills the context menu with a section header's entries or a page's, for where the
    /// pointer is.</summary>
    private void OnPageStripContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (model is not { } m || pageMenu is null)
        {
            return;
        }
        // Source is null when the event did not come from a visual, and then the menu is treated
        // as a page's.
        var source = e.Source as Visual;
        bool onHeader = IsOnSectionHeader(source);
        // Only a header press changes the current page here; a page keeps whatever selection it
        // has.
        if (onHeader && ItemUnder(source)?.DataContext is PageStripItem item)
        {
            m.SelectPageCommand.Execute(item);
        }
        pageMenu.ItemsSource = onHeader ? SectionHeaderItems(m) : PageMenuItems(m);
        // Clears the target and placement left by a keyboard opening, so the menu appears at the
        // pointer.
        pageMenu.PlacementTarget = null;
        pageMenu.Placement = PlacementMode.Pointer;
    }

    // ---- Dragging a page or a section along the page list -----------------------

    private void OnPageStripPressed(object? sender, PointerPressedEventArgs e)
    {
        // Cleared first, so a press that is not a drag candidate leaves nothing for the move
        // handler.
        pagePressed = null;
        sectionPressed = null;
        if (!e.GetCurrentPoint(PageStripList).Properties.IsLeftButtonPressed || model is null)
        {
            return;
        }
        var source = e.Source as Visual;
        ListBoxItem? container = ItemUnder(source);
        if (container?.DataContext is not PageStripItem item)
        {
            return;
        }
        // A press on a button inside the same item belongs to that button and must not start a
        // drag. The true argument lets the source itself count as the button.
        Button? button = source?.FindAncestorOfType<Button>(true);
        if (button is not null && ItemUnder(button) == container)
        {
            return;
        }
        // A press on a header drags the whole section, recorded by its index; anywhere else on the
        // item drags the page.
        if (IsOnSectionHeader(source))
        {
            sectionPressed = MainViewModel.SectionIndexOf(item);
        }
        else
        {
            pagePressed = item;
        }
        // The start point for the threshold in the move handler.
        pagePressPoint = e.GetPosition(PageStripList);
    }

    private void OnPageStripMoved(object? sender, PointerEventArgs e)
    {
        if ((pagePressed is null && sectionPressed is null) || model is not { } m)
        {
            return;
        }
        Point point = e.GetPosition(PageStripList);
        // The threshold is the sum of both distances: 3 across and 2 down gives 5 and does not
        // start a drag, while 4 across and 3 down gives 7 and does.
        if (!pageDragging && Math.Abs(point.Y - pagePressPoint.Y) + Math.Abs(point.X - pagePressPoint.X) < 6)
        {
            return;
        }
        if (!pageDragging)
        {
            pageDragging = true;
            // Runs once per drag, when the threshold is first passed.
            MarkDragged();
        }
        pageDragPoint = point;
        TrackPageDrag(m, point);
        // Besides scrolling once, this starts the edge timer when needed.
        ScrollNearEdge();
    }

    /// <summary>Works out where the drag would drop at this point, shows it, and names the reason
    /// when the drop is refused.</summary>
    private void TrackPageDrag(MainViewModel m, Point point)
    {
        string? hint = null;
        bool overItem = false;
        if (pagePressed is { } page)
        {
            var (container, after) = DropAt(point);
            // Cleared on each call, so a point over no item leaves no drop from an earlier move.
            pageDrop = null;
            if (container?.DataContext is PageStripItem target)
            {
                overItem = true;
                // PageTargetAt turns the item and half into a target. Only a target that
                // CanDropPage accepts is kept, and the refusal text is asked for only when it is
                // not.
                PageDropTarget drop = m.PageTargetAt(target, after);
                pageDrop = m.CanDropPage(page, drop) ? drop : null;
                hint = pageDrop is null ? m.PageDropRefusal(page, drop) : null;
            }
            ShowPageDrop(pageDrop);
        }
        else if (sectionPressed is { } section)
        {
            sectionDrop = null;
            if (SectionBeforeAt(point) is { } before)
            {
                overItem = true;
                // Same pattern for a section: a before-index that CanMoveSectionTo refuses is
                // dropped and its reason fetched.
                sectionDrop = m.CanMoveSectionTo(section, before) ? before : null;
                hint = sectionDrop is null ? m.SectionDropRefusal(section, before) : null;
            }
            ShowSectionDrop(sectionDrop);
        }
        // Refused only when over an item with no accepted drop. Off every item the list keeps the
        // dragOver look, and the two classes are never set together.
        bool refused = overItem && pageDrop is null && sectionDrop is null;
        PageStripList.Classes.Set("dragOver", !refused);
        PageStripList.Classes.Set("noDrop", refused);
        // A hint is sent only on refusal; nothing is sent here when a drop is accepted.
        if (hint is not null)
        {
            m.ShowPageDragHint(hint);
        }
    }

    /// <summary>Scrolls the list while a drag stays near its top or bottom edge, faster the closer
    /// it comes, and keeps doing so on a timer until it leaves the edge or the list can go no further.</summary>
    private void ScrollNearEdge()
    {
        if (!pageDragging || model is not { } m
            || PageStripList.FindDescendantOfType<ScrollViewer>() is not { } scroller)
        {
            StopPageDragScroll();
            return;
        }
        double height = PageStripList.Bounds.Height;
        double y = pageDragPoint.Y;
        // Pull runs from -1 at the top edge to 1 at the bottom edge and is 0 between the bands. A
        // point a quarter of the band's width below the top gives -0.75. Points outside the list
        // go past ±1 and are clamped below.
        double pull = y < PageDragScrollEdge
            ? -(PageDragScrollEdge - y) / PageDragScrollEdge
            : y > height - PageDragScrollEdge
                ? (y - (height - PageDragScrollEdge)) / PageDragScrollEdge
                : 0;
        // Negative when the content fits, so Math.Max keeps the clamp's upper bound at least 0,
        // below which Math.Clamp would throw.
        double maximum = scroller.Extent.Height - scroller.Viewport.Height;
        double offset = Math.Clamp(scroller.Offset.Y + Math.Clamp(pull, -1, 1) * PageDragScrollStep, 0, Math.Max(0, maximum));
        // Stops when the point leaves the bands or the offset would move less than half a pixel,
        // that is, at the scroll limit.
        if (pull == 0 || Math.Abs(offset - scroller.Offset.Y) < 0.5)
        {
            StopPageDragScroll();
            return;
        }
        scroller.Offset = new Vector(scroller.Offset.X, offset);
        // The pointer stays put while the items move under it, so the layout is forced and the
        // drop is worked out again.
        PageStripList.UpdateLayout();
        TrackPageDrag(m, pageDragPoint);
        // The timer is created once per scroll run; each tick calls this method again, which stops
        // it once scrolling no longer applies.
        if (pageDragScroll is null)
        {
            pageDragScroll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            pageDragScroll.Tick += (_, _) => ScrollNearEdge();
            pageDragScroll.Start();
        }
    }

    private void StopPageDragScroll()
    {
        pageDragScroll?.Stop();
        pageDragScroll = null;
    }

    private void OnPageStripReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Read before EndPageDrag, so these are the values of the drag that just ended.
        PageStripItem? page = pagePressed;
        int? section = sectionPressed;
        bool dragged = pageDragging;
        PageDropTarget? drop = pageDrop;
        int? sectionTarget = sectionDrop;
        EndPageDrag();
        // A press without a drag is a plain click and is left unhandled for the list.
        if (!dragged || model is not { } m)
        {
            return;
        }
        e.Handled = true;
        // An accepted drop from the last move is used as it is, followed by the focus step.
        if (page is not null && drop is not null)
        {
            _ = MoveAndKeepFocusAsync(m.MovePageToAsync(page, drop));
            return;
        }
        if (section is { } moved && sectionTarget is { } target)
        {
            _ = MoveAndKeepFocusAsync(m.MoveSectionToAsync(moved, target));
            return;
        }
        // With no accepted drop recorded, the target is worked out again at the release point and
        // handed straight to the view model's move, with no focus step.
        Point point = e.GetPosition(PageStripList);
        if (page is not null)
        {
            var (container, after) = DropAt(point);
            if (container?.DataContext is PageStripItem under)
            {
                _ = m.MovePageToAsync(page, m.PageTargetAt(under, after));
                return;
            }
        }
        if (section is { } movedSection && SectionBeforeAt(point) is { } before)
        {
            _ = m.MoveSectionToAsync(movedSection, before);
        }
    }

    private async Task MoveAndKeepFocusAsync(Task move)
    {
        await move.ConfigureAwait(true);
        Dispatcher.UIThread.Post(FocusCurrentPage);
    }

    /// <summary>The list item under a point and whether the point is in its lower half; below the
    /// last item counts as after the last item.</summary>
    private (ListBoxItem? Item, bool After) DropAt(Point point)
    {
        // InputHitTest finds the visual under the point, and ItemUnder goes up from there to its
        // list item.
        ListBoxItem? item = ItemUnder(PageStripList.InputHitTest(point) as Visual);
        if (item is null)
        {
            // Below the last item counts as after it, but only if its container exists. With an
            // empty list, index -1 gives no container and the result is (null, false).
            if (PageStripList.ContainerFromIndex(PageStripList.ItemCount - 1) is ListBoxItem last
                && last.TranslatePoint(new Point(0, last.Bounds.Height), PageStripList) is { } bottom
                && point.Y >= bottom.Y)
            {
                return (last, true);
            }
            return (null, false);
        }
        // For an item 80 high whose top is at 200, middle is 280, so a point at 281 is after the
        // item and one at 280 is before it.
        double middle = item.TranslatePoint(new Point(0, item.Bounds.Height / 2), PageStripList)?.Y ?? 0;
        return (item, point.Y > middle);
    }

    /// <summary>The index of the section a dragged section would be put before: the section under
    /// the point, or the one after it when the point is in its lower half.</summary>
    private int? SectionBeforeAt(Point point)
    {
        if (model is not { } m || DropAt(point).Item?.DataContext is not PageStripItem item)
        {
            return null;
        }
        // Every page of the section is gathered so the whole section, not just the item under the
        // point, is split in half.
        int section = MainViewModel.SectionIndexOf(item);
        List<PageStripItem> pages = m.PageItems.Where(p => MainViewModel.SectionIndexOf(p) == section).ToList();
        // When the section's first or last page has no container, for example when scrolled out of
        // view, the answer is the section itself.
        if (PageStripList.ContainerFromItem(pages[0]) is not ListBoxItem first
            || PageStripList.ContainerFromItem(pages[^1]) is not ListBoxItem last)
        {
            return section;
        }
        double top = first.TranslatePoint(default, PageStripList)?.Y ?? 0;
        double bottom = last.TranslatePoint(new Point(0, last.Bounds.Height), PageStripList)?.Y ?? top;
        // A section spanning 100 to 500 has its middle at 300, so a point at 350 gives section + 1
        // and one at 250 gives the section.
        return point.Y > (top + bottom) / 2 ? section + 1 : section;
    }
}
