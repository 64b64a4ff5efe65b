using Garrarix.Pdf.Content;

namespace Garrarix.Pdf.Graphics;

/// <summary>
/// Builds a <see cref="PdfPath"/> by recording path construction operations (PDF 32000-1:2008
/// §8.5.2 "Path construction operators").
/// </summary>
/// <remarks>
/// <para>The constructors mirror the operators of a content stream: <see cref="MoveTo(PdfPoint)"/>,
/// <see cref="LineTo(PdfPoint)"/>, <see cref="CubicTo(PdfPoint, PdfPoint, PdfPoint)"/>,
/// <see cref="QuadTo(PdfPoint, PdfPoint)"/>, <see cref="ArcTo"/> and <see cref="Close"/>:</para>
/// <list type="bullet">
/// <item><description>The current point advances to the end of every segment.</description></item>
/// <item><description><see cref="MoveTo(PdfPoint)"/> starts a subpath; a move directly after a move replaces it,
/// and after a <see cref="Close"/> the closing point becomes the new subpath start.</description></item>
/// <item><description>Segment constructors require a current point; violations throw
/// <see cref="InvalidOperationException"/>.</description></item>
/// <item><description><see cref="ToPath"/> strips trailing moves and returns the immutable snapshot;
/// the builder stays reusable afterwards.</description></item>
/// </list>
/// <para>The builder is not thread-safe.</para>
/// </remarks>
public sealed class PdfPathBuilder
{
    /// <summary>
    /// The default flattening tolerance for <see cref="ArcTo"/>, in user space units.
    /// </summary>
    public const double DefaultArcTolerance = 0.01;

    /// <summary>
    /// The maximum number of segments a single elliptical arc is split into.
    /// </summary>
    public const int MaxArcSegments = 64;

    /// <summary>
    /// Parallel buffers: MoveTo and LineTo own one point each, CubicTo owns three and Close none.
    /// Quadratics are stored as cubics.
    /// </summary>
    private readonly List<PdfPathVerb> _verbs = [];
    private readonly List<PdfPoint> _points = [];

    private double _arcTolerance = DefaultArcTolerance;
    private PdfPoint _current;
    private PdfPoint _subpathStart;
    private bool _hasCurrent;
    /// <summary>
    /// Set only by Close. The next segment must first record a move at _subpathStart, while the
    /// current point already sits there.
    /// </summary>
    private bool _needsMove;
    /// <summary>
    /// Non-null only right after CubicTo or QuadTo. Every other operation clears both, so a smooth
    /// variant then uses the current point as its reflected control.
    /// </summary>
    private PdfPoint? _lastCubicControl;
    private PdfPoint? _lastQuadControl;

