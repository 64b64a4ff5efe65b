namespace Garrarix.Pdf.Svg;

using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Text;
using System.Text;

/// <summary>Draws one parsed <c>SvgDocument</c> or one of its glyphs with <see cref="PdfCanvas"/>.</summary>
internal sealed class SvgRenderer
{
  /// <summary>Masks and clips compose, but chains deeper than this are considered malformed.</summary>
  private const int MaxClipDepth = 16;

  /// <summary>
  /// How deep one element may reference other elements. A markup block repeats one marker or tile per
  /// vertex on its path, so its references form a product along the path; beyond any real document.
  /// </summary>
  private const int MaxNesting = 8;

  /// <summary>
  /// How many elements one drawing may produce, counting every repetition. Markup blocks make this a
  /// product no element-count limit bounds; beyond any real drawing.
  /// </summary>
  private const long MaxDrawn = 1_000_000;

  /// <summary>Below this device area a pattern tile paints nothing.</summary>
  private const double MinTileArea = 0.0001;

  /// <summary>The limit for any number put into a content stream; a geometry beyond it is degenerate.</summary>
  private const double Limit = 1e+11;

  /// <summary>The flattening tolerance for stroke outlines, in device units.</summary>
  private const double OutlineTolerance = 0.1;

  /// <summary>How many pieces a span between a text-coloured and an own-coloured stop is cut into.</summary>
  private const int TextColorPieces = 8;

  /// <summary>The renderer's <c>FillOpacity</c> and <c>StrokeOpacity</c> states, as alpha pairs.</summary>
  private readonly Dictionary<(double, double), PdfExtGState> _states = new();

  /// <summary>The gradients built this time, keyed by referencing style too; resolving one allocates.</summary>
  private readonly Dictionary<(string Id, double FontSize), PdfGradientBrush> _brushes = new();

  /// <summary>A gradient's text-coloured stops split into the clip part and the stop part, once per use.</summary>
  private readonly Dictionary<(string Id, double FontSize, double Opacity),
    (PdfGradientBrush? Clip, PdfGradientBrush? Stops)> _textBrushes = new();

  /// <summary>The tiles already placed, keyed by pattern, box and placement.</summary>
  private readonly Dictionary<TileKey, PdfTilingPattern> _tiles = new();

  /// <summary>The soft masks already built, keyed by mask element and the box it maps onto.</summary>
  private readonly Dictionary<MaskKey, PdfExtGState> _masks = new();

  /// <summary>The parsed document and its definitions.</summary>
  private readonly SvgParser _parser;

  /// <summary>The face glyphs are drawn from.</summary>
  private readonly SvgTextFace _face;

  /// <summary>How many path segments the document may draw before it stops.</summary>
  private readonly long _budget;

  /// <summary>
  /// The canvas drawn on, swapped for a form's while drawing into that form.
  /// </summary>
  private PdfCanvas _canvas;
  /// <summary>
  /// The visible area, in the space _local maps into.
  /// </summary>
  private PdfRectangle _frame;
  /// <summary>
  /// Maps the current user space into the frame's space, and follows every transform concatenated.
  /// </summary>
  private PdfMatrix _local;
  private int _clipDepth;
  /// <summary>
  /// How many tiles, masks or markers deep the current drawing is.
  /// </summary>
  private int _nesting;
  /// <summary>
  /// The colour every paint takes while a shadow is drawn.
  /// </summary>
  private PdfColor? _shadow;
  private bool _textColor;
  /// <summary>
  /// Nodes drawn so far, checked against MaxDrawn.
  /// </summary>
  private long _drawn;
  /// <summary>
  /// Path segments charged so far, checked against the budget.
  /// </summary>
  private long _spent;

  public SvgRenderer(PdfCanvas canvas, SvgParser parser, PdfRectangle frame, PdfMatrix local,
    SvgTextFace? face = null)
  {
    _canvas = canvas;
    _parser = parser;
    _frame = frame;
    _local = local;
    _face = face ?? StandardSvgFace.Instance;
    _budget = parser.Options.MaxRenderedPathSegments;
  }

  /// <summary>The one glyph drawn, when the renderer draws glyphs only.</summary>
  public int? OnlyGlyph
  {
    get; init;
  }

  /// <summary>The parents of that glyph, drawn apart from what stands beside them.</summary>
  public IReadOnlySet<SvgGroup>? GlyphAncestors
  {
    get; init;
  }

  /// <summary>
  /// Whether the renderer draws an instance whose text colour is the page's current one; context paints
  /// then keep that colour.
  /// </summary>
  public bool TextColor
  {
    get => _textColor;
    init => _textColor = value;
  }

  /// <summary>The instance's colour when it is known; fixed references to the text colour take it.</summary>
  public PdfColor? KnownTextColor
  {
    get; init;
  }

  /// <summary>The color a fixed reference to the instance takes, wherever something must have one.</summary>
  private PdfColor FixedTextColor => KnownTextColor ?? DeviceRgb.Of(0, 0, 0);

  /// <summary>Whether the document drew past its budget; what it drew before that stays drawn.</summary>
  internal bool Exhausted => _spent > _budget;

  /// <summary>
  /// Draws a node, unless it belongs to another glyph than the one drawn or the budget is spent.
  /// </summary>
  public void Draw(SvgNode node)
  {
    // The count rises before any check, so skipped glyph nodes and nodes past the budget still
    // count toward MaxDrawn.
    if (++_drawn > MaxDrawn || Exhausted)
    {
      return;
    }

    if (node.GlyphId is { } id && OnlyGlyph is { } only && id != only)
    {
      return;
    }

    // While a shadow colour is in force, filtered descendants draw without their own filter.
    if (node.Filter is { } filter && _shadow is null)
    {
      DrawFiltered(node, filter);
    }
    else
    {
      DrawNode(node);
    }
  }

  /// <summary>Draws a filtered node at the filter's opacity, its drop shadow under it when it has one.</summary>
  private void DrawFiltered(SvgNode node, SvgFilter filter) => Isolated(filter.Opacity, () =>
  {
    // A shadow with no offset and no colour would lie exactly under the node in its own paints, so
    // it is left out.
    if (filter.Shadow is { } shadow && (shadow.Dx != 0 || shadow.Dy != 0 || shadow.Color is not null))
    {
      // A non-invertible transform or a zero opacity skips only the shadow. The node itself is
      // still drawn below.
      if (shadow.Opacity > 0 && node.Transform.TryInvert(out var back))
      {
        var outer = _local;

        _canvas.SaveState();
        // This concatenates the node's inverse, the offset and the node's transform, and DrawNode
        // then applies that transform again. The node is thus shifted by (Dx, Dy) in its own
        // coordinates before its transform; a node with no transform is shifted plainly.
        Concat(back * PdfMatrix.Translation(shadow.Dx, shadow.Dy) * node.Transform);
        // While this is set, every paint takes this colour. A shadow with no colour draws the node
        // in its own paints, offset.
        _shadow = shadow.Color;
        try
        {
          Isolated(shadow.Opacity, () => DrawNode(node));
        }
        finally
        {
          _shadow = default;
        }
        _canvas.RestoreState();
        _local = outer;
      }
    }

    // The node is drawn after its shadow so it lies over it, inside the same filter opacity.
    DrawNode(node);
  });

  /// <summary>Draws a node by its kind.</summary>
  private void DrawNode(SvgNode node)
  {
    switch (node)
    {
      case SvgGroup group: DrawGroup(group); break;
      case SvgShape shape: DrawShape(shape); break;
      case SvgText text: DrawText(text); break;
      case SvgImage image: DrawImage(image); break;
    }
  }

  /// <summary>Takes the segments of an element, or none at all once the document has used its share.</summary>
  private bool Spend(long segments)
  {
    // An element that does not fit whole draws none of its segments.
    if (_spent + segments > _budget)
    {
      // Pushing the spent count past the budget makes Exhausted true for good and every later
      // Spend fail, even for an element that would have fit.
      _spent = _budget + 1;

      return false;
    }

    _spent += segments;

    return true;
  }

  /// <summary>Draws a group, clipping and masking it when it has either.</summary>
  private void DrawGroup(SvgGroup group)
  {
    var outer = _local;

    _canvas.SaveState();
    Concat(group.Transform);
    // The clip path and the rectangle intersect with whatever clip is already in force, and
    // RestoreState undoes both.
    ApplyClipPath(group, () => Bounds(group));
    if (group.Clip is { } clip)
    {
      _canvas.Rectangle(C(clip.Item1), C(clip.Item2), C(clip.Item3), C(clip.Item4)).Clip().EndPath();
    }

    // A mask sets a soft mask in the saved state; false means nothing of the group shows.
    if (ApplyMask(group, () => Bounds(group)))
    {
      Isolated(group.Style.Alpha, () =>
      {
        // A group on the way to the only glyph drops every child that is neither that glyph nor
        // another group on the way. A child without a glyph id counts as not being the glyph.
        var keep = GlyphAncestors is not null && GlyphAncestors.Contains(group);

        foreach (var child in group.Children)
        {
          if (keep && child.GlyphId != OnlyGlyph && (child is not SvgGroup descendant ||
            !GlyphAncestors!.Contains(descendant)))
          {
            continue;
          }

          Draw(child);
        }
      });
    }

    _canvas.RestoreState();
    _local = outer;
  }

