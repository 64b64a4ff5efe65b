/*
 * Strokes paths for the separation rasterizer by breaking them into small polygons and filling
 * their union with the nonzero rule. StrokeInto picks user or device space from the CTM, cuts each
 * subpath with the dash pattern, and passes each piece to StrokePiece. StrokePiece emits a quad
 * per segment plus joins and caps, sharing _penScale with Circle so round shapes get enough sides.
 * The same partial class also applies ExtGState parameters, resolves blend modes, places form
 * boxes on the device, and creates and absorbs nested rasterizers.
 */
namespace Garrarix.Pdf.Tools;

using Garrarix.Pdf.Content;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

internal sealed partial class SeparationRasterizer
{
  /// <summary>
  /// Flattening tolerance in device pixels; StrokeInto divides it by the minor axis when working in
  /// user space, and a dash period shorter than it is stroked solid.
  /// </summary>
  private const double Flatness = 0.25;
  /// <summary>
  /// Once a stroke has gathered more polygons than this, what it has so far is filled and the rest
  /// is dropped with a warning.
  /// </summary>
  private const int MaximumPolygons = 200_000;
  /// <summary>
  /// Points closer than this on both axes count as the same point in StrokePiece.
  /// </summary>
  private const double DegenerateLength = 1e-9;

  /// <summary>
  /// A pen is a disc; drawn through a transformation whose axes differ in length it is an
  /// ellipse, so such strokes are built in user space and mapped to the device afterwards.
  /// Otherwise the stroke is built in device pixels with a pen no thinner than one pixel.
  /// </summary>
  private void StrokeInto(PathBuilder path)
  {
    PdfMatrix ctm = _state.Ctm;
    (double major, double minor) = SingularValues(ctm);
    PdfMatrix userToDevice = PdfMatrix.Identity;
    // Only a CTM that stretches one axis more than 1% beyond the other, and that can be inverted,
    // keeps the elliptical pen. For example, a scale of (2, 1) gives major 2 and minor 1, so the
    // stroke is built in user space.
    bool preserve = minor > 0 && major > minor * 1.01 && ctm.TryInvert(out userToDevice);
    // The geometric mean scale. A uniform scale of 3 gives span 3, which converts the line width
    // and dash lengths into pixels.
    double span = preserve ? 1 : Math.Sqrt(Math.Abs(ctm.Determinant));
    // In user space the half width is at least half a pixel along the thinnest axis. For example,
    // with minor 1 and line width 0.2, half becomes 0.5.
    double half = preserve ? Math.Max(_state.LineWidth / 2, .5 / minor) : Math.Max(.5, _state.LineWidth * span / 2);
    double finest = preserve ? Flatness / minor : Flatness;
    // Circle multiplies radii by this to judge their size on the device.
    _penScale = preserve ? major : 1;
    List<List<PdfPoint>> shapes = [];
    foreach ((List<PdfPoint> subpath, bool closed) in path.Subpaths)
    {
      // The path's points are in device space; the inverted CTM takes them back to user space, and
      // ToDevice maps the finished shapes forward again.
      List<PdfPoint> points = preserve ? subpath.ConvertAll(userToDevice.Transform) : subpath;
      foreach ((List<PdfPoint> piece, bool keepClosed, PdfPoint? direction) in Dashes(points, closed, span, finest))
      {
        StrokePiece(piece, keepClosed, direction, half, shapes);
        if (shapes.Count > MaximumPolygons)
        {
          _warnings.Add("A stroke has too many pieces; the rest was not measured.");
          _raster.FillPolygons(Oriented(ToDevice(shapes, preserve, ctm)), false, 255);
          return;
        }
      }
    }
    _raster.FillPolygons(Oriented(ToDevice(shapes, preserve, ctm)), false, 255);
  }

  /// <summary>The shapes a stroke produced as device polygons; shapes built in user space are mapped through the CTM.</summary>
  private static List<List<PdfPoint>> ToDevice(List<List<PdfPoint>> shapes, bool userSpace, PdfMatrix ctm)
  {
    if (userSpace)
    {
      foreach (List<PdfPoint> shape in shapes)
        for (int v = 0; v < shape.Count; v++)
          shape[v] = ctm.Transform(shape[v]);
    }
    return shapes;
  }

