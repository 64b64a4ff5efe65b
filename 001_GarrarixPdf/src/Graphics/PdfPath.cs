using System.Diagnostics.CodeAnalysis;
using System.Text;

using Garrarix.Pdf.Content;

namespace Garrarix.Pdf.Graphics;

/// <summary>An immutable path: a series of <see cref="PdfPathVerb"/> verbs and the points they consume.</summary>
public sealed partial class PdfPath
{
   public static PdfPath Empty { get; } = new([], []);

   private readonly PdfPathVerb[] _verbs;
   private readonly PdfPoint[] _points;
   private PdfRectangle? _bounds;

   /// <summary>
   /// The arrays are kept as given, not copied, so callers must never change them afterwards. Paths
   /// share them freely for this reason.
   /// </summary>
   internal PdfPath(PdfPathVerb[] verbs, PdfPoint[] points)
   {
      _verbs = verbs; _points = points;
   }

   public ReadOnlySpan<PdfPathVerb> Verbs => _verbs;
   public ReadOnlySpan<PdfPoint> Points => _points;
   public bool IsEmpty => _verbs.Length == 0;
   public PdfRectangle Bounds
   {
      get
      {
         // Bounds are computed on first use and then cached.
         var r = _bounds ??= ComputeBounds(); return r;
      }
   }

   /// <summary>
   /// The tight bounds of the path: its points, and for each curve the extremes it reaches
   /// between its ends rather than its control points.
   /// </summary>
   private PdfRectangle ComputeBounds()
   {
      if (_points.Length == 0) return default;
      double left = double.PositiveInfinity, bottom = double.PositiveInfinity;
      double right = double.NegativeInfinity, top = double.NegativeInfinity;
      void Include(PdfPoint p)
      {
         left = Math.Min(left, p.X); bottom = Math.Min(bottom, p.Y);
         right = Math.Max(right, p.X); top = Math.Max(top, p.Y);
      }
      // The extremes of one coordinate of a cubic are where its derivative, a quadratic, is zero.
      static void Roots(double p0, double p1, double p2, double p3, Span<double> found, ref int count)
      {
         double a = -p0 + 3 * p1 - 3 * p2 + p3, b = 2 * (p0 - 2 * p1 + p2), c = p1 - p0;
         if (Math.Abs(a) < 1e-12)
         {
            if (Math.Abs(b) > 1e-12) found[count++] = -c / b;
            return;
         }
         double d = b * b - 4 * a * c;
         if (d < 0) return;
         double r = Math.Sqrt(d);
         found[count++] = (-b + r) / (2 * a);
         found[count++] = (-b - r) / (2 * a);
      }
      var p = 0;
      var current = PdfPoint.Origin;
      Span<double> roots = stackalloc double[4];
      foreach (var verb in _verbs)
      {
         switch (verb)
         {
            case PdfPathVerb.MoveTo:
            case PdfPathVerb.LineTo:
               current = _points[p++];
               Include(current);
               break;
            case PdfPathVerb.CubicTo:
               PdfPoint c1 = _points[p], c2 = _points[p + 1], end = _points[p + 2];
               p += 3;
               Include(end);
               var count = 0;
               Roots(current.X, c1.X, c2.X, end.X, roots, ref count);
               Roots(current.Y, c1.Y, c2.Y, end.Y, roots, ref count);
               for (var i = 0; i < count; i++)
               {
                  var t = roots[i];
                  if (!(t > 0 && t < 1)) continue;
                  var u = 1 - t;
                  Include(new PdfPoint(
                     u * u * u * current.X + 3 * u * u * t * c1.X + 3 * u * t * t * c2.X + t * t * t * end.X,
                     u * u * u * current.Y + 3 * u * u * t * c1.Y + 3 * u * t * t * c2.Y + t * t * t * end.Y));
               }
               current = end;
               break;
         }
      }
      return double.IsFinite(left) ? new PdfRectangle(left, bottom, right, top) : default;
   }

   /// <summary>The first point on the path, or <see cref="PdfPoint.Origin"/> when empty.</summary>
   public PdfPoint StartPoint => _points.Length > 0 ? _points[0] : PdfPoint.Origin;