  /// <summary>Draws a shape, placing its path and its markers when the element takes any.</summary>
  private void DrawShape(SvgShape shape)
  {
    var style = shape.Style;

    if (!style.Visible)
    {
      return;
    }

    var outer = _local;

    _canvas.SaveState();
    Concat(shape.Transform);
    ApplyClipPath(shape, () => shape.Path.Bounds());

    if (ApplyMask(shape, () => shape.Path.Bounds()))
    {
      var painted = (Paints(style.Fill) ? 1 : 0)
        + (Paints(style.Stroke) && style.StrokeWidth > 0 ? 1 : 0)
        + (shape.TakesMarkers ? 1 : 0);

      // Fill, stroke and markers overlap. Composited one by one at alpha 0.5, a fill under a
      // stroke would show at 0.75 where they meet, so more than one paint goes through a single
      // group drawn at full alpha. A single paint just multiplies the alpha into its own opacity.
      if (style.Alpha < 1 && painted > 1)
      {
        Isolated(style.Alpha, () => PaintShape(shape, 1));
      }
      else
      {
        PaintShape(shape, style.Alpha);
      }
    }

    _canvas.RestoreState();
    _local = outer;
  }

  /// <summary>Paints a shape's path and markers at an alpha.</summary>
  private void PaintShape(SvgShape shape, double alpha)
  {
    var style = shape.Style;

    Paint(shape.Path, style, style.Fill, true, style.FillOpacity * alpha);
    if (style.StrokeWidth > 0)
    {
      Paint(shape.Path, style, style.Stroke, false, style.StrokeOpacity * alpha);
    }

    if (shape.TakesMarkers)
    {
      DrawMarkers(shape);
    }
  }

  /// <summary>Whether a paint paints anything.</summary>
  private static bool Paints(SvgPaint paint) => paint.Kind != PaintKind.None;

  /// <summary>Paints a path as a fill or a stroke, with whatever the paint stands for.</summary>
  private void Paint(SvgPath path, SvgStyle style, SvgPaint paint, bool fill, double opacity)
  {
    // The path is charged before any kind is tried, even when it ends up painting nothing.
    if (paint.Kind == PaintKind.None || !Spend(path.Segments.Count))
    {
      return;
    }

    // Under a shadow even gradients and patterns paint solid in the shadow's colour.
    if (paint.Kind == PaintKind.Reference && _shadow is { } shadow)
    {
      PaintSolid(path, style, shadow, fill, opacity);
    }
    else if (paint.Kind == PaintKind.Reference && paint.Reference is { } reference &&
      _parser.Gradients.ContainsKey(reference))
    {
      PaintGradient(path, style, reference, fill, opacity);
    }
    else if (paint.Kind == PaintKind.Reference && paint.Reference is { } tile &&
      _parser.Patterns.ContainsKey(tile))
    {
      PaintPattern(path, style, tile, fill, opacity);
    }
    else if (TryResolve(paint, style, out var color))
    {
      // Only a paint that wants the page colour of the other slot comes here. A fill with no
      // colour set keeps the page's fill colour, and a stroke keeps its stroke colour, through
      // PaintSolid.
      if (color is null && _shadow is null && InOtherColor(paint, fill))
      {
        PaintInOtherColor(path, style, fill, opacity * paint.Alpha);

        return;
      }

      PaintSolid(path, style, color, fill, opacity * paint.Alpha);
    }
  }

  /// <summary>Whether a paint is to resolve to the color of whatever instance uses the drawing.</summary>
  private static bool InOtherColor(SvgPaint paint, bool fill) => fill
    ? paint.Kind == PaintKind.ContextStroke
    : paint.Kind is PaintKind.CurrentColor or PaintKind.ContextFill;

  /// <summary>
  /// Paints a path in the colour of whatever uses the drawing, which PDF has no operator for: a fill
  /// clips to the path and strokes its bounding box wide, so the page's current stroke colour shows; a
  /// stroke fills its measured outline, or failing that a luminosity mask of itself, in the page's
  /// current fill colour.
  /// </summary>
  private void PaintInOtherColor(SvgPath path, SvgStyle style, bool fill, double opacity)
  {
    if (opacity <= 0)
    {
      return;
    }

    var (left, bottom, width, height) = path.Bounds();

    if (fill)
    {
      if (!(width > 0) || !(height > 0))
      {
        return;
      }

      // A fill can show the page's stroke colour only by stroking. The path becomes the clip and
      // its bounding box is stroked at width + height + 2, whose half-width reaches past the box's
      // centre from every edge. A 10 by 4 box gets a stroke 16 wide that reaches 8 inwards. The
      // opacity therefore goes to the stroke alpha.
      _canvas.SaveState();
      Alpha(1, opacity);
      AddPath(path);
      if (!style.EvenOdd)
      {
        _canvas.Clip();
      }
      else
      {
        _canvas.ClipEvenOdd();
      }

      // Miter joins and no dashes, so the stroke covers the whole clipped box.
      _canvas.EndPath()
        .SetDash([], 0)
        .SetLineJoin(PdfLineJoin.Miter)
        .SetLineWidth(C(width + height + 2))
        .Rectangle(C(left), C(bottom), C(width), C(height))
        .Stroke();
      _canvas.RestoreState();

      return;
    }

    if (VisibleBounds() is not { } region)
    {
      return;
    }

    // The square root of the determinant is the mean scale of the local transform, so the 0.1
    // device tolerance becomes 0.05 user units at a scale of 2. A singular or overflowing
    // transform falls through to the mask.
    var scale = Math.Sqrt(Math.Abs(_local.Determinant));

    if (scale > 0 && double.IsFinite(scale) &&
      SvgStroker.Outline(path, style, OutlineTolerance / scale) is { } measured)
    {
      // An empty outline, or one past the budget, draws nothing and does not fall back to the
      // mask.
      if (!measured.IsEmpty && Spend(measured.Segments.Count))
      {
        _canvas.SaveState();
        // The outline is filled, so the stroke's opacity goes to the fill alpha and the page's
        // fill colour shows.
        Alpha(opacity, 1);
        AddPath(measured);
        _canvas.Fill();
        _canvas.RestoreState();
      }

      return;
    }

    // An outline that could not be measured: the stroke in white becomes a luminosity mask instead.
    var outline = new PdfFormXObject(region)
    {
      Group = new PdfTransparencyGroup(DeviceColorSpace.Rgb, Isolated: false, Knockout: false),
    };
    var draw = _canvas;

    // The white stroke goes into the form by swapping the canvas. The finally puts the page canvas
    // back even if stroking throws.
    _canvas = outline.Canvas;
    try
    {
      _canvas.SetStrokeColor(DeviceRgb.Of(1, 1, 1));
      StrokeStyle(style);
      AddPath(path);
      _canvas.Stroke();
    }
    finally
    {
      _canvas = draw;
    }

    _canvas.SaveState();
    Alpha(opacity, 1);
    // With the default black backdrop the white stroke gives luminosity 1 and the rest of the form
    // 0, so the rectangle filled next shows the page's fill colour only along the stroke.
    _canvas.SetExtGState(new PdfExtGState { SoftMask = PdfSoftMask.Luminosity(outline, null) });
    _canvas.Rectangle(region.Left, region.Bottom, region.Right - region.Left, region.Top - region.Bottom)
      .Fill();
    _canvas.RestoreState();
  }

  /// <summary>Paints a path with a colour; no colour keeps the page's current one, a shadow's overrides.</summary>
  private void PaintSolid(SvgPath path, SvgStyle style, PdfColor? color, bool fill, double opacity)
  {
    color = _shadow ?? color;

    if (opacity <= 0)
    {
      return;
    }

    _canvas.SaveState();
    if (fill)
    {
      Alpha(opacity, 1);
      if (color is { } shade)
      {
        _canvas.SetFillColor(shade);
      }

      AddPath(path);
      if (!style.EvenOdd)
      {
        _canvas.Fill();
      }
      else
      {
        _canvas.FillEvenOdd();
      }
    }
    else
    {
      Alpha(1, opacity);
      if (color is { } shade)
      {
        _canvas.SetStrokeColor(shade);
      }

      StrokeStyle(style);
      AddPath(path);
      _canvas.Stroke();
    }

    _canvas.RestoreState();
  }

  /// <summary>Writes the stroke operators for a style, the caller having saved the state.</summary>
  private void StrokeStyle(SvgStyle style)
  {
    _canvas.SetLineWidth(C(style.StrokeWidth))
      .SetLineCap(style.LineCap)
      .SetLineJoin(style.LineJoin)
      .SetMiterLimit(C(style.MiterLimit));

    if (style.DashArray is { } dash)
    {
      _canvas.SetDash([.. dash.Select(C)], C(style.DashOffset));
    }
  }

