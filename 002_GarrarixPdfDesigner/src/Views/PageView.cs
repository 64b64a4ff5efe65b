using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// One laid-out page on the canvas: the page drawn by the <see cref="PagePainter"/> at the zoom,
/// with the marks the designer lays over it (margins, guides, the selection and its handles, the
/// drop place, problem pins, the table + buttons, letter zones and the master's overlay). A press or
/// a move of the pointer is reported in page points through <see cref="PagePointPressedEvent"/> and
/// <see cref="PagePointMovedEvent"/>.
/// </summary>
public sealed class PageView : Control
{
    /// <summary>The colour of the guides, on the page and on the rulers.</summary>
    public static readonly Color GuideColor = Color.FromRgb(0x00, 0xB4, 0xD8);

    private static readonly Color SelectionColor = Color.FromRgb(0x25, 0x63, 0xEB);
    private const double BadgeRadius = 7;
    private const double ButtonRadius = 8;

    public static readonly StyledProperty<PageScene?> SceneProperty = AvaloniaProperty.Register<PageView, PageScene?>(nameof(Scene));
    public static readonly StyledProperty<double> ScaleProperty = AvaloniaProperty.Register<PageView, double>(nameof(Scale), CanvasViewModel.PixelsPerPoint);
    public static readonly StyledProperty<bool> ShowMarginsProperty = AvaloniaProperty.Register<PageView, bool>(nameof(ShowMargins), true);
    public static readonly StyledProperty<IReadOnlyList<PageBox>> HighlightsProperty = AvaloniaProperty.Register<PageView, IReadOnlyList<PageBox>>(nameof(Highlights), []);
    public static readonly StyledProperty<IReadOnlyList<PageBox>> HoverHighlightsProperty = AvaloniaProperty.Register<PageView, IReadOnlyList<PageBox>>(nameof(HoverHighlights), []);
    public static readonly StyledProperty<DropTarget?> DropTargetProperty = AvaloniaProperty.Register<PageView, DropTarget?>(nameof(DropTarget));
    public static readonly StyledProperty<int> HandlesProperty = AvaloniaProperty.Register<PageView, int>(nameof(Handles));
    public static readonly StyledProperty<IReadOnlyList<Guide>> GuidesProperty = AvaloniaProperty.Register<PageView, IReadOnlyList<Guide>>(nameof(Guides), []);
    public static readonly StyledProperty<Guide?> GuidePreviewProperty = AvaloniaProperty.Register<PageView, Guide?>(nameof(GuidePreview));
    public static readonly StyledProperty<IReadOnlyList<SmartGuideLine>> SmartGuidesProperty = AvaloniaProperty.Register<PageView, IReadOnlyList<SmartGuideLine>>(nameof(SmartGuides), []);
    public static readonly StyledProperty<PageBox?> MarqueeProperty = AvaloniaProperty.Register<PageView, PageBox?>(nameof(Marquee));
    public static readonly StyledProperty<IReadOnlyList<ColumnGuide>> ColumnGuidesProperty = AvaloniaProperty.Register<PageView, IReadOnlyList<ColumnGuide>>(nameof(ColumnGuides), []);
    public static readonly StyledProperty<IReadOnlyList<ZoneOverlay>> ZonesProperty = AvaloniaProperty.Register<PageView, IReadOnlyList<ZoneOverlay>>(nameof(Zones), []);
    public static readonly StyledProperty<MasterOverlay?> MasterOverlayProperty = AvaloniaProperty.Register<PageView, MasterOverlay?>(nameof(MasterOverlay));
    public static readonly StyledProperty<IReadOnlyList<ProblemBadge>> ProblemBadgesProperty = AvaloniaProperty.Register<PageView, IReadOnlyList<ProblemBadge>>(nameof(ProblemBadges), []);
    public static readonly StyledProperty<IReadOnlyList<TableAddButton>> TableAddButtonsProperty = AvaloniaProperty.Register<PageView, IReadOnlyList<TableAddButton>>(nameof(TableAddButtons), []);

