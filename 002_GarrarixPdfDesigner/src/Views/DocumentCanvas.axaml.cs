/*
 * Hosts the scrolling list of document pages, turns pointer presses, moves and double taps into
 * page coordinates for the CanvasViewModel, and keeps the view model's viewport and scroll offset
 * in step with the scroller. The constructor wires every handler, and each DataContext change
 * moves the view model subscriptions from the old model to the new one. A press on a shape that is
 * already selected is held in pendingSelect until pointer release, so dragging a selection does
 * not shrink it to one shape. A Scale change first moves the scroll offset so an anchor point
 * stays put, then animates the ScaleTransform from the old-to-new ratio back to 1.
 */
using System.ComponentModel;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class DocumentCanvas : UserControl
{
  /// <summary>
  /// Gap between flush pages, and the fit-page vertical margin.
  /// </summary>
  public const double PageTopGap = 12;

  /// <summary>
  /// Lowest starting scale for the zoom animation: zooming in 4x would start at 0.25, but it is
  /// clamped to 0.5.
  /// </summary>
  public const double MinZoomStartRatio = 0.5;

  public const string KeepsTextEditClass = "keepsTextEdit";

  /// <summary>
  /// The two rulers track the live scroller offset through this transform’s bindings, so they
  /// stay perfectly level through a smooth zoom where the async viewport catches up late.
  /// </summary>
  internal ScaleTransform ZoomTransform => zoom;

  /// <summary>
  /// Setting this moves the scroller vertically through OnPropertyChanged and keeps the horizontal
  /// offset.
  /// </summary>
  public double ScrollTop
  {
    get => GetValue(ScrollTopProperty);
    set => SetValue(ScrollTopProperty, value);
  }

  /// <summary>
  /// Restarted on each scale change, so a new zoom animation cancels the one still running.
  /// </summary>
  private readonly MotionSlot zoomMotion = new();
  private readonly MotionSlot scrollMotion = new();
  private double expectedOffset = double.NaN;
  private readonly ScaleTransform zoom = new();
  private bool navigating;
  /// <summary>
  /// Press events held until pointer release and then applied by SelectPending or ClickPending.
  /// </summary>
  private PagePointPressedEventArgs? pendingSelect;
  private PagePointPressedEventArgs? pendingClick;
  private CanvasViewModel? canvas;
  /// <summary>
  /// Scale last applied to the view, so a Scale change can be turned into a ratio against it.
  /// </summary>
  private double shownScale;
  /// <summary>
  /// True while SetViewport writes the viewport, so any scale change that write causes skips
  /// anchoring and animation.
  /// </summary>
  private bool resizing;
  private RulerDrag? rulerDrag;
  private CanvasViewModel? rulerCanvas;
  private TopLevel? focusLevel;
  private Point? pendingAnchor;
  private bool immediateZoom;
  private PageIndexEventArgs? pendingFocus;
  private Point? panFrom;
  private Vector panOffset;
  private bool spaceDown;
  private double pinchStartZoom;
  private TopLevel? keyLevel;

  internal bool IsScrolling => scrollMotion.IsRunning;

  public DocumentCanvas()
  {
    InitializeComponent();
    // The transform acts on the page list alone, so the zoom animation is visual and never changes
    // layout.
    PageList.RenderTransform = zoom;
    PageScroller.SizeChanged += (_, e) => SetViewport(e.NewSize);
    PageScroller.ScrollChanged += (_, _) =>
    {
      if (canvas is not null) canvas.ScrollOffset = PageScroller.Offset;
      OnScrolled();
    };
    // Unsubscribing the old model first keeps a model from getting handlers twice and stops a
    // replaced model from driving this view.
    DataContextChanged += (_, _) =>
    {
      if (canvas is not null)
      {
        canvas.ScrollToPageRequested -= OnScrollToPageRequested;
        canvas.ZoomFocusRequested -= OnZoomFocusRequested;
        canvas.PropertyChanged -= OnCanvasPropertyChanged;
        canvas.PropertyChanged -= OnTextEditChanged;
      }
      canvas = DataContext as CanvasViewModel;
      if (canvas is not null)
      {
        // Seeding the scale means the first real Scale change is measured against the scale the
        // view starts at.
        shownScale = canvas.Scale;
        SetViewport(PageScroller.Bounds.Size);
        canvas.ScrollToPageRequested += OnScrollToPageRequested;
        canvas.ZoomFocusRequested += OnZoomFocusRequested;
        canvas.PropertyChanged += OnCanvasPropertyChanged;
        canvas.PropertyChanged += OnTextEditChanged;
      }
      AttachRulers(canvas);
    };

    // The checks run in order: table add button, then problem badge, then selection. Both hit
    // tests take control pixels, so the page coordinates are multiplied by the view's Scale.
    PageList.AddHandler(PageView.PagePointPressedEvent, (_, e) =>
    {
      e.Handled = true;
      pendingClick = null;
      if (!e.IsRightButton && e.KeyModifiers == KeyModifiers.None &&
          e.Source is PageView p &&
          p.TableAddButtonAt(new Point(e.X * p.Scale, e.Y * p.Scale)) is { } add)
      {
        pendingSelect = null;
        canvas?.PressTableAddButton(add);
        return;
      }
      if (!e.IsRightButton && e.KeyModifiers == KeyModifiers.None &&
          e.Source is PageView b &&
          b.BadgeAt(new Point(e.X * b.Scale, e.Y * b.Scale)) is { } badge)
      {
        pendingSelect = null;
        canvas?.SelectProblemBadge(badge);
        return;
      }

      // ctrl/shift/cmd-click toggles membership in the selection (right-button belongs to the
      // context menu). A plain left click may belong to a drag of an already-selected
      // selection, so on a shape that is already selected it is only *decided* "select this
      // one" on release.
      if (!e.IsRightButton &&
          (e.KeyModifiers.HasFlag(KeyModifiers.Control) ||
           e.KeyModifiers.HasFlag(KeyModifiers.Shift) ||
           e.KeyModifiers.HasFlag(KeyModifiers.Meta)))
      {
        pendingSelect = null;
        canvas?.TogglePoint(e.PageNumber, e.X, e.Y);
      }
      else if (e.IsRightButton && IsInSelection(e))
      {
        // Right-click on the selection: the context menu acts on it, so it stays as it is.
        pendingSelect = null;
      }
      else
      {
        // Only a plain left click is remembered as a click, to be reported on release.
        pendingClick = e.IsRightButton || e.KeyModifiers != KeyModifiers.None ? null : e;
        if (IsInSelection(e))
        {
          pendingSelect = e;
        }
        else
        {
          pendingSelect = null;
          canvas?.SelectPoint(e.PageNumber, e.X, e.Y);
        }
      }
    }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    // Handled releases are included, so a pending select or click is still applied when a child
    // control handles the release.
    PageList.AddHandler(InputElement.PointerReleasedEvent, (_, _) =>
    {
      SelectPending();
      ClickPending();
    }, RoutingStrategies.Bubble, handledEventsToo: true);
    PageList.AddHandler(InputElement.DoubleTappedEvent, OnDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    PageList.AddHandler(InputElement.KeyDownEvent, OnInlineEditorKeyDown, RoutingStrategies.Tunnel);
    PageList.AddHandler(InputElement.LostFocusEvent, OnInlineEditorLostFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    QuickInsertList.AddHandler(InputElement.TappedEvent, OnQuickInsertTapped);
    FieldCompletionList.AddHandler(InputElement.TappedEvent, OnFieldCompletionTapped);
    PageList.AddHandler(PageView.PagePointMovedEvent, (_, e) =>
    {
      canvas?.HoverPoint(e.PageNumber, e.X, e.Y);
      e.Handled = true;
    }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

    InitializeRulers();
    InitializeZoomAndPan();
  }

  /// <summary>Abort a pending click-selection, e.g. before a right-click context menu.</summary>
  public void CancelPendingSelect()
  {
    pendingSelect = null;
    pendingClick = null;
  }

  /// <summary>
  /// Clamps to the scrollable range: with an extent height of 2000 and a viewport of 800, maxY is
  /// 1200, so a request for 1500 scrolls to 1200.
  /// </summary>
  public void ScrollTo(Vector offset)
  {
    var maxX = Math.Max(0, PageScroller.Extent.Width - PageScroller.Viewport.Width);
    var maxY = Math.Max(0, PageScroller.Extent.Height - PageScroller.Viewport.Height);
    PageScroller.Offset = new Vector(Math.Clamp(offset.X, 0, maxX), Math.Clamp(offset.Y, 0, maxY));
  }

  /// <summary>
  /// Finds the PageView from the source, its ancestors, or the first PageView under the nearest
  /// Panel ancestor. It returns the page number and unscaled page coordinates (300 px at scale 1.5
  /// gives 200), or null when the point is off the page or the view has no scene.
  /// </summary>
  public static (PageView View, int Page, double X, double Y)? PagePointOf(Visual source, Point position, Visual relativeTo)
  {
    ArgumentNullException.ThrowIfNull(relativeTo);
    if (source is not PageView view)
    {
      view = source?.FindAncestorOfType<PageView>(includeSelf: true)
        ?? source?.FindAncestorOfType<Panel>(includeSelf: true)
               ?.GetVisualDescendants().OfType<PageView>().FirstOrDefault()
        ?? null!;
    }
    // A PageView shows only its placeholder unless its page is near the viewport; a click on one
    // would otherwise miss. Resolve the shown page under the point instead.
    if (view is not null && !IsShownPage(view))
    {
      view = view.FindAncestorOfType<DocumentCanvas>()?.PageViews()
        .FirstOrDefault(v =>
          relativeTo.TranslatePoint(position, v) is { } q &&
          q.X >= 0 && q.Y >= 0 && q.X <= v.PageSize.Width && q.Y <= v.PageSize.Height)!;
    }
    if (view is null || view.Scene is not { } scene || view.Scale <= 0) return null;
    // Page-local coordinates come straight from the control’s transform.
    if (relativeTo.TranslatePoint(position, view) is not { } pagePosition) return null;
    var size = view.PageSize;
    if (pagePosition.X < 0 || pagePosition.Y < 0 || pagePosition.X > size.Width || pagePosition.Y > size.Height)
      return null;
    return (view, scene.Number, pagePosition.X / view.Scale, pagePosition.Y / view.Scale);
  }

  /// <summary>
  /// Unlike PagePointOf, this always picks some visible page and clamps the point onto it, so a
  /// point between pages still lands on a page.
  /// </summary>
  public (PageView View, int Page, double X, double Y)? NearestPagePoint(Point position, Visual relativeTo)
  {
    ArgumentNullException.ThrowIfNull(relativeTo);
    (PageView View, int PageNumber, double X, double Y)? nearest = null;
    var distance = double.MaxValue;
    foreach (var view in PageViews())
    {
      if (view is not { Scene: { } scene } || view.Scale <= 0 || !view.IsEffectivelyVisible) continue;
      if (relativeTo.TranslatePoint(position, view) is not { } pagePosition) continue;
      var size = view.PageSize;
      var x = Math.Clamp(pagePosition.X, 0, size.Width);
      var y = Math.Clamp(pagePosition.Y, 0, size.Height);
      // Vertical distance counts in full and horizontal distance is divided by 1000, so the page
      // level with the point wins. A point 50 px above page A and 400 px right of page B, within
      // B's height, costs 50 for A and 0.4 for B.
      var cost = Math.Abs(pagePosition.Y - y) + Math.Abs(pagePosition.X - x) / 1000;
      if (cost >= distance) continue;
      distance = cost;
      nearest = (view, scene.Number, x / view.Scale, y / view.Scale);
    }
    return nearest;
  }

  protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
  {
    ArgumentNullException.ThrowIfNull(change);
    base.OnPropertyChanged(change);
    if (change.Property == ScrollTopProperty)
      PageScroller.Offset = new Vector(PageScroller.Offset.X, ScrollTop);
  }

  /// <summary>
  /// The finally block clears the resizing flag even if the Viewport setter throws.
  /// </summary>
  private void SetViewport(Size size)
  {
    if (canvas is null) return;
    resizing = true;
    try
    {
      canvas.Viewport = new Size(Math.Max(0, size.Width - 3), Math.Max(0, size.Height));
    }
    finally
    {
      resizing = false;
    }
  }

  /// <summary>
  /// Only Scale changes matter here. A focus request is taken now but put back when the change is
  /// skipped (during a resize, with no pages, or for a change under 0.001), so the next real zoom
  /// still uses it.
  /// </summary>
  private void OnCanvasPropertyChanged(object? sender, PropertyChangedEventArgs e)
  {
    if (e.PropertyName != nameof(CanvasViewModel.Scale) || canvas is null) return;
    var previous = shownScale;
    shownScale = canvas.Scale;
    var focus = pendingFocus;
    pendingFocus = null;
    if (resizing || previous <= 0 || canvas.Pages.Count == 0 || Math.Abs(previous - shownScale) < 0.001)
    {
      pendingFocus = focus;
      return;
    }
    var animate = Motion.GetIsEnabled(this) && !immediateZoom && !ZoomsImmediately;
    // With no animation and no focus or anchor, the offset is left where it is.
    if (!animate && focus is null && pendingAnchor is null) return;
    zoomMotion.Stop();
    // The origin is the focused box, centered through CenterOn, or else the pending anchor, or
    // else the top center of the viewport, kept fixed through the new scale.
    var origin = focus?.Box is { } box
      ? CenterOn(focus.Index, box)
      : AnchorAtNewScale(shownScale / previous, pendingAnchor ?? new Point(PageScroller.Viewport.Width / 2, 0));
    // The animation starts at the old-to-new ratio: zooming from 1 to 2 starts at 0.5 and grows to
    // 1, and zooming from 2 to 1 starts at 2 and shrinks to 1.
    var from = Math.Max(MinZoomStartRatio, previous / shownScale);
    if (origin is not { } point || !animate)
    {
      if (origin is not null)
      {
        zoom.ScaleX = 1;
        zoom.ScaleY = 1;
        UpdateRulers();
      }
      return;
    }
    // Scaling around the anchor makes the animation grow or shrink about the point the user is
    // looking at.
    PageList.RenderTransformOrigin = new RelativePoint(point, RelativeUnit.Absolute);
    var token = zoomMotion.Restart();
    var scaleX = Motion.Play(PageList, zoom, ScaleTransform.ScaleXProperty, from, 1, Motion.Normal, token);
    var scaleY = Motion.Play(PageList, zoom, ScaleTransform.ScaleYProperty, from, 1, Motion.Normal, token);
    UpdateRulersAfter(scaleX, scaleY);
  }

  /// <summary>
  /// Stopped or replaced animations end their tasks with these exceptions, and the rulers are
  /// updated either way once both axes settle.
  /// </summary>
  private async void UpdateRulersAfter(Task first, Task second)
  {
    try
    {
      await Task.WhenAll(first, second).ConfigureAwait(true);
    }
    catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException)
    {
    }
    UpdateRulers();
  }

  /// <summary>
  /// Picks a visible realized page whose top is at or above the view point, or else the first one
  /// found, and measures the point's offset from that page's top-left. The part inside the page is
  /// scaled by the factor and the part outside is not. The method then scrolls so the scaled point
  /// returns under the view point, and returns that point in page-list coordinates as the transform
  /// origin.
  /// </summary>
  private Point? AnchorAtNewScale(double factor, Point view)
  {
    var index = -1;
    var pageSize = default(Size);
    var offsetX = 0.0;
    var offsetY = 0.0;
    foreach (var container in PageList.GetRealizedContainers())
    {
      if (!container.IsVisible || PageOf(container) is not { } page ||
          page.TranslatePoint(default(Point), PageScroller) is not { } topLeft)
        continue;
      if (index >= 0 && topLeft.Y > view.Y) continue;
      index = PageList.IndexFromContainer(container);
      pageSize = page.Bounds.Size;
      offsetX = view.X - topLeft.X;
      offsetY = view.Y - topLeft.Y;
    }
    if (index < 0) return null;

    var insideX = Math.Clamp(offsetX, 0, pageSize.Width);
    var insideY = Math.Clamp(offsetY, 0, pageSize.Height);
    var outsideX = offsetX - insideX;
    var outsideY = offsetY - insideY;
    // The page is realized again so its container can be found and measured at the new scale.
    RealizePage(index);
    if (PageList.ContainerFromIndex(index) is not { } realized ||
        PageOf(realized) is not { } target ||
        target.TranslatePoint(new Point(insideX * factor + outsideX, insideY * factor + outsideY), PageList) is not { } anchor ||
        PageList.TranslatePoint(anchor, PageScroller) is not { } shown)
      return null;

    var wantedX = PageScroller.Offset.X + (shown.X - view.X);
    var wantedY = PageScroller.Offset.Y + (shown.Y - view.Y);
    var x = Math.Clamp(wantedX, 0, Math.Max(0, PageScroller.Extent.Width - PageScroller.Viewport.Width));
    var y = Math.Clamp(wantedY, 0, Math.Max(0, PageScroller.Extent.Height - PageScroller.Viewport.Height));
    PageScroller.Offset = new Vector(x, y);
    var start = Math.Max(MinZoomStartRatio, 1 / factor);
    // When clamping leaves the scroll short of what it wanted, the origin is shifted by the
    // shortfall over (1 - start). A transform origin moved by d moves content by (1 - start)·d at
    // the start scale, so the shift makes up for the shortfall. Near a start of 1 this would
    // divide by almost zero, so it is skipped.
    if (Math.Abs(1 - start) > 0.01)
      anchor = new Point(anchor.X - (wantedX - x) / (1 - start), anchor.Y - (wantedY - y) / (1 - start));
    return anchor;
  }

  /// <summary>True if the shape at the press point (either page) is already selected, so the
  /// pending handling must not clear it down to the single clicked one.</summary>
  private static bool IsInSelection(PagePointPressedEventArgs e)
  {
    // Highlight boxes are in page coordinates, but HandleAt takes control pixels, so only the
    // handle test scales the point.
    if (e.Source is PageView v && v.DataContext is PageViewModel page)
      return page.Highlights.Any(b =>
          e.X >= b.X && e.X <= b.X + b.Width &&
          e.Y >= b.Y && e.Y <= b.Y + b.Height) ||
        v.HandleAt(new Point(e.X * v.Scale, e.Y * v.Scale)) >= 0;
    return false;
  }

  private void SelectPending()
  {
    var pending = pendingSelect;
    if (pending is null) return;
    // The field is cleared before the call, so a nested release cannot apply the same selection
    // twice.
    pendingSelect = null;
    canvas?.SelectPoint(pending.PageNumber, pending.X, pending.Y);
  }

  private void ClickPending()
  {
    var pending = pendingClick;
    if (pending is null) return;
    pendingClick = null;
    canvas?.ClickPoint(pending.PageNumber, pending.X, pending.Y);
  }

  private void OnDoubleTapped(object? sender, TappedEventArgs e)
  {
    // Double taps inside a TextBox are left to the editor.
    if (canvas is null || e.Source is not Visual source ||
        source.FindAncestorOfType<TextBox>(includeSelf: true) is not null ||
        PagePointOf(source, e.GetPosition(this), this) is not (_, var page, var x, var y))
      return;
    // Both pending actions are dropped, so the release after the double tap does not select or
    // click again.
    pendingSelect = null;
    pendingClick = null;
    e.Handled = true;
    canvas.DoubleClickPoint(page, x, y);
  }

  private void OnInlineEditorKeyDown(object? sender, KeyEventArgs e)
  {
    // The tunnel handler sees keys before the editor does. The quick-insert picker and field
    // completion get each key first, and only the rest are tried as writing keys.
    if (e.Source is not RichTextBox { Name: "InlineEditor" } box || canvas?.TextEdit is not { } edit)
      return;
    if (HandleQuickInsertKey(e) || HandleFieldCompletionKey(e)) return;
    if (HandleWritingKey(box, edit, e))
      e.Handled = true;
  }

  private void OnInlineEditorLostFocus(object? sender, RoutedEventArgs e)
  {
    if (e.Source is not RichTextBox { Name: "InlineEditor" } box)
      return;
    // The edit is captured now, so the deferred commit acts on the edit that lost focus even if
    // TextEdit changes before the post runs.
    var lost = canvas?.TextEdit;
    // Posting at Input priority waits until focus has settled before deciding whether to commit.
    Dispatcher.UIThread.Post(() => CommitUnlessFormatting(box, lost), DispatcherPriority.Input);
  }

  private bool HandleQuickInsertKey(KeyEventArgs e)
  {
    // Only an open picker with no modifier keys takes the key, and any other key returns false so
    // the editor still gets it.
    if (canvas?.QuickInsert is not { IsOpen: true } picker || e.KeyModifiers != KeyModifiers.None)
      return false;
    switch (e.Key)
    {
      case Key.Down:
        picker.Move(1);
        break;
      case Key.Up:
        picker.Move(-1);
        break;
      case Key.Tab or Key.Enter:
        picker.ChooseCommand.ExecuteAsync(null);
        break;
      case Key.Escape:
        picker.Dismiss();
        break;
      default:
        return false;
    }
    e.Handled = true;
    return true;
  }
}