  /// <summary>Paints a path with a gradient, which PDF offers no single primitive for.</summary>
  private void PaintGradient(SvgPath path, SvgStyle style, string id, bool fill, double opacity)
  {
    var gradient = Resolve(id);

    if (gradient.Stops.Count == 0 || opacity <= 0)
    {
      return;
    }

    // A single stop paints its colour flat.
    if (gradient.Stops.Count == 1)
    {
      PaintStop(path, style, gradient.Stops[0], fill, opacity);

      return;
    }

    var (left, bottom, width, height) = path.Bounds();
    // Without gradientUnits, coordinates are fractions of the path's bounding box, which a box of
    // zero width or height cannot supply.
    var box = gradient.Attributes.GetValueOrDefault("gradientUnits") != "userSpaceOnUse";

    if (box && (width <= 0 || height <= 0))
    {
      return;
    }

    var brush = Brush(id, gradient, style, box);

    if (brush is null)
    {
      // Degenerate geometry: a linear gradient of no length paints its last stop, a radial one nothing.
      if (!gradient.Radial)
      {
        PaintStop(path, style, gradient.Stops[^1], fill, opacity);
      }

      return;
    }

    // Box units map the unit square onto the path's box: a 20 by 10 box at (5, 5) scales by 20 and
    // 10 and moves by 5 and 5.
    var toUser = box ? new PdfMatrix(width, 0, 0, height, left, bottom) : PdfMatrix.Identity;
    var pattern = Safe(SvgTransform.Parse(gradient.Attributes.GetValueOrDefault("gradientTransform")) * toUser);

    // A near-singular gradient transform can invert to infinities; such a gradient paints nothing.
    if (!pattern.TryInvert(out var toGradient) || !double.IsFinite(toGradient.A + toGradient.B +
      toGradient.C + toGradient.D + toGradient.E + toGradient.F))
    {
      return;
    }

    // A stroke reaches half its width past the path, and a miter join reaches up to the miter
    // limit times that; one more unit is slack. A width of 4 with miter limit 4 pads by 9.
    var pad = fill ? 0 : (style.StrokeWidth * Math.Max(style.MiterLimit, 1) / 2) + 1;
    // The padded box, taken into gradient space, is the area the shading must cover.
    var area = Map(new PdfRectangle(left - pad, bottom - pad, left + width + pad, bottom + height + pad),
      toGradient);

    if (area is not { } region)
    {
      return;
    }

    // Text-coloured stops on an instance whose colour is not known: the use's colour and the gradient's
    // own are painted apart.
    if (_textColor && KnownTextColor is null && gradient.Stops.Any(s => s.TextColor) &&
      PaintGradientInTextColor(path, style, id, gradient, box, pattern, toGradient, region, fill, opacity))
    {
      return;
    }

    PaintBrush(path, style, brush, pattern, toGradient, region, fill, style.EvenOdd, opacity);
  }

  /// <summary>Paints one gradient stop as a solid colour.</summary>
  private void PaintStop(SvgPath path, SvgStyle style, SvgStop stop, bool fill, double opacity)
  {
    opacity *= stop.Opacity;

    if (!stop.TextColor)
    {
      PaintSolid(path, style, DeviceRgb.Of(stop.R, stop.G, stop.B), fill, opacity);
    }
    else if (!_textColor)
    {
      // Outside an instance a text-coloured stop takes the fixed colour.
      PaintSolid(path, style, FixedTextColor, fill, opacity);
    }
    else if (fill)
    {
      // No colour set: the fill takes the one the page already has.
      PaintSolid(path, style, null, fill, opacity);
    }
    else
    {
      // A stroke needs the page's fill colour here, which only PaintInOtherColor can give it.
      PaintInOtherColor(path, style, fill, opacity);
    }
  }

  /// <summary>
  /// Paints a gradient with text-coloured stops in two passes, each clipped to the shape: the page's
  /// current fill colour masked by where the text colour shows, then the gradient's own colours where
  /// they show; returns <c>false</c> when a stroke cannot be outlined and the caller paints the gradient
  /// whole.
  /// </summary>
  private bool PaintGradientInTextColor(SvgPath path, SvgStyle style, string id, SvgGradient gradient,
    bool objectBox, PdfMatrix toUser, PdfMatrix toGradient, PdfRectangle area, bool fill, double opacity)
  {
    var clip = path;
    var evenOdd = style.EvenOdd;

    if (!fill)
    {
      // Outlined first: a stroke it cannot measure whole draws its gradient alone, never split mid-way.
      var scale = Math.Sqrt(Math.Abs(_local.Determinant));

      if (scale <= 0 || !double.IsFinite(scale) ||
        SvgStroker.Outline(path, style, OutlineTolerance / scale) is not { } measured)
      {
        return false;
      }

      // True here: nothing is drawn, but the caller must not paint the gradient whole either.
      if (measured.IsEmpty || !Spend(measured.Segments.Count))
      {
        return true;
      }

      // The measured outline is filled rather than stroked, so both passes clip to it with nonzero
      // winding.
      clip = measured;
      evenOdd = false;
    }

    // The opacity is baked into the split stops, so it joins the key, rounded to 4 places to keep
    // the cache small.
    var key = (Id: id, style.FontSize, Opacity: Math.Round(Math.Clamp(opacity, 0, 1), 4));

    if (!_textBrushes.TryGetValue(key, out var pair))
    {
      var (clipStops, stopStops) = SplitTextColorStops(gradient.Stops, key.Opacity);

      pair = (Brush(gradient, style, objectBox, clipStops),
        stopStops.Exists(static s => s.Opacity > 0) ? Brush(gradient, style, objectBox, stopStops) : null);
      _textBrushes[key] = pair;
    }

    var text = pair.Clip;

    if (text is null)
    {
      return true;
    }

    // A clip part with no opacity anywhere paints nothing and is skipped.
    if (text.Stops.Any(static s => s.Opacity > 0))
    {
      _canvas.SaveState();
      AddPath(clip);
      if (!evenOdd)
      {
        _canvas.Clip();
      }
      else
      {
        _canvas.ClipEvenOdd();
      }

      _canvas.EndPath().Transform(toUser);
      if (text.HasStopOpacity)
      {
        _canvas.SetExtGState(new PdfExtGState { SoftMask = PdfSoftMask.FromGradientOpacity(text, area) });
      }

      // No fill colour is set, so this rectangle paints the page's current fill colour through the
      // clip part's opacity mask.
      _canvas.Rectangle(area.Left, area.Bottom, area.Right - area.Left, area.Top - area.Bottom).Fill();
      _canvas.RestoreState();
    }

    if (pair.Stops is { } stops)
    {
      // The stop part already holds the opacity in its stops, so it is painted as a fill at 1,
      // over the clip part.
      PaintBrush(clip, style, stops, toUser, toGradient, area, true, evenOdd, 1);
    }

    return true;
  }

  /// <summary>
  /// Splits a gradient's stops into a clip part, black stops whose opacity is where the use's colour
  /// shows, and a stop part in the gradient's own colours at the opacity they keep. A span between a
  /// text-coloured and an own-coloured stop is cut into <see cref="TextColorPieces"/> pieces unless
  /// everything is opaque.
  /// </summary>
  internal static (List<PdfColorStop> Clip, List<PdfColorStop> Stops) SplitTextColorStops(
    IReadOnlyList<SvgStop> stops, double opacity)
  {
    var black = DeviceRgb.Of(0, 0, 0);
    // When everything is opaque the clip is 1 throughout and the stop part alone decides, so no
    // span needs cutting.
    var uniform = opacity >= 1 && stops.All(s => s.Opacity >= 1);

    PdfColor Rgb(SvgStop stop) => DeviceRgb.Of(stop.R, stop.G, stop.B);
    static double Lerp(double a, double b, double t) => a + ((b - a) * t);

    var clip = new List<PdfColorStop>();
    var color = new List<PdfColorStop>();

    for (var i = 0; i + 1 < stops.Count; i++)
    {
      var start = stops[i];
      var end = stops[i + 1];
      // A text-coloured end borrows the other end's own colour, so the stop part does not drift
      // toward black across a crossing span. Where both ends are text-coloured the stop part's
      // alpha is zero there, and black only stands in.
      var startColor = start.TextColor ? end.TextColor ? black : Rgb(end) : Rgb(start);
      var endColor = end.TextColor ? start.TextColor ? black : Rgb(start) : Rgb(end);
      var crossing = start.TextColor != end.TextColor;
      // A span that crosses between the two sides is stepped so the two colours do not interpolate.
      var pieces = crossing && !uniform ? TextColorPieces : 1;

      // Both ends are included, so a span adds pieces + 1 stops: a crossing span adds 9 and a
      // plain one 2, and an offset repeats where two spans meet. Fewer than two stops give two
      // empty lists.
      for (var piece = 0; piece <= pieces; piece++)
      {
        var t = (double)piece / pieces;
        // The last piece takes the end offset itself rather than a sum that may round away from
        // it.
        var offset = piece == pieces ? end.Offset : start.Offset + ((end.Offset - start.Offset) * t);
        var paint = Lerp(start.TextColor ? 1 : 0, end.TextColor ? 1 : 0, t);
        var alpha = Math.Clamp(Lerp(start.Opacity, end.Opacity, t) * opacity, 0, 1);
        // Where the use's colour shows, so the stop part laid over it keeps the gradient's own alpha.
        var location = uniform ? 1
          : paint > 0 ? alpha * paint / (1 - (alpha * (1 - paint)))
          : crossing && alpha >= 1 ? 1 : 0;

        clip.Add(new PdfColorStop(offset, black, Math.Clamp(location, 0, 1)));
        color.Add(new PdfColorStop(offset, piece == pieces ? endColor : startColor,
          Math.Clamp(alpha * (1 - paint), 0, 1)));
      }
    }

    return (clip, color);
  }

