using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// A right-click in the outline: selects the node under the pointer unless the node
    /// is already selected, so a menu action reaches a multi-selection intact.
    /// </summary>
    private void OnOutlinePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (model is null || !e.GetCurrentPoint(OutlineTree).Properties.IsRightButtonPressed
            || e.Source is not Visual visual)
        {
            return;
        }

        // A right press inside a multi-selection keeps it, so a batch action reaches every
        // selected node.
        if (visual.FindAncestorOfType<TreeViewItem>(true) is { DataContext: OutlineNode node }
            && !model.SelectedPositions.Contains(node.Position))
        {
            model.SelectedOutlineNode = node;
        }
    }

    private void InitializeDrag()
    {
        // handledEventsToo lets the drag see presses, moves and releases that the canvas, tree or
        // toolbox already marked handled.
        AddHandler(PointerPressedEvent, OnDragPressed, RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(PointerMovedEvent, OnDragMoved, RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(PointerReleasedEvent, OnDragReleased, RoutingStrategies.Bubble, handledEventsToo: true);
        // Tunnel so Alt reaches the drag before a focused control can consume the key.
        AddHandler(KeyDownEvent, OnDragAltKey, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(KeyUpEvent, OnDragAltKey, RoutingStrategies.Tunnel, handledEventsToo: true);

        // When the capture is lost after a drag began (Escape, platform steal), no handler
        // here sees the release, so cancel instead of leaving the ghost stuck. The
        // finishing flag covers the one case the other way round: a drag commit clears the
        // capture itself, before the awaits that follow.
        AddHandler(PointerCaptureLostEvent, (_, _) =>
        {
            if (dragging is not null && !finishing)
            {
                CancelDrag();
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Arms a drag on a press: a data field, a toolbox element, an outline node or a canvas
    /// element. The press is not handled, so a tap still selects through the normal click path.
    /// </summary>
    private void OnDragPressed(object? sender, PointerPressedEventArgs e)
    {
        // Every press clears the previous arm, so a press that never moved cannot start a drag
        // later.
        pending = null;
        if (model is not { HasDocument: true } vm
            || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (e.Source is not Visual visual)
        {
            return;
        }

        // A ruler drag, panning or a held space owns the press, as does a press on a ruler.
        if (Canvas.IsRulerDragging || Canvas.IsPanning || Canvas.IsSpaceHeld
            || visual.FindAncestorOfType<RulerView>(true) is not null)
        {
            return;
        }

        var press = e.GetPosition(this);

        // a data-panel field: dragged in as a field placeholder or as its block.
        if (DataEditorView.FieldOf(visual) is { } field)
        {
            var block = vm.FieldBlockItem(field);
            pending = new DragState(
                DragKind.Insert, press, field.Kind == Editing.DataFieldKind.Value ? "{" + field.Path + "}" : block.Title)
            {
                Item = block,
                Names = MainViewModel.NamesOf(block),
                Icon = field.Kind == Editing.DataFieldKind.List ? "IconTable" : "IconField",
            };
            return;
        }

        // a toolbox element: copy-dragged onto the canvas.
        if (ToolboxPanel.ItemOf(visual) is { } item)
        {
            if (!item.CanDrag)
            {
                return;
            }

            pending = new DragState(DragKind.Insert, press, item.Title)
            {
                Item = item,
                Names = MainViewModel.NamesOf(item),
                Icon = ToolboxIcons.KeyOf(item),
            };
            return;
        }

        // an outline node (not expander toggle, not the root): move to before / after / inside.
        if (visual.FindAncestorOfType<TreeViewItem>(true) is { DataContext: OutlineNode node }
            && visual.FindAncestorOfType<TreeView>() == OutlineTree
            && visual.FindAncestorOfType<ToggleButton>(true) is null
            && node.Parent is not null)
        {
            pending = new DragState(DragKind.Move, press, "<" + node.Name + ">")
            {
                Element = node.Position,
                Names = [node.Name],
                Icon = "IconOutline",
            };
            return;
        }

        // a canvas element: grab a grip, the selected frame, or the element and go.
        if (DocumentCanvas.PagePointOf(visual, press, this) is { } hit
            && hit.Item1.DataContext is PageViewModel page)
        {
            // When the hit sits over a list's trailing add button, the button owns the
            // press: the drag must not also start from the same canvas point.
            if (hit.Item1.TableAddButtonAt(new Point(
                    hit.Item3 * hit.Item1.Scale, hit.Item4 * hit.Item1.Scale)) is not null)
            {
                return;
            }

            // A press on a table's column border grips it for resizing, before the
            // element drags: the grip wins inside the few points of the border.
            if (vm.TableColumnsOn(page.Scene.Number) is { } tableColumns
                && tableColumns.BorderAt(hit.Item3, hit.Item4,
                    3 / Math.Max(hit.Item1.Scale, 0.1)) is { } grabbedBorder)
            {
                pending = new DragState(
                    DragKind.ColumnBorder, press, "Column width")
                {
                    Page = page, StartX = hit.Item3, StartY = hit.Item4,
                    Handle = grabbedBorder, Columns = tableColumns,
                };
                return;
            }

            // HandleAt and TableAddButtonAt take view pixels, hence page coordinates times Scale;
            // -1 means no handle is hit.
            var handle = page.Highlights.Count == 0 ? -1
                : hit.Item1.HandleAt(new Point(hit.Item3 * hit.Item1.Scale, hit.Item4 * hit.Item1.Scale));
            // Edges count as inside, so a press exactly on a box border still grabs the element.
            bool onElement = page.Highlights.Any(b =>
                hit.Item3 >= b.X && hit.Item3 <= b.X + b.Width && hit.Item4 >= b.Y && hit.Item4 <= b.Y + b.Height);

            var selected = vm.SelectedOutlineNode;
            if (selected is null || (handle < 0 && !onElement))
            {
                // Empty canvas: marquee-select on release, unless Ctrl, Shift or Meta is held.
                if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Meta)) == 0)
                {
                    pending = new DragState(DragKind.Marquee, press, string.Empty)
                    {
                        Page = page, StartX = hit.Item3, StartY = hit.Item4,
                    };
                }

                return;
            }

            // A multi-selection moves as a unit on a canvas press, whatever handle lies
            // under the pointer: the primary's resize handles would otherwise shrink it.
            if (vm.SelectedPositions.Any(vm.IsLocked))
            {
                return; // a locked element does not move
            }

            // The first box stands in for the selection: a lone click shows the handles
            // and still moves the whole selection.
            var grabbed = page.Highlights[0];
            IReadOnlyList<(SourcePosition Element, PageBox Box)> moving;
            DragKind kind;
            if (vm.HasMultipleSelection)
            {
                var sources = new List<(SourcePosition Element, PageBox Box)>();
                foreach (var element in vm.SelectedPositions)
                {
                    // A member that cannot be placed or has no box on this page cancels the group
                    // drag before it arms.
                    if (!vm.IsMovablePlace(element) || vm.BoxOn(element, page.Scene.Number) is not { } box)
                    {
                        return;
                    }

                    sources.Add((element, box));
                }

                moving = sources;
                grabbed = Union(sources.Select(i => i.Box));
                kind = DragKind.Place;
                // A group never resizes, so any handle under the pointer is ignored.
                handle = -1;
            }
            else
            {
                // Single selection: a handle resizes; otherwise a placeable element moves on the
                // page and anything else reorders in the outline.
                kind = handle >= 0 ? DragKind.Resize
                    : vm.CanDragPlaced(selected.Position) ? DragKind.Place : DragKind.Move;
                moving = [(selected.Position, grabbed)];
            }

            // the outline name ("<image>") or the count for a group
            var label = vm.HasMultipleSelection
                ? vm.SelectionCount.ToString(CultureInfo.InvariantCulture) + " elements"
                : "<" + selected.Name + ">";
            pending = new DragState(kind, press, label)
            {
                Element = selected.Position,
                Names = [selected.Name],
                Icon = "IconOutline",
                Page = page,
                StartBox = grabbed,
                StartHighlights = page.Highlights,
                Moving = moving,
            };

            // A placed drag or a resize snaps to the neighbour boxes: the other elements and,
            // for a single placed element, its snap zones.
            pending.Zones = kind == DragKind.Place && !vm.HasMultipleSelection
                ? vm.SnapZones(selected.Position, page.Scene.Number) : [];
            pending.Neighbours = kind is DragKind.Place or DragKind.Resize
                ? vm.NeighbourBoxes(
                    [.. moving.Select(i => i.Element)], page.Scene.Number)
                    .Concat(pending.Zones.Select(zone => zone.On(page.Scene.Number))).ToList()
                : [];
            pending.StartX = hit.Item3;
            pending.StartY = hit.Item4;
            pending.Handle = handle;
            // Images and SVGs keep their aspect on resize unless Shift frees it.
            pending.KeepsAspect = selected.Name is "image" or "svg";
        }
    }

    /// <summary>
    /// The box the group moves and resizes as one: the union of the members' boxes.
    /// </summary>
    internal static PageBox Union(IEnumerable<PageBox> boxes)
    {
        // At least one box is required: Min on an empty list throws.
        var all = boxes.ToList();
        // Y is the bottom edge. Boxes (0,0,10,10) and (20,5,10,10) give (0,0,30,15), on the first
        // box's page.
        double left = all.Min(b => b.X), bottom = all.Min(b => b.Y);
        double right = all.Max(b => b.X + b.Width), top = all.Max(b => b.Y + b.Height);
        return new PageBox(all[0].PageNumber, left, bottom, right - left, top - bottom);
    }

    /// <summary>
    /// Turns a pending press into a live drag once the pointer has moved a few pixels,
    /// and moves the ghost and the drop target while it is live.
    /// </summary>
    private void OnDragMoved(object? sender, PointerEventArgs e)
    {
        var point = e.GetPosition(this);
        if (dragging is null && pending is null)
        {
            // Hover tracking runs only while no press is armed or live; PointerOnPage becomes null
            // off any page.
            TrackColumnHover(point);
            if (model is not null && model.HasDocument)
            {
                model.PointerOnPage = DocumentCanvas.PagePointOf(
                    this.InputHitTest(point) as Visual, point, this) is { } over
                    ? new PagePoint(over.Item2, over.Item3, over.Item4) : null;
            }
        }
        if (dragging is null && pending is { } armed)
        {
            var distance = new Vector(point.X - armed.Start.X, point.Y - armed.Start.Y);
            // Under 5 pixels on both axes the press stays a click: (4,4) waits, (5,0) starts the
            // drag.
            if (Math.Abs(distance.X) < 5 && Math.Abs(distance.Y) < 5)
            {
                return;
            }

            // Every drag kind takes the capture from here.
            dragging = armed;
            pending = null;
            Canvas.CancelPendingSelect(); // the click that accompanies this press is not a tap
            // Capture keeps moves and the release coming here even when the pointer leaves the
            // element that was pressed.
            e.Pointer.Capture(this);
            DragGhostText.Text = armed.Title;
            if (Avalonia.Application.Current?.TryFindResource(armed.Icon, out var mark) == true
                && mark is Geometry geometry)
            {
                DragGhostIcon.Data = geometry;
            }

            // Resize, marquee and column-border drags show their feedback on the page instead of
            // the ghost.
            DragGhost.IsVisible = armed.Kind is DragKind.Insert or DragKind.Move or DragKind.Place;
        }

        if (dragging is not { } drag || model is null)
        {
            return;
        }

        // Marks a live drag's moves handled so controls below do not also react.
        e.Handled = true;
        // The ghost sits below right of the pointer, not under it.
        Avalonia.Controls.Canvas.SetLeft(DragGhost, point.X + 14);
        Avalonia.Controls.Canvas.SetTop(DragGhost, point.Y + 10);

        // a placed drag may hover a tab first
        if (drag.Kind == DragKind.Place && TrackTabHover(drag, point))
        {
            return;
        }

        if (drag.Kind is DragKind.Resize or DragKind.Place)
        {
            // Shift held: aspect-free while the handle drag goes on
            drag.FreeAspect = (e.KeyModifiers & KeyModifiers.Shift) != 0;
            TrackShape(drag, point);
            return;
        }

        if (drag.Kind == DragKind.Marquee)
        {
            TrackMarquee(drag, point);
            return;
        }

        if (drag.Kind == DragKind.ColumnBorder)
        {
            TrackColumnBorder(drag, point);
            return;
        }

        // Kept for Alt presses that re-read the drop without a pointer move.
        drag.LastPoint = point;

        if (TrackTabHover(drag, point))
        {
            return;
        }

        TrackDrop(drag, point, alt: (e.KeyModifiers & KeyModifiers.Alt) != 0);
    }

    /// <summary>
    /// Alt down or up re-reads the move drop for the last pointer position, so it
    /// switches between a same-name target and a normal geometric one.
    /// </summary>
    private void OnDragAltKey(object? sender, KeyEventArgs e)
    {
        if (dragging is { Kind: DragKind.Move, LastPoint: { } last } && e.Key is Key.LeftAlt or Key.RightAlt)
        {
            // Key down asks for a same-name target, key up returns to the geometric one.
            TrackDrop(dragging, last, alt: e.RoutedEvent == KeyDownEvent);
        }
    }

    /// <summary>
    /// Releases the capture and commits the drag through the brain; a failed drop is
    /// reported to the user.
    /// </summary>
    private async void OnDragReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A release that never became a drag drops the arm, so it stays a plain click.
        pending = null;
        if (dragging is not { } drag || model is null)
        {
            return;
        }

        e.Handled = true;
        // Set before the capture is released on the next line: releasing it raises capture-lost,
        // and without this flag that handler would cancel the drag being committed.
        finishing = true;
        try
        {
            e.Pointer.Capture(null);

            // Alt+release on a move places the element at the page point under the pointer.
            var hit = (e.KeyModifiers & KeyModifiers.Alt) != 0 && drag.Kind == DragKind.Move
                ? DocumentCanvas.PagePointOf(
                    Avalonia.Input.InputExtensions.InputHitTest(this, e.GetPosition(this)) as Visual,
                    e.GetPosition(this), this)
                : null;
            // Any Alt release suppresses the menu, not only an Alt placement.
            if ((e.KeyModifiers & KeyModifiers.Alt) != 0)
            {
                SuppressAltMenu(); // a pressed menu otherwise wins the focus on the next Alt press
            }

            // Without an Alt placement the preview is restored now; an Alt placement restores it
            // after placing.
            if (hit is null)
            {
                RestoreAltPreview(drag);
            }

            // The visuals and the live drag are cleared before any await, so pointer events during
            // the async commit see no drag.
            ClearDragVisuals();
            dragging = null;

            switch (drag.Kind)
            {
                case DragKind.Move when hit is { } dropped:
                {
                    // Alt placement goes first, so a move dropped at a page point ignores any
                    // outline target and refusal.
                    var (dx, dy) = FixedCorner(drag, dropped.Item3, dropped.Item4);
                    await model.PlaceAtAsync(drag.Element, dropped.Item2, dx, dy);
                    RestoreAltPreview(drag);
                    break;
                }
                // A refused target is checked before the insert and move cases below, which would
                // otherwise act on it.
                case DragKind.Move or DragKind.Insert when drag.Target is { Refusal: { } refusal }:
                    // A refused drop places nothing.
                    model.ReportRefusedDrop(refusal);
                    break;
                case DragKind.Insert when drag.OverDropArea && drag.Target is { } directed:
                    await model.DropItemAtAsync(drag.Item, directed);
                    break;
                // With no names the drop goes into the document root.
                case DragKind.Insert when drag.OverDropArea && drag.Names is null: // root drop
                    await model.DropItemAsync(drag.Item, null, DropPlacement.Inside);
                    break;
                case DragKind.Move:
                    if (drag.Target is not { } target)
                    {
                        break;
                    }

                    await model.MoveElementAsync(drag.Element, target.Element, target.Placement);
                    break;
                case DragKind.ColumnBorder
                    when drag.Columns is not null && drag.ColumnWidths is not null:
                    // Only the grabbed border moved in the preview; the release commits the
                    // whole spread as one table edit.
                    await model.ResizeTableColumnsAsync(drag.Columns, drag.ColumnWidths);
                    break;
                case DragKind.Place or DragKind.Resize when drag.Shape is { } box:
                {
                    // Taken before the await, so the scene can be compared once the commit
                    // returns.
                    var content = drag.Page?.Scene; // whose view the drag ran against
                    await ApplyShapeAsync(model, drag, box);
                    // The page still shows the same scene, so nothing was committed: put the
                    // marker back where it was.
                    if (drag.Page is { } shownPage && model.Canvas.Pages.Contains(shownPage)
                        && ReferenceEquals(shownPage.Scene, content))
                    {
                        shownPage.Highlights = drag.StartHighlights;
                    }

                    break;
                }
                case DragKind.Marquee when drag.Marquee is { } area:
                    model.SelectInArea(area);
                    break;
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            model.Notify(ToastKind.Error, "The drop failed: " + exception.Message);
        }
        finally
        {
            finishing = false;
        }
    }

    /// <summary>
    /// Moves one table column border while the press holds: the pointer's travel since the
    /// press becomes a new width spread, shown on the page and by the model while the grab is live.
    /// </summary>
    private void TrackColumnBorder(DragState drag, Point point)
    {
        if (drag.Columns is not { } columns || drag.Page is not { } page || model is null)
        {
            return;
        }

        // The scale of the view showing this page, or 1 when none shows it.
        var scale = Canvas.PageViews().FirstOrDefault(view => ReferenceEquals(view.DataContext, page))?.Scale ?? 1;
        // Pointer travel in page units: 30 pixels at scale 1.5 is 20 points; the 0.01 floor keeps
        // the division finite.
        var travel = (point.X - drag.Start.X) / Math.Max(scale, 0.01);
        drag.ColumnWidths = columns.Moved(drag.Handle, travel);
        page.ColumnGuides = columns.Guides(drag.ColumnWidths, drag.Handle);
        Cursor = DragCursor(StandardCursorType.SizeWestEast);
        model.ShowColumnWidths(drag.ColumnWidths);
    }
}