  /// <summary>The largest and smallest axis lengths a transformation applies to a circle.</summary>
  internal static (double Major, double Minor) SingularValues(PdfMatrix m)
  {
    // The matrix splits into a similarity part (sum, skew) and a reflection part (difference,
    // bend), whose magnitudes r and s add up to the major axis and differ by the minor one. For
    // diag(2, 1), r is 1.5 and s is 0.5, giving (2, 1).
    double sum = (m.A + m.D) / 2, difference = (m.A - m.D) / 2, bend = (m.C + m.B) / 2, skew = (m.C - m.B) / 2;
    double r = Math.Sqrt(sum * sum + skew * skew);
    double s = Math.Sqrt(difference * difference + bend * bend);
    return (r + s, Math.Abs(r - s));
  }

  /// <summary>Gives every subpath a consistent orientation; the nonzero fill then subtracts nothing a dash gap painted.</summary>
  private static List<List<PdfPoint>> Oriented(List<List<PdfPoint>> shapes)
  {
    foreach (List<PdfPoint> shape in shapes)
    {
      // Twice the signed shoelace area; reversing negative shapes makes every shape wind the same
      // way, so overlapping pieces add to the winding count instead of cancelling.
      double twice = 0;
      for (int v = 0; v < shape.Count; v++)
      {
        PdfPoint a = shape[v], b = shape[(v + 1) % shape.Count];
        twice += (a.X * b.Y) - (b.X * a.Y);
      }
      if (twice < 0) shape.Reverse();
    }
    return shapes;
  }

  /// <summary>
  /// The dash pattern, applied along polylines before anything is stroked because every
  /// gap then bounds its own joins and caps. A pattern is a list of segments that alternate
  /// ink and gap; an odd list is read twice over. Pieces cut by the pattern come with their
  /// segment's direction, which the projecting cap of a zero-length dash needs.
  /// </summary>
  private IEnumerable<(List<PdfPoint> Points, bool Closed, PdfPoint? Direction)> Dashes(List<PdfPoint> points, bool closed, double unit, double finest)
  {
    double[] on = _state.Dash;
    double pattern = on.Sum(d => Math.Max(0, d));
    if (on.Length == 0 || pattern <= 0 || !double.IsFinite(pattern) || points.Count < 2)
    {
      yield return (points, closed, null);
      yield break;
    }
    // Negative entries count as zero. With unit 3, the pattern [2] becomes [6, 6].
    double[] dashes = (on.Length % 2 == 1 ? [.. on, .. on] : on).Select(d => Math.Max(0, d) * unit).ToArray();
    double span = dashes.Sum();
    if (span < finest)
    {
      // A period shorter than the pitch is measured as a solid line.
      yield return (points, closed, null);
      yield break;
    }
    // The phase is reduced modulo the period into [0, span). For example, dashes [3, 1] with phase
    // 4.5 leave travel 0.5, so the walk below stops at index 0 with 2.5 ink remaining.
    double travel = (_state.DashPhase * unit % span + span) % span;
    int index = 0;
    // Travel that lands exactly on a boundary moves to the next entry. With phase 3 on [3, 1],
    // drawing starts with the 1-unit gap.
    while (travel > 0 && travel >= dashes[index])
    {
      travel -= dashes[index];
      index = (index + 1) % dashes.Length;
    }
    double remaining = dashes[index] - travel;
    bool painted = index % 2 == 0;
    List<PdfPoint>? piece = painted ? [points[0]] : null;
    // Closed subpaths also walk the closing segment back to the first point.
    int last = closed ? points.Count : points.Count - 1, pieces = 0;
    for (int i = 0; i < last && pieces < MaxDashPieces; i++)
    {
      PdfPoint a = points[i], b = points[(i + 1) % points.Count];
      double length = Math.Sqrt(((b.X - a.X) * (b.X - a.X)) + ((b.Y - a.Y) * (b.Y - a.Y)));
      double at = 0;
      // A zero-length dash also enters this loop: the cut equals the piece's start, so a two-point
      // piece at a single spot is yielded, and StrokePiece draws caps for it.
      while (length - at > remaining && pieces < MaxDashPieces)
      {
        at += remaining;
        double s = at / length;
        PdfPoint cut = new(a.X + ((b.X - a.X) * s), a.Y + ((b.Y - a.Y) * s));
        if (painted)
        {
          piece!.Add(cut);
          // Dash pieces are always yielded open, so each gets its own caps.
          yield return (piece, false, new PdfPoint(b.X - a.X, b.Y - a.Y));
          pieces++;
          piece = null;
        }
        else piece = [cut];
        painted = !painted;
        index = (index + 1) % dashes.Length;
        remaining = dashes[index];
      }
      // Whatever is left of the current entry carries over into the next segment.
      remaining -= length - at;
      piece?.Add(b);
    }
    if (pieces >= MaxDashPieces)
      _warnings.Add("A dash pattern cuts a subpath into too many pieces; the rest of the subpath was not measured.");
    else if (piece is not null && piece.Count >= 2)
      yield return (piece, false, null);
  }