  /// <summary>Fills or strokes a path with a brush, mapping its coordinates onto one patch.</summary>
  private void PaintBrush(SvgPath path, SvgStyle style, PdfGradientBrush brush, PdfMatrix toUser,
    PdfMatrix toGradient, PdfRectangle area, bool fill, bool evenOdd, double opacity)
  {
    _canvas.SaveState();
    if (fill)
    {
      AddPath(path);
      if (!evenOdd)
      {
        _canvas.Clip();
      }
      else
      {
        _canvas.ClipEvenOdd();
      }

      _canvas.EndPath();
    }

    // From here on the canvas works in gradient space, where the shading and its area are defined.
    _canvas.Transform(toUser);
    if (brush.HasStopOpacity)
    {
      // The opacity goes into the same graphics state as the soft mask, on the slot the paint
      // uses; at 1 it stays unset.
      var alpha = opacity < 1 ? Math.Clamp(opacity, 0, 1) : (double?)null;

      _canvas.SetExtGState(new PdfExtGState
      {
        SoftMask = PdfSoftMask.FromGradientOpacity(brush, area),
        FillAlpha = fill ? alpha : null,
        StrokeAlpha = fill ? null : alpha,
      });
    }
    else
    {
      // Without stop opacity a plain alpha state serves, on the fill or stroke side as painted.
      Alpha(fill ? opacity : 1, fill ? 1 : opacity);
    }

    var shading = brush.ShadingFor(PdfMatrix.Identity, area, false);
    if (fill)
    {
      _canvas.PaintShading(shading);
    }
    else
    {
      // A stroke is painted with a shading pattern instead. The canvas goes back to user space for
      // the path, and the pattern matrix carries gradient space through toUser and the current
      // transform.
      _canvas.Transform(Safe(toGradient));
      var stroke = new PdfShadingPattern(shading) { Matrix = Safe(toUser * _canvas.CurrentTransform) };

      StrokeStyle(style);
      _canvas.SetStrokeColor(PdfColor.FromPattern(stroke));
      AddPath(path);
      _canvas.Stroke();
    }

    _canvas.RestoreState();
  }

  /// <summary>Builds a gradient's brush, caching it: resolving one allocates lists and records.</summary>
  private PdfGradientBrush? Brush(string id, SvgGradient gradient, SvgStyle style, bool objectBox)
  {
    // The key is only the id and the font size: gradientUnits, and with it the box flag, come from
    // the resolved gradient itself, and the font size is passed to every length. A degenerate
    // result is cached too, as null.
    if (_brushes.TryGetValue((id, style.FontSize), out var brush))
    {
      return brush;
    }

    // Text-coloured stops take the fixed text colour here.
    var stops = gradient.Stops.Select(s => new PdfColorStop(s.Offset,
      s.TextColor ? FixedTextColor : DeviceRgb.Of(s.R, s.G, s.B), s.Opacity)).ToList();

    brush = Brush(gradient, style, objectBox, stops);
    _brushes[(id, style.FontSize)] = brush;

    return brush;
  }

  /// <summary>The brush of one gradient over a list of stops, or none when its geometry is degenerate.</summary>
  private static PdfGradientBrush? Brush(SvgGradient gradient, SvgStyle style, bool objectBox,
    List<PdfColorStop> stops)
  {
    double Number(string name, double fallback) => SvgLength.Parse(gradient.Attributes.GetValueOrDefault(name),
      style.FontSize, objectBox ? 1 : 100, fallback);

    var spread = gradient.Attributes.GetValueOrDefault("spreadMethod")?.Trim() switch
    {
      "repeat" => PdfGradientSpread.Repeat,
      "reflect" => PdfGradientSpread.Reflect,
      _ => PdfGradientSpread.Pad,
    };

    // A linear gradient defaults to left-to-right across the box or 100 units, and equal endpoints
    // give no brush. A radial one defaults to the centre, with half the extent as its radius and
    // its focus at the centre, and needs a positive radius.
    return !gradient.Radial
      ? Number("x1", 0) is var x0 && Number("y1", 0) is var y0 && Number("x2", objectBox ? 1 : 100) is var x1 &&
        Number("y2", 0) is var y1 && (x0 != x1 || y0 != y1)
          ? new PdfLinearGradientBrush(x0, y0, x1, y1, stops) { Spread = spread }
          : null
      : Number("cx", objectBox ? .5 : 50) is var cx && Number("cy", objectBox ? .5 : 50) is var cy &&
        Number("r", objectBox ? .5 : 50) is var radius && radius > 0
          ? new PdfRadialGradientBrush(cx, cy, radius, stops)
            { FocusX = Number("fx", cx), FocusY = Number("fy", cy), Spread = spread }
          : null;
  }

  /// <summary>A gradient with its referenced template's stops and attributes filled in where it has none.</summary>
  private SvgGradient Resolve(string id)
  {
    var gradient = _parser.Gradients[id];
    var attributes = new Dictionary<string, string>(gradient.Attributes, StringComparer.Ordinal);
    var stops = gradient.Stops;
    // The seen set stops an href chain that loops back on itself.
    var seen = new HashSet<string>(StringComparer.Ordinal) { id };
    var href = gradient.Href;

    while (href is not null && seen.Add(href) && _parser.Gradients.TryGetValue(href, out var template))
    {
      foreach (var (name, value) in template.Attributes)
      {
        // TryAdd keeps the nearest value: the gradient's own attributes first, then each
        // template's in chain order.
        attributes.TryAdd(name, value);
      }

      // Stops come from the first gradient in the chain that has any; a later template never
      // replaces them.
      if (stops.Count == 0)
      {
        stops = template.Stops;
      }

      href = template.Href;
    }

    // Radial or linear is always the referencing gradient's own kind.
    return new SvgGradient { Radial = gradient.Radial, Attributes = attributes, Stops = stops };
  }

  /// <summary>Paints a path with a pattern, placing its content in a tile on demand.</summary>
  private void PaintPattern(SvgPath path, SvgStyle style, string id, bool fill, double opacity)
  {
    // Building a tile draws the pattern's content one nesting level deeper, so the limit is
    // checked first.
    if (opacity <= 0 || _nesting >= MaxNesting ||
      Tile(id, _parser.Patterns[id], path.Bounds()) is not { } tile)
    {
      return;
    }

    _canvas.SaveState();
    var color = PdfColor.FromPattern(tile);
    if (fill)
    {
      Alpha(opacity, 1);
      _canvas.SetFillColor(color);
      AddPath(path);
      if (!style.EvenOdd)
      {
        _canvas.Fill();
      }
      else
      {
        _canvas.FillEvenOdd();
      }
    }
    else
    {
      Alpha(1, opacity);
      StrokeStyle(style);
      _canvas.SetStrokeColor(color);
      AddPath(path);
      _canvas.Stroke();
    }

    _canvas.RestoreState();
  }