    /// <summary>
    /// Gets or sets the flattening tolerance (maximum deviation from the true arc, in user space
    /// units) used by <see cref="ArcTo"/>.
    /// </summary>
    /// <value>A positive, finite number; the default is <see cref="DefaultArcTolerance"/>.</value>
    /// <exception cref="ArgumentOutOfRangeException">The value is not a positive, finite number.</exception>
    public double ArcTolerance
    {
        get => _arcTolerance;
        set
        {
            // The comparison is negated so that NaN, for which every comparison is false, is
            // refused along with zero and negatives.
            if (!(value > 0) || !double.IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(value), value, "The tolerance must be a positive number.");
            }

            _arcTolerance = value;
        }
    }

    /// <summary>
    /// Gets a value indicating whether the path has a current point, i.e. whether a segment can be
    /// drawn and <see cref="Close"/> has a starting point.
    /// </summary>
    public bool HasCurrentPoint => _hasCurrent;

    /// <summary>
    /// Gets the current point of the path.
    /// </summary>
    /// <remarks>
    /// Returns the zero point while <see cref="HasCurrentPoint"/> is <see langword="false"/>; check
    /// the flag instead of treating the zero point as "no current point".
    /// </remarks>
    public PdfPoint CurrentPoint => _current;

    /// <summary>
    /// Gets a value indicating whether nothing has been recorded since the builder was created or
    /// last cleared.
    /// </summary>
    /// <remarks>
    /// A single move already makes the flag <see langword="false"/>, although <see cref="ToPath"/>
    /// ignores trailing moves.
    /// </remarks>
    public bool IsEmpty => _verbs.Count == 0;

    /// <summary>
    /// Gets the number of recorded operations, counting each move even before a segment follows it.
    /// </summary>
    internal int SegmentCount => _verbs.Count;

    /// <summary>
    /// Removes all recorded operations and resets the current point.
    /// </summary>
    /// <remarks>The buffer capacity and <see cref="ArcTolerance"/> are kept for reuse.</remarks>
    /// <returns>This builder, for chaining.</returns>
    public PdfPathBuilder Clear()
    {
        _verbs.Clear();
        _points.Clear();
        _hasCurrent = false;
        _needsMove = false;
        // The zero point is what CurrentPoint reports until the next move.
        _current = _subpathStart = default;
        ResetSmooth();
        return this;
    }

    /// <summary>
    /// Builds the recorded path.
    /// </summary>
    /// <remarks>
    /// A trailing subpath start is removed, since a path opened with a move and never continued is
    /// the same as no path. The builder stays reusable and the returned path does not change when
    /// it does.
    /// </remarks>
    /// <returns>The path; <see cref="PdfPath.Empty"/> if nothing was recorded.</returns>
    public PdfPath ToPath()
    {
        // A trailing move owns exactly one point and no segment, so it is cut off here. Example:
        // verbs Move, Line, Move with three points yield two verbs and two points.
        var end = _verbs.Count > 0 && _verbs[^1] == PdfPathVerb.MoveTo ? _verbs.Count - 1 : _verbs.Count;
        if (end == 0)
        {
            return PdfPath.Empty;
        }

        // Only the trailing move's single point is dropped; Close verbs own no point, so no other
        // adjustment is needed.
        var pointCount = end == _verbs.Count ? _points.Count : _points.Count - 1;
        // GetRange and ToArray copy, so later edits to the builder cannot reach the returned path.
        return new PdfPath(_verbs.GetRange(0, end).ToArray(), _points.GetRange(0, pointCount).ToArray());
    }

    /// <summary>
    /// Begins a new subpath at the given point.
    /// </summary>
    /// <param name="x">The X coordinate of the point.</param>
    /// <param name="y">The Y coordinate of the point.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="ArgumentOutOfRangeException">A coordinate is NaN or infinite.</exception>
    public PdfPathBuilder MoveTo(double x, double y) => MoveTo(new PdfPoint(x, y));

    /// <summary>
    /// Begins a new subpath at the given point.
    /// </summary>
    /// <remarks>
    /// If nothing has been drawn since the last move, the trailing move is moved to the new
    /// point instead of stacking another one.
    /// </remarks>
    /// <param name="point">The new current point.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="ArgumentOutOfRangeException">A coordinate is NaN or infinite.</exception>
    public PdfPathBuilder MoveTo(PdfPoint point)
    {
        Check(point, nameof(point));

        // Replacing instead of appending keeps at most one move in a row, so a chain of moves
        // costs one verb and one point.
        if (_verbs.Count > 0 && _verbs[^1] == PdfPathVerb.MoveTo)
        {
            _points[^1] = point;
        }
        else
        {
            _verbs.Add(PdfPathVerb.MoveTo);
            _points.Add(point);
        }

        _current = _subpathStart = point;
        _hasCurrent = true;
        // A fresh move satisfies the pending start after a close, so BeginSegment must not add
        // another.
        _needsMove = false;
        // A move breaks smooth continuation; the next smooth curve reflects about nothing.
        ResetSmooth();
        return this;
    }

    /// <summary>
    /// Appends a straight line to the given point.
    /// </summary>
    /// <param name="x">The X coordinate of the end point.</param>
    /// <param name="y">The Y coordinate of the end point.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="InvalidOperationException">The path has no current point.</exception>
    /// <exception cref="ArgumentOutOfRangeException">A coordinate is NaN or infinite.</exception>
    public PdfPathBuilder LineTo(double x, double y) => LineTo(new PdfPoint(x, y));

    /// <summary>
    /// Appends a straight line to the given point.
    /// </summary>
    /// <param name="point">The end point of the line.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="InvalidOperationException">The path has no current point.</exception>
    /// <exception cref="ArgumentOutOfRangeException">A coordinate is NaN or infinite.</exception>
    public PdfPathBuilder LineTo(PdfPoint point)
    {
        Check(point, nameof(point));
        // Validation runs before BeginSegment, so a bad point throws without leaving an implicit
        // move behind.
        BeginSegment("LineTo");
        _verbs.Add(PdfPathVerb.LineTo);
        _points.Add(point);
        _current = point;
        // Clears smooth state, so a smooth curve after a line uses the current point as its
        // reflected control.
        ResetSmooth();
        return this;
    }

    /// <summary>
    /// Appends a horizontal line to the given X coordinate, keeping the current Y.
    /// </summary>
    /// <param name="x">The X coordinate of the end point.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="InvalidOperationException">The path has no current point.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="x"/> is NaN or infinite.</exception>
    public PdfPathBuilder HorizontalLineTo(double x) => LineTo(new PdfPoint(x, RequireCurrent(nameof(HorizontalLineTo)).Y));

    /// <summary>
    /// Appends a vertical line to the given Y coordinate, keeping the current X.
    /// </summary>
    /// <param name="y">The Y coordinate of the end point.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="InvalidOperationException">The path has no current point.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="y"/> is NaN or infinite.</exception>
    public PdfPathBuilder VerticalLineTo(double y) => LineTo(new PdfPoint(RequireCurrent(nameof(VerticalLineTo)).X, y));

    /// <summary>
    /// Closes the current subpath with a straight line back to its starting point.
    /// </summary>
    /// <remarks>
    /// The new current point is the subpath start. Closing an empty subpath (no current point or
    /// no segment since the last move) and closing the same subpath twice are no-ops, so no
    /// redundant close operator is written.
    /// </remarks>
    /// <returns>This builder, for chaining.</returns>
    public PdfPathBuilder Close()
    {
        // The last-verb test makes Close after a bare move a no-op. _needsMove makes a second
        // Close a no-op, since the last verb is then Close rather than a move.
        if (_hasCurrent && !_needsMove && _verbs.Count > 0 && _verbs[^1] != PdfPathVerb.MoveTo)
        {
            _verbs.Add(PdfPathVerb.Close);
            _current = _subpathStart;
            _needsMove = true; // A move is needed before the next segment.
        }

        // Runs even when nothing was recorded, so a smooth curve after any Close starts from the
        // current point.
        ResetSmooth();
        return this;
    }

    /// <summary>
    /// Appends a cubic Bezier segment with the given control and end points.
    /// </summary>
    /// <param name="x1">The X coordinate of the first control point.</param>
    /// <param name="y1">The Y coordinate of the first control point.</param>
    /// <param name="x2">The X coordinate of the second control point.</param>
    /// <param name="y2">The Y coordinate of the second control point.</param>
    /// <param name="x">The X coordinate of the end point.</param>
    /// <param name="y">The Y coordinate of the end point.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="InvalidOperationException">The path has no current point.</exception>
    /// <exception cref="ArgumentOutOfRangeException">A coordinate is NaN or infinite.</exception>
    public PdfPathBuilder CubicTo(double x1, double y1, double x2, double y2, double x, double y)
        => CubicTo(new PdfPoint(x1, y1), new PdfPoint(x2, y2), new PdfPoint(x, y));

    /// <summary>
    /// Appends a cubic Bezier segment with the given control and end points.
    /// </summary>
    /// <param name="control1">The first control point.</param>
    /// <param name="control2">The second control point.</param>
    /// <param name="end">The end point.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="InvalidOperationException">The path has no current point.</exception>
    /// <exception cref="ArgumentOutOfRangeException">A coordinate is NaN or infinite.</exception>
    public PdfPathBuilder CubicTo(PdfPoint control1, PdfPoint control2, PdfPoint end)
    {
        Check(control1, nameof(control1));
        Check(control2, nameof(control2));
        Check(end, nameof(end));

        // All three points are checked before BeginSegment, so a rejected curve records nothing.
        BeginSegment("CubicTo");
        CubicToRaw(control1, control2, end);
        // Must follow CubicToRaw, which clears both smooth controls; SmoothCubicTo reflects this
        // point next.
        _lastCubicControl = control2;
        return this;
    }

    /// <summary>
    /// Appends a cubic Bezier segment whose first control point is the reflection of the previous
    /// cubic segment's second control point about the current point (as SVG's 'S' command).
    /// </summary>
    /// <param name="x2">The X coordinate of the second control point.</param>
    /// <param name="y2">The Y coordinate of the second control point.</param>
    /// <param name="x">The X coordinate of the end point.</param>
    /// <param name="y">The Y coordinate of the end point.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="InvalidOperationException">The path has no current point.</exception>
    /// <exception cref="ArgumentOutOfRangeException">A coordinate is NaN or infinite.</exception>
    public PdfPathBuilder SmoothCubicTo(double x2, double y2, double x, double y)
    {
        // Checked here, not in CubicTo, so the exception names this operation.
        var current = RequireCurrent(nameof(SmoothCubicTo));
        // Reflection is 2 * current - previous. Example: current (10, 0) and previous control (8,
        // 2) give (12, -2). Without a preceding cubic the first control is the current point.
        return CubicTo(_lastCubicControl is { } prev ? current + (current - prev) : current, new PdfPoint(x2, y2), new PdfPoint(x, y));
    }

    /// <summary>
    /// Appends a quadratic Bezier segment, converted to the equivalent cubic segment.
    /// </summary>
    /// <param name="x1">The X coordinate of the control point.</param>
    /// <param name="y1">The Y coordinate of the control point.</param>
    /// <param name="x">The X coordinate of the end point.</param>
    /// <param name="y">The Y coordinate of the end point.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="InvalidOperationException">The path has no current point.</exception>
    /// <exception cref="ArgumentOutOfRangeException">A coordinate is NaN or infinite.</exception>
    public PdfPathBuilder QuadTo(double x1, double y1, double x, double y)
        => QuadTo(new PdfPoint(x1, y1), new PdfPoint(x, y));

    /// <summary>
    /// Appends a quadratic Bezier segment, converted to the equivalent cubic segment.
    /// </summary>
    /// <remarks>
    /// PDF paths are cubic only, so the quadratic is raised: the control points are
    /// start + 2/3 * (control - start) and end + 2/3 * (control - end). The resulting curve is
    /// exactly the quadratic Bezier curve.
    /// </remarks>
    /// <param name="control">The control point.</param>
    /// <param name="end">The end point.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="InvalidOperationException">The path has no current point.</exception>
    /// <exception cref="ArgumentOutOfRangeException">A coordinate is NaN or infinite.</exception>
    public PdfPathBuilder QuadTo(PdfPoint control, PdfPoint end)
    {
        Check(control, nameof(control));
        Check(end, nameof(end));

        // After a Close the current point equals the subpath start, which is where BeginSegment
        // puts the implicit move, so start stays correct.
        var start = RequireCurrent(nameof(QuadTo));
        BeginSegment("QuadTo");
        // Example: start (0, 0), control (3, 3) and end (6, 0) give cubic controls (2, 2) and (4,
        // 2).
        CubicToRaw(start + (control - start) * (2.0 / 3), end + (control - end) * (2.0 / 3), end);
        // Stores the quadratic control, not a cubic one, after CubicToRaw has cleared it;
        // SmoothQuadTo reflects this point.
        _lastQuadControl = control;
        return this;
    }

    /// <summary>
    /// Appends a quadratic Bezier segment whose control point is the reflection of the previous
    /// quadratic segment's control point about the current point (as SVG's 'T' command).
    /// </summary>
    /// <param name="x">The X coordinate of the end point.</param>
    /// <param name="y">The Y coordinate of the end point.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="InvalidOperationException">The path has no current point.</exception>
    /// <exception cref="ArgumentOutOfRangeException">A coordinate is NaN or infinite.</exception>
    public PdfPathBuilder SmoothQuadTo(double x, double y)
    {
        var current = RequireCurrent(nameof(SmoothQuadTo));
        // A chain of smooth quadratics reflects each computed control in turn, since QuadTo stores
        // it.
        return QuadTo(_lastQuadControl is { } prev ? current + (current - prev) : current, new PdfPoint(x, y));
    }

    /// <summary>
    /// Appends an elliptical arc from the current point to <paramref name="x"/>/<paramref name="y"/>,
    /// using the SVG endpoint parameterization; the path mirrors the SVG 'A' drawing operator.
    /// </summary>
    /// <param name="rx">The x-axis radius of the ellipse, in user space units.</param>
    /// <param name="ry">The y-axis radius of the ellipse, in user space units.</param>
    /// <param name="rotation">The angle from the x-axis to the ellipse's x-axis, in degrees.</param>
    /// <param name="largeArc">
    /// <see langword="true"/> to choose the large (&gt;= 180 degree) of the two candidate arcs.
    /// </param>
    /// <param name="sweep">
    /// <see langword="true"/> to draw in the positive-angle direction, as in SVG;
    /// <see langword="false"/> to draw in the negative-angle direction.
    /// </param>
    /// <param name="x">The X coordinate of the end point.</param>
    /// <param name="y">The Y coordinate of the end point.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="InvalidOperationException">The path has no current point.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// A value is NaN or infinite; or the ellipse around the computed center would leave the
    /// content-stream range (1e12 in absolute value) in the X or Y direction.
    /// </exception>
    /// <remarks>
    /// <para>Negative radii are treated as their absolute values; a zero radius contributes a
    /// straight line to the endpoint. Arcs whose endpoints coincide exactly are dropped.</para>
    /// <para>Radii too small to reach the endpoint are scaled up uniformly, as the SVG
    /// specification prescribes. When the computation yields no finite center, radii or angles,
    /// the segment degrades to a straight line to the endpoint.</para>
    /// <para>The arc is flattened into cubic segments within <see cref="ArcTolerance"/> of the
    /// true arc; the final segment ends exactly at the endpoint, which becomes the current
    /// point.</para>
    /// </remarks>
    public PdfPathBuilder ArcTo(double rx, double ry, double rotation, bool largeArc, bool sweep, double x, double y)
    {
        var end = new PdfPoint(x, y);
        Check(end, nameof(x));
        ContentSyntax.Validate(rx, nameof(rx));
        ContentSyntax.Validate(ry, nameof(ry));
        // Rotation is an angle, not a coordinate, so it only has to be finite.
        PdfValues.Finite(rotation, nameof(rotation));

        var start = RequireCurrent(nameof(ArcTo));
        // Exact comparison: endpoints that differ by any amount still produce an arc. This test
        // precedes the radius tests, so a zero-radius arc back to the current point also records
        // nothing.
        if (start == end)
        {
            // Degenerate: SVG drops arcs with coincident endpoints.
            ResetSmooth();
            return this;
        }

        static double Hypot(double a, double b)
        {
            a = double.Abs(a);
            b = double.Abs(b);
            var max = double.Max(a, b);
            if (max == 0 || !double.IsFinite(max))
            {
                return max;
            }

            // Both terms are at most 1 after dividing by max, so the square stays finite.
            var min = double.Min(a, b) / max;
            return max * double.Sqrt(1 + min * min);
        }

        // Tested before Abs; the comparison also matches negative zero.
        if (rx == 0 || ry == 0)
        {
            return LineTo(end);
        }

        rx = double.Abs(rx);
        ry = double.Abs(ry);

        var radians = rotation * double.Pi / 180;
        var (sinPhi, cosPhi) = double.SinCos(radians);

        // Step 1 of the SVG endpoint parameterization: move to the midpoint frame.
        var dx = (start.X - end.X) / 2;
        var dy = (start.Y - end.Y) / 2;
        // Rotating by the negative angle aligns the ellipse axes with X and Y. Example: start (0,
        // 0), end (2, 0), rotation 0 give dx = -1, dy = 0, so x1p = -1 and y1p = 0.
        var x1p = cosPhi * dx + sinPhi * dy;
        var y1p = -sinPhi * dx + cosPhi * dy;

        // The endpoint in units of the radii, where the ellipse becomes the unit circle. With
        // radii 1 and 1 the example gives (-1, 0).
        var normX = x1p / rx;
        var normY = y1p / ry;

        // Non-finite when a radius is so small that the division overflows.
        if (!double.IsFinite(normX) || !double.IsFinite(normY))
        {
            // The radii are too small to divide by; rescale them, keeping their ratio.
            var ratio = rx / ry;
            if (!double.IsFinite(ratio) || ratio == 0)
            {
                return LineTo(end);
            }

            // These radii make normX^2 + normY^2 equal 1 in exact arithmetic, so the arc becomes
            // the half ellipse centered at the midpoint.
            rx = Hypot(x1p, y1p * ratio);
            ry = rx / ratio;
            normX = x1p / rx;
            normY = y1p / ry;
        }

        // At 1 the radii just reach both endpoints; above 1 they fall short. The example gives
        // exactly 1, the midpoint case.
        var scale = Hypot(normX, normY);
        if (scale == 0 || !double.IsFinite(scale))
        {
            return LineTo(end);
        }

        double cx1p;
        double cy1p;
        if (scale >= 1)
        {
            // Radii too small to reach the endpoints: scale them up, centers at the midpoint.
            rx *= scale;
            ry *= scale;
            normX /= scale;
            normY /= scale;
            cx1p = cy1p = 0;
        }
        else
        {
            // Center of the discriminant form: sign * sqrt((1 - norm^2) / norm^2).
            var ratio = double.Sqrt((1 - scale * scale) / (scale * scale)) * (largeArc == sweep ? -1 : 1);
            cx1p = ratio * normY;
            cy1p = -ratio * normX;
        }

        // cx1p and cy1p are in unit-circle terms; multiplying by the radii undoes the division
        // that produced normX and normY.
        var centerX1p = cx1p * rx;  // Scaled center, still in the midpoint frame.
        var centerY1p = cy1p * ry;

        // Step 3: rotate the center back into the user space.
        var center = new PdfPoint(
            cosPhi * centerX1p - sinPhi * centerY1p + (start.X + end.X) / 2,
            sinPhi * centerX1p + cosPhi * centerY1p + (start.Y + end.Y) / 2);

        // The endpoints sit at (normX, normY) and (-normX, -normY), so both angles are measured in
        // the same unit-circle frame. In the midpoint example theta1 is pi and the raw delta is
        // -pi.
        var theta1 = double.Atan2(normY - cy1p, normX - cx1p);
        var deltaTheta = double.Atan2(-normY - cy1p, -normX - cx1p) - theta1;
        // Makes the delta's sign match sweep: nonnegative when sweep is set, nonpositive
        // otherwise. The example's -pi becomes pi with sweep set.
        if (sweep && deltaTheta < 0)
        {
            deltaTheta += 2 * double.Pi;
        }
        else if (!sweep && deltaTheta > 0)
        {
            deltaTheta -= 2 * double.Pi;
        }

        // Any leftover NaN or infinity degrades to a line instead of reaching the flattener.
        if (!double.IsFinite(center.X) || !double.IsFinite(center.Y) || !double.IsFinite(rx) || !double.IsFinite(ry)
            || !double.IsFinite(theta1) || !double.IsFinite(deltaTheta))
        {
            return LineTo(end);
        }

        // Checked before BeginSegment, so an out-of-range arc throws with nothing recorded, not
        // even an implicit move.
        CheckArcExtent(center, rx, ry, nameof(rx));

        // Comes after every fallback; those go through LineTo and its own BeginSegment.
        BeginSegment(nameof(ArcTo));
        Bezier.AppendArc(this, center, rx, ry, radians, theta1, deltaTheta, ArcTolerance);
        _points[^1] = end; // The end point stays exact, not reconstructed from a flattened segment.
        _current = end;
        return this;
    }

    /// <summary>
    /// Appends a circular arc, flattened into cubic Bezier segments within
    /// <see cref="ArcTolerance"/> of the true arc; see <see cref="EllipticalArc"/>, whose
    /// conventions this method shares. Angles are in degrees, counter-clockwise from the positive
    /// X axis.
    /// </summary>
    /// <param name="centerX">The X coordinate of the arc's center.</param>
    /// <param name="centerY">The Y coordinate of the arc's center.</param>
    /// <param name="radius">The radius of the arc, in user space units.</param>
    /// <param name="startAngle">The angle of the arc's start point, in degrees.</param>
    /// <param name="sweepAngle">The signed angle to sweep, in degrees; clamped to +/-360.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="radius"/> is negative.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="centerX"/> or <paramref name="centerY"/> is NaN or infinite.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The arc, centered at the given point, would leave the content-stream range (1e12 in absolute value) in the X or Y direction.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startAngle"/> or <paramref name="sweepAngle"/> is NaN or infinite.</exception>
    public PdfPathBuilder Arc(double centerX, double centerY, double radius,
        double startAngle, double sweepAngle)
        => EllipticalArc(centerX, centerY, radius, radius, startAngle, sweepAngle);

    /// <summary>
    /// Appends an elliptical arc flattened into cubic Bezier segments within
    /// <see cref="ArcTolerance"/> of the true arc.
    /// </summary>
    /// <remarks>
    /// The arc starts with a move when there is no current subpath, and otherwise with a line from
    /// the current point to the arc's start when the two differ.
    /// </remarks>
    /// <param name="centerX">The X coordinate of the ellipse's center.</param>
    /// <param name="centerY">The Y coordinate of the ellipse's center.</param>
    /// <param name="radiusX">The x-axis radius of the ellipse in its own frame, in user space units.</param>
    /// <param name="radiusY">The y-axis radius of the ellipse in its own frame, in user space units.</param>
    /// <param name="startAngle">The angle of the arc's start point, in degrees, in the ellipse's own frame.</param>
    /// <param name="sweepAngle">The signed angle to sweep, in degrees; clamped to +/-360.</param>
    /// <param name="rotation">The angle from the x-axis to the ellipse's x-axis, in degrees.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="centerX"/>, <paramref name="centerY"/>, <paramref name="startAngle"/>, <paramref name="sweepAngle"/> or <paramref name="rotation"/> is NaN or infinite.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="radiusX"/> or <paramref name="radiusY"/> is negative.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The arc, centered at the given point, would leave the content-stream range (1e12 in absolute value) in the X or Y direction.</exception>
    public PdfPathBuilder EllipticalArc(double centerX, double centerY, double radiusX, double radiusY,
        double startAngle, double sweepAngle, double rotation = 0)
    {
        // Unlike ArcTo, negative radii are refused here instead of being taken as absolute values.
        ArgumentOutOfRangeException.ThrowIfNegative(radiusX);
        ArgumentOutOfRangeException.ThrowIfNegative(radiusY);

        var center = new PdfPoint(centerX, centerY);
        Check(center, nameof(centerX));

        // Refuse an arc that could leave the range up front rather than leaving partial content behind.
        CheckArcExtent(center, radiusX, radiusY, nameof(radiusX));

        PdfValues.Finite(startAngle, nameof(startAngle));
        PdfValues.Finite(sweepAngle, nameof(sweepAngle));
        PdfValues.Finite(rotation, nameof(rotation));
        // A sweep beyond one full turn would only retrace the ellipse.
        sweepAngle = double.Clamp(sweepAngle, -360, 360);

        var rotationRadians = rotation * double.Pi / 180;
        var startRadians = startAngle * double.Pi / 180;
        var start = Bezier.EllipsePoint(center, radiusX, radiusY, rotationRadians, startRadians);

        // After a Close the arc opens its own subpath at its start point, instead of the implicit
        // move to the closed subpath's start that BeginSegment would add.
        if (!_hasCurrent || _needsMove)
        {
            MoveTo(start);
        }
        else if (PdfPoint.Distance(_current, start) > 1e-9)
        {
            // The 1e-9 distance skips a zero-length connector when the current point already lies
            // on the arc start up to rounding.
            LineTo(start);
        }

        // The move or connecting line to the start point stays recorded even here. A single zero
        // radius still flattens, giving a flat arc along one axis.
        if (sweepAngle == 0 || (radiusX == 0 && radiusY == 0))
        {
            ResetSmooth();
            return this;
        }

        Bezier.AppendArc(this, center, radiusX, radiusY, rotationRadians,
            startRadians, sweepAngle * double.Pi / 180, ArcTolerance);
        ResetSmooth();
        return this;
    }

    /// <summary>
    /// Appends a rectangle as a closed subpath.
    /// </summary>
    /// <param name="x">The X coordinate of the left edge.</param>
    /// <param name="y">The Y coordinate of the bottom edge.</param>
    /// <param name="width">The width of the rectangle, in user space units; may be negative.</param>
    /// <param name="height">The height of the rectangle, in user space units; may be negative.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="ArgumentOutOfRangeException">A value is NaN or infinite.</exception>
    public PdfPathBuilder AddRectangle(double x, double y, double width, double height)
        => MoveTo(x, y)
            .LineTo(x + width, y)
            .LineTo(x + width, y + height)
            .LineTo(x, y + height)
            .Close();

    /// <summary>
    /// Appends a rectangle with rounded corners as a closed subpath.
    /// </summary>
    /// <param name="x">The X coordinate of the left edge.</param>
    /// <param name="y">The Y coordinate of the bottom edge.</param>
    /// <param name="width">The width of the rectangle, in user space units; may be negative.</param>
    /// <param name="height">The height of the rectangle, in user space units; may be negative.</param>
    /// <param name="radii">The corner radii; corners that don't fit on the rectangle's side are scaled down proportionally.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="ArgumentOutOfRangeException">A value is NaN or infinite.</exception>
    /// <exception cref="ArgumentOutOfRangeException">A corner arc would leave the content-stream range.</exception>
    public PdfPathBuilder AddRoundedRectangle(double x, double y, double width, double height, PdfCornerRadii radii)
    {
        // Radii are fitted before Effective collapses one-axis corners, so the fitted values
        // decide which corners stay sharp.
        var rect = PdfRectangle.FromSize(x, y, width, height);
        var fit = radii.FitTo(rect.Width, rect.Height);

        void Corner(double cx, double cy, double radiusX, double radiusY, double start)
        {
            // Effective zeroes both radii together, so testing X alone is enough. A skipped corner
            // lets the two adjacent lines meet at the sharp point.
            if (radiusX > 0)
            {
                EllipticalArc(cx, cy, radiusX, radiusY, start, 90);
            }
        }

        var (left, bottom, right, top) = (rect.Left, rect.Bottom, rect.Right, rect.Top);
        var (rbl, rblv) = Effective(fit.BottomLeft, fit.BottomLeftVertical);
        var (rbr, rbrv) = Effective(fit.BottomRight, fit.BottomRightVertical);
        var (rtr, rtrv) = Effective(fit.TopRight, fit.TopRightVertical);
        var (rtl, rtlv) = Effective(fit.TopLeft, fit.TopLeftVertical);

        // The outline runs counter-clockwise from the bottom edge. Each corner arc starts at 270,
        // 0, 90 or 180 degrees and sweeps +90, beginning where the previous line ended.
        MoveTo(left + rbl, bottom).LineTo(right - rbr, bottom);
        Corner(right - rbr, bottom + rbrv, rbr, rbrv, 270);
        LineTo(right, top - rtrv);
        Corner(right - rtr, top - rtrv, rtr, rtrv, 0);
        LineTo(left + rtl, top);
        Corner(left + rtl, top - rtlv, rtl, rtlv, 90);
        LineTo(left, bottom + rblv);
        Corner(left + rbl, bottom + rblv, rbl, rblv, 180);
        // The last arc ends at the subpath start, so Close adds a closing verb whose line has zero
        // length.
        return Close();
    }

    // A corner with a zero (or non-positive) radius on either axis becomes a sharp corner:
    // both radii collapse to zero.
    internal static (double X, double Y) Effective(double x, double y)
        => !(x > 0) || !(y > 0) ? (0, 0) : (x, y);

    /// <summary>
    /// Appends an ellipse as a closed subpath made of four cubic Bezier segments.
    /// </summary>
    /// <param name="centerX">The X coordinate of the ellipse's center.</param>
    /// <param name="centerY">The Y coordinate of the ellipse's center.</param>
    /// <param name="radiusX">The radius along the X axis, in user space units.</param>
    /// <param name="radiusY">The radius along the Y axis, in user space units.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="ArgumentOutOfRangeException">A value is NaN or infinite; or <paramref name="radiusX"/> or <paramref name="radiusY"/> is negative.</exception>
    public PdfPathBuilder AddEllipse(double centerX, double centerY, double radiusX, double radiusY)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(radiusX);
        ArgumentOutOfRangeException.ThrowIfNegative(radiusY);

        const double kappa = 0.5522847498307936; // The quarter-circle Bezier control factor.

        // Example: radius 100 puts each control point about 55.23 units along the tangent from its
        // on-curve point.
        var kappaX = radiusX * kappa;
        var kappaY = radiusY * kappa;
        var (cx, cy) = (centerX, centerY);
        var (rx, ry) = (radiusX, radiusY);

        // MoveTo opens a separate subpath even after an open one. The outline starts at 0 degrees
        // and runs counter-clockwise; zero radii still record a degenerate closed subpath.
        return MoveTo(cx + rx, cy)
            .CubicTo(cx + rx, cy + kappaY, cx + kappaX, cy + ry, cx, cy + ry)
            .CubicTo(cx - kappaX, cy + ry, cx - rx, cy + kappaY, cx - rx, cy)
            .CubicTo(cx - rx, cy - kappaY, cx - kappaX, cy - ry, cx, cy - ry)
            .CubicTo(cx + kappaX, cy - ry, cx + rx, cy - kappaY, cx + rx, cy)
            .Close();
    }

    /// <summary>
    /// Appends a circle as a closed subpath.
    /// </summary>
    /// <param name="centerX">The X coordinate of the circle's center.</param>
    /// <param name="centerY">The Y coordinate of the circle's center.</param>
    /// <param name="radius">The radius of the circle, in user space units.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="ArgumentOutOfRangeException">A value is NaN or infinite; or <paramref name="radius"/> is negative.</exception>
    public PdfPathBuilder AddCircle(double centerX, double centerY, double radius)
        => AddEllipse(centerX, centerY, radius, radius);

    /// <summary>
    /// Appends a polyline: an open subpath through the given points.
    /// </summary>
    /// <param name="points">The points of the polyline, in order.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="ArgumentException"><paramref name="points"/> is empty.</exception>
    /// <exception cref="ArgumentOutOfRangeException">A point has a NaN or infinite coordinate.</exception>
    public PdfPathBuilder AddPolyline(ReadOnlySpan<PdfPoint> points)
    {
        if (points.IsEmpty)
        {
            throw new ArgumentException("A polyline needs at least one point.", nameof(points));
        }

        // A single point leaves only a move, which ToPath drops if nothing follows, and
        // AddPolygon's Close is then a no-op. This move also replaces a trailing move already in
        // the builder.
        MoveTo(points[0]);

        foreach (var point in points[1..])
        {
            LineTo(point);
        }

        return this;
    }

    /// <summary>
    /// Appends a polygon: a closed polyline through the given points.
    /// </summary>
    /// <param name="points">The points of the polygon, in order.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="ArgumentException"><paramref name="points"/> is empty.</exception>
    /// <exception cref="ArgumentOutOfRangeException">A point has a NaN or infinite coordinate.</exception>
    public PdfPathBuilder AddPolygon(ReadOnlySpan<PdfPoint> points)
        => AddPolyline(points).Close();

    /// <summary>
    /// Appends an existing path, optionally transformed point by point.
    /// </summary>
    /// <param name="path">The path to append.</param>
    /// <param name="matrix">The transformation to apply to each copied point; <see langword="null"/> copies unchanged.</param>
    /// <returns>This builder, for chaining.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="path"/> is <see langword="null"/>.</exception>
    /// <remarks>
    /// Every transformed coordinate is validated again, so a transformation that overflows cannot
    /// bring infinite coordinates into the result.
    /// </remarks>
    public PdfPathBuilder AddPath(PdfPath path, PdfMatrix? matrix = null)
    {
        ArgumentNullException.ThrowIfNull(path);
        var m = matrix ?? PdfMatrix.Identity;

        var points = path.Points;
        var index = 0;

        // Walks the points in step with the verbs: MoveTo and LineTo consume one point, CubicTo
        // three, Close none.
        foreach (var verb in path.Verbs)
        {
            switch (verb)
            {
                case PdfPathVerb.MoveTo:
                    // Going through the public constructors revalidates each transformed point and
                    // inserts implicit moves after a close exactly as direct calls do.
                    MoveTo(m.Transform(points[index++]));
                    break;
                case PdfPathVerb.LineTo:
                    LineTo(m.Transform(points[index++]));
                    break;
                case PdfPathVerb.CubicTo:
                    CubicTo(m.Transform(points[index]), m.Transform(points[index + 1]), m.Transform(points[index + 2]));
                    index += 3;
                    break;
                default:
                    // Every other verb is treated as Close, which consumes no point.
                    Close();
                    break;
            }
        }

        return this;
    }

    /// <summary>
    /// Appends a cubic segment without validation or implicit subpath start; for segments the
    /// builder constructs itself.
    /// </summary>
    internal void CubicToRaw(PdfPoint control1, PdfPoint control2, PdfPoint end)
    {
        // No current-point check. Callers must run BeginSegment first and pass points already
        // validated.
        _verbs.Add(PdfPathVerb.CubicTo);
        _points.Add(control1);
        _points.Add(control2);
        _points.Add(end);
        _current = end;
        // Callers that want smooth continuation set their control after this call.
        _lastCubicControl = _lastQuadControl = null;
    }

    private static void Check(PdfPoint point, string name)
    {
        ContentSyntax.Validate(point.X, name);
        ContentSyntax.Validate(point.Y, name);
    }

    // The arc, including its cubic approximation, is taken to stay within center ± 1.15 times the
    // larger radius in each axis; that reach must stay inside the content-stream range.
    private static void CheckArcExtent(PdfPoint center, double rx, double ry, string name)
    {
        // Example: center X 9e11 and radius 1e11 reach 9e11 + 1.15e11 = 1.015e12, which throws.
        var reach = 1.15 * double.Max(rx, ry);
        if (double.Abs(center.X) + reach > 1e12
            || double.Abs(center.Y) + reach > 1e12)
        {
            throw new ArgumentOutOfRangeException(name, double.Max(rx, ry),
                $"The arc reaches beyond the content-stream range of ±{1e12:0}.");
        }
    }

    private PdfPoint RequireCurrent(string op)
    {
        if (!_hasCurrent)
        {
            throw new InvalidOperationException(
                op + " needs a current point; start a subpath with MoveTo first.");
        }

        return _current;
    }

    // A segment after a close begins a new subpath at the closed subpath's start.
    private void BeginSegment(string op)
    {
        RequireCurrent(op);
        // The implicit move starts the new subpath at the closed one's start, matching the current
        // point Close left behind.
        if (_needsMove)
        {
            var start = _subpathStart;
            _verbs.Add(PdfPathVerb.MoveTo);
            _points.Add(start);
            _needsMove = false;
        }
    }

    private void ResetSmooth()
    {
        _lastCubicControl = null;
        _lastQuadControl = null;
    }
}