  private void StrokePiece(List<PdfPoint> raw, bool closed, PdfPoint? direction, double half, List<List<PdfPoint>> shapes)
  {
    List<PdfPoint> points = new(raw.Count);
    foreach (PdfPoint p in raw)
      if (points.Count == 0 || Math.Abs(p.X - points[^1].X) > DegenerateLength || Math.Abs(p.Y - points[^1].Y) > DegenerateLength)
        points.Add(p);
    if (closed && points.Count > 1 && Math.Abs(points[0].X - points[^1].X) < DegenerateLength && Math.Abs(points[0].Y - points[^1].Y) < DegenerateLength)
      points.RemoveAt(points.Count - 1);

    if (points.Count == 1)
    {
      // Zero-length segments still produce marks at round and projecting caps.
      if (raw.Count < 2 && !closed) return;
      if (_state.LineCap == 1) shapes.Add(Circle(points[0], half, _penScale));
      else if (_state.LineCap == 2 && direction is { } trail)
      {
        PdfPoint p = points[0];
        // The two caps extend half a width forward and backward along the dash direction, forming
        // a square of side 2·half around the point; butt caps leave nothing.
        Cap(new PdfPoint(p.X - trail.X, p.Y - trail.Y), p, half, shapes);
        Cap(new PdfPoint(p.X + trail.X, p.Y + trail.Y), p, half, shapes);
      }
      return;
    }
    if (points.Count < 2) return;
    int segments = closed ? points.Count : points.Count - 1;
    for (int i = 0; i < segments; i++)
    {
      PdfPoint a = points[i], b = points[(i + 1) % points.Count];
      (double nx, double ny) = Normal(a, b, half);
      shapes.Add(new List<PdfPoint>(4)
      {
        new(a.X + nx, a.Y + ny), new(b.X + nx, b.Y + ny), new(b.X - nx, b.Y - ny), new(a.X - nx, a.Y - ny)
      });
    }
    // Open pieces join only interior vertices; closed ones also join at the first point, using the
    // last point as its predecessor.
    for (int i = closed ? 0 : 1; i <= (closed ? points.Count - 1 : points.Count - 2); i++)
      Join(points[(i - 1 + points.Count) % points.Count], points[i], points[(i + 1) % points.Count], half, shapes);
    if (!closed)
    {
      Cap(points[1], points[0], half, shapes);
      Cap(points[^2], points[^1], half, shapes);
    }
  }

  private static (double, double) Normal(PdfPoint a, PdfPoint b, double half)
  {
    double dx = b.X - a.X, dy = b.Y - a.Y, length = Math.Sqrt(dx * dx + dy * dy);
    // A perpendicular of length half pointing left of a→b, or zero for a degenerate segment.
    return length <= 1e-12 ? (0, 0) : (-dy / length * half, dx / length * half);
  }

  private void Join(PdfPoint a, PdfPoint b, PdfPoint c, double half, List<List<PdfPoint>> shapes)
  {
    if (_state.LineJoin == 1) { shapes.Add(Circle(b, half, _penScale)); return; }
    (double ux, double uy) = Normal(a, b, half);
    (double vx, double vy) = Normal(b, c, half);
    double cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
    // A positive cross product is a left turn, so the outer corner lies opposite the left-pointing
    // normals.
    int side = cross > 0 ? -1 : 1;
    PdfPoint outerA = new(b.X + side * ux, b.Y + side * uy), outerB = new(b.X + side * vx, b.Y + side * vy);
    double sx = ux + vx, sy = uy + vy, sum = sx * sx + sy * sy;
    // The sum of the two normals has length 2·half·cos(θ/2) for a turn θ, so 2·half/|s| is the
    // miter ratio. A right angle gives √2, which the default limit 10 allows. Limits below 1 act
    // as 1, and a full reversal (sum near 0) falls back to a bevel.
    if (_state.LineJoin == 0 && sum > 1e-12 && 2 * half / Math.Sqrt(sum) <= Math.Max(1, _state.MiterLimit))
    {
      // Scaling s by this puts the tip half/cos(θ/2) from b, where the two outer edges meet.
      double scale = 2 * half * half / sum;
      shapes.Add(new List<PdfPoint>(4) { b, outerA, new(b.X + side * sx * scale, b.Y + side * sy * scale), outerB });
    }
    else shapes.Add(new List<PdfPoint>(3) { b, outerA, outerB });
  }