  /// <summary>Places a pattern's content in a tile, or nothing when it has degenerate geometry.</summary>
  private PdfTilingPattern? Tile(string id, SvgResource pattern,
    (double Left, double Bottom, double Width, double Height) box)
  {
    // Without patternUnits the tile is laid out in fractions of the painted box; content units
    // default to user space.
    var unitsBox = pattern["patternUnits"] != "userSpaceOnUse";
    var contentBox = pattern["patternContentUnits"] == "objectBoundingBox";

    if ((unitsBox || contentBox) && (box.Width <= 0 || box.Height <= 0))
    {
      return null;
    }

    // There are no defaults: a pattern without width or height has zero size and paints nothing.
    var (x, y, width, height) = Region(pattern, unitsBox, box, default);

    if (!(width > 0) || !(height > 0))
    {
      return null;
    }

    // A step too small to see paints nothing.
    var step = Safe(PdfMatrix.Translation(x, y) * SvgTransform.Parse(pattern["patternTransform"])
      * _canvas.CurrentTransform);
    // The determinant times the tile area gives the tile's area in device space. A 10 by 10 tile
    // under a determinant of 1e-6 comes to 1e-4, exactly the threshold, and is still drawn.
    if (Math.Abs(step.Determinant) * width * height < MinTileArea)
    {
      return null;
    }

    // Keyed by the box only when the content can read it, so a unit-free pattern is drawn once.
    var key = new TileKey(id, unitsBox || contentBox ? box : default, step, _nesting);

    // The placement and the nesting depth are in the key as well. The same pattern painted under
    // another transform, or one level deeper where fewer references remain, gets its own tile.
    if (_tiles.TryGetValue(key, out var tile))
    {
      return tile;
    }

    var form = new PdfTilingPattern(new PdfRectangle(0, 0, C(width), C(height)), C(width), C(height), true)
    {
      Matrix = step,
    };
    var view = SvgParser.ViewBox(pattern["viewBox"]);
    var local = view is { } rectangle
      ? SvgParser.ViewBoxTransform(rectangle, width, height, pattern["preserveAspectRatio"] ?? "xMidYMid meet")
      : contentBox ? PdfMatrix.Scaling(box.Width, box.Height) : PdfMatrix.Identity;

    // A viewBox fits the content to the tile and overrides patternContentUnits; box content units
    // scale it by the box size.
    Sub(form.Canvas, new PdfRectangle(0, 0, width, height), local, pattern.Children);
    _tiles[key] = form;

    return form;
  }

  /// <summary>A resource's own region, as its units name them against a box or its viewport area.</summary>
  private static (double Left, double Bottom, double Width, double Height) Region(SvgResource resource,
    bool unitsBox, (double Left, double Bottom, double Width, double Height) box,
    (double X, double Y, double Width, double Height) defaults)
  {
    double Share(string name, double fallback) =>
      SvgLength.Parse(resource[name], resource.FontSize, 1, fallback);
    double Length(string name, double reference, double fallback) =>
      SvgLength.Parse(resource[name], resource.FontSize, reference, fallback * reference);

    // Box units take each value as a share of the box. User units take it against the resource's
    // viewport, and the defaults are fractions of that viewport. The mask defaults on a 200 by 100
    // viewport give x −20, y −10, width 240 and height 120.
    if (unitsBox)
    {
      return (box.Left + (Share("x", defaults.X) * box.Width), box.Bottom + (Share("y", defaults.Y) * box.Height),
        Share("width", defaults.Width) * box.Width, Share("height", defaults.Height) * box.Height);
    }

    var (forWidth, forHeight) = resource.Viewport;

    return (Length("x", forWidth, defaults.X), Length("y", forHeight, defaults.Y),
      Length("width", forWidth, defaults.Width), Length("height", forHeight, defaults.Height));
  }

  /// <summary>Resolves a paint reference to the colour it stands for, without gradients or patterns.</summary>
  private bool TryResolve(SvgPaint paint, SvgStyle style, out PdfColor? color)
  {
    switch (paint.Kind)
    {
      case PaintKind.Color:
      // A reference that named no gradient or pattern falls back to its own colour; when that
      // fallback has zero alpha, nothing is painted.
      case PaintKind.Reference when paint.Alpha > 0:
        color = DeviceRgb.Of(paint.R, paint.G, paint.B);

        return true;
      case PaintKind.CurrentColor when style.Color is { } cascaded:
        color = DeviceRgb.Of(cascaded.Item1, cascaded.Item2, cascaded.Item3);

        return true;
      case PaintKind.CurrentColor:
      case PaintKind.ContextFill or PaintKind.ContextStroke:
        // Outside an instance these take the fixed text colour; inside one, none, so the page's shows.
        color = _textColor ? default(PdfColor?) : FixedTextColor;

        return true;
      default:
        color = null;

        return false;
    }
  }

  /// <summary>Draws through an offscreen canvas and composites the result at an opacity.</summary>
  private void Isolated(double opacity, Action draw)
  {
    // At full opacity no group is needed; at none, or with no visible area, nothing is drawn.
    if (opacity >= 1)
    {
      draw();

      return;
    }

    if (opacity <= 0 || VisibleBounds() is not { } region)
    {
      return;
    }

    var outer = _canvas;

    // The group covers the whole visible frame in local space. The finally puts the outer canvas
    // back even if drawing throws.
    _canvas.DrawTransparencyGroup(region, group =>
    {
      _canvas = group;
      try
      {
        draw();
      }
      finally
      {
        _canvas = outer;
      }
    }, Math.Clamp(opacity, 0, 1));
  }

  /// <summary>The frame mapped into local space.</summary>
  private PdfRectangle? VisibleBounds()
    => _local.TryInvert(out var back) ? Map(_frame, back) : null;

  /// <summary>
  /// The axis-aligned box of a rectangle under a matrix, clamped, or null when it has no area.
  /// </summary>
  private static PdfRectangle? Map(PdfRectangle rect, PdfMatrix m)
  {
    var left = double.MaxValue;
    var bottom = double.MaxValue;
    var right = double.MinValue;
    var top = double.MinValue;

    // All four corners are mapped, so a rotated rectangle yields its full bounding box.
    foreach (var (x, y) in new[] { (rect.Left, rect.Bottom), (rect.Right, rect.Bottom), (rect.Right, rect.Top),
      (rect.Left, rect.Top) })
    {
      var (px, py) = m.Transform(x, y);

      left = Math.Min(left, px);
      bottom = Math.Min(bottom, py);
      right = Math.Max(right, px);
      top = Math.Max(top, py);
    }

    left = C(left);
    bottom = C(bottom);
    right = C(right);
    top = C(top);

    return right > left && top > bottom ? new PdfRectangle(left, bottom, right, top) : null;
  }

  /// <summary>Fades a node by its element's mask, returning <c>false</c> when the mask clips it whole.</summary>
  private bool ApplyMask(SvgNode node, Func<(double Left, double Bottom, double Width, double Height)> bounds)
  {
    if (node.Mask is not { } maskId || !_parser.Masks.TryGetValue(maskId, out var mask))
    {
      return true;
    }

    if (_nesting >= MaxNesting)
    {
      // Nested too deep: the node is not drawn.
      return false;
    }

    var box = bounds();
    var unitsBox = mask["maskUnits"] != "userSpaceOnUse";
    var contentBox = mask["maskContentUnits"] == "objectBoundingBox";

    if ((unitsBox || contentBox) && (box.Width <= 0 || box.Height <= 0))
    {
      return false;
    }

    // A mask region defaults to the box grown by 10 % on each side.
    var (x, y, width, height) = Region(mask, unitsBox, box, (-.1, -.1, 1.2, 1.2));
    // Mapped through the identity only to clamp the numbers and to turn an empty region into null.
    var area = width > 0 && height > 0
      ? Map(PdfRectangle.FromSize(x, y, width, height), PdfMatrix.Identity) : null;

    if (area is not { } region) // A degenerate region masks everything out.
    {
      return false;
    }

    // The box is in the key only when the mask's units read it, and the nesting depth is in it as
    // with tiles.
    var key = new MaskKey(maskId, unitsBox || contentBox ? box : default, _nesting);

    if (!_masks.TryGetValue(key, out var gstate))
    {
      // mask-type may also be given in the style attribute, where spaces are stripped before
      // matching. An alpha mask reads the content's alpha and needs no colour space; a luminosity
      // mask reads its brightness in RGB.
      var opaque = mask["mask-type"] == "alpha" ||
        (mask["style"]?.Replace(" ", string.Empty, StringComparison.Ordinal).Contains("mask-type:alpha",
          StringComparison.Ordinal) ?? false);
      var form = new PdfFormXObject(region)
      {
        Group = new PdfTransparencyGroup(opaque ? null : DeviceColorSpace.Rgb,
          Isolated: false, Knockout: false),
      };

      Sub(form.Canvas, region,
        contentBox ? new PdfMatrix(box.Width, 0, 0, box.Height, box.Left, box.Bottom) : PdfMatrix.Identity,
        mask.Children);

      gstate = new PdfExtGState
      {
        SoftMask = opaque ? PdfSoftMask.Alpha(form, null) : PdfSoftMask.Luminosity(form, null),
      };
      _masks[key] = gstate;
    }

    // The mask is set inside the caller's saved state, so it ends with that state.
    _canvas.SetExtGState(gstate);

    return true;
  }

  /// <summary>Draws nodes in another space and canvas, restoring both afterwards.</summary>
  private void Sub(PdfCanvas canvas, PdfRectangle frame, PdfMatrix content, IEnumerable<SvgNode> children,
    bool keepShadow = false)
  {
    // Everything the children could change is restored in the finally, so an exception deep in a
    // tile or mask leaves the renderer's state whole. The new canvas starts with an identity local
    // transform, its frame being in its own space.
    var (outerCanvas, outerFrame, outer, outerShadow, outerColor) = (_canvas, _frame, _local, _shadow,
      _textColor);

    // A shadow carries on only where asked; the text colour only onto the same canvas.
    (_shadow, _textColor, _canvas, _frame, _local) =
      (keepShadow ? _shadow : default, _textColor && ReferenceEquals(canvas, outerCanvas), canvas, frame,
        PdfMatrix.Identity);
    _nesting++;
    try
    {
      _canvas.SaveState();
      Concat(content);
      foreach (var child in children)
      {
        Draw(child);
      }

      _canvas.RestoreState();
    }
    finally
    {
      (_canvas, _frame, _local, _shadow, _textColor) = (outerCanvas, outerFrame, outer, outerShadow,
        outerColor);
      _nesting--;
    }
  }

