using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// One document, drawn as a single scrolling surface of every page, with its
/// rulers along the top and the left edge.
/// </summary>
public sealed partial class DocumentCanvas : UserControl
{
    // Completion is a canvas-wide overlay, and its keys outrank text editing so
    // that choosing a field while an inline editor is open does not decide the
    // editor's own Return first.
    private bool HandleFieldCompletionKey(KeyEventArgs e)
    {
        var completion = canvas?.FieldCompletion;
        // With any modifier held, the key is left to whoever handles it next.
        if (completion is not { IsOpen: true } || e.KeyModifiers != KeyModifiers.None)
        {
            return false;
        }

        switch (e.Key)
        {
            case Key.Down:
                completion.Move(1);
                break;
            case Key.Up:
                completion.Move(-1);
                break;
            case Key.Tab or Key.Return:
                // With no row selected, Tab or Return closes the list and goes on to the editor as
                // an ordinary key.
                if (completion.SelectedItem is null)
                {
                    completion.Dismiss();
                    return false;
                }

                completion.Choose(completion.SelectedItem);
                break;
            case Key.Escape:
                completion.Dismiss();
                break;
            default:
                return false;
        }

        e.Handled = true;
        return true;
    }

    // Choosing from the list is a mouse act too; the keys alone would not
    // reach a row that was never selected by the arrows.
    private void OnFieldCompletionTapped(object? sender, TappedEventArgs e)
    {
        // The tap is traced from its source up to the row's ListBoxItem, starting with the source
        // itself.
        if (canvas?.FieldCompletion is not { } completion ||
            e.Source is not Visual source ||
            source.FindAncestorOfType<ListBoxItem>(true)?.DataContext is not FieldChoice choice)
        {
            return;
        }

        e.Handled = true;
        completion.Choose(choice);
    }

    private void OnQuickInsertTapped(object? sender, TappedEventArgs e)
    {
        if (canvas?.QuickInsert is not { } quick ||
            e.Source is not Visual source ||
            source.FindAncestorOfType<ListBoxItem>(true)?.DataContext is not QuickInsertItem item)
        {
            return;
        }

        // The list takes the tap whole.
        e.Handled = true;
        // The command's task is discarded, so this handler returns before the insert completes.
        _ = quick.ChooseCommand.ExecuteAsync(item);
    }