    /// <summary>A press on the page, in page points.</summary>
    public static readonly RoutedEvent<PagePointPressedEventArgs> PagePointPressedEvent =
        RoutedEvent.Register<PageView, PagePointPressedEventArgs>(nameof(PagePointPressed), RoutingStrategies.Bubble);

    /// <summary>A move of the pointer over the page, in page points.</summary>
    public static readonly RoutedEvent<PagePointPressedEventArgs> PagePointMovedEvent =
        RoutedEvent.Register<PageView, PagePointPressedEventArgs>(nameof(PagePointMoved), RoutingStrategies.Bubble);

    static PageView()
    {
        AffectsMeasure<PageView>(SceneProperty, ScaleProperty);
        AffectsRender<PageView>(SceneProperty, ScaleProperty, ShowMarginsProperty, HighlightsProperty, HoverHighlightsProperty,
            DropTargetProperty, HandlesProperty, GuidesProperty, GuidePreviewProperty, SmartGuidesProperty, MarqueeProperty,
            ColumnGuidesProperty, ZonesProperty, MasterOverlayProperty, ProblemBadgesProperty, TableAddButtonsProperty);
    }

    public event EventHandler<PagePointPressedEventArgs>? PagePointPressed { add => AddHandler(PagePointPressedEvent, value); remove => RemoveHandler(PagePointPressedEvent, value); }
    public event EventHandler<PagePointPressedEventArgs>? PagePointMoved { add => AddHandler(PagePointMovedEvent, value); remove => RemoveHandler(PagePointMovedEvent, value); }

    public PageScene? Scene { get => GetValue(SceneProperty); set => SetValue(SceneProperty, value); }
    public double Scale { get => GetValue(ScaleProperty); set => SetValue(ScaleProperty, value); }
    public bool ShowMargins { get => GetValue(ShowMarginsProperty); set => SetValue(ShowMarginsProperty, value); }
    public IReadOnlyList<PageBox> Highlights { get => GetValue(HighlightsProperty); set => SetValue(HighlightsProperty, value); }
    public IReadOnlyList<PageBox> HoverHighlights { get => GetValue(HoverHighlightsProperty); set => SetValue(HoverHighlightsProperty, value); }
    public DropTarget? DropTarget { get => GetValue(DropTargetProperty); set => SetValue(DropTargetProperty, value); }
    public int Handles { get => GetValue(HandlesProperty); set => SetValue(HandlesProperty, value); }
    public IReadOnlyList<Guide> Guides { get => GetValue(GuidesProperty); set => SetValue(GuidesProperty, value); }
    public Guide? GuidePreview { get => GetValue(GuidePreviewProperty); set => SetValue(GuidePreviewProperty, value); }
    public IReadOnlyList<SmartGuideLine> SmartGuides { get => GetValue(SmartGuidesProperty); set => SetValue(SmartGuidesProperty, value); }
    public PageBox? Marquee { get => GetValue(MarqueeProperty); set => SetValue(MarqueeProperty, value); }
    public IReadOnlyList<ColumnGuide> ColumnGuides { get => GetValue(ColumnGuidesProperty); set => SetValue(ColumnGuidesProperty, value); }
    public IReadOnlyList<ZoneOverlay> Zones { get => GetValue(ZonesProperty); set => SetValue(ZonesProperty, value); }
    public MasterOverlay? MasterOverlay { get => GetValue(MasterOverlayProperty); set => SetValue(MasterOverlayProperty, value); }
    public IReadOnlyList<ProblemBadge> ProblemBadges { get => GetValue(ProblemBadgesProperty); set => SetValue(ProblemBadgesProperty, value); }
    public IReadOnlyList<TableAddButton> TableAddButtons { get => GetValue(TableAddButtonsProperty); set => SetValue(TableAddButtonsProperty, value); }

    protected override Size MeasureOverride(Size availableSize)
        => Scene is { } scene ? new Size(scene.Width * Scale, scene.Height * Scale) : default;