  /// <summary>Places a shape's markers on its vertices.</summary>
  private void DrawMarkers(SvgShape shape)
  {
    // The path's segments are charged once for placing markers, apart from whatever the markers
    // themselves draw.
    if (_nesting >= MaxNesting || !Spend(shape.Path.Segments.Count))
    {
      return;
    }

    var style = shape.Style;
    var vertices = Vertices(shape.Path);

    // One marker may draw a great deal, so the limits are checked again at every vertex.
    for (var i = 0; i < vertices.Count && _drawn <= MaxDrawn && !Exhausted; i++)
    {
      var vertex = vertices[i];

      // A one-vertex path is both first and last, so it gets the start and the end marker.
      if (i == 0)
      {
        DrawMarker(style.MarkerStart, vertex, true, style);
      }

      if (i > 0 && i < vertices.Count - 1)
      {
        DrawMarker(style.MarkerMid, vertex, false, style);
      }

      if (i == vertices.Count - 1)
      {
        DrawMarker(style.MarkerEnd, vertex, false, style);
      }
    }
  }

  /// <summary>Draws one marker, scaled by the stroke width unless the marker measures its own way.</summary>
  private void DrawMarker(string? id, Vertex vertex, bool start, SvgStyle style)
  {
    if (id is null || !_parser.Markers.TryGetValue(id, out var marker))
    {
      return;
    }

    var (forWidth, forHeight) = marker.Viewport;
    var width = SvgLength.Parse(marker["markerWidth"], marker.FontSize, forWidth, 3);
    var height = SvgLength.Parse(marker["markerHeight"], marker.FontSize, forHeight, 3);
    // Markers scale by the stroke width unless markerUnits names user space; a zero stroke width
    // places none.
    var strokeWidth = marker["markerUnits"] == "userSpaceOnUse" ? 1.0 : style.StrokeWidth;

    if (!(width > 0) || !(height > 0) || !(strokeWidth > 0))
    {
      return;
    }

    // auto follows the vertex heading, and auto-start-reverse turns only the start marker around.
    // A number may carry deg, and anything unreadable means 0.
    var orient = marker["orient"]?.Trim() ?? "0";
    var angle = orient switch
    {
      "auto" => vertex.Angle,
      "auto-start-reverse" => start ? vertex.Angle + Math.PI : vertex.Angle,
      _ => SvgLength.TryNumber(orient.EndsWith("deg", StringComparison.Ordinal) ? orient[..^3] : orient,
        out var degrees) ? degrees * Math.PI / 180 : 0.0,
    };
    var view = SvgParser.ViewBox(marker["viewBox"]);
    var fit = view is { } rectangle
      ? SvgParser.ViewBoxTransform(rectangle, width, height, marker["preserveAspectRatio"] ?? "xMidYMid meet")
      : PdfMatrix.Identity;
    var refX = SvgLength.Parse(marker["refX"], marker.FontSize, view?.Item3 ?? width, 0);
    var refY = SvgLength.Parse(marker["refY"], marker.FontSize, view?.Item4 ?? height, 0);
    var (offsetX, offsetY) = fit.Transform(refX, refY);
    var cos = Math.Cos(angle);
    var sin = Math.Sin(angle);
    // The fitted reference point is moved to the origin, then scaled by the stroke width, rotated
    // and moved onto the vertex.
    var placement = PdfMatrix.Translation(-offsetX, -offsetY) * PdfMatrix.Scaling(strokeWidth, strokeWidth)
      * new PdfMatrix(cos, sin, -sin, cos, 0, 0) * PdfMatrix.Translation(vertex.X, vertex.Y);
    var outer = _local;

    _canvas.SaveState();
    Concat(placement);
    var overflow = marker["overflow"];
    var unclipped = overflow is "visible" or "auto";
    var box = new PdfRectangle(0, 0, width, height);

    if (!unclipped)
    {
      _canvas.Rectangle(0, 0, C(width), C(height)).Clip().EndPath();
    }

    // Unclipped markers get the whole visible frame mapped into marker space as their frame, or
    // their own box when it cannot be mapped. A shadow carries into them.
    Sub(_canvas, unclipped ? Map(_frame, _local.TryInvert(out var back) ? back : PdfMatrix.Identity) ?? box : box,
      fit, marker.Children, keepShadow: true);

    _canvas.RestoreState();
    _local = outer;
  }

  /// <summary>Each on-path vertex with the tangent angle it stands on, marker measurement's own geometry.</summary>
  internal static List<Vertex> Vertices(SvgPath path)
  {
    var points = new List<(double X, double Y, double? In, double? Out)>();
    double x = 0, y = 0, startX = 0, startY = 0;
    var last = -1;

    foreach (var segment in path.Segments)
    {
      switch (segment.Op)
      {
        case PdfPathVerb.MoveTo:
          points.Add((segment.X, segment.Y, null, null));
          x = startX = segment.X;
          y = startY = segment.Y;
          last = points.Count - 1;
          break;

        case PdfPathVerb.LineTo:
        {
          var angle = Direction(x, y, segment.X, segment.Y);

          SetOutgoing(points, angle);
          points.Add((segment.X, segment.Y, angle, null));
          x = segment.X;
          y = segment.Y;
          break;
        }

        case PdfPathVerb.CubicTo:
        {
          // A control point lying on the start gives no heading, so the next point along the curve
          // stands in, then the end.
          var out0 = Direction(x, y, segment.X1, segment.Y1)
            ?? Direction(x, y, segment.X2, segment.Y2) ?? Direction(x, y, segment.X, segment.Y);
          var in1 = Direction(segment.X2, segment.Y2, segment.X, segment.Y)
            ?? Direction(segment.X1, segment.Y1, segment.X, segment.Y) ?? Direction(x, y, segment.X, segment.Y);

          SetOutgoing(points, out0);
          points.Add((segment.X, segment.Y, in1, null));
          x = segment.X;
          y = segment.Y;
          break;
        }

        // On a close, the closing segment's heading becomes the start's incoming one, and a vertex
        // is added at the start carrying it and the start's outgoing heading. A zero-length
        // closing segment reuses the last incoming heading.
        default:
          if (last >= 0)
          {
            var angle = Direction(x, y, startX, startY) ?? points[^1].In;

            SetOutgoing(points, angle);

            var point = points[last];

            points[last] = point with { In = angle };
            points.Add((startX, startY, angle, point.Out));
            x = startX;
            y = startY;
          }

          break;
      }
    }

    // A point with both headings takes their mean, one with a single heading takes that, and an
    // isolated move point takes 0.
    return points.Select(static p => new Vertex(p.X, p.Y,
      p.In is { } a ? p.Out is { } b ? MeanHeading(a, b) : a : p.Out ?? 0)).ToList();
  }

  /// <summary>The heading between two points, or none at a degenerate segment.</summary>
  private static double? Direction(double x0, double y0, double x1, double y1) =>
    x0 == x1 && y0 == y1 ? null : Math.Atan2(y1 - y0, x1 - x0);

  private void DrawImage(SvgImage image)
  {
    var style = image.Style;

    // Budgeted like any painted element: a markup block can repeat one the way it repeats a marker.
    if (!style.Visible || style.Alpha <= 0 || !Spend(1))
    {
      return;
    }

    var (x, y, width, height) = image.Viewport;
    var outer = _local;

    _canvas.SaveState();
    Concat(image.Transform);
    ApplyClipPath(image, () => image.Viewport);

    if (ApplyMask(image, () => image.Viewport))
    {
      // The image fits its viewport as a viewBox would.
      var source = (double)image.Image.Width;
      var natural = (double)image.Image.Height;
      var fit = SvgParser.ViewBoxTransform((0, 0, source, natural), width, height, image.Aspect)
        * PdfMatrix.Translation(x, y);
      // An image XObject fills the unit square with its first row at the top. This maps it onto
      // its pixel size with that row at y 0, and the fit then places the pixels in the viewport.
      var flip = new PdfMatrix(source, 0, 0, -natural, 0, natural);

      // The viewport clips whatever a slicing aspect lets spill over.
      _canvas.Rectangle(C(x), C(y), C(width), C(height)).Clip().EndPath();
      Alpha(style.Alpha, 1);
      if (_shadow is { } shadow)
      {
        // Under a shadow the image's rectangle is filled solid in the shadow colour.
        _canvas.SetFillColor(shadow).Transform(Safe(flip * fit)).Rectangle(0, 0, 1, 1).Fill();
      }
      else
      {
        _canvas.Transform(Safe(flip * fit));
        _canvas.DrawXObject(image.Image);
      }
    }

    _canvas.RestoreState();
    _local = outer;
  }