  private void Cap(PdfPoint from, PdfPoint end, double half, List<List<PdfPoint>> shapes)
  {
    switch (_state.LineCap)
    {
      case 1: shapes.Add(Circle(end, half, _penScale)); break;
      case 2:
        (double ux, double uy) = Normal(from, end, half);
        (double tx, double ty) = (uy, -ux);
        shapes.Add(new List<PdfPoint>(4)
        {
          new(end.X + ux, end.Y + uy), new(end.X + ux + tx, end.Y + uy + ty),
          new(end.X - ux + tx, end.Y - uy + ty), new(end.X - ux, end.Y - uy)
        });
        break;
    }
  }

  /// <summary>A round pen's outline as a polygon, with more sides the larger it is on the device.</summary>
  private static List<PdfPoint> Circle(PdfPoint centre, double radius, double scale)
  {
    // One side per device pixel of diameter, clamped to 8–64. A 5-pixel radius at scale 1 gets 10
    // sides.
    int sides = (int)Math.Clamp(Math.Ceiling(radius * scale * 2), 8, 64);
    List<PdfPoint> result = new(sides);
    for (int i = 0; i < sides; i++)
    {
      double angle = 2 * Math.PI * i / sides;
      result.Add(new PdfPoint(centre.X + radius * Math.Cos(angle), centre.Y + radius * Math.Sin(angle)));
    }
    return result;
  }

  private void ApplyExtGState(PdfDictionary? resources, List<object> args, int depth)
  {
    if (Arg<PdfName>(args, 0) is not { } resourceName || resources?.GetDictionary(PdfName.Of("ExtGState"))?.GetDictionary(resourceName) is not { } parameters) return;
    // PDF 1.7 table 58.
    foreach (KeyValuePair<PdfName, PdfObject> entry in parameters)
    {
      PdfObject value = entry.Value.Resolve();
      switch (entry.Key.ToString())
      {
        case "LW": _state.LineWidth = Number(value, _state.LineWidth); break;
        case "LC": _state.LineCap = (int)Number(value, _state.LineCap); break;
        case "LJ": _state.LineJoin = (int)Number(value, _state.LineJoin); break;
        case "ML": _state.MiterLimit = Number(value, _state.MiterLimit); break;
        // D must be a two-element array of pattern and phase; a pattern that is not an array
        // clears dashing.
        case "D" when value is PdfArray { Count: 2 } dash:
          _state.Dash = dash[0].Resolve() is PdfArray pattern ? [.. pattern.Select(d => Number(d.Resolve(), 0))] : [];
          _state.DashPhase = Number(dash[1].Resolve(), 0);
          break;
        case "SMask": _state.SoftMask = value is PdfDictionary mask ? SoftMaskOf(mask, resources, depth) : null; break;
        case "BM": _state.Blend = BlendModeOf(value); break;
        case "CA": _state.StrokeAlpha = Math.Clamp(Number(value, 1), 0, 1); break;
        case "ca": _state.FillAlpha = Math.Clamp(Number(value, 1), 0, 1); break;
        case "OP":
          _state.StrokeOverprint = value is PdfBoolean entryStrokeOverprint && entryStrokeOverprint.Value;
          // Without its own op entry, the fill overprint follows OP.
          if (!parameters.ContainsKey(PdfName.Of("op")))
            _state.FillOverprint = _state.StrokeOverprint;
          break;
        case "op": _state.FillOverprint = value is PdfBoolean entryFillOverprint && entryFillOverprint.Value; break;
        case "OPM": _state.OverprintMode = (int)Number(value, 0); break;
        case "RI": if (value is PdfName intent) _state.Intent = InkIntents.Parse(intent.ToString()); break;
        case "Font" when value is PdfArray { Count: 2 } font:
          _state.Font = font[0].Resolve() as PdfDictionary;
          _state.FontSize = Number(font[1].Resolve(), _state.FontSize);
          break;
      }
    }
  }

  /// <summary>
  /// Only integers and reals count as numbers; anything else keeps the fallback.
  /// </summary>
  private static double Number(PdfObject? value, double fallback) => value is PdfInteger i ? i.Value : value is PdfReal r ? r.Value : fallback;