   /// <summary>The last point on the path, or <see cref="PdfPoint.Origin"/> when empty.</summary>
   public PdfPoint EndPoint => _points.Length > 0 ? _points[^1] : PdfPoint.Origin;

   /// <summary>Parses SVG <c>d</c> path data, throwing a <see cref="FormatException"/> on malformed input.</summary>
   public static PdfPath Parse(string data) => Parse(data, null);

   /// <summary>Parses SVG <c>d</c> path data under the specified parse options.</summary>
   public static PdfPath Parse(string data, PdfPathParseOptions? options)
   {
      ArgumentNullException.ThrowIfNull(data);
      var path = SvgPathData.Parse(data.AsSpan(), options, out var message);
      return path ?? throw new FormatException(message);
   }

   /// <summary>Tries to parse SVG <c>d</c> path data, returning <see langword="false"/> on malformed input.</summary>
   public static bool TryParse(
      ReadOnlySpan<char> data, [NotNullWhen(true)] out PdfPath? path)
   {
      return TryParse(data, null, out path);
   }

   /// <summary>
   /// Tries to parse SVG <c>d</c> path data under the specified parse options, returning
   /// <see langword="false"/> on malformed input or when a parse limit is exceeded.
   /// </summary>
   public static bool TryParse(
      ReadOnlySpan<char> data,
      PdfPathParseOptions? options,
      [NotNullWhen(true)] out PdfPath? path)
   {
      // Negative limits make TryParse fail at once, without parsing.
      if (options is { MaxSegments: < 0 } or { MaxLength: < 0 })
      {
         path = null;
         return false;
      }

      path = SvgPathData.Parse(data, options, out _);
      return path is not null;
   }

   public string ToSvgData()
   {
      var text = new StringBuilder(_points.Length * 12);
      Span<byte> number = stackalloc byte[24];
      int p = 0;
      foreach (PdfPathVerb verb in _verbs)
      {
         // Commands are separated by single spaces, with none before the first.
         if (text.Length > 0)
         {
            text.Append(' ');
         }
         switch (verb)
         {
            case PdfPathVerb.MoveTo:
               text.Append('M'); AppendPoints(text, number, 1, ref p); break;
            case PdfPathVerb.LineTo:
               text.Append('L'); AppendPoints(text, number, 1, ref p); break;
            case PdfPathVerb.CubicTo:
               text.Append('C'); AppendPoints(text, number, 3, ref p); break;
            // Any verb other than the three above is written as a close.
            default:
               text.Append('Z'); break;
         }
      }
      return text.ToString();
   }

   /// <summary>Applies an affine <paramref name="matrix"/> to every point on the path, returning this path if the matrix is the identity.</summary>
   public PdfPath Transform(PdfMatrix matrix)
   {
      // The same instance comes back when nothing would change.
      if (matrix.IsIdentity || IsEmpty)
      {
         return this;
      }
      var pts = new PdfPoint[_points.Length];
      for (int i = 0; i < pts.Length; i++)
      {
         pts[i] = matrix.Transform(_points[i]);
      }
      return new PdfPath(_verbs, pts);
   }