    private void OnTextEditChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a newly opened inline editor reclaims the caret; other changes
        // must not pull the focus back.
        if (e.PropertyName == nameof(CanvasViewModel.TextEdit) && canvas?.TextEdit is not null)
        {
            FocusNewTextEdit();
        }
        // An editor that closes with the keyboard in it leaves it to the pages; focus
        // that went elsewhere stays there.
        else if (e.PropertyName == nameof(CanvasViewModel.TextEdit)
            && TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is null)
        {
            Focus();
        }
    }

    // Pages are found through their rendering rather than outright: each is the
    // host's realized content, and its own page view is what the canvas works
    // with for its sizes and position.
    private static PageView? PageOf(Control container) =>
        container.GetVisualDescendants().OfType<PageView>().FirstOrDefault();

    // The pages currently realized in the panel, in display order.
    internal IEnumerable<PageView> PageViews()
    {
        Panel? panel = PageList.ItemsPanelRoot;
        if (panel is not null)
        {
            // The children are copied first, because this iterator is lazy and the panel's
            // children may change between yields.
            foreach (var container in panel.Children.ToList())
            {
                // Containers hidden by HideLostPages, and those the list no longer maps to an
                // index, are skipped.
                if (container.IsVisible &&
                    PageList.IndexFromContainer(container) >= 0 &&
                    PageOf(container) is { } page)
                {
                    yield return page;
                }
            }
        }
    }

    // Whether a page is one its list currently shows. A page that is not under
    // a list of pages at all counts as shown.
    private static bool IsShownPage(PageView view)
    {
        if (view.FindAncestorOfType<ItemsControl>() is not { ItemsPanelRoot: { } panel } list)
        {
            return true;
        }

        // Walk up to the container that sits directly in the panel.
        Visual? ancestor = view;
        while (ancestor is not null && ancestor.GetVisualParent() != panel)
        {
            ancestor = ancestor.GetVisualParent();
        }

        return ancestor is Control container && ancestor.IsVisible && list.IndexFromContainer(container) >= 0;
    }

    // Makes the host realize a page so that it can be measured.
    private void RealizePage(int index)
    {
        // The host realizes the page itself when it is asked for a place: the
        // panel only holds the ones it is showing, and a page that has never
        // been shown yet is not among them.
        PageList.ScrollIntoView(index);
        PageScroller.UpdateLayout();

        // Containers left behind by the host are put away once it has measured
        // what it will show.
        HideLostPages();
    }

    // Hides the containers the panel still holds but the host no longer maps
    // to a page, so they do not show stale content.
    private void HideLostPages()
    {
        if (PageList.ItemsPanelRoot is not { } panel)
        {
            return;
        }

        foreach (var container in panel.Children.ToList())
        {
            if (container.IsVisible && PageList.IndexFromContainer(container) < 0)
            {
                // SetCurrentValue hides the container without replacing any binding or style on
                // IsVisible with a local value.
                container.SetCurrentValue(IsVisibleProperty, false);
            }
        }
    }

    private void OnScrollToPageRequested(object sender, PageIndexEventArgs e)
    {
        int index = e.Index;
        // A request for an index outside the list is ignored.
        if (index < 0 || index >= PageList.ItemCount)
        {
            return;
        }

        if (e.IsNavigation)
        {
            GoToPage(index);
            return;
        }

        // The eased travel is for navigation; any other request brings its
        // page, or its box, straight into view.
        BringIntoView(index, e.Box);
    }

    private void BringIntoView(int index, PageBox? box)
    {
        PageView? view = PageList.ContainerFromIndex(index) is { } present ? PageOf(present) : null;
        if (view is null)
        {
            PageScroller.UpdateLayout();

            // The page may not have been shown by the host yet: the host only
            // realizes what it is looking at, and a page that has never sat in
            // a display is not there to translate anything through.
            if (PageList.ContainerFromIndex(index) is null)
            {
                RealizePage(index);
            }

            // The container may still be missing after realizing, for example when the host did
            // not lay it out; then nothing is scrolled.
            if (PageList.ContainerFromIndex(index) is not { } container ||
                PageOf(container) is not { } realized)
            {
                return;
            }

            view = realized;
        }

        if (box is not { } target)
        {
            view.BringIntoView();
            return;
        }

        // A box is in page coordinates; the view's scale takes it to the screen.
        double scale = view.Scale;
        // A box with zero width or height still gets at least one pixel, so it has an area to
        // bring into view.
        var rect = new Rect(
            target.X * scale,
            target.Y * scale,
            Math.Max(1, target.Width * scale),
            Math.Max(1, target.Height * scale));

        // A box already in view is left where it is, and so is one taller than
        // the viewport whose top is already showing.
        if (view.TranslatePoint(rect.TopLeft, PageScroller) is { } fromViewport)
        {
            var visible = new Rect(PageScroller.Viewport);
            var held = new Rect(fromViewport, rect.Size);
            // The top-left must be visible, and either the bottom-right is visible too or the box
            // is taller than the viewport.
            if (visible.Contains(held.TopLeft) &&
                (visible.Contains(held.BottomRight) || held.Height > visible.Height))
            {
                return;
            }
        }

        // The margin of PageTopGap keeps the box from landing flush against the viewport's edge.
        view.BringIntoView(rect.Inflate(PageTopGap));
    }

    private async void GoToPage(int index)
    {
        // Scrolls raised while the page is being found and the scroller moved
        // are the canvas's own, not the user's.
        navigating = true;
        try
        {
            // This is read before PageTop, which moves the scroller while measuring and only then
            // puts it back.
            double origin = PageScroller.Offset.Y;

            // A go superseding one already in flight must not have the old one
            // finishing underneath it.
            scrollMotion.Stop();

            if (PageTop(index) is not { } target)
            {
                return;
            }

            // OnScrolled ignores the scroll that lands on this offset, so the tracked page is not
            // recomputed from the canvas's own move.
            expectedOffset = target;

            // Set before the scroller is asked to move, so anything asked while
            // the page flips already sees the offset it is heading for.
            SetValue(ScrollTopProperty, target);

            // With motion off, or less than a pixel to go, the scroller is set at once and no
            // travel is started.
            if (!Motion.GetIsEnabled(this) || Math.Abs(origin - target) < 1)
            {
                PageScroller.Offset = new Vector(PageScroller.Offset.X, target);
                return;
            }

            var travel = Motion.Play(
                this, ScrollTopProperty, origin, target, Motion.Slow, scrollMotion.Restart());
            scrollMotion.Track(travel);
            // OnScrolled already ignores scrolls while scrollMotion is running, so the flag is
            // dropped here rather than held across the await for the whole travel.
            navigating = false;

            // The continuation stays on the UI thread, since it touches the scroller and the
            // control's properties.
            await travel.ConfigureAwait(true);

            // The top is measured again only if this travel ended on its own and nothing replaced
            // its target since. A newer go sets its own expectedOffset, and a user scroll resets
            // it to NaN, which never equals target.
            if (!scrollMotion.IsRunning && expectedOffset == target)
            {
                // Once the travel has ended undisturbed, the page's top is
                // measured again; where it has moved since, the scroller is put
                // there at once.
                navigating = true;

                if (PageTop(index) is { } reached &&
                    Math.Abs(reached - target) >= 1)
                {
                    expectedOffset = reached;
                    SetValue(ScrollTopProperty, reached);
                    PageScroller.Offset = new Vector(PageScroller.Offset.X, reached);
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The index is zero-based; the message shows the page number counting from one.
            Trace.TraceWarning("Cannot scroll to page {0}: {1}", index + 1, ex.Message);
        }
        finally
        {
            navigating = false;
        }
    }

    // The offset the scroller is brought to for a page's top to sit PageTopGap
    // below the viewport's top. The page is realized to measure it, the
    // scroller is put back where it was, and the result is clamped to what the
    // scroller can reach.
    private double? PageTop(int index)
    {
        // RealizePage scrolls the host to the page, so the offset is taken now and restored on
        // every path out.
        Vector origin = PageScroller.Offset;
        RealizePage(index);
        if (PageList.ContainerFromIndex(index) is not { } container ||
            container.TranslatePoint(default, PageScroller) is not { } offset)
        {
            PageScroller.Offset = origin;
            return null;
        }

        // With the scroller at 1200, the page 350 below the viewport's top and a gap of 16, top is
        // 1200 + 350 - 16 = 1534.
        double top = PageScroller.Offset.Y + offset.Y - PageTopGap;
        // When the content is shorter than the viewport, this is 0, and every page clamps to
        // offset 0.
        double bottom = Math.Max(0, PageScroller.Extent.Height - PageScroller.Viewport.Height);
        PageScroller.Offset = origin;

        return Math.Clamp(top, 0, bottom);
    }

    private void OnScrolled()
    {
        // A programmatic scroll lands on the page it was asked for, so the
        // tracked page only follows the user's own scrolling.
        if (canvas is null || navigating || scrollMotion.IsRunning)
        {
            return;
        }

        // A scroll that lands where the canvas itself sent it is not the user's.
        if (!double.IsNaN(expectedOffset) && Math.Abs(PageScroller.Offset.Y - expectedOffset) < 1)
        {
            return;
        }

        // Once the user has scrolled, a later landing on the old expected offset is treated as the
        // user's own.
        expectedOffset = double.NaN;

        // The current page is the one filling most of the viewport.
        int currentNumber = 0;
        double bestOverlap = 0;
        double viewport = PageScroller.Viewport.Height;

        foreach (var container in PageList.GetRealizedContainers())
        {
            if (container.DataContext is not PageViewModel page || !container.IsVisible)
            {
                continue;
            }

            // A container translates only once it is in the tree.
            if (container.TranslatePoint(default, PageScroller) is not { } origin)
            {
                continue;
            }

            // Each container's extent is clipped to the viewport. A page at -300 and 1000 tall in
            // an 800 viewport spans 0 to 700, an overlap of 700.
            double top = Math.Max(origin.Y, 0);
            double bottom = Math.Min(origin.Y + container.Bounds.Height, viewport);
            double overlap = bottom - top;
            if (overlap > bestOverlap)
            {
                bestOverlap = overlap;
                currentNumber = page.Scene.Number;
            }
        }

        if (currentNumber > 0)
        {
            canvas.ReportVisiblePage(currentNumber);
        }
    }

    /// <summary>True while a ruler marker is being dragged.</summary>
    public bool IsRulerDragging => rulerDrag is not null;

    /// <summary>The ruler along the top of the canvas.</summary>
    internal RulerView HorizontalRuler => TopRuler;

    /// <summary>The ruler along the left edge of the canvas.</summary>
    internal RulerView VerticalRuler => LeftRuler;

    /// <summary>
    /// Ends a drag from a ruler, putting the guide or the origin back where it
    /// was. The drag is cleared first, so a later release cannot finish a
    /// change that is being cancelled.
    /// </summary>
    public bool CancelRulerDrag()
    {
        var drag = rulerDrag;
        if (drag is null || canvas is null)
        {
            return false;
        }

        // Releasing capture below raises PointerCaptureLost, and by then the drag is already
        // cleared.
        rulerDrag = null;
        canvas.GuidePreview = null;
        canvas.ShowDragStatus(null);

        switch (drag.Kind)
        {
            case RulerDragKind.MoveGuide:
                canvas.PutBackGuide();
                break;
            case RulerDragKind.Origin:
                canvas.SetOrigin(drag.StartOriginX, drag.StartOriginY);
                break;
        }

        // Capture is released last, after the guide or origin has been put back.
        drag.Pointer?.Capture(null);
        UpdateRulers();
        return true;
    }

    // --- Drawing the rulers -------------------------------------------------

    private void InitializeRulers()
    {
        // The ruler handlers also see presses that a ruler or its children have already handled.
        TopRuler.AddHandler(PointerPressedEvent, OnRulerPressed, RoutingStrategies.Bubble, handledEventsToo: true);
        LeftRuler.AddHandler(PointerPressedEvent, OnRulerPressed, RoutingStrategies.Bubble, handledEventsToo: true);
        TopRuler.PointerMoved += (_, e) => ShowRulerCursor(TopRuler, e);
        LeftRuler.PointerMoved += (_, e) => ShowRulerCursor(LeftRuler, e);
        RulerCorner.AddHandler(PointerPressedEvent, OnCornerPressed, RoutingStrategies.Bubble, handledEventsToo: true);
        RulerCorner.DoubleTapped += (_, _) => canvas?.ResetOriginCommand.Execute(null);

        // Presses on the pages are seen on their way down, before the pages
        // handle them.
        PageList.AddHandler(PointerPressedEvent, OnPagePressedForGuide, RoutingStrategies.Tunnel, handledEventsToo: true);

        // Moves and releases are taken on the whole canvas, because a drag from a ruler leaves the
        // ruler it started on.
        AddHandler(PointerMovedEvent, OnRulerDragMoved, RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(PointerReleasedEvent, OnRulerDragReleased, RoutingStrategies.Bubble, handledEventsToo: true);

        // A drag that ends without a mouse-up has the same states to clear as
        // one that finishes the way it meant to.
        AddHandler(PointerCaptureLostEvent, (_, _) => CancelRulerDrag(), RoutingStrategies.Bubble, handledEventsToo: true);

        // The panel lays its containers out, after which the pages have moved
        // under their rulers and the guides need to follow.
        PageScroller.LayoutUpdated += (_, _) => PositionGuideLines();

        TopRuler.ContextMenu = BuildRulerMenu();
        LeftRuler.ContextMenu = BuildRulerMenu();
        RulerCorner.ContextMenu = BuildRulerMenu();
    }

    private void AttachRulers(CanvasViewModel? model)
    {
        // The previous model is unsubscribed, so a replaced canvas no longer triggers ruler
        // updates.
        if (rulerCanvas is not null)
        {
            rulerCanvas.PropertyChanged -= OnRulerCanvasChanged;
            rulerCanvas.RulerMarksChanged -= OnRulerMarksChanged;
        }

        rulerCanvas = model;
        if (model is not null)
        {
            model.PropertyChanged += OnRulerCanvasChanged;
            model.RulerMarksChanged += OnRulerMarksChanged;
        }

        UpdateRulers();
    }

    private void OnRulerCanvasChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(CanvasViewModel.PointerText)
                or nameof(CanvasViewModel.CurrentPage)
                or nameof(CanvasViewModel.IndentMarks)
                or nameof(CanvasViewModel.Unit)
                or nameof(CanvasViewModel.Scale)
                or nameof(CanvasViewModel.OriginX)
                or nameof(CanvasViewModel.OriginY)
                or nameof(CanvasViewModel.Guides)
                or nameof(CanvasViewModel.ShowGuides)
                or nameof(CanvasViewModel.ShowRulers)
                or nameof(CanvasViewModel.RulerPage):
                UpdateRulers();
                break;
        }
    }

    private void OnRulerMarksChanged(object? sender, EventArgs e) => UpdateRulers();

    internal void UpdateRulers()
    {
        // Nothing is updated while the rulers are hidden. A change of ShowRulers calls
        // UpdateRulers again.
        if (canvas is null || !canvas.ShowRulers)
        {
            return;
        }

        foreach (var ruler in new[] { TopRuler, LeftRuler })
        {
            ruler.Unit = canvas.Unit;
            ruler.Scale = canvas.Scale;
        }

        // The rulers follow the canvas's ruler page, found among the pages the
        // list currently shows.
        if (canvas.RulerPage is not { } rulerPage ||
            PageViewOf(rulerPage) is not { } view ||
            view.TranslatePoint(default, TopRuler) is not { } pageOrigin ||
            view.TranslatePoint(default, LeftRuler) is not { } panelOrigin)
        {
            // Without a shown ruler page, every marker is set to NaN and the guide marks cleared,
            // so nothing from an earlier page stays.
            foreach (var ruler in new[] { TopRuler, LeftRuler })
            {
                ruler.PageStart = ruler.PageEnd = ruler.MarginStart = ruler.MarginEnd =
                    ruler.PointerPosition = ruler.SelectionStart = ruler.SelectionEnd =
                    ruler.IndentStart = ruler.IndentEnd = ruler.FirstLineIndent = double.NaN;
                ruler.GuideMarks = null;
            }

            return;
        }

        double scale = view.Scale;
        var scene = rulerPage.Scene;
        // X comes from the page's position against the top ruler, and y from its position against
        // the left ruler.
        double x = pageOrigin.X;
        double y = panelOrigin.Y;
        TopRuler.Scale = LeftRuler.Scale = scale;
        // A page at x = 40 with OriginX 20 at scale 1.5 puts the top ruler's zero at 40 + 30 = 70.
        TopRuler.Zero = x + canvas.OriginX * scale;
        LeftRuler.Zero = y + canvas.OriginY * scale;

        TopRuler.PageStart = x;
        TopRuler.PageEnd = x + scene.Width * scale;
        LeftRuler.PageStart = y;
        LeftRuler.PageEnd = y + scene.Height * scale;

        if (scene.ContentArea is { } area)
        {
            TopRuler.MarginStart = x + area.X * scale;
            TopRuler.MarginEnd = x + area.Right * scale;
            LeftRuler.MarginStart = y + area.Y * scale;
            LeftRuler.MarginEnd = y + area.Bottom * scale;
        }
        else
        {
            TopRuler.MarginStart = TopRuler.MarginEnd = LeftRuler.MarginStart = LeftRuler.MarginEnd = double.NaN;
        }

        // A margin being dragged is shown at its dragged position.
        if (rulerDrag is { Kind: RulerDragKind.Margin } marginDrag)
        {
            // Left and right margins sit on the top ruler; top and bottom margins sit on the left
            // ruler.
            var ruler = marginDrag.Side is MarginSide.Right or MarginSide.Left ? TopRuler : LeftRuler;
            double coord = (marginDrag.Side is MarginSide.Right or MarginSide.Left ? x : y) + marginDrag.Value * scale;
            if (marginDrag.Side is MarginSide.Left or MarginSide.Top)
            {
                ruler.MarginStart = coord;
            }
            else
            {
                ruler.MarginEnd = coord;
            }
        }

        bool onThisPage = canvas.PointerPage == scene.Number;
        TopRuler.PointerPosition = onThisPage ? x + canvas.PointerX * scale : double.NaN;
        LeftRuler.PointerPosition = onThisPage ? y + canvas.PointerY * scale : double.NaN;

        if (rulerPage.Highlights is { Count: > 0 } boxes)
        {
            // Only the first highlight box is marked on the rulers.
            var box = boxes[0];
            TopRuler.SelectionStart = x + box.X * scale;
            TopRuler.SelectionEnd = x + (box.X + box.Width) * scale;
            LeftRuler.SelectionStart = y + box.Y * scale;
            LeftRuler.SelectionEnd = y + (box.Y + box.Height) * scale;
        }
        else
        {
            TopRuler.SelectionStart = TopRuler.SelectionEnd = LeftRuler.SelectionStart = LeftRuler.SelectionEnd = double.NaN;
        }

        UpdateIndentMarkers(x, scale, scene.Number);

        // Vertical guides are marked on the top ruler, horizontal ones on the
        // left ruler.
        var guides = canvas.ShowGuides ? canvas.Guides : [];
        TopRuler.GuideMarks = [.. guides
            .Where(g => g.Axis == GuideAxis.Vertical)
            .Select(g => x + g.Position * scale)];
        LeftRuler.GuideMarks = [.. guides
            .Where(g => g.Axis == GuideAxis.Horizontal)
            .Select(g => y + g.Position * scale)];
    }

    // A paragraph's indents on the top ruler, shown only on the page they were
    // reported for. While an indent marker is being dragged, it is shown at its
    // dragged position.
    private void UpdateIndentMarkers(double x, double scale, int pageNumber)
    {
        // Indents are shown on the top ruler only, so the left ruler's indent values are always
        // cleared.
        LeftRuler.IndentStart = LeftRuler.IndentEnd = LeftRuler.FirstLineIndent = double.NaN;

        if (canvas?.IndentMarks is not { } marks || marks.PageNumber != pageNumber)
        {
            TopRuler.IndentStart = TopRuler.IndentEnd = TopRuler.FirstLineIndent = double.NaN;
            return;
        }

        double left = marks.Left;
        double right = marks.Right;
        double firstLine = marks.FirstLine;

        if (rulerDrag is { Kind: RulerDragKind.Indent, Moved: true } indentDrag)
        {
            switch (indentDrag.Indent)
            {
                case IndentMarker.Left:
                    // The first line follows the left indent by the same
                    // amount.
                    firstLine += indentDrag.Value - left;
                    left = indentDrag.Value;
                    break;
                case IndentMarker.Right:
                    right = indentDrag.Value;
                    break;
                default:
                    firstLine = indentDrag.Value;
                    break;
            }
        }

        TopRuler.IndentStart = x + left * scale;
        TopRuler.IndentEnd = x + right * scale;
        // A first-line indent that is not finite shows no marker.
        TopRuler.FirstLineIndent = double.IsFinite(firstLine) ? x + firstLine * scale : double.NaN;
    }

    private PageView? PageViewOf(PageViewModel page) =>
        PageViews().FirstOrDefault(v => ReferenceEquals(v.DataContext, page));

    // The cursor the ruler takes: over a marker a drag would take, a two-way
    // arrow along the ruler; elsewhere one across it.
    private static void ShowRulerCursor(RulerView ruler, PointerEventArgs e)
    {
        var point = e.GetPosition(ruler);
        double coordinate = ruler.Orientation == Orientation.Horizontal ? point.X : point.Y;
        bool horizontal = ruler.Orientation == Orientation.Horizontal;
        // The position across the ruler is needed because indent markers are told apart by it as
        // well as by position along the ruler.
        double across = ruler.Orientation == Orientation.Horizontal ? point.Y : point.X;

        var type = ruler.IndentMarkerAt(coordinate, across) is not null ||
                   ruler.MarginMarkerAt(coordinate) >= 0
            ? (horizontal ? StandardCursorType.SizeWestEast : StandardCursorType.SizeNorthSouth)
            : (horizontal ? StandardCursorType.SizeNorthSouth : StandardCursorType.SizeWestEast);

        // One shared instance per cursor the ruler ever takes, made when first
        // asked for and only replaced when another is needed.
        if (!RulerCursors.TryGetValue(type, out var cursor))
        {
            try
            {
                cursor = new Cursor(type);
            }
            catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
            {
                // A failed cursor is cached as null, so creating it is not tried again, and the
                // ruler keeps its current cursor.
                cursor = null;
            }

            RulerCursors[type] = cursor;
        }

        // The cursor is only assigned when it changes, not on every move.
        if (cursor is not null && !ReferenceEquals(ruler.Cursor, cursor))
        {
            ruler.Cursor = cursor;
        }
    }
}