    public override void Render(DrawingContext context)
    {
        if (Scene is not { } scene)
        {
            return;
        }
        double scale = Scale;
        context.FillRectangle(Brushes.White, new Rect(0, 0, scene.Width * scale, scene.Height * scale));
        // The scene is in points; the painter draws it in the scaled space, as the thumbnails do.
        using (context.PushTransform(Matrix.CreateScale(scale, scale)))
        {
            PagePainter.Paint(context, scene, scale);
        }

        if (ShowMargins && scene.ContentArea is { } body)
        {
            context.DrawRectangle(new Pen(new SolidColorBrush(Colors.Gray, 0.5), 1, DashStyle.Dash), ToScreen(body.X, body.Y, body.Width, body.Height));
        }
        var guidePen = new Pen(new SolidColorBrush(GuideColor), 1);
        foreach (var guide in GuidePreview is { } preview ? [.. Guides, preview] : Guides)
        {
            DrawLine(context, guidePen, guide.Axis, guide.Position, 0, guide.Axis == GuideAxis.Vertical ? scene.Height : scene.Width);
        }
        var smartPen = new Pen(Brushes.Magenta, 1);
        foreach (var line in SmartGuides)
        {
            DrawLine(context, smartPen, line.Axis, line.Position, line.Start, line.End);
        }
        foreach (var column in ColumnGuides)
        {
            context.DrawLine(new Pen(column.Active ? new SolidColorBrush(SelectionColor) : Brushes.LightGray, 1),
                new Point(column.X * scale, column.Top * scale), new Point(column.X * scale, column.Bottom * scale));
        }
        foreach (var zone in Zones)
        {
            var z = zone.Zone;
            context.DrawRectangle(new Pen(new SolidColorBrush(Colors.Orange, zone.Active ? 1 : 0.4), 1, DashStyle.Dot), ToScreen(z.X, z.Y, z.Width, z.Height));
        }
        if (MasterOverlay is { UsesMaster: false })
        {
            context.FillRectangle(new SolidColorBrush(Colors.Gray, 0.25), new Rect(0, 0, scene.Width * scale, scene.Height * scale));
        }
        var hover = new Pen(new SolidColorBrush(SelectionColor, 0.4), 1);
        foreach (var box in HoverHighlights)
        {
            context.DrawRectangle(hover, ToScreen(box));
        }
        var selection = new Pen(new SolidColorBrush(SelectionColor), 1.5);
        foreach (var box in Highlights)
        {
            context.DrawRectangle(selection, ToScreen(box));
            if (Handles != 0)
            {
                var r = ToScreen(box);
                foreach (var corner in HandlePoints(r))
                {
                    context.FillRectangle(new SolidColorBrush(SelectionColor), new Rect(corner.X - 3, corner.Y - 3, 6, 6));
                }
            }
        }
        if (Marquee is { } marquee)
        {
            context.DrawRectangle(new SolidColorBrush(SelectionColor, 0.1), selection, ToScreen(marquee));
        }
        if (DropTarget is { } drop)
        {
            var r = ToScreen(drop.Box);
            var pen = new Pen(drop.IsAllowed ? new SolidColorBrush(SelectionColor) : Brushes.Red, 2);
            switch (drop.Placement)
            {
                case Editing.DropPlacement.Before: context.DrawLine(pen, r.TopLeft, r.TopRight); break;
                case Editing.DropPlacement.After: context.DrawLine(pen, r.BottomLeft, r.BottomRight); break;
                default: context.DrawRectangle(pen, r); break;
            }
        }
        foreach (var badge in ProblemBadges)
        {
            context.DrawEllipse(badge.IsError ? Brushes.Red : Brushes.Orange, null, BadgeCentre(badge), BadgeRadius, BadgeRadius);
        }
        foreach (var button in TableAddButtons)
        {
            context.DrawEllipse(new SolidColorBrush(SelectionColor), null, ButtonCentre(button), ButtonRadius, ButtonRadius);
        }
    }

    /// <summary>The page's size on screen, in view pixels; empty without a scene.</summary>
    public Size PageSize => Scene is { } scene ? new Size(scene.Width * Scale, scene.Height * Scale) : default;