  private void DrawText(SvgText text)
  {
    var outer = _local;

    _canvas.SaveState();
    Concat(text.Transform);
    var placed = Place(text);
    ApplyClipPath(text, () => TextBounds(placed));

    if (ApplyMask(text, () => TextBounds(placed)))
    {
      (double Left, double Bottom, double Width, double Height)? measured = null;

      foreach (var piece in placed)
      {
        var style = piece.Run.Style;
        var (cos, sin) = piece.Angle != 0 ? (Math.Cos(piece.Angle), Math.Sin(piece.Angle)) : (1.0, 0.0);
        // This matrix mirrors y: at angle 0 it is (1, 0, 0, −1), the same flip the image placement
        // makes.
        var placement = new PdfMatrix(C(cos), C(sin), C(sin), C(-cos), C(piece.X), C(piece.Y));

        if (style.Visible && _shadow is null && style.Fill is
          { Kind: PaintKind.Reference, Reference: { } paint } && (_parser.Gradients.ContainsKey(paint) ||
          _parser.Patterns.ContainsKey(paint)) && style.FillOpacity * style.Alpha > 0 &&
          Spend(piece.Text.Length))
        {
          // Clipped to the glyphs, then the whole text's box filled, the gradient or pattern's reference frame.
          var (left, bottom, width, height) = measured ??= TextBounds(placed);

          // Clip mode paints nothing and makes the glyphs the clip, so the colour passed is never
          // seen.
          _canvas.SaveState().SetTextRenderingMode(PdfTextRenderingMode.Clip);
          _face.Draw(_canvas, piece.Text, style, DeviceGray.Black, placement);
          // The rectangle is the whole text's box, so every piece shares one gradient or pattern
          // frame.
          Paint(SvgPath.Parse(FormattableString.Invariant($"M{left} {bottom}h{width}v{height}h{-width}z"),
            1000000), style with { EvenOdd = false }, style.Fill, true, style.FillOpacity * style.Alpha);
          _canvas.RestoreState();
        }
        else if (style.Visible && TryResolve(style.Fill, style, out var fill) &&
          style.FillOpacity * style.Alpha * style.Fill.Alpha > 0 && Spend(piece.Text.Length))
        {
          _canvas.SaveState();
          Alpha(style.FillOpacity * style.Alpha * style.Fill.Alpha, 1);
          _face.Draw(_canvas, piece.Text, style, _shadow ?? fill, placement);
          _canvas.RestoreState();
        }
      }
    }

    _canvas.RestoreState();
    _local = outer;
  }

  /// <summary>Lays runs out by pen, in chunks that the text anchor shifts as a whole.</summary>
  private List<PlacedText> Place(SvgText text)
  {
    var placed = new List<PlacedText>();
    var runs = text.Runs;
    // The pen carries across chunks, so a run without a position continues where the last one
    // ended, on a path or not.
    double x = 0, y = 0;

    for (var i = 0; i < runs.Count;)
    {
      // A chunk: the runs after the first that set no position of their own and share its path.
      var path = runs[i].Path;
      var end = i + 1;

      while (end < runs.Count && runs[end] is { X: null, Y: null } && ReferenceEquals(runs[end].Path, path))
      {
        end++;
      }

      double width = 0;
      for (var j = i; j < end; j++)
      {
        // The chunk's width counts every run's advance and the dx of all but the first run, whose
        // dx is applied after the anchor shift.
        width += _face.Width(runs[j].Text, runs[j].Style) + (j > i ? runs[j].Dx : 0);
      }

      var anchor = runs[i].Style.TextAnchor;
      // A middle anchor on a 40-unit chunk at x 100 starts it at 80.
      var shift = anchor == "middle" ? width / 2 : anchor == "end" ? width : 0;

      if (path is null)
      {
        // The anchor shifts the chunk as a whole, against its whole advance width rather than run by run.
        x = (runs[i].X ?? x) - shift;
        y = runs[i].Y ?? y;

        for (var j = i; j < end; j++)
        {
          var run = runs[j];

          x += run.Dx;
          y += run.Dy;
          placed.Add(new PlacedText(run, run.Text, x, y, 0));
          x += _face.Width(run.Text, run.Style);
        }
      }
      else
      {
        (x, y) = PlaceOnPath(runs, i, end, path, shift, placed, (x, y));
      }

      i = end;
    }

    return Join(placed);
  }

  /// <summary>Joins adjacent straight pieces of one style that continue where the last one ended.</summary>
  private List<PlacedText> Join(List<PlacedText> placed)
  {
    if (placed.Count < 2)
    {
      return placed;
    }

    var result = new List<PlacedText>(placed.Count);
    var text = new StringBuilder();
    var current = placed[0];
    var advance = current.X + _face.Width(current.Text, current.Run.Style);

    text.Append(current.Text);
    for (var i = 1; i < placed.Count; i++)
    {
      var next = placed[i];
      // Pieces that are straight, off any path, share the very same style object and meet within a
      // hundredth of an em are drawn as one string.
      var tolerance = next.Run.Style.FontSize / 100;
      var width = _face.Width(next.Text, next.Run.Style);

      if (current.Angle == 0 && next.Angle == 0 && current.Run.Path is null && next.Run.Path is null &&
        ReferenceEquals(current.Run.Style, next.Run.Style) &&
        Math.Abs(next.X - advance) <= tolerance && Math.Abs(next.Y - current.Y) <= tolerance)
      {
        text.Append(next.Text);
        advance = next.X + width;
      }
      else
      {
        result.Add(current with { Text = text.ToString() });
        current = next;
        advance = next.X + width;
        text.Clear().Append(next.Text);
      }
    }

    result.Add(current with { Text = text.ToString() });

    return result;
  }

  /// <summary>Places each character of a run group at the path's own heading, advancing by its width.</summary>
  private (double X, double Y) PlaceOnPath(List<SvgTextRun> runs, int start, int end, SvgTextPath path,
    double shift, List<PlacedText> placed, (double X, double Y) pen)
  {
    var walker = new SvgPathWalker(path.Path);
    // The anchor moves the whole chunk back along the path.
    var offset = (path.Percent ? path.StartOffset * SvgPathWalker.Length(path.Path) : path.StartOffset) - shift;

    for (var i = start; i < end; i++)
    {
      var run = runs[i];

      offset += run.Dx;
      foreach (var rune in run.Text.EnumerateRunes())
      {
        var character = rune.ToString();
        var width = _face.Width(character, run.Style);

        // The path is sampled at the character's centre. A character off either end of the path is
        // dropped but still advances the offset.
        if (walker.TryAt(offset + (width / 2), out var cx, out var cy, out var radians))
        {
          var cos = Math.Cos(radians);
          var sin = Math.Sin(radians);
          // The character is centred on its point on the path, moved off it by the run's dy.
          var clx = cx - (cos * width / 2) - (sin * run.Dy);
          var cly = cy - (sin * width / 2) + (cos * run.Dy);

          placed.Add(new PlacedText(run, character, clx, cly, radians));
          // The pen ends after the last placed character, where a following chunk off the path
          // picks up.
          pen = (clx + (cos * width), cly + (sin * width));
        }

        offset += width;
      }
    }

    return pen;
  }

  private (double Left, double Bottom, double Width, double Height) TextBounds(List<PlacedText> placed)
  {
    if (placed.Count == 0)
    {
      // No text gives an empty box, which box units cannot use.
      return (0, 0, 0, 0);
    }

    var left = double.MaxValue;
    var bottom = double.MaxValue;
    var right = double.MinValue;
    var top = double.MinValue;

    foreach (var piece in placed)
    {
      var size = piece.Run.Style.FontSize;
      var advance = _face.Width(piece.Text, piece.Run.Style);
      var (cos, sin) = (Math.Cos(piece.Angle), Math.Sin(piece.Angle));

      // An em above the baseline and a quarter em below it, the advance along the run.
      foreach (var (dx, dy) in new[] { (0.0, -size), (advance, -size), (advance, size / 4), (0.0, size / 4) })
      {
        var bx = piece.X + (dx * cos) - (dy * sin);
        var by = piece.Y + (dx * sin) + (dy * cos);

        left = Math.Min(left, bx);
        bottom = Math.Min(bottom, by);
        right = Math.Max(right, bx);
        top = Math.Max(top, by);
      }
    }

    return (left, bottom, right - left, top - bottom);
  }