   /// <summary>
   /// Returns a copy of the path retraced in the opposite direction: same curve shape and the
   /// same subpaths, but travelling from the far end back to the start. Winding direction
   /// reverses with it.
   /// </summary>
   public PdfPath Reverse()
   {
      if (IsEmpty)
      {
         return this;
      }

      var verbs = new List<PdfPathVerb>(_verbs.Length + 2);
      var points = new List<PdfPoint>(_points.Length);
      int verb = 0, point = 0;
      PdfPoint subpathStart = PdfPoint.Origin;
      while (verb < _verbs.Length)
      {
         // One subpath: a start point, the segments after it, and an optional close.
         int startVerb = verb, startPoint = point;
         // A subpath that follows a Close may begin without a MoveTo.
         if (_verbs[verb] == PdfPathVerb.MoveTo)
         {
            verb++;
            subpathStart = _points[point];
            point++;
         }
         while (verb < _verbs.Length && _verbs[verb] is PdfPathVerb.LineTo or PdfPathVerb.CubicTo)
         {
            point += _verbs[verb] == PdfPathVerb.LineTo ? 1 : 3;
            verb++;
         }
         bool closed = verb < _verbs.Length && _verbs[verb] == PdfPathVerb.Close;
         if (closed)
         {
            verb++;
         }
         // A subpath with no points, such as a lone Close, stays a bare Close.
         if (point == startPoint)
         {
            verbs.Add(PdfPathVerb.Close);
            continue;
         }

         // Walking backwards, a cubic's two control points swap order along with its ends.
         verbs.Add(PdfPathVerb.MoveTo);
         // The reversed subpath starts at the old subpath's last point.
         points.Add(_points[point - 1]);
         int last = point;
         // The loop walks the segments from last to first and skips the trailing Close.
         for (int step = verb - (closed ? 2 : 1); step >= startVerb && _verbs[step] != PdfPathVerb.MoveTo; step--)
         {
            if (_verbs[step] == PdfPathVerb.LineTo)
            {
               verbs.Add(PdfPathVerb.LineTo);
               // A line ending at last - 1 starts at last - 2. M A L B L C gives points A, B, C,
               // and this loop emits M C L B L A.
               points.Add(last - 2 < startPoint ? subpathStart : _points[last - 2]);
               last--;
            }
            else
            {
               verbs.Add(PdfPathVerb.CubicTo);
               points.Add(_points[last - 2]);
               points.Add(_points[last - 3]);
               points.Add(last - 4 < startPoint ? subpathStart : _points[last - 4]);
               last -= 3;
            }
         }
         if (closed)
         {
            // A closed subpath stays closed after reversal.
            verbs.Add(PdfPathVerb.Close);
         }
      }
      return new PdfPath(verbs.ToArray(), points.ToArray());
   }

   /// <summary>Appends the <paramref name="other"/> path to the end of this path, combining verbs and points.</summary>
   public PdfPath Append(PdfPath other)
   {
      ArgumentNullException.ThrowIfNull(other);
      if (other.IsEmpty)
      {
         return this;
      }
      if (IsEmpty)
      {
         return other;
      }
      // The verbs and points of both paths are joined as they stand. The other path's own MoveTo,
      // if it has one, starts its subpath.
      return new PdfPath([.. _verbs, .. other._verbs], [.. _points, .. other._points]);
   }

   public override string ToString() => ToSvgData();

   /// <summary>
   /// The path's start point and the direction pointing out of the path there, taken from the
   /// first point of the first segment that does not coincide with the start.
   /// </summary>
   internal bool TryGetStartTangent(out PdfPoint point, out PdfPoint direction)
   {
      point = StartPoint;
      direction = default;
      if (_verbs.Length < 2 || _verbs[0] != PdfPathVerb.MoveTo)
      {
         return false;
      }
      // A first segment that is neither a line nor a cubic has no points to use, so no tangent is
      // found.
      int legs = _verbs[1] switch
      {
         PdfPathVerb.LineTo => 1,
         PdfPathVerb.CubicTo => 3,
         _ => 0
      };
      for (int i = 1; i <= legs; i++)
      {
         // The direction points from the segment back toward the start, so it leads out of the
         // path. It is not normalised. Points that coincide with the start are skipped, so a cubic
         // whose first control point lies on the start uses its second point instead.
         PdfPoint away = point - _points[i];
         if (away.Length > 1e-9)
         {
            direction = away;
            return true;
         }
      }
      return false;
   }

   /// <summary>The same, walking back from the path's end.</summary>
   internal bool TryGetEndTangent(out PdfPoint point, out PdfPoint direction)
   {
      point = EndPoint;
      direction = default;
      if (_verbs.Length < 2 || _verbs[^1] is not (PdfPathVerb.LineTo or PdfPathVerb.CubicTo))
      {
         return false;
      }
      int legs = _verbs[^1] == PdfPathVerb.LineTo ? 1 : 3;
      // ^1 is the end point itself, so the walk begins at ^2. For a cubic it tries ^2, ^3 and then
      // ^4, the segment's start.
      for (int i = 2; i <= legs + 1; i++)
      {
         PdfPoint reach = point - _points[^i];
         if (reach.Length > 1e-9)
         {
            direction = reach;
            return true;
         }
      }
      return false;
   }

