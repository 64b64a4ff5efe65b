/*
 * Code-behind for the fragment library panel: it turns pointer, keyboard, text and context-menu
 * events into actions on fragment rows and section headings, which it finds by walking the visual
 * tree by style class and data context. It follows the ToolboxViewModel reached through a
 * MainViewModel data context, and moves its subscriptions whenever that context changes. Keyboard
 * moves treat the visible headings and fragments as one flat list, in the manner of a TreeView.
 * Section rebuilds are bracketed by SectionsChanging and SectionsChanged, and an anchor row
 * captured between them keeps the scroll position steady.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class ToolboxPanel : UserControl
{
    public ToolboxPanel()
    {
        InitializeComponent();
        // Direct and Bubble let events raised on any row reach this panel's handlers.
        AddHandler(DoubleTappedEvent, OnDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(TextInputEvent, OnTextInput, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(ContextRequestedEvent, OnContextRequested, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // handledEventsToo lets hovering still request previews when a child control has already
        // handled the pointer move.
        AddHandler(PointerMovedEvent, OnPointerMovedOver, RoutingStrategies.Bubble, handledEventsToo: true);
        // Tunnel routing runs this handler before the text box itself sees the key, so Escape and
        // Down can be taken here.
        ToolboxSearch.AddHandler(KeyDownEvent, OnSearchKeyDown, RoutingStrategies.Tunnel);

        ToolboxHeader.PointerPressed += OnHeaderPressed;
        ToolboxHeader.PointerMoved += OnHeaderMoved;
        ToolboxHeader.PointerReleased += OnHeaderReleased;
    }

    private ToolboxViewModel? toolbox;

    private (Point, double, double)? moveStart;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // The old view model is detached first, so a replaced toolbox no longer calls back into
        // this panel and a reused one is never subscribed twice.
        if (toolbox is not null)
        {
            toolbox.RevealRequested -= OnRevealRequested;
            toolbox.SectionsChanging -= OnSectionsChanging;
            toolbox.SectionsChanged -= OnSectionsChanged;
        }

        // Any data context other than a MainViewModel leaves toolbox null and no subscriptions.
        toolbox = (DataContext as MainViewModel)?.Toolbox;

        if (toolbox is not null)
        {
            toolbox.RevealRequested += OnRevealRequested;
            toolbox.SectionsChanging += OnSectionsChanging;
            toolbox.SectionsChanged += OnSectionsChanged;
        }
    }

    /// <summary>
    /// Returns null for sources that are not visuals and for anything on a favourite star, so
    /// hovering or double-tapping the star never counts as acting on the row; otherwise it starts
    /// at the nearest Border, inclusive, and climbs to the fragment row's border.
    /// </summary>
    public static ToolboxItem ItemOf(object source)
    {
        if (source is not Visual visual || IsOnStar(visual))
        {
            return null;
        }

        return visual.FindAncestorOfType<Border>(true) is { } border
            ? ItemBorder(border)?.DataContext as ToolboxItem
            : null;
    }

    /// <summary>Whether the element sits on a row's favourite star.</summary>
    private static bool IsOnStar(Visual visual)
        => visual.FindAncestorOfType<Button>(true) is { } button && button.Classes.Contains("favouriteStar");

    /// <summary>The fragment row's border that holds the given border.</summary>
    private static Border ItemBorder(Border border)
    {
        // The walk starts at the given border itself and takes the first enclosing Border with the
        // toolboxItem class and a ToolboxItem context, or gives null.
        for (Visual? visual = border; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is Border { DataContext: ToolboxItem } candidate && candidate.Classes.Contains("toolboxItem"))
            {
                return candidate;
            }
        }

        return null;
    }

    public void Reveal(ToolboxCategory category)
    {
        // Only realised section buttons are searched, so a category with no button in the tree is
        // silently ignored.
        var section = SectionList.GetVisualDescendants().OfType<Button>().FirstOrDefault(
            b => b.Classes.Contains("toolboxSection") && b.DataContext is ToolboxSection { Category: { } c } && c == category);
        if (section is null)
        {
            return;
        }

        section.BringIntoView();
    }

    private MainViewModel? Model => DataContext as MainViewModel;

    /// <summary>
    /// Posting at Loaded priority lets layout after the change produce the section buttons before
    /// Reveal looks for them.
    /// </summary>
    private void OnRevealRequested(object? sender, ToolboxCategory category)
        => Dispatcher.UIThread.Post(() => Reveal(category), DispatcherPriority.Loaded);

    private (Control Row, double OffsetY)? scrollAnchor;

    /// <summary>
    /// Remembers the first row still in view and its offset, so that the scroll position can be
    /// kept steady once the sections have changed.
    /// </summary>
    private void OnSectionsChanging(object? sender, bool searchChanged)
    {
        scrollAnchor = null;
        // A search change is answered by scrolling to the top instead, and a hidden panel has no
        // layout worth anchoring to.
        if (searchChanged || !IsEffectivelyVisible)
        {
            return;
        }

        foreach (var row in Rows())
        {
            // The anchor is the first row whose bottom edge lies below the scroller's top: a row
            // at y = -30 with height 40 ends at 10, so it is kept with offset -30.
            var position = row.TranslatePoint(default, ToolboxScroller);
            if (position is { Y: var y } && y + row.Bounds.Height > 0)
            {
                scrollAnchor = (row, y);
                return;
            }
        }
    }

    private void OnSectionsChanged(object? sender, bool searchChanged)
    {
        if (searchChanged)
        {
            ToolboxScroller.Offset = ToolboxScroller.Offset.WithY(0);
            return;
        }

        // Nothing is adjusted unless SectionsChanging captured an anchor.
        if (scrollAnchor is not var (row, offsetY))
        {
            return;
        }
        // Cleared at once so each anchor is applied a single time.
        scrollAnchor = null;

        // Forcing layout makes the anchor's position reflect the changed sections before it is
        // measured.
        ToolboxScroller.UpdateLayout();
        // A row that has left the tree cannot serve as an anchor, so the offset stays as it is.
        if (row.GetVisualRoot() is null || row.TranslatePoint(default, ToolboxScroller) is not { Y: var y })
        {
            return;
        }

        // An anchor captured at -30 and now found at 70 gives a shift of 100; adding that to the
        // offset puts the row back at -30. Shifts under half a pixel are ignored, and the offset
        // is clamped at zero.
        var shift = y - offsetY;
        if (Math.Abs(shift) < 0.5)
        {
            return;
        }

        ToolboxScroller.Offset = ToolboxScroller.Offset.WithY(
            Math.Max(0, ToolboxScroller.Offset.Y + shift));
    }

    private void OnThumbnailAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Only building-block rows that have no preview yet ask for one.
        if (sender is not Control { DataContext: ToolboxItem { IsBlock: true, HasPreview: false } item })
        {
            return;
        }

        // The preview is requested after a short delay, and only if the row is still attached.
        DispatcherTimer.RunOnce(() =>
        {
            // The data context is read again when the timer fires, so the request goes to the item
            // bound then, and only while the row is attached and the panel visible; the wait is
            // 900 ms in a browser and 400 ms elsewhere.
            if (sender is Control { DataContext: ToolboxItem target } thumbnail && thumbnail.GetVisualRoot() is not null && IsEffectivelyVisible)
            {
                target.RequestPreview();
            }
        }, OperatingSystem.IsBrowser() ? TimeSpan.FromMilliseconds(900) : TimeSpan.FromMilliseconds(400));
    }

    private void OnPointerMovedOver(object? sender, PointerEventArgs e)
    {
        // Every pointer move over a fragment row asks for that row's preview.
        if (ItemOf(e.Source) is { } item)
        {
            item.RequestPreview();
        }
    }

    private void OnStarClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: ToolboxItem item } && Model is { } model)
        {
            model.Toolbox.ToggleFavourite(item);
            // Marking the click handled keeps it from acting on the row beneath the star.
            e.Handled = true;
        }
    }

    private void OnClearSearch(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            model.Toolbox.SearchText = string.Empty;
            // Focus goes back to the search box so typing can continue after the clear.
            ToolboxSearch.Focus(NavigationMethod.Tab);
        }
    }

    /// <summary>Escape empties the search box; Down moves to the first row.</summary>
    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape is taken only when there is text to clear; on an empty box it passes on.
        if (e.Key == Key.Escape && Model?.Toolbox is { SearchText: { Length: > 0 } })
        {
            Model.Toolbox.SearchText = string.Empty;
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Down && e.KeyModifiers == KeyModifiers.None)
        {
            // With no visible rows, Down is left unhandled.
            if (Rows().FirstOrDefault() is { } first)
            {
                MoveFocus(first);
                e.Handled = true;
            }
        }
    }

    private void OnTextInput(object? sender, TextInputEventArgs e)
    {
        // A slash typed outside a text box summons the search.
        if (e.Text != "/")
        {
            return;
        }

        // A slash typed in any text box, the search box included, stays as ordinary text.
        if (e.Source is not Visual source || source.FindAncestorOfType<TextBox>(true) is not null)
        {
            return;
        }

        FocusSearch();
        e.Handled = true;
    }

    public void FocusSearch()
    {
        ToolboxSearch.Focus(NavigationMethod.Tab);
        // Selecting the whole query lets the next keystrokes replace it.
        ToolboxSearch.SelectAll();
    }

    /// <summary>Adds or runs the fragment under the click.</summary>
    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (ItemOf(e.Source) is not { } item || Model is not { } model)
        {
            return;
        }

        // Marked handled before the command runs, so enclosing controls do not react to the same
        // double tap.
        e.Handled = true;
        model.InsertItemCommand.Execute(item);
    }

    /// <summary>
    /// The keyboard model of a tree view: the arrows move, Space and Enter act.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (Model is not { } model || e.Handled)
        {
            return;
        }

        // Ctrl+F (Cmd+F) summons the search box from any row.
        if ((e.KeyModifiers == KeyModifiers.Control || e.KeyModifiers == KeyModifiers.Meta) && e.Key == Key.F)
        {
            FocusSearch();
            e.Handled = true;
            return;
        }

        // Other modified keystrokes are not handled here.
        if (e.KeyModifiers != KeyModifiers.None || e.Source is not Visual source
            || RowOf(source) is not { } row)
        {
            return;
        }

        if (row is Button { DataContext: ToolboxSection section })
        {
            HandleHeadingKey(e, row, section);
            return;
        }

        if (row.DataContext is not ToolboxItem item)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Enter:
            case Key.Space:
                e.Handled = true;
                model.InsertItemCommand.Execute(item);
                break;
            case Key.Left:
                // Left is consumed even when no heading is found, so it never leaves the list.
                if (HeadingOf(row) is { } heading)
                {
                    MoveFocus(heading);
                }

                e.Handled = true;
                break;
            // No children of their own, like a leaf of a TreeView: none to unfold.
            case Key.Right:
                e.Handled = true;
                break;
            default:
                MoveInList(e, row);
                break;
        }
    }

    /// <summary>
    /// A heading has children of its own, as a category has in a TreeView: collapsed, Right
    /// unfolds and keeps the focus on the heading; expanded, it leaves to the first fragment
    /// instead; and Left the other way round.
    /// </summary>
    private void HandleHeadingKey(KeyEventArgs e, Control heading, ToolboxSection section)
    {
        switch (e.Key)
        {
            case Key.Enter:
            case Key.Space:
                section.SetExpanded(!section.IsExpanded);
                e.Handled = true;
                break;
            case Key.Left:
                // While searching, or when closed, Left moves to the row above instead of
                // collapsing.
                if (section.IsOpen && !section.IsSearching)
                {
                    section.SetExpanded(false);
                }
                else
                {
                    MoveBy(heading, -1);
                }

                e.Handled = true;
                break;
            case Key.Right:
                // Right on a closed heading opens it and keeps the focus there; on an open one it
                // steps to the next row, the first fragment.
                if (!section.IsOpen)
                {
                    section.SetExpanded(true);
                }
                else
                {
                    MoveBy(heading, 1);
                }

                e.Handled = true;
                break;
            default:
                MoveInList(e, heading);
                break;
        }
    }

    /// <summary>Up and down, with Home and End for the two ends of the gallery.</summary>
    private void MoveInList(KeyEventArgs e, Control current)
    {
        var rows = Rows();
        // int.MinValue marks keys this list does not handle; they return unhandled. If current is
        // not in the list, IndexOf gives -1, so Down lands on row 0.
        var target = e.Key switch
        {
            Key.Up => rows.IndexOf(current) - 1,
            Key.Down => rows.IndexOf(current) + 1,
            Key.Home => 0,
            Key.End => rows.Count - 1,
            _ => int.MinValue,
        };
        if (target == int.MinValue)
        {
            return;
        }

        // From row 0, Up gives -1 and goes to the search box; Down past the last row, or End on an
        // empty list, moves nothing but is still consumed.
        if (target >= 0 && target < rows.Count)
        {
            MoveFocus(rows[target]);
        }
        else if (target < 0 && e.Key == Key.Up)
        {
            // The search box sits above the first section of the library.
            ToolboxSearch.Focus(NavigationMethod.Directional);
        }

        e.Handled = true;
    }

    /// <summary>To the row before or after the current one.</summary>
    private void MoveBy(Control current, int step)
    {
        var rows = Rows();
        var target = rows.IndexOf(current) + step;
        // A step outside the list, before the first or after the last row, is ignored.
        if (target >= 0 && target < rows.Count)
        {
            MoveFocus(rows[target]);
        }
    }

    private void MoveFocus(Control row)
    {
        // Focus comes first and scrolling second, so the newly focused row is brought fully into
        // view.
        row.Focus(NavigationMethod.Directional);
        row.BringIntoView();

        // So that tabbing into the list comes back to this row.
        KeyboardNavigation.SetTabOnceActiveElement(ToolboxEntries, row);
    }

    /// <summary>The entry row — a fragment's or a heading's — under an element.</summary>
    private static Control RowOf(Visual source)
    {
        for (Visual? visual = source; visual is not null; visual = visual.GetVisualParent())
        {
            // From the source outward, the first enclosing fragment border or heading button wins,
            // so nested elements resolve to their own row.
            Control? result = visual switch
            {
                Border { DataContext: ToolboxItem } border when border.Classes.Contains("toolboxItem") => border,
                Button { DataContext: ToolboxSection } button when button.Classes.Contains("toolboxSection") => button,
                _ => null,
            };
            if (result is not null)
            {
                return result;
            }
        }

        return null;
    }

    /// <summary>The heading a fragment row stands under — its entry's RevealPanel's neighbour.</summary>
    private static Button HeadingOf(Control entry)
    {
        // A fragment's RevealPanel sits inside a StackPanel that also holds the heading button;
        // with no such panel or button the result is null.
        var panel = entry.FindAncestorOfType<RevealPanel>();
        return panel?.GetVisualParent() is StackPanel { } host
            ? host.Children.OfType<Button>().FirstOrDefault(b => b.Classes.Contains("toolboxSection"))
            : null;
    }

    /// <summary>
    /// The visible rows, in order: the headings and, while a heading is expanded, the
    /// fragments under it.
    /// </summary>
    private List<Control> Rows()
        => ToolboxEntries.GetVisualDescendants().OfType<Control>()
            .Where(c => c.IsEffectivelyVisible && (c is Border { } border && border.Classes.Contains("toolboxItem")
                                             && border.DataContext is ToolboxItem
                || c is Button { } button && button.Classes.Contains("toolboxSection")
                                          && button.DataContext is ToolboxSection))
            .ToList();

    private void OnContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // The right-clicked element is resolved to its fragment row; headings and empty space get
        // no menu here.
        if (e.Source is Visual source && source.FindAncestorOfType<Border>(true) is { } fragment
            && ItemBorder(fragment) is { } item
            && item.DataContext is ToolboxItem fragmentItem
            && Model is { } model)
        {
            // The menu is rebuilt on each request so its labels follow the item's current action,
            // favourite and enabled state.
            var menu = new List<object>
            {
                new MenuItem { Header = fragmentItem.IsAction ? "Run" : "Insert at the selection", Command = model.InsertItemCommand, CommandParameter = fragmentItem, IsEnabled = fragmentItem.IsEnabled },
                new MenuItem { Header = fragmentItem.IsFavourite ? "Remove from favourites" : "Add to favourites", Command = model.Toolbox.ToggleFavouriteCommand, CommandParameter = fragmentItem },
            };

            // Only user-made blocks offer deletion, set apart by a separator.
            if (fragmentItem.IsUserBlock)
            {
                menu.Add(new Separator());
                menu.Add(new MenuItem { Header = "Delete this building block", Command = model.DeleteUserBlockCommand, CommandParameter = fragmentItem });
            }

            // The menu is attached to the row's border and opened there, so it is placed against
            // the clicked row.
            item.ContextMenu = new ContextMenu { ItemsSource = menu };
            item.ContextMenu.Open(item);
            e.Handled = true;
        }
    }
}
