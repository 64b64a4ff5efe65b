/*
 * Tracks the pointer while something is dragged over the main view, for several kinds of drag. It
 * shows column-border guides when hovering a table, works out where a dragged element or insertion
 * would land in the outline or on a page, and previews Alt-pinning at a fixed page position. It
 * also follows a shape being moved or resized, with snapping, and draws a selection marquee.
 * TrackDrop, TrackShape and TrackMarquee all write into the shared DragState and into the page
 * view models' highlights, guides, zones and marquee, and SetDropState keeps the floating ghost
 * and cursor in step. When the drag ends, ApplyShapeAsync turns the final box into a move or into
 * length attributes through ShapeValues and Shift.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>Drag and drop of elements between pages and the outline, and the floating ghost.</summary>
public sealed partial class MainView
{
    /// <summary>
    /// Shows the guides of the table column border under the pointer with a left-right cursor,
    /// and clears them from the page that was hovered before.
    /// </summary>
    private void TrackColumnHover(Point point)
    {
        // found stays null, and guides stays empty, unless a column border lies under the pointer
        // on a page.
        PageViewModel? found = null;
        IReadOnlyList<ColumnGuide> guides = [];
        MainViewModel? m = model;
        if (m is not null)
        {
            var hit = DocumentCanvas.PagePointOf(this.InputHitTest(point) as Visual, point, this);
            // Hovering a table add button shows no column guides; the page point is multiplied
            // back by Scale because TableAddButtonAt takes view pixels.
            if (hit is { } located
                && located.View.DataContext is PageViewModel page
                && located.View.TableAddButtonAt(new Point(located.X * located.View.Scale, located.Y * located.View.Scale)) is null)
            {
                TableColumns? columns = m.TableColumnsOn(page.Scene.Number);
                if (columns is not null)
                {
                    // The grab tolerance is 3 view pixels turned into page points, so it stays the
                    // same on screen at any zoom: at scale 2 it is 1.5 points, and the 0.1 floor
                    // caps it at 30 points for tiny scales.
                    double tolerancePoints = 3 / Math.Max(located.View.Scale, 0.1);
                    if (columns.BorderAt(located.X, located.Y, tolerancePoints) is { } border)
                    {
                        found = page;
                        guides = columns.Guides(columns.Widths, border);
                    }
                }
            }
        }
        // Only a page that is no longer hovered gets its guides cleared; the page still hovered is
        // simply overwritten below.
        if (columnHoverPage is { } previous && !ReferenceEquals(previous, found))
        {
            previous.ColumnGuides = [];
        }
        if (found is not null)
        {
            found.ColumnGuides = guides;
            Cursor = DragCursor(StandardCursorType.SizeWestEast);
        }
        else if (columnHoverPage is not null)
        {
            // The cursor is reset only when the last call had shown guides, so moving over empty
            // space does not clear a cursor set by other code.
            ClearValue(CursorProperty);
        }
        // Remembered for the next call so the guides can be cleared when the pointer moves on.
        columnHoverPage = found;
    }

    private void TrackDrop(DragState drag, Point point, bool alt)
    {
        // Each move starts from no target, no drop area and no outline hint, so nothing from the
        // last position survives the branches below.
        drag.Target = null;
        drag.OverDropArea = false;
        ClearOutlineHint(drag);

        Visual? under = this.InputHitTest(point) as Visual;

        // Alt over the page: fix the element here instead of moving it in the flow.
        if (alt && drag.Kind == DragKind.Move && DocumentCanvas.PagePointOf(under, point, this) is { } altHit)
        {
            drag.OverDropArea = true;
            ShowAltPreview(drag, altHit.Page, altHit.X, altHit.Y);
            return;
        }
        // Without Alt, or off a page, any earlier pinned preview is undone before normal tracking.
        RestoreAltPreview(drag);

        // Only a move has a source element that must be kept from being dropped into itself;
        // inserts pass null.
        var moving = drag.Kind == DragKind.Move ? drag.Element : (SourcePosition?)null;
        TreeViewItem? row = under?.FindAncestorOfType<TreeViewItem>(true);
        // The row must belong to the outline tree itself, not to some other tree in the view.
        if (row?.DataContext is OutlineNode node && under?.FindAncestorOfType<TreeView>() == OutlineTree)
        {
            model!.Canvas.ShowDropIndicator(null);
            // Dropping an element onto itself or any node inside it is refused at once, without
            // asking the model for a target.
            if (moving is { } moved && IsSameOrInside(node, moved))
            {
                SetDropState(drag, false, null);
                return;
            }
            // The position is measured against the row's dropHint border when it has one, else the
            // whole row.
            Control hint = (Control?)row.GetVisualDescendants().OfType<Border>()
                .FirstOrDefault(b => b.Classes.Contains("dropHint")) ?? row;
            double top = hint.TranslatePoint(new Point(), this)?.Y ?? 0;
            // Fraction of the way down the hint: with top 100, height 20 and the pointer at 105 it
            // is 0.25; a zero-height hint counts as the middle, 0.5.
            double fraction = hint.Bounds.Height <= 0 ? 0.5 : (point.Y - top) / hint.Bounds.Height;
            drag.Target = model.OutlineDropTarget(node, Math.Clamp(fraction, 0, 1), drag.Names);
            drag.OverDropArea = drag.Target is not null;
            if (drag.Target is { IsAllowed: true } allowed)
            {
                node.DropHint = allowed.Placement;
                // Remembering the hinted node lets ClearOutlineHint remove its hint on the next
                // move.
                drag.HintNode = node;
            }
            SetDropState(drag, drag.Target?.IsAllowed == true, drag.Target?.Refusal);
            return;
        }

        var hit = DocumentCanvas.PagePointOf(under, point, this);
        // Over the canvas but between pages or in the gap, the nearest page stands in for the
        // drop.
        if (hit is null && under?.FindAncestorOfType<DocumentCanvas>(true) is { } canvas)
        {
            hit = canvas.NearestPagePoint(point, this);       // between pages and in the gap
        }
        if (hit is { } located)
        {
            drag.OverDropArea = true;
            // A move with no Names is allowed anywhere on a page without looking for a target, so
            // no indicator is drawn.
            if (drag.Kind == DragKind.Move && drag.Names is null)
            {
                model!.Canvas.ShowDropIndicator(null);
                SetDropState(drag, true, null);
                return;
            }
            drag.Target = model!.DropTargetAt(located.Page, located.X, located.Y, moving, drag.Names);
            model.Canvas.ShowDropIndicator(drag.Target?.IsAllowed == true ? drag.Target : null);
            // The refusal is the target's own; a move with no target at all gets the model's
            // no-target text. The note is shown only for an allowed drop.
            SetDropState(drag, drag.Target?.IsAllowed == true,
                drag.Target?.Refusal ?? (drag.Target is null && drag.Kind == DragKind.Move ? model.NoDropTargetText() : null),
                drag.Target?.Note);
            return;
        }

        // Neither outline nor page is under the pointer: the drop is refused with the default
        // hint.
        model!.Canvas.ShowDropIndicator(null);
        SetDropState(drag, false, null);
    }

    /// <summary>
    /// The top-left corner of the dragged element for a pointer at the given page point, keeping
    /// the offset at which the element was grabbed.
    /// </summary>
    private static (double X, double Y) FixedCorner(DragState drag, double x, double y)
    {
        // Keeps the grab offset: grabbed at (50, 80) in a box at (40, 70), the offset is (10, 10),
        // so a pointer at (200, 300) puts the corner at (190, 290). With no start page the pointer
        // itself is the corner.
        if (drag.Page is not null)
        {
            return (x - (drag.StartX - drag.StartBox.X), y - (drag.StartY - drag.StartBox.Y));
        }
        return (x, y);
    }

    /// <summary>
    /// The point held while dragging, in the start page's points. Unlike the hit under the
    /// pointer this still reports once the page scrolled away, so a marquee or a shape being
    /// dragged keeps following the pointer while the view scrolls with it.
    /// </summary>
    private (double X, double Y)? PagePointOnStartPage(DragState drag, Point point)
    {
        // The page view is found by its DataContext; it is null when that page has no realized
        // view.
        PageView? view = Canvas.PageViews().FirstOrDefault(p => ReferenceEquals(p.DataContext, drag.Page));
        if (view is null || view.Scale <= 0)
        {
            return null;
        }
        if (this.TranslatePoint(point, view) is not { } local)
        {
            return null;
        }
        // Dividing by Scale turns view pixels into page points.
        return (local.X / view.Scale, local.Y / view.Scale);
    }

    /// <summary>
    /// Previews a fixed placement on the page under the pointer. Dropping then pins the
    /// element to the page where it is.
    /// </summary>
    private void ShowAltPreview(DragState drag, int pageNumber, double x, double y)
    {
        MainViewModel m = model!;
        m.Canvas.ShowDropIndicator(null);
        PageViewModel? page = m.Canvas.Pages.FirstOrDefault(p => p.Scene.Number == pageNumber);
        // Only elements the model can place may be pinned; otherwise any earlier preview is
        // restored and the drop refused.
        if (!m.CanPlaceAt(drag.Element) || page is null)
        {
            RestoreAltPreview(drag);
            SetDropState(drag, false,
                "Cannot fix this element on the page: only a block of the flow, such as a paragraph, an image or a table, can be placed.");
            return;
        }
        // The page's own highlights are saved once per page and scene, so later previews on the
        // same page do not overwrite the copy that RestoreAltPreview puts back.
        if (!ReferenceEquals(drag.AltPage, page) || !ReferenceEquals(drag.AltPageScene, page.Scene))
        {
            RestoreAltPreview(drag);
            drag.AltPage = page;
            drag.AltPageScene = page.Scene;
            drag.AltPageHighlights = page.Highlights;
        }
        var (px, py) = FixedCorner(drag, x, y);
        PageBox shape = m.PlacedPreview(drag.Element, pageNumber, px, py);
        // The preview replaces every highlight on the page with the single placed box.
        page.Highlights = [shape];
        m.Canvas.ShowDragStatus(shape);
        DragGhostText.Text = "Fixed on page: " + m.Canvas.DragStatus;
        SetDropState(drag, true, null);
    }

    /// <summary>Puts the element back on its slot after the pointer left the page it was shown on.</summary>
    private void RestoreAltPreview(DragState drag)
    {
        if (drag.AltPage is not { } page)
        {
            return;
        }
        // Old highlights go back only if the page is still shown with the same scene; a
        // re-rendered page keeps its new highlights.
        if ((model?.Canvas.Pages.Contains(page) ?? false) && ReferenceEquals(page.Scene, drag.AltPageScene))
        {
            page.Highlights = drag.AltPageHighlights;
        }
        drag.AltPage = null;
        drag.AltPageScene = null;
        drag.AltPageHighlights = [];
        // The ghost shows the drag title again instead of the fixed-position status.
        DragGhostText.Text = drag.Title;
        model?.Canvas.ShowDragStatus(null);
    }

    /// <summary>
    /// Raises a key-down with no key on the top level, so the Alt released after a drag does
    /// not open the menu.
    /// </summary>
    private void SuppressAltMenu()
    {
        if (TopLevel.GetTopLevel(this) is { } top)
        {
            top.RaiseEvent(new KeyEventArgs
            {
                RoutedEvent = InputElement.KeyDownEvent,
                Key = Avalonia.Input.Key.None,
                Source = top
            });
        }
    }

    private void SetDropState(DragState drag, bool allowed, string? refusal, string? note = null)
    {
        // The hint reads the refusal first, then the note for an allowed drop, then the default
        // text for a refused one. It shows whenever the drop is refused or a note exists.
        drag.CanDrop = allowed;
        DragGhost.Classes.Set("refused", !allowed);
        DragGhostHint.Text = refusal ?? (allowed ? note ?? "" : "Drop it on a page or in the outline.");
        DragGhostHint.IsVisible = !allowed || note is not null;
        Cursor = DragCursor(allowed ? drag.Kind == DragKind.Move ? StandardCursorType.DragCopy : StandardCursorType.DragMove : StandardCursorType.No);
    }

    // Not every platform ships every standard cursor; a missing one leaves the cursor unset.
    private static Cursor? DragCursor(StandardCursorType type)
    {
        try { return new Cursor(type); }
        catch (Exception error) when (error is InvalidOperationException or System.NotSupportedException) { return null; }
    }

    private void TrackShape(DragState drag, Point point)
    {
        PageViewModel? page = drag.Page;
        if (page is null || PagePointOnStartPage(drag, point) is not { } at)
        {
            return;
        }
        // The offsets come from the start-page point, so they keep growing while the view scrolls
        // during the drag.
        double dx = at.X - drag.StartX;
        double dy = at.Y - drag.StartY;
        PageBox start = drag.StartBox;
        // Moving passes handle -1 so the whole box snaps; resizing first moves the grabbed edges
        // with Resize and then snaps with that handle.
        var (snapped, guides) = drag.Kind == DragKind.Place
            ? model!.Canvas.SnapSmart(start with { X = start.X + dx, Y = start.Y + dy }, -1, drag.Neighbours, page.Scene.Width, page.Scene.Height)
            : model!.Canvas.SnapSmart(Resize(start, drag.Handle, dx, dy), drag.Handle, drag.Neighbours, page.Scene.Width, page.Scene.Height);
        // Forcing the aspect changes the box after snapping, so the snap guides no longer match it
        // and are dropped.
        if (drag.Kind == DragKind.Resize && drag.KeepsAspect && !drag.FreeAspect)
        {
            snapped = KeepAspect(start, snapped, drag.Handle);
            guides = [];
        }
        // A placed element dragged close to one of its letter zones snaps onto that zone.
        Editing.LetterZoneBox? snappedZone = null;
        if (drag.Kind == DragKind.Place && drag.Zones.Count > 0
            && MainViewModel.ZoneAt(drag.Zones, snapped, MainViewModel.ZoneMagnet) is { } zone)   // 4 mm
        {
            snappedZone = zone;
            // The zone's box on this page replaces the snapped box, and its guides are dropped as
            // well.
            snapped = zone.On(page.Scene.Number);
            guides = [];
        }
        drag.Shape = snapped;
        // Moving several elements at once shifts all of them by the delta of the snap, so the
        // other selected elements stay with the dragged one.
        if (drag.Kind == DragKind.Place && drag.Moving.Count > 1)
        {
            // The offset of the snapped box is applied to every moving item: a start X of 20
            // snapped to 25 shifts each one by 5.
            double ddx = snapped.X - start.X, ddy = snapped.Y - start.Y;
            page.Highlights = [.. drag.Moving.Select(i => i.Box with { X = i.Box.X + ddx, Y = i.Box.Y + ddy })];
        }
        else
        {
            page.Highlights = [snapped];
        }
        page.SmartGuides = guides;
        model!.Canvas.ShowDragStatus(snapped);
        if (drag.Kind == DragKind.Place)
        {
            DragGhostText.Text = snappedZone is null
                ? model.Canvas.DragStatus
                : snappedZone.StandardName + ": " + model.Canvas.DragStatus;
            if (drag.Zones.Count > 0)
            {
                // Every zone is drawn, with only the snapped one marked.
                page.Zones = [.. drag.Zones.Select(z => new ZoneOverlay(z, z == snappedZone))];
            }
        }
    }

    private void TrackMarquee(DragState drag, Point point)
    {
        PageViewModel? page = drag.Page;
        if (page is null || PagePointOnStartPage(drag, point) is not { } at)
        {
            return;
        }
        // The pointer is clamped to the page, so the marquee never extends past its edges.
        double x = Math.Clamp(at.X, 0, page.Scene.Width), y = Math.Clamp(at.Y, 0, page.Scene.Height);
        // Min and Abs normalise the box for drags in any direction: from (100, 100) to (60, 130)
        // it is x 60, y 100, width 40, height 30.
        PageBox box = new(page.Scene.Number, Math.Min(x, drag.StartX), Math.Min(y, drag.StartY), Math.Abs(x - drag.StartX), Math.Abs(y - drag.StartY));
        drag.Marquee = box;
        page.Marquee = box;
    }

    internal static PageBox KeepAspect(PageBox start, PageBox shape, int handle)
    {
        // No usable start size (an unmeasurable element): there is nothing to keep the shape to.
        if (start.Width <= 0 || start.Height <= 0)
        {
            return shape;
        }
        // The start aspect is kept.
        double aspect = start.Width / start.Height;
        double width, height;
        // Handles, as Resize uses them: 0, 1 and 2 are the top row, 3 is left, 4 is right, and 5,
        // 6 and 7 are the bottom row.
        if (handle is 1 or 6)                                       // top or bottom edge: fit the height the drag gave
        {
            height = shape.Height;
            width = height * aspect;
        }
        else if (handle is 3 or 4)                                  // left or right edge: fit the width the drag gave
        {
            width = shape.Width;
            height = width / aspect;
        }
        else                                                        // corner
        {
            // At a corner the larger ratio wins: from 100 by 50 dragged to 120 by 55, the ratios
            // are 1.2 and 1.1, so the result is 120 by 60.
            double scale = Math.Max(shape.Width / start.Width, shape.Height / start.Height);
            width = start.Width * scale;
            height = start.Height * scale;
        }
        // Left-side handles keep the right edge fixed, top and bottom handles keep the box
        // centred, and the rest keep the left edge.
        double x = handle is 0 or 3 or 5 ? start.X + start.Width - width
            : handle is 1 or 6 ? start.X + (start.Width - width) / 2 : start.X;
        // Top-row handles keep the bottom edge fixed, side handles centre the box vertically, and
        // the rest keep the top edge.
        double y = handle is >= 0 and <= 2 ? start.Y + start.Height - height
            : handle is 3 or 4 ? start.Y + (start.Height - height) / 2 : start.Y;
        return shape with { X = x, Y = y, Width = width, Height = height };
    }

    internal static PageBox Resize(PageBox box, int handle, double dx, double dy)
    {
        double left = box.X, top = box.Y, right = box.X + box.Width, bottom = box.Y + box.Height;
        // Each grabbed edge moves by the delta but stops 2 points short of the opposite edge, so a
        // box cannot collapse or turn inside out.
        if (handle is 0 or 3 or 5)
        {
            left = Math.Min(left + dx, right - 2);
        }
        if (handle is 2 or 4 or 7)
        {
            right = Math.Max(right + dx, left + 2);
        }
        if (handle is >= 0 and <= 2)
        {
            top = Math.Min(top + dy, bottom - 2);
        }
        if (handle is 5 or 6 or 7)
        {
            bottom = Math.Max(bottom + dy, top + 2);
        }
        return box with { X = left, Y = top, Width = right - left, Height = bottom - top };
    }

    internal static List<KeyValuePair<string, string>> ShapeValues(
        MainViewModel? m, SourcePosition element, bool moveOnly, PageBox start, PageBox shape)
    {
        ArgumentNullException.ThrowIfNull(m);
        var values = new List<KeyValuePair<string, string>>();
        var attributes = m.LengthAttributes(element);
        // x and y are written only for movable places, and only for attributes the element
        // actually has.
        if (m.IsMovablePlace(element))
        {
            if (HasAttribute("x") && Math.Abs(shape.X - start.X) > 0.01)
            {
                values.Add(new("x", Shift(m, element, "x", shape.X - start.X)));
            }
            if (HasAttribute("y") && Math.Abs(shape.Y - start.Y) > 0.01)
            {
                values.Add(new("y", Shift(m, element, "y", shape.Y - start.Y)));
            }
        }
        // Size changes are skipped when only a move is being saved.
        if (!moveOnly)
        {
            // Differences of 0.01 or less count as no change, so a still pointer writes nothing.
            if (HasAttribute("width") && Math.Abs(shape.Width - start.Width) > 0.01)
            {
                values.Add(new("width", Shift(m, element, "width", shape.Width - start.Width, start.Width)));
            }
            if (HasAttribute("height") && Math.Abs(shape.Height - start.Height) > 0.01)
            {
                values.Add(new("height", Shift(m, element, "height", shape.Height - start.Height, start.Height)));
            }
        }
        return values;

        bool HasAttribute(string name) => attributes.Contains(name);
    }

    private static Task ApplyShapeAsync(MainViewModel m, DragState drag, PageBox shape)
    {
        // Several selected places move together by the offset of the dragged box.
        if (drag.Kind == DragKind.Place && drag.Moving.Count > 1)
        {
            double dx = shape.X - drag.StartBox.X, dy = shape.Y - drag.StartBox.Y;
            return m.MovePlacesAsync("Move " + drag.Title, [.. drag.Moving.Select(i => (i.Element, dx, dy))]);
        }
        // A single placed element is first offered to TryMovePlaced; when that succeeds its task
        // is returned and no attributes are written.
        if (drag.Kind == DragKind.Place
            && m.TryMovePlaced(drag.Element, drag.StartBox, shape, out Task imaging))
        {
            return imaging;
        }
        List<KeyValuePair<string, string>> values = ShapeValues(m,drag.Element, drag.Kind == DragKind.Place, drag.StartBox, shape);
        if (drag.Kind == DragKind.Resize && drag.KeepsAspect && !drag.FreeAspect && m.AttributeOf(drag.Element, "height") is null)
        {
            values.RemoveAll(v => v.Key == "height");    // without a height the aspect follows from the width
        }
        else if (drag.Kind == DragKind.Resize && drag.KeepsAspect && drag.FreeAspect && values.Count > 0 && m.AttributeOf(drag.Element, "height") is null
            && !values.Exists(v => v.Key == "height"))
        {
            values.Add(new("height", Editing.Lengths.ToMillimetres(shape.Height)));
        }
        if (values.Count == 0)
        {
            // Nothing changed, so no edit is recorded.
            return Task.CompletedTask;
        }
        return m.SetPropertiesAsync(drag.Element, drag.Kind == DragKind.Place ? "Move " + drag.Title : "Resize " + drag.Title, values);
    }

    /// <summary>
    /// Adds the delta to the parsed current attribute, or to the fallback when it does not parse.
    /// Width and height never go below 1, so a width of 40 shifted by -50 becomes 1; x and y have
    /// no lower bound.
    /// </summary>
    private static string Shift(MainViewModel m, SourcePosition element, string name, double delta, double fallback = 0)
        => Editing.Lengths.ToMillimetres(Math.Max(name is "width" or "height" ? 1 : double.MinValue,
            (Editing.Lengths.TryParse(m.AttributeOf(element, name), out double value) ? value : fallback) + delta));

    // True when the node is the element itself or lies inside it.
    private static bool IsSameOrInside(OutlineNode node, SourcePosition element)
    {
        // Walks up through Parent from the node to the root.
        for (OutlineNode? current = node; current is not null; current = current.Parent)
        {
            if (current.Position == element)
            {
                return true;
            }
        }
        return false;
    }
}