   /// <summary>
   /// A copy with its ends cut back the given distance along their first or last segment.
   /// An end whose segment is not a line or cubic, or whose line is too short to cut, is left
   /// alone.
   /// </summary>
   internal PdfPath TrimEnds(double start, double end)
   {
      // Fewer than two verbs leaves no segment to cut. Distances of zero or less on both ends
      // return this same instance.
      if (_verbs.Length < 2 || start <= 0 && end <= 0)
      {
         return this;
      }
      // Only the points are copied, so the verbs array is shared with this path.
      var points = (PdfPoint[])_points.Clone();

      // The start is cut only when the path opens with a MoveTo. The end is cut whatever the path
      // begins with.
      if (start > 0 && _verbs[0] == PdfPathVerb.MoveTo)
      {
         switch (_verbs[1])
         {
            case PdfPathVerb.LineTo:
               // The line's far end stays fixed while its start point moves inward.
               TrimLine(points, 1, 0, start);
               break;
            case PdfPathVerb.CubicTo:
               TrimCubicStart(points, 0, start);
               break;
         }
      }
      if (end > 0)
      {
         switch (_verbs[^1])
         {
            case PdfPathVerb.LineTo:
               TrimLine(points, points.Length - 2, points.Length - 1, end);
               break;
            case PdfPathVerb.CubicTo:
               // The last cubic's four points are the final four, starting at its start point.
               TrimCubicEnd(points, points.Length - 4, end);
               break;
         }
      }
      return new PdfPath(_verbs, points);
   }

   private static void TrimLine(PdfPoint[] points, int fixedIndex, int movingIndex, double distance)
   {
      double length = PdfPoint.Distance(points[fixedIndex], points[movingIndex]);
      // A line no longer than the cut is left whole. A 10-unit line cut by 2 moves its end 0.2 of
      // the way toward the fixed point.
      if (length > distance)
      {
         points[movingIndex] = PdfPoint.Lerp(points[movingIndex], points[fixedIndex], distance / length);
      }
   }

   /// <summary>
   /// Cuts back the start of the cubic whose four points begin at <paramref name="points"/>[
   /// <paramref name="i"/>]. Splitting the Bézier at the length parameter and keeping the far
   /// half leaves the same curve over the shorter span.
   /// </summary>
   private static void TrimCubicStart(PdfPoint[] points, int i, double distance)
   {
      var (p0, p1, p2, p3) = (points[i], points[i + 1], points[i + 2], points[i + 3]);
      double t = Bezier.ParameterAtLength(p0, p1, p2, p3, distance);
      // A parameter at or beyond either end leaves the cubic unchanged.
      if (t is > 0 and < 1)
      {
         (_, (points[i], points[i + 1], points[i + 2], points[i + 3])) = Bezier.Split(p0, p1, p2, p3, t);
      }
   }

   private static void TrimCubicEnd(PdfPoint[] points, int i, double distance)
   {
      var (p0, p1, p2, p3) = (points[i], points[i + 1], points[i + 2], points[i + 3]);
      // The points are passed in reverse, so the length is measured from the end. Writing the kept
      // half back in reverse restores the original direction.
      double t = Bezier.ParameterAtLength(p3, p2, p1, p0, distance);
      if (t is > 0 and < 1)
      {
         (_, (points[i + 3], points[i + 2], points[i + 1], points[i])) = Bezier.Split(p3, p2, p1, p0, t);
      }
   }

   private void AppendPoints(StringBuilder text, Span<byte> number, int count, ref int p)
   {
      for (int i = 0; i < count; i++)
      {
         if (i > 0)
         {
            text.Append(' ');
         }
         AppendNumber(text, number, _points[p].X);
         text.Append(' ');
         AppendNumber(text, number, _points[p].Y);
         p++;
      }
   }

   private static void AppendNumber(StringBuilder text, Span<byte> buffer, double value)
   {
      int length = ContentSyntax.FormatNumber(value, buffer);
      var formatted = buffer[..length];
      foreach (byte b in formatted)
      {
         // The number is formatted as bytes and copied into the text one char per byte.
         text.Append((char)b);
      }
   }
}
