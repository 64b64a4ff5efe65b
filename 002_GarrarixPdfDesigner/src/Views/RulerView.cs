using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// The editor's ruler: one strip beside the page showing the page edges, the margin bands,
/// the selection, the paragraph indents, the page's guides and the pointer. The numbers
/// behind its marks are <see cref="Garrarix.Pdf.Designer.ViewModels.RulerScale"/>'s.
/// </summary>
public sealed class RulerView : Control
{
    /// <summary>Both rulers' size across the strip.</summary>
    public const double Thickness = 20;

    /// <summary>
    /// How close along the ruler the pointer has to be for a margin or indent marker to be
    /// grabbed.
    /// </summary>
    public const double MarginGrip = 5;

    /// <summary>How far from the strip's top the first-line indent marker's band reaches.</summary>
    public const double IndentMarkerDepth = 7;

    public static readonly StyledProperty<Orientation> OrientationProperty =
        AvaloniaProperty.Register<RulerView, Orientation>(nameof(Orientation));

    public static readonly StyledProperty<MeasureUnit> UnitProperty =
        AvaloniaProperty.Register<RulerView, MeasureUnit>(nameof(Unit), MeasureUnit.Millimetre);

    /// <summary>
    /// The default is 96 pixels per inch over 72 points per inch.
    /// </summary>
    public static readonly StyledProperty<double> ScaleProperty =
        AvaloniaProperty.Register<RulerView, double>(nameof(Scale), 4.0 / 3);

    public static readonly StyledProperty<double> ZeroProperty =
        AvaloniaProperty.Register<RulerView, double>(nameof(Zero));

    /// <summary>
    /// NaN means "not set". Each of these stays undrawn until a host gives it a finite value, and
    /// the hit tests below never match a NaN edge.
    /// </summary>
    public static readonly StyledProperty<double> PageStartProperty =
        AvaloniaProperty.Register<RulerView, double>(nameof(PageStart), double.NaN);

    public static readonly StyledProperty<double> PageEndProperty =
        AvaloniaProperty.Register<RulerView, double>(nameof(PageEnd), double.NaN);

    public static readonly StyledProperty<double> MarginStartProperty =
        AvaloniaProperty.Register<RulerView, double>(nameof(MarginStart), double.NaN);

    public static readonly StyledProperty<double> MarginEndProperty =
        AvaloniaProperty.Register<RulerView, double>(nameof(MarginEnd), double.NaN);

    public static readonly StyledProperty<double> PointerPositionProperty =
        AvaloniaProperty.Register<RulerView, double>(nameof(PointerPosition), double.NaN);

    public static readonly StyledProperty<double> SelectionStartProperty =
        AvaloniaProperty.Register<RulerView, double>(nameof(SelectionStart), double.NaN);

    public static readonly StyledProperty<double> SelectionEndProperty =
        AvaloniaProperty.Register<RulerView, double>(nameof(SelectionEnd), double.NaN);

    public static readonly StyledProperty<double> IndentStartProperty =
        AvaloniaProperty.Register<RulerView, double>(nameof(IndentStart), double.NaN);

    public static readonly StyledProperty<double> IndentEndProperty =
        AvaloniaProperty.Register<RulerView, double>(nameof(IndentEnd), double.NaN);

    public static readonly StyledProperty<double> FirstLineIndentProperty =
        AvaloniaProperty.Register<RulerView, double>(nameof(FirstLineIndent), double.NaN);

    public static readonly StyledProperty<IReadOnlyList<double>?> GuideMarksProperty =
        AvaloniaProperty.Register<RulerView, IReadOnlyList<double>?>(nameof(GuideMarks));

    /// <summary>The guides' colour; the page's, not the ruler's own theme's.</summary>
    private static readonly IImmutableBrush GuideBrush =
        new ImmutableSolidColorBrush(PageView.GuideColor);

    static RulerView()
    {
        // Every property that changes what is drawn has to be listed here, or setting it will not
        // repaint the strip.
        AffectsRender<RulerView>(OrientationProperty, UnitProperty, ScaleProperty, ZeroProperty,
            PageStartProperty, PageEndProperty, MarginStartProperty, MarginEndProperty,
            PointerPositionProperty, SelectionStartProperty, SelectionEndProperty,
            GuideMarksProperty, IndentStartProperty, IndentEndProperty, FirstLineIndentProperty);
        // Only orientation changes the size the strip asks for; see MeasureOverride.
        AffectsMeasure<RulerView>(OrientationProperty);
        // Ticks are walked a pixel past each end, and labels or markers can reach over an edge, so
        // drawing is clipped to the strip.
        ClipToBoundsProperty.OverrideDefaultValue<RulerView>(true);
    }