  /// <summary>The standard font nearest a style's family, weight and slant.</summary>
  internal static PdfStandardFont Font(SvgStyle style)
  {
    var lower = style.FontFamily.ToLowerInvariant();
    // Sans-serif names contain serif too, hence the check for sans. A monospace name wins over
    // both, and anything else is Helvetica.
    var serif = lower.Contains("times", StringComparison.Ordinal) ||
      lower.Contains("georgia", StringComparison.Ordinal) ||
      (lower.Contains("serif", StringComparison.Ordinal) && !lower.Contains("sans", StringComparison.Ordinal));
    var mono = lower.Contains("mono", StringComparison.Ordinal) || lower.Contains("courier", StringComparison.Ordinal) ||
      lower.Contains("consolas", StringComparison.Ordinal);

    return mono
      ? style.Bold ? style.Italic ? PdfStandardFont.CourierBoldOblique : PdfStandardFont.CourierBold
        : style.Italic ? PdfStandardFont.CourierOblique : PdfStandardFont.Courier
      : serif
        ? style.Bold ? style.Italic ? PdfStandardFont.TimesBoldItalic : PdfStandardFont.TimesBold
          : style.Italic ? PdfStandardFont.TimesItalic : PdfStandardFont.TimesRoman
        : style.Bold ? style.Italic ? PdfStandardFont.HelveticaBoldOblique : PdfStandardFont.HelveticaBold
          : style.Italic ? PdfStandardFont.HelveticaOblique : PdfStandardFont.Helvetica;
  }

  private void ApplyClipPath(SvgNode node,
    Func<(double Left, double Bottom, double Width, double Height)> bounds)
  {
    if (node.ClipPath is not { } name || !_parser.ClipPaths.TryGetValue(name, out var clip) ||
      _clipDepth >= MaxClipDepth)
    {
      return;
    }

    _clipDepth++;

    var clipped = false;
    var transform = clip.Transform;

    if (clip.ObjectBoundingBox)
    {
      var (left, bottom, width, height) = bounds();

      // The box matrix comes after the clip's own transform, so that transform works in unit
      // space.
      transform *= new PdfMatrix(width, 0, 0, height, left, bottom);
    }

    // Charged before anything is drawn, so clip chains stay within the budget.
    var shapes = Shapes(clip.Children, transform).ToList();
    // Once the budget is spent nothing is added, and the empty clip below hides the node.
    if (Spend(shapes.Sum(static s => (long)s.Segments.Count)))
    {
      foreach (var path in shapes)
      {
        AddPath(path);
        clipped = true;
      }
    }

    if (clipped)
    {
      // All shapes go into one path before a single nonzero clip.
      _canvas.Clip().EndPath();
    }
    else
    {
      // Nothing usable to clip to: a clip that keeps nothing clips everything.
      _canvas.Rectangle(0, 0, 0, 0).Clip().EndPath();
    }

    _clipDepth--;
  }

  /// <summary>A clip definition's visible shapes, groups flattened, each in the given space.</summary>
  private static IEnumerable<SvgPath> Shapes(IEnumerable<SvgNode> nodes, PdfMatrix transform)
  {
    foreach (var node in nodes)
    {
      var local = node.Transform * transform;

      switch (node)
      {
        // Only visible shapes clip; text and images in a clip definition are left out.
        case SvgShape { Style.Visible: true } shape:
          yield return TransformPath(shape.Path, local);
          break;

        case SvgGroup group:
          foreach (var path in Shapes(group.Children, local))
          {
            yield return path;
          }

          break;
      }
    }
  }

  /// <summary>A drawing carried into another user space unit for unit.</summary>
  internal static SvgPath TransformPath(SvgPath path, PdfMatrix m)
  {
    if (m.IsIdentity)
    {
      // The identity returns the same path object, not a copy.
      return path;
    }

    var result = new SvgPath();

    foreach (var segment in path.Segments)
    {
      var (x, y) = m.Transform(segment.X, segment.Y);

      switch (segment.Op)
      {
        case PdfPathVerb.MoveTo:
          result.MoveTo(x, y);
          break;

        case PdfPathVerb.LineTo:
          result.LineTo(x, y);
          break;

        case PdfPathVerb.CubicTo:
          var (x1, y1) = m.Transform(segment.X1, segment.Y1);
          var (x2, y2) = m.Transform(segment.X2, segment.Y2);

          result.CubicTo(x1, y1, x2, y2, x, y);
          break;

        default:
          result.Close();
          break;
      }
    }

    return result;
  }

  /// <summary>The extent a drawing occupies in user space, empty drawings taking none.</summary>
  private static (double Left, double Bottom, double Width, double Height) Bounds(SvgGroup group)
  {
    // Shapes only: text and images in the group add nothing.
    var boxes = Shapes(group.Children, PdfMatrix.Identity).Select(static p => p.Bounds())
      .Where(static b => b.Width > 0 || b.Height > 0).ToList();

    // Points are left out but lines still count; with neither, the box is empty.
    if (boxes.Count == 0)
    {
      return (0, 0, 0, 0);
    }

    var left = boxes.Min(static b => b.Left);
    var bottom = boxes.Min(static b => b.Bottom);

    return (left, bottom, boxes.Max(b => b.Left + b.Width) - left, boxes.Max(b => b.Bottom + b.Height) - bottom);
  }

  /// <summary>Feeds path geometry into the content stream, already in its own user space.</summary>
  private void AddPath(SvgPath path)
  {
    foreach (var segment in path.Segments)
    {
      switch (segment.Op)
      {
        case PdfPathVerb.MoveTo:
          _canvas.MoveTo(C(segment.X), C(segment.Y));
          break;

        case PdfPathVerb.LineTo:
          _canvas.LineTo(C(segment.X), C(segment.Y));
          break;

        case PdfPathVerb.CubicTo:
          _canvas.CurveTo(C(segment.X1), C(segment.Y1), C(segment.X2), C(segment.Y2), C(segment.X),
            C(segment.Y));
          break;

        default:
          _canvas.ClosePath();
          break;
      }
    }
  }

  private void Concat(PdfMatrix transform)
  {
    // An identity writes no operator.
    if (!transform.IsIdentity)
    {
      // Clamped once, so the stream and _local hold the same numbers and VisibleBounds stays in
      // step with what is drawn.
      var safe = Safe(transform);

      _canvas.Transform(safe);
      _local = safe * _local;
    }
  }

  /// <summary>Replaces NaN with zero and clamps a number to the PDF numeric limit.</summary>
  internal static double C(double value) => double.IsNaN(value) ? 0 : Math.Clamp(value, -Limit, Limit);

  /// <summary>Clamps every number of a matrix into the range a content stream keeps.</summary>
  internal static PdfMatrix Safe(PdfMatrix m) =>
    new(C(m.A), C(m.B), C(m.C), C(m.D), C(m.E), C(m.F));

  /// <summary>Selects the cached extended graphics state for two alpha values, writing it only when it differs.</summary>
  private void Alpha(double fill, double stroke)
  {
    fill = Math.Clamp(fill, 0, 1);
    stroke = Math.Clamp(stroke, 0, 1);
    // Callers call this inside a saved state, so returning here leaves whatever alpha that state
    // holds.
    if (fill >= 1 && stroke >= 1)
    {
      return;
    }

    // Rounded to 4 places so near-equal alphas share one state and the cache stays small.
    var key = (Math.Round(fill, 4), Math.Round(stroke, 4));

    if (!_states.TryGetValue(key, out var state))
    {
      state = new PdfExtGState { FillAlpha = key.Item1, StrokeAlpha = key.Item2 };
      _states[key] = state;
    }

    _canvas.SetExtGState(state);
  }

  /// <summary>Gives the last point its outgoing heading, unless it has one already.</summary>
  internal static void SetOutgoing(List<(double X, double Y, double? In, double? Out)> points, double? angle)
  {
    // Only the first heading sticks, so a point's outgoing heading is that of the segment leaving
    // it. The tuple is a copy and is written back.
    if (points.Count > 0 && points[^1].Out is null)
    {
      var point = points[^1];

      point.Out = angle;
      points[^1] = point;
    }
  }

  /// <summary>The heading halfway between two, or the first when they point opposite ways.</summary>
  internal static double MeanHeading(double a, double b)
  {
    // Summing unit vectors keeps the mean on the short way round: 0 and π/2 give π/4, and 350° and
    // 10° give 0 rather than 180°.
    var (x, y) = (Math.Cos(a) + Math.Cos(b), Math.Sin(a) + Math.Sin(b));

    // Opposite headings sum to zero, and the first one is kept.
    return Math.Abs(x) < 1e-12 && Math.Abs(y) < 1e-12 ? a : Math.Atan2(y, x);
  }

  /// <summary>One tile's placement, keyed by what changes the space its content is laid down in.</summary>
  private readonly record struct TileKey(string Id, (double Left, double Bottom, double Width, double Height) Box,
    PdfMatrix Placement, int Nesting);

  /// <summary>One soft mask's placement, keyed by the mask and the box it maps onto.</summary>
  private readonly record struct MaskKey(string Id, (double Left, double Bottom, double Width, double Height) Box,
    int Nesting);

  /// <summary>A shape vertex: the point and the tangent heading, radians counterclockwise from east.</summary>
  internal readonly record struct Vertex(double X, double Y, double Angle);

  /// <summary>One drawn piece of text: its run, text, position and the heading it is placed on.</summary>
  private readonly record struct PlacedText(SvgTextRun Run, string Text, double X, double Y, double Angle);
}