  /// <summary>
  /// The first blend mode in the entry that this rasterizer knows, else Normal with a warning.
  /// </summary>
  private InkBlendMode BlendModeOf(PdfObject value)
  {
    // An array lists blend modes in order of preference; the first known one is used.
    List<string> choices = value is PdfArray list
      ? [.. list.Select(PdfReportBuilder.Name)]
      : [PdfReportBuilder.Name(value)];
    foreach (string choice in choices)
      if (InkBlending.Parse(choice) is { } mode) return mode;
    // An empty array is reported as "(none)".
    _warnings.Add($"The blend mode {choices.FirstOrDefault() ?? "(none)"} is not a PDF blend mode and is measured like Normal.");
    return InkBlendMode.Normal;
  }

  /// <summary>
  /// The form's bounding box mapped through /Matrix and the current transformation into device pixels, intersected with the clip.
  /// </summary>
  private (int Left, int Top, int Right, int Bottom)? DeviceBox(PdfStream form)
  {
    // Without a usable BBox, the whole raster is the box.
    double left = 0, top = 0, right = _raster.Width - 1, bottom = _raster.Height - 1;
    if (form.Dictionary.GetArray(PdfName.Of("BBox")) is { Count: 4 } box)
    {
      PdfRectangle r = Rect(box);
      // The form's Matrix is applied before the CTM.
      PdfMatrix placement = Matrix(form.Dictionary.GetArray(PdfName.Of("Matrix"))) * _state.Ctm;
      List<PdfPoint> corners =
      [
        placement.Transform(new PdfPoint(r.Left, r.Bottom)), placement.Transform(new PdfPoint(r.Right, r.Bottom)),
        placement.Transform(new PdfPoint(r.Right, r.Top)), placement.Transform(new PdfPoint(r.Left, r.Top))
      ];
      // Corners that are not finite leave the raster bounds in place. Otherwise the box is widened
      // to whole pixels: x from 10.2 to 50.7 gives columns 10 to 51.
      if (corners.All(c => double.IsFinite(c.X) && double.IsFinite(c.Y)))
      {
        left = Math.Max(left, Math.Floor(corners.Min(c => c.X)));
        right = Math.Min(right, Math.Ceiling(corners.Max(c => c.X)));
        top = Math.Max(top, Math.Floor(corners.Min(c => c.Y)));
        bottom = Math.Min(bottom, Math.Ceiling(corners.Max(c => c.Y)));
      }
    }
    if (_state.Clip is { } inherited)
    {
      left = Math.Max(left, inherited.Left);
      right = Math.Min(right, inherited.Right);
      top = Math.Max(top, inherited.Top);
      bottom = Math.Min(bottom, inherited.Bottom);
    }
    // Returns null when the box and the clip do not overlap.
    return left <= right && top <= bottom ? ((int)left, (int)top, (int)right, (int)bottom) : null;
  }

  /// <summary>A contained raster with coordinates shifted to its origin; patterns, groups and soft masks draw into one, then composite at their placement.</summary>
  private SeparationRasterizer Nested(InkRaster raster, int left, int top)
  {
    // Applied after the CTM, this shift moves device pixel (left, top) to the nested raster's
    // origin.
    PdfMatrix shift = new(1, 0, 0, 1, -left, -top);
    GraphicsState state = _state.Clone();
    state.Ctm = _state.Ctm * shift;
    state.PatternBase = _state.PatternBase * shift;
    // Clip, alpha, blend and soft mask are reset to neutral values, so they do not act on the
    // drawing inside the contained raster.
    state.Clip = null;
    state.FillAlpha = 1;
    state.StrokeAlpha = 1;
    state.Blend = InkBlendMode.Normal;
    state.SoftMask = null;
    return new SeparationRasterizer(raster, this, state, left, top);
  }

  private void Absorb(SeparationRasterizer nested, InkRaster raster)
  {
    // Work done in the nested raster counts against this raster's budget; warnings merge as a set,
    // so repeated warnings are kept once.
    _raster.Spend(raster.Work);
    _operators = Math.Max(_operators, nested._operators);
    _warnings.UnionWith(nested._warnings);
  }

  /// <summary>
  /// Never less than 1, even when the budget is spent.
  /// </summary>
  private long RemainingWork() => Math.Max(1, _raster.Budget - _raster.Work);
}