    /// <summary>Which way this strip runs.</summary>
    public Orientation Orientation
    {
        get => GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    /// <summary>The unit the labels and numbers are in.</summary>
    public MeasureUnit Unit
    {
        get => GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    /// <summary>Device pixels per point; the zoom level.</summary>
    public double Scale
    {
        get => GetValue(ScaleProperty);
        set => SetValue(ScaleProperty, value);
    }

    /// <summary>The ruler's origin.</summary>
    public double Zero
    {
        get => GetValue(ZeroProperty);
        set => SetValue(ZeroProperty, value);
    }

    /// <summary>Where along the ruler the page begins and ends; no band when either is NaN.</summary>
    public double PageStart
    {
        get => GetValue(PageStartProperty);
        set => SetValue(PageStartProperty, value);
    }

    public double PageEnd
    {
        get => GetValue(PageEndProperty);
        set => SetValue(PageEndProperty, value);
    }

    /// <summary>The text area's edges, drawn as margin bands inside the page; no bands when NaN.</summary>
    public double MarginStart
    {
        get => GetValue(MarginStartProperty);
        set => SetValue(MarginStartProperty, value);
    }

    public double MarginEnd
    {
        get => GetValue(MarginEndProperty);
        set => SetValue(MarginEndProperty, value);
    }

    /// <summary>Where the pointer is along the ruler; no mark when NaN.</summary>
    public double PointerPosition
    {
        get => GetValue(PointerPositionProperty);
        set => SetValue(PointerPositionProperty, value);
    }

    /// <summary>The selected range, along the ruler; no band when either is NaN.</summary>
    public double SelectionStart
    {
        get => GetValue(SelectionStartProperty);
        set => SetValue(SelectionStartProperty, value);
    }

    /// <summary>Where the paragraph's text begins and ends along the ruler; no marker when NaN.</summary>
    public double IndentStart
    {
        get => GetValue(IndentStartProperty);
        set => SetValue(IndentStartProperty, value);
    }

    public double IndentEnd
    {
        get => GetValue(IndentEndProperty);
        set => SetValue(IndentEndProperty, value);
    }

    public double FirstLineIndent
    {
        get => GetValue(FirstLineIndentProperty);
        set => SetValue(FirstLineIndentProperty, value);
    }

    public double SelectionEnd
    {
        get => GetValue(SelectionEndProperty);
        set => SetValue(SelectionEndProperty, value);
    }

    /// <summary>Where along the ruler to draw one of the page's own guides; none when it has none.</summary>
    public IReadOnlyList<double>? GuideMarks
    {
        get => GetValue(GuideMarksProperty);
        set => SetValue(GuideMarksProperty, value);
    }

    /// <summary>The value in the ruler's unit at a position along it.</summary>
    public double ValueAt(double position) => RulerScale.ValueAt(position, Unit, Scale, Zero);

    internal Typeface LabelTypeface => new Typeface(TextElement.GetFontFamily(this));

    /// <summary>Every mark within the ruler's own length.</summary>
    public IReadOnlyList<RulerTick> VisibleTicks() =>
        RulerScale.Ticks(Unit, Scale, Zero, 0, Orientation == Orientation.Horizontal ? Bounds.Width : Bounds.Height);

    /// <summary>Which of the page's margins a point along the ruler is grabbing; -1 when none.</summary>
    public int MarginMarkerAt(double position)
    {
        // NaN edges never match, since every comparison with NaN is false. When both edges are in
        // reach the nearer wins and a tie goes to the start. With margins at 100 and 106 and the
        // pointer at 104, the distances are 4 and 2, so the result is 1.
        var start = Math.Abs(position - MarginStart); var end = Math.Abs(position - MarginEnd);
        if (start <= MarginGrip && start <= end) return 0;
        return end <= MarginGrip ? 1 : -1;
    }

    /// <summary>
    /// Which of the paragraph's indent markers a point on the ruler is grabbing; none when it
    /// is outside the bands the ruler keeps for them. Within <see cref="IndentMarkerDepth"/>
    /// of the strip's top is the first-line marker, near its bottom edge the two block edges.
    /// </summary>
    public IndentMarker? IndentMarkerAt(double along, double across)
    {
        // The top band only ever yields the first-line marker; a miss there does not fall through
        // to the block edges.
        if (across < IndentMarkerDepth)
            return Math.Abs(along - FirstLineIndent) <= MarginGrip ? IndentMarker.FirstLine : null;
        // The grab bands are 0 to 7 and above 13 across a 20-wide strip, matching where Marker
        // draws its shapes; between them nothing is grabbed. Change these numbers together with
        // Marker's.
        if (across <= Thickness - 7) return null;
        var start = Math.Abs(along - IndentStart); var end = Math.Abs(along - IndentEnd);
        if (start <= MarginGrip && start <= end) return IndentMarker.Left;
        return end <= MarginGrip ? IndentMarker.Right : null;
    }

    /// <summary>
    /// The strip asks for no length of its own and takes whatever its layout gives; only its
    /// thickness is fixed.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        Orientation == Orientation.Horizontal
            ? new Size(0, Thickness)
            : new Size(Thickness, 0);

    /// <summary>The drawing brushes are resolved from the theme, so repaint when it changes.</summary>
    public RulerView() => ActualThemeVariantChanged += (_, _) => InvalidateVisual();

    public override void Render(DrawingContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var horizontal = Orientation == Orientation.Horizontal;
        double length = horizontal ? Bounds.Width : Bounds.Height;

        // Theme brushes, with fallback colours where the host's theme has none.
        var paper = Brush("CanvasBackgroundBrush", Colors.LightGray);
        var content = Brush("SurfaceBrush", Colors.White);
        var margin = Brush("RulerMarginBrush", Colors.Gainsboro);
        var muted = Brush("MutedTextBrush", Colors.DimGray);
        var foreground = Brush("TextBrush", Colors.Black);
        var accent = Brush("AccentBrush", Colors.RoyalBlue);
        var accentSoft = Brush("AccentSoftBrush", Colors.LightSteelBlue);
        var divider = Brush("DividerBrush", Colors.Gray);

        // From here on order matters: each step paints over the ones before it.
        context.FillRectangle(paper, new Rect(Bounds.Size));
        if (double.IsFinite(PageStart) && double.IsFinite(PageEnd))
        {
            Band(context, content, PageStart, PageEnd);
            if (double.IsFinite(MarginStart) && double.IsFinite(MarginEnd))
            {
                // Margin bands go on top of the page band, so the page colour shows only between
                // the margins.
                Band(context, margin, PageStart, MarginStart);
                Band(context, margin, MarginEnd, PageEnd);
            }
        }

        // The selection's band sits over the page's own, so it is still visible where it
        // overlaps a margin band.
        if (double.IsFinite(SelectionStart) && double.IsFinite(SelectionEnd))
            Band(context, accentSoft, SelectionStart, SelectionEnd);

        var ticks = new ImmutablePen(muted.ToImmutable());
        var typeface = LabelTypeface;
        // A pixel wider than the strip on each side, unlike VisibleTicks, so a mark sitting on
        // either edge is still drawn.
        foreach (var tick in RulerScale.Ticks(Unit, Scale, Zero, -1, length + 1))
        {
            // Rounding and adding half a unit centres a one-wide line on a pixel so it stays
            // sharp; 12.3 draws at 12.5.
            var at = Math.Round(tick.Position) + 0.5;
            // Major marks span the full 20; the rest rise 8 from the inner edge, from 12 to 20.
            var height = tick.Kind switch { RulerTickKind.Major => Thickness, _ => 8 };
            Line(context, ticks, at, Thickness - height, Thickness);
            if (tick.Label is not { } label) continue;
            var text = new FormattedText(label, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, typeface, 9, foreground);
            // A label that would run past the strip's end is dropped rather than cut off. With
            // length 500, a mark at 490.5 and a 15-wide label, 490.5 + 3 + 15 passes 500. Vertical
            // labels run towards the start, hence the test against 0.
            if (horizontal ? at + 3 + text.Width > length : at - 3 - text.Width < 0) continue;
            if (horizontal) context.DrawText(text, new Point(at + 3, 1));
            else
            {
                // A vertical ruler's numbers read up the strip, like a printed one's.
                using var turned = context.PushTransform(
                    Matrix.CreateRotation(-Math.PI / 2) * Matrix.CreateTranslation(1, at - 3));
                context.DrawText(text, new Point());
            }
        }

        // The selection's edges, then the margin triangles.
        var selection = new ImmutablePen(accent.ToImmutable());
        foreach (var at in new[] { SelectionStart, SelectionEnd })
        {
            // Selection edges cross the whole strip, unlike ticks.
            if (double.IsFinite(at)) Line(context, selection, Math.Round(at) + 0.5, 0, Thickness);
        }

        foreach (var at in new[] { MarginStart, MarginEnd })
        {
            // Base 9 wide on the inner edge, apex 6.3 up. Guides use 3.5, so 7 wide and 4.9 up,
            // and stay smaller.
            if (double.IsFinite(at)) Triangle(context, accent, at, Thickness, 4.5);
        }

        // The paragraph indent markers, drawn after the margin triangles: the first-line
        // marker hangs down from the strip's top, the left and right ones stand on its bottom.
        var surface = Brush("SurfaceBrush", Colors.White);
        var indent = new ImmutablePen(accent.ToImmutable());
        // A surface fill with an accent outline keeps an indent marker readable where it lies over
        // a margin triangle at the same spot.
        if (double.IsFinite(FirstLineIndent)) Marker(context, surface, indent, FirstLineIndent, down: true);
        foreach (var at in new[] { IndentStart, IndentEnd })
        {
            if (double.IsFinite(at)) Marker(context, surface, indent, at);
        }

        // Guides come after the indent markers, so they cover them where both fall at one spot.
        if (GuideMarks is { Count: > 0 } guides)
            foreach (var at in guides)
                if (double.IsFinite(at)) Triangle(context, GuideBrush, at, Thickness, 3.5);

        // The pointer's own mark, after everything else but the divider, so no band, guide or
        // margin triangle covers it; skipped while a selection edge already sits under it.
        if (double.IsFinite(PointerPosition)
            && !(double.IsFinite(SelectionStart) && Math.Abs(PointerPosition - SelectionStart) < 1)
            && !(double.IsFinite(SelectionEnd) && Math.Abs(PointerPosition - SelectionEnd) < 1))
            Line(context, new ImmutablePen(foreground.ToImmutable()), Math.Round(PointerPosition) + 0.5, 0,
                Thickness);

        // The divider goes last on the inner edge, half a unit in so its one-wide line fills a
        // whole pixel row: at the bottom of a horizontal strip, at the right of a vertical one.
        var edge = new ImmutablePen(divider.ToImmutable());
        if (horizontal) context.DrawLine(edge, new Point(0, Thickness - 0.5), new Point(Bounds.Width, Thickness - 0.5));
        else context.DrawLine(edge, new Point(Thickness - 0.5, 0), new Point(Thickness - 0.5, Bounds.Height));
    }

    /// <summary>
    /// A missing key and a resource that is not a brush both fall back to a new solid brush of the
    /// given colour.
    /// </summary>
    private IBrush Brush(string key, Color fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush
            ? brush : new ImmutableSolidColorBrush(fallback);

    /// <summary>
    /// Reversed ranges fill the same: from 120 to 80 gives a band starting at 80, 40 long.
    /// </summary>
    private void Band(DrawingContext context, IBrush brush, double from, double to)
    {
        var start = Math.Min(from, to);
        var length = Math.Abs(to - from);
        context.FillRectangle(brush, Orientation == Orientation.Horizontal
            ? new Rect(start, 0, length, Thickness)
            : new Rect(0, start, Thickness, length));
    }

    /// <summary>
    /// The position is along the ruler and from/to are across it; a vertical strip swaps them into
    /// x and y.
    /// </summary>
    private void Line(DrawingContext context, IPen pen, double at, double from, double to)
    {
        if (Orientation == Orientation.Horizontal) context.DrawLine(pen, new Point(at, from), new Point(at, to));
        else context.DrawLine(pen, new Point(from, at), new Point(to, at));
    }

    /// <summary>
    /// An indent marker: a triangle hanging down from the strip's top for the first-line
    /// indent (<paramref name="down"/>), or one pointing up from its bottom edge otherwise.
    /// </summary>
    private void Marker(DrawingContext context, IBrush fill, IPen pen, double at, bool down = false)
    {
        var geometry = new StreamGeometry();
        using (var shape = geometry.Open())
        {
            bool horizontal = Orientation == Orientation.Horizontal;
            // Shapes are written once in along/across terms; P swaps them for a vertical strip.
            Point P(double along, double across) => horizontal ? new Point(along, across) : new Point(across, along);
            // Pointing down, the marker runs from 0.5 to 7, the top band IndentMarkerAt tests.
            // Pointing up, it runs from 19.5 to 13, its bottom band. The base is 9 wide either
            // way.
            double across0 = down ? 0.5 : Thickness - 0.5, across1 = down ? 7 : 13;
            shape.BeginFigure(P(at - 4.5, across0), true);
            shape.LineTo(P(at + 4.5, across0));
            shape.LineTo(P(at, across1));
            shape.EndFigure(true);
        }

        context.DrawGeometry(fill, pen, geometry);
    }

    /// <summary>A filled triangle standing on <paramref name="edge"/>, used for the margins and guides.</summary>
    private void Triangle(DrawingContext context, IBrush brush, double at, double edge, double size)
    {
        var geometry = new StreamGeometry();
        using (var shape = geometry.Open())
        {
            bool horizontal = Orientation == Orientation.Horizontal;
            Point P(double along, double across) => horizontal ? new Point(along, across) : new Point(across, along);
            // A negative size puts the apex on the other side of the edge while keeping the base
            // width: -4.5 puts it 6.3 beyond the edge.
            var reach = Math.Abs(size);
            shape.BeginFigure(P(at - reach, edge), true);
            shape.LineTo(P(at + reach, edge));
            shape.LineTo(P(at, edge - size * 1.4));
            shape.EndFigure(true);
        }

        // Filled only, with no outline.
        context.DrawGeometry(brush, null, geometry);
    }
}
