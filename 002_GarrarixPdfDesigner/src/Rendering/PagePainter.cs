using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Garrarix.Pdf.Designer.Rendering;

/// <summary>
/// Draws one prepared page. The page scene is device-independent; this painter
/// is the only place that turns it into Avalonia geometry, images, and text.
/// </summary>
public static partial class PagePainter
{
  // One em is a fixed large size, so glyph metrics survive arbitrary float
  // scales.
  private const double TextEm = 100;

  private static readonly IImmutableBrush MissingImageBrush =
    new ImmutableSolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0));

  private static readonly FontFamily SansFamily =
    new("Arial, Helvetica, Liberation Sans, DejaVu Sans, $Default");

  private static readonly FontFamily SerifFamily =
    new("Times New Roman, Times, Liberation Serif, DejaVu Serif, $Default");

  private static readonly FontFamily MonoFamily =
    new("Courier New, Courier, Liberation Mono, DejaVu Sans Mono, $Default");

  private static readonly FontFamily SymbolFamily =
    new("Segoe UI Symbol, Symbol, DejaVu Sans, $Default");

  private static readonly IImmutableBrush ChipFill =
    new ImmutableSolidColorBrush(Color.FromArgb(0x33, 0x25, 0x63, 0xEB));
  private static readonly IImmutableBrush ChipLine =
    new ImmutableSolidColorBrush(Color.FromArgb(0xA0, 0x25, 0x63, 0xEB));
  private static readonly Color RepeatColor = Color.FromRgb(0x6D, 0x28, 0xD9);
  private static readonly Color ConditionColor = Color.FromRgb(0xB4, 0x53, 0x09);
  internal static readonly Color FormFieldColor = Color.FromRgb(0x0F, 0x76, 0x6E);

  /// <summary>Badge text height in screen pixels.</summary>
  internal const double LabelPixels = 11;
  /// <summary>Badges are hidden below this zoom (50%).</summary>
  internal const double MinLabelScale = 0.5;

  /// <summary>
  /// Paints the page: vector items in scene order through the page transform
  /// (top-left, Y down, points), then the designer marks. <paramref name="scale">Screen
  /// pixels per PDF point.</paramref>
  /// </summary>
  public static void Paint(DrawingContext context, PageScene scene, double scale)
  {
    ArgumentNullException.ThrowIfNull(context);
    ArgumentNullException.ThrowIfNull(scene);
    // A zero, negative, NaN or infinite zoom is treated as 100%. This keeps the hairline and mark
    // widths, which divide by scale, finite.
    if (scale <= 0 || !double.IsFinite(scale))
    {
      scale = 1;
    }

    // Each PushClipItem leaves one pushed state here. A PopClipItem with nothing to pop is
    // ignored, and the finally block unwinds any clips left open, even if drawing throws.
    var clipDepth = new Stack<DrawingContext.PushedState>();
    try
    {
      foreach (var item in scene.Items)
      {
        switch (item)
        {
          case FillItem fill:
            {
              using var l = context.PushTransform(fill.Transform);
              context.DrawGeometry(Brush(fill.Brush), null, Geometry(fill.Path, fill.EvenOdd));
              continue;
            }
          case StrokeItem stroke:
            {
              using var l = context.PushTransform(stroke.Transform);
              context.DrawGeometry(null, Pen(stroke, scale), Geometry(stroke.Path, false));
              continue;
            }
          case ImageItem image:
            DrawImage(context, image);
            continue;
          case TextItem text:
            DrawText(context, text);
            continue;
          case PushClipItem clip:
            clipDepth.Push(context.PushGeometryClip(Geometry(clip.Path, clip.EvenOdd)));
            continue;
          case PopClipItem:
            if (clipDepth.Count > 0) { clipDepth.Pop().Dispose(); }
            continue;
        }
      }
    }
    finally
    {
      while (clipDepth.Count > 0) { clipDepth.Pop().Dispose(); }
    }

    // Marks are drawn after every page clip has been popped, so content clips never cut them and
    // they sit on top of the page.
    PaintMarks(context, scene, scale);
  }

  /// <summary>
  /// Explains the panel's tree coloring on the canvas: data fields are solid chips;
  /// repeat regions and show/hide regions are dashed outlines with a label; form
  /// fields carry a label. Labels and strokes keep a constant on-screen size
  /// regardless of zoom.
  /// </summary>
  internal static void PaintMarks(DrawingContext context, PageScene scene, double scale)
  {
    if (scene.Marks.Count == 0) { return; }
    // One screen pixel expressed in page points, e.g. 0.5 at 200% zoom. The 0.01 floor caps it at
    // 100 points for tiny scales.
    var pen = 1.0 / Math.Max(scale, 0.01);

    // Badges placed so far this paint, so later badges avoid them.
    var badges = new List<Avalonia.Rect>();

    foreach (var mark in scene.Marks)
    {
      switch (mark.Kind)
      {
        case DesignMarkKind.Field:
          // Expand slightly so the chip doesn't sit exactly on the text edge.
          var chip = mark.Bounds.Inflate(new Thickness(1.2, 0.4));
          context.DrawRectangle(
            ChipFill, new ImmutablePen(ChipLine, pen),
            chip, radiusX: 2, radiusY: 2);
          continue;
        case DesignMarkKind.FormField:
          DrawLabel(context, mark.Label, mark.Bounds.Inflate(1.5), FormFieldColor, scene, scale, badges);
          continue;
      }
      // Any kind other than Field, FormField and Repeat gets the condition color.
      var color = mark.Kind == DesignMarkKind.Repeat ? RepeatColor : ConditionColor;
      var frame = mark.Bounds.Inflate(1.5);
      var outline = new ImmutablePen(
        new ImmutableSolidColorBrush(color), pen * 1.2,
        new ImmutableDashStyle([4, 3], 0.0));
      context.DrawRectangle(null, outline, frame, 0, 0);
      DrawLabel(context, mark.Label, frame, color, scene, scale, badges);
    }
  }

  /// <summary>
  /// A structure badge: white text on a rounded colored chip, set at a constant
  /// screen size, placed near its rect and nudged around already-placed badges and
  /// page text without leaving the page.
  /// </summary>
  private static void DrawLabel(
    DrawingContext context, string label, Avalonia.Rect frame, Color color,
    PageScene scene, double scale, List<Avalonia.Rect> placed)
  {
    if (label.Length == 0 || scale < MinLabelScale) { return; }
    // A size of LabelPixels * point renders as 11 screen pixels at any zoom, e.g. a 5.5 pt font at
    // 200%.
    var point = 1.0 / Math.Max(scale, 0.01);
    var text = new FormattedText(
      label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
      Typeface(new SubstituteFont(SubstituteFamily.Sans, false, false)), LabelPixels * point,
      Brushes.White);
    var pad = 4 * point;
    var gap = 1 * point;
    var boxWidth = text.Width + 2 * pad;
    var boxHeight = text.Height + 2 * gap;
    var box = LabelPlace(frame, boxWidth, boxHeight, scene, placed);
    // The badge is recorded before it is drawn so later marks avoid it. Earlier marks in the list
    // therefore get first choice of spot.
    placed.Add(box);
    context.DrawRectangle(
      new ImmutableSolidColorBrush(color), null, box,
      2 * point, 2 * point);
    context.DrawText(text, new Point(box.X + pad, box.Y + gap));
  }

  /// <summary>
  /// Picks a badge's frame from a fixed list of candidates around the widget/region
  /// frame, each clamped onto the page. The first that clashes with neither a placed
  /// badge nor page text wins.
  /// </summary>
  internal static Avalonia.Rect LabelPlace(
    Avalonia.Rect frame, double width, double height, PageScene scene,
    IReadOnlyList<Avalonia.Rect> placed)
  {
    // If the badge is wider or taller than the page, the upper bound becomes 0 and the badge is
    // pinned to the left or top edge.
    double Clamp(double x) => Math.Clamp(x, 0, Math.Max(0, scene.Width - width));
    double ClampY(double y) => Math.Clamp(y, 0, Math.Max(0, scene.Height - height));
    // Above the frame at either corner, then below it, then inside its top
    // edge, each kept on the page.
    var candidates = new[]
    {
      new Avalonia.Rect(Clamp(frame.Right - width), ClampY(frame.Top - height), width, height),
      new Avalonia.Rect(Clamp(frame.Left), ClampY(frame.Top - height), width, height),
      new Avalonia.Rect(Clamp(frame.Right - width), ClampY(frame.Bottom), width, height),
      new Avalonia.Rect(Clamp(frame.Left), ClampY(frame.Bottom), width, height),
      new Avalonia.Rect(Clamp(frame.Right - width), ClampY(frame.Top), width, height),
    };
    foreach (var candidate in candidates)
    {
      // Overlap with another badge is tested before overlap with text. Whitespace-only runs do not
      // block a spot.
      if (placed.Any(p => p.Intersects(candidate))) { continue; }
      // A badge must not cover page text.
      if (scene.Glyphs.Any(
        g => !string.IsNullOrWhiteSpace(g.Text) && g.Bounds.Intersects(candidate)))
      {
        continue;
      }
      return candidate;
    }
    // No fully free spot: the first that at least clears other badges, else the first.
    return candidates.FirstOrDefault(c => !placed.Any(p => p.Intersects(c)), candidates[0]);
  }

  /// <summary>
  /// Drops the decoded bitmaps cached on the scene's image items.
  /// </summary>
  internal static void ReleaseImages(PageScene scene)
  {
    foreach (var item in scene.Items)
    {
      // Only the bitmap holds a disposable native surface.
      if (item is ImageItem { Cache: Bitmap bitmap } image)
      {
        // The cache is cleared before disposal, so the next paint decodes again instead of drawing
        // a disposed bitmap. A cached placeholder brush is left in place, so a failed decode is
        // never retried.
        image.Cache = null;
        bitmap.Dispose();
      }
    }
  }

  /// <summary>
  /// Geometries for a path, one per fill rule.
  /// </summary>
  private sealed class GeometryCache
  {
    public Geometry? NonZero;
    public Geometry? EvenOdd;
  }

  /// <summary>
  /// The geometry of a path for a fill rule, built once and kept on the path for the next paint.
  /// </summary>
  private static Geometry Geometry(ScenePath path, bool evenOdd)
  {
    var cache = path.Cache as GeometryCache ?? new GeometryCache();
    path.Cache = cache;
    if ((evenOdd ? cache.EvenOdd : cache.NonZero) is { } built)
    {
      return built;
    }

    var geometry = new StreamGeometry();
    using (var sink = geometry.Open())
    {
      sink.SetFillRule(evenOdd ? FillRule.EvenOdd : FillRule.NonZero);
      var points = path.Points;
      int at = 0;
      bool open = false;
      foreach (var verb in path.Verbs)
      {
        switch (verb)
        {
          case ScenePathVerb.MoveTo:
            if (open)
            {
              sink.EndFigure(false);
            }

            sink.BeginFigure(points[at++], true);
            open = true;
            break;
          case ScenePathVerb.LineTo when open:
            sink.LineTo(points[at++]);
            break;
          case ScenePathVerb.CubicTo when open:
            sink.CubicBezierTo(points[at], points[at + 1], points[at + 2]);
            at += 3;
            break;
          case ScenePathVerb.Close when open:
            sink.EndFigure(true);
            open = false;
            break;
          case ScenePathVerb.LineTo:
            at++;
            break;
          case ScenePathVerb.CubicTo:
            at += 3;
            break;
        }
      }

      if (open)
      {
        sink.EndFigure(false);
      }
    }

    if (evenOdd)
    {
      cache.EvenOdd = geometry;
    }
    else
    {
      cache.NonZero = geometry;
    }

    return geometry;
  }

  internal static IImmutableBrush Brush(SceneBrush brush)
  {
    // The first conversion is stored on the scene brush and reused, so later changes to the scene
    // brush are not picked up.
    if (brush.Cache is IImmutableBrush cached) { return cached; }
    IImmutableBrush native = brush switch
    {
      SolidSceneBrush s => new ImmutableSolidColorBrush(s.Color),
      GradientSceneBrush g => Gradient(g),
      _ => MissingImageBrush,
    };
    brush.Cache = native;
    return native;
  }

  private static IImmutableBrush Gradient(GradientSceneBrush gradient)
  {
    var stops = new GradientStops();
    // A radial gradient whose outer radius is zero or less is drawn as a linear ramp between its
    // two points.
    if (gradient.IsRadial && gradient.EndRadius > 0)
    {
      // The brush has a single circle; map the stop offsets so the ramp starts
      // at the inner circle's radius.
      var first = Math.Clamp(gradient.StartRadius / gradient.EndRadius, 0.0, 1.0);
      foreach (var stop in gradient.Stops)
      {
        stops.Add(new GradientStop(stop.Color, first + stop.Offset * (1 - first)));
      }
      var radial = new RadialGradientBrush
      {
        Center = new(gradient.End, RelativeUnit.Absolute),
        GradientOrigin = new(gradient.Start, RelativeUnit.Absolute),
        RadiusX = new(gradient.EndRadius, RelativeUnit.Absolute),
        RadiusY = new(gradient.EndRadius, RelativeUnit.Absolute),
        GradientStops = stops,
        Transform = new MatrixTransform(gradient.Transform),
        TransformOrigin = new(0, 0, RelativeUnit.Absolute),
      };
      return radial.ToImmutable();
    }
    foreach (var stop in gradient.Stops)
    {
      stops.Add(new GradientStop(stop.Color, stop.Offset));
    }
    var linear = new LinearGradientBrush
    {
      StartPoint = new(gradient.Start, RelativeUnit.Absolute),
      EndPoint = new(gradient.End, RelativeUnit.Absolute),
      GradientStops = stops,
      Transform = new MatrixTransform(gradient.Transform),
      TransformOrigin = new(0, 0, RelativeUnit.Absolute),
    };
    return linear.ToImmutable();
  }

  private static ImmutablePen Pen(StrokeItem stroke, double scale)
  {
    var pen = stroke.Pen;
    var width = pen.Width;
    if (width <= 0)
    {
      // A zero-width PDF stroke is device-resolution by definition (a
      // hairline): one screen pixel at the current zoom.
      var ctm = Math.Sqrt(Math.Abs(stroke.Transform.GetDeterminant())) * scale;
      width = ctm > 0 ? 1 / ctm : 1;
    }
    // Dash lengths and phase are in units of the stroke width.
    ImmutableDashStyle? dashes = null;
    if (pen.Dashes is { Count: > 0 } values)
    {
      // For example, width 2 and dashes [6, 2] become [3, 1].
      dashes = new ImmutableDashStyle(
        values.Select(d => d / width), pen.DashPhase / width);
    }
    return new ImmutablePen(
      brush: Brush(stroke.Brush),
      thickness: width,
      dashStyle: dashes,
      lineCap: pen.Cap,
      lineJoin: pen.Join,
      miterLimit: Math.Max(1, pen.MiterLimit));
  }

  // Decodes on first paint and caches: the scene holds the raw image bytes.
  private static void DrawImage(DrawingContext context, ImageItem image)
  {
    if (image.Cache is null)
    {
      try
      {
        using var input = new MemoryStream(image.Data.ToArray(), writable: false);
        image.Cache = new Bitmap(input);
      }
      catch (Exception ex) when (
        ex is ArgumentException or InvalidOperationException or IOException
          or NotSupportedException or OutOfMemoryException)
      {
        // A decode failure is cached as the gray brush, so a bad image is decoded only once and is
        // then drawn as a gray square.
        image.Cache = MissingImageBrush;
      }
    }

    // The image geometry is a 1x1 unit space under the CTM, as in PDF.
    using var drawState = context.PushTransform(image.Transform);
    using var alpha = context.PushOpacity(image.Opacity);
    if (image.Cache is Bitmap bitmap)
    {
      // The whole bitmap is drawn into the unit square, and the pushed transform sizes it on the
      // page.
      context.DrawImage(bitmap, new Rect(bitmap.Size), new Rect(0, 0, 1, 1));
    }
    else
    {
      context.DrawRectangle(
        MissingImageBrush, null, new Rect(0, 0, 1, 1));
    }
  }

  /// <summary>
  /// A run shaped at <see cref="TextEm"/>, cached on the item with its local
  /// transform so repaints do not shape it again.
  /// </summary>
  private sealed record ShapedText(FormattedText Text, Matrix Local);

  private static void DrawText(DrawingContext context, TextItem item)
  {
    if (item.Cache is not ShapedText shaped)
    {
      var text = new FormattedText(
        item.Text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        Typeface(item.Font), TextEm, Brush(item.Brush));

      // A positive stretch: zero or negative axes degenerate the draw.
      var measured = text.WidthIncludingTrailingWhitespace / TextEm;
      // For example, an advance of 0.6 against a measured 0.5 gives 1.2. The 0.5–2.0 clamp limits
      // distortion when the substitute font's widths differ greatly from the original.
      var stretch = measured > 0 && item.Advance > 0
        ? Math.Clamp(item.Advance / measured, 0.5, 2.0)
        : 1;
      // X maps 100-unit layout to text space with the stretch applied. Y is -1/TextEm to flip
      // Y-down layout into Y-up text space, so it must change if TextEm changes.
      var local = new Matrix(stretch / TextEm, 0, 0, -0.01, 0, 0);
      shaped = new ShapedText(text, local);
      item.Cache = shaped;
    }

    using var drawState = context.PushTransform(
      shaped.Local * item.Transform);
    // Offsetting by the baseline puts the baseline on the item's origin rather than the top of the
    // line box.
    context.DrawText(shaped.Text, new Point(
      0, -shaped.Text.Baseline));
  }

  internal static Typeface Typeface(SubstituteFont font)
  {
    var family = font.Family switch
    {
      SubstituteFamily.Serif => SerifFamily,
      SubstituteFamily.Mono => MonoFamily,
      SubstituteFamily.Symbol => SymbolFamily,
      _ => SansFamily,
    };
    return new Typeface(
      family,
      font.Italic ? FontStyle.Italic : FontStyle.Normal,
      font.Bold ? FontWeight.Bold : FontWeight.Normal);
  }
}