    /// <summary>
    /// The resize handle of the first highlighted box at a point of this control, in view pixels:
    /// 0, 1 and 2 along the top, 3 and 4 at the sides, 5, 6 and 7 along the bottom (the numbering
    /// <see cref="Snapping.Resize"/> reads); -1 for none or while the boxes show no handles.
    /// </summary>
    public int HandleAt(Point point)
    {
        if (Handles == 0 || Highlights.Count == 0)
        {
            return -1;
        }

        Point[] handles = HandlePoints(ToScreen(Highlights[0]));
        for (int i = 0; i < handles.Length; i++)
        {
            if (Math.Abs(handles[i].X - point.X) <= HandleReach && Math.Abs(handles[i].Y - point.Y) <= HandleReach)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>The guide whose line passes within reach of a point of this control, in view pixels; null for none.</summary>
    public Guide? GuideAt(Point point) => Guides.FirstOrDefault(guide =>
        Math.Abs((guide.Axis == GuideAxis.Vertical ? point.X : point.Y) - guide.Position * Scale) <= HandleReach);

    /// <summary>The eight handles of a box on screen, in the order <see cref="HandleAt"/> numbers them.</summary>
    private static Point[] HandlePoints(Rect r) =>
    [
        r.TopLeft, new Point(r.Center.X, r.Top), r.TopRight,
        new Point(r.Left, r.Center.Y), new Point(r.Right, r.Center.Y),
        r.BottomLeft, new Point(r.Center.X, r.Bottom), r.BottomRight,
    ];

    /// <summary>How far from a handle or a guide a press still takes it, in view pixels.</summary>
    private const double HandleReach = 5;

    /// <summary>The table + button at a point of this control, or null.</summary>
    public TableAddButton? TableAddButtonAt(Point point)
        => TableAddButtons.FirstOrDefault(b => Distance(ButtonCentre(b), point) <= ButtonRadius);

    /// <summary>The problem pin at a point of this control, or null.</summary>
    public ProblemBadge? BadgeAt(Point point)
        => ProblemBadges.FirstOrDefault(b => Distance(BadgeCentre(b), point) <= BadgeRadius);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (Scene is not { } scene)
        {
            return;
        }
        var at = e.GetPosition(this);
        RaiseEvent(new PagePointPressedEventArgs(PagePointPressedEvent, scene.Number, at.X / Scale, at.Y / Scale)
        {
            KeyModifiers = e.KeyModifiers,
            IsRightButton = e.GetCurrentPoint(this).Properties.IsRightButtonPressed,
            Source = this,
        });
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (Scene is not { } scene)
        {
            return;
        }
        var at = e.GetPosition(this);
        RaiseEvent(new PagePointPressedEventArgs(PagePointMovedEvent, scene.Number, at.X / Scale, at.Y / Scale)
        {
            KeyModifiers = e.KeyModifiers,
            Source = this,
        });
    }

    private Rect ToScreen(PageBox box) => ToScreen(box.X, box.Y, box.Width, box.Height);

    private Rect ToScreen(double x, double y, double width, double height) => new(x * Scale, y * Scale, width * Scale, height * Scale);

    private void DrawLine(DrawingContext context, Pen pen, GuideAxis axis, double position, double start, double end)
    {
        if (axis == GuideAxis.Vertical)
        {
            context.DrawLine(pen, new Point(position * Scale, start * Scale), new Point(position * Scale, end * Scale));
        }
        else
        {
            context.DrawLine(pen, new Point(start * Scale, position * Scale), new Point(end * Scale, position * Scale));
        }
    }

    private Point BadgeCentre(ProblemBadge badge) => new((badge.Box.X + badge.Box.Width) * Scale, badge.Box.Y * Scale);

    private Point ButtonCentre(TableAddButton button)
    {
        var (x, y) = button.Center;
        return new Point(x * Scale, y * Scale);
    }

    private static double Distance(Point a, Point b) => Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)));
}
