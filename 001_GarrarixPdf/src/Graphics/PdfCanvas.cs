using System.Buffers;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Security;

using Garrarix.Pdf.Content;

namespace Garrarix.Pdf.Graphics;

/// <summary>
///     Programmatic content-stream builder.
/// </summary>
public sealed partial class PdfCanvas
{
    /// <summary>
    ///     Draws a dimension chain: consecutive measurements across<paramref name="points" />,
    ///     every segment carrying its own length, all measured along one direction. The base line runs parallel to the
    ///     line from the first point to the last and sits<paramref name="offset" /> away from it.
    /// </summary>
    /// <param name="texts">
    ///     One written form per segment, in place of the formatted length.
    /// </param>
    /// <exception cref="ArgumentException">
    ///     Fewer than two points were supplied, or<paramref name="texts" />
    ///     does not hold one text per segment.
    /// </exception>
    public PdfCanvas DrawChainDimension(IReadOnlyList<PdfPoint> points, double offset, PdfDimensionDirection direction = PdfDimensionDirection.Aligned, PdfDimensionStyle? style = null, IReadOnlyList<string?>? texts = null)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count < 2)
        {
            throw new ArgumentException("A chain of dimensions needs at least two points.", nameof(points));
        }

        if (texts is not null && texts.Count != points.Count - 1)
        {
            throw new ArgumentException($"A chain of {points.Count} points needs {points.Count - 1} texts, not {texts.Count}.", nameof(texts));
        }

        RequireFinite(offset, nameof(offset));
        style ??= PdfDimensionStyle.Default;
        var first = points[0];
        var last = points[^1];
        var feet = new PdfPoint[points.Count];
        for (var i = 0; i < points.Count; i++)
        {
            // Only the first foot is used, so p and q are the same point.
            feet[i] = DimensionFeet(first, last, points[i], points[i], offset, direction).Foot;
            Extension(points[i], feet[i], style);
        }

        for (var i = 1; i < feet.Length; i++)
        {
            var d = PdfPoint.Distance(feet[i - 1], feet[i]);
            // Coincident feet get neither line nor text. In Horizontal mode this means equal X.
            // Their extension lines were already drawn.
            if (d <= 0)
            {
                continue;
            }

            DimensionLine(feet[i - 1], feet[i], style, true, true); // every segment carries its own terminations
            DimensionText(feet[i - 1], feet[i], texts?[i - 1] ?? style.FormatLength(d), null, style, 0.5);
        }

        return this;
    }

    /// <summary>
    ///     Draws a diameter: a dimension line through the centre of the circle at the given angle, its text reading
    ///     Ø followed by the formatted length.
    /// </summary>
    /// <returns>This canvas, for chaining.</returns>
    public PdfCanvas DrawDiameterDimension(PdfPoint centre, double diameter, double angle = 45, string? text = null, PdfDimensionTolerance? tolerance = null, PdfDimensionStyle? style = null, double textPosition = 0.5)
    {
        RequirePositive(diameter, nameof(diameter));
        RequireFinite(angle, nameof(angle));
        RequireFinite(textPosition, nameof(textPosition));
        style ??= PdfDimensionStyle.Default;
        // Half the diameter runs each way from the centre. Diameter 20 at angle 0 about (0,0)
        // gives ends (-10,0) and (10,0).
        var direction = Direction(angle) * (diameter / 2);
        var a = centre - direction;
        var b = centre + direction;
        DimensionLine(a, b, style, true, true);
        DimensionText(a, b, text ?? "Ø" + style.FormatLength(diameter), tolerance, style, textPosition);
        return this;
    }

    /// <summary>Draws a radius: a straight line from the circle's centre out to the rim, with a text beside it.</summary>
    public PdfCanvas DrawRadiusDimension(PdfPoint centre, double radius, double angle = 45, string? text = null, PdfDimensionTolerance? tolerance = null, PdfDimensionStyle? style = null, double textPosition = 0.5)
    {
        RequirePositive(radius, nameof(radius));
        RequireFinite(angle, nameof(angle));
        RequireFinite(textPosition, nameof(textPosition));
        style ??= PdfDimensionStyle.Default;
        var rim = centre + Direction(angle) * radius;
        DimensionLine(centre, rim, style, false, true); // from the centre: no mark where the line begins
        DimensionText(centre, rim, text ?? "R" + style.FormatLength(radius), tolerance, style, textPosition);
        return this;
    }

    private static PdfPoint Direction(double degrees)
    {
        // Angle 0 points along +x and 90 along +y.
        var (sin, cos) = Math.SinCos(degrees * Math.PI / 180);
        return new PdfPoint(cos, sin);
    }

    private static void RequireFinite(double value, string name)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(name, value, "The value must be a finite number.");
        }
    }

    private static void RequirePositive(double value, string name)
    {
        // NaN fails the IsFinite test; zero fails the first.
        if (value <= 0 || !double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(name, value, "The value must be a positive number.");
        }
    }

    /// <summary>The two feet of one segment's dimension, on the base line that sits the given distance away.</summary>
    private static (PdfPoint Foot, PdfPoint Far) DimensionFeet(PdfPoint first, PdfPoint last, PdfPoint p, PdfPoint q, double offset, PdfDimensionDirection direction)
    {
        static PdfPoint Foot2(PdfPoint origin, PdfPoint u, PdfPoint point, PdfPoint start) => origin + u * ((point.X - start.X) * u.X + (point.Y - start.Y) * u.Y);

        switch (direction)
        {
            case PdfDimensionDirection.Horizontal:
            {
                // Every foot takes the first point's height plus the offset.
                var y = first.Y + offset; // the point's own height is left out: it belongs to the feature
                return (new PdfPoint(p.X, y), new PdfPoint(q.X, y));
            }
            case PdfDimensionDirection.Vertical:
            {
                var x = first.X + offset;
                return (new PdfPoint(x, p.Y), new PdfPoint(x, q.Y));
            }
            default:
            {
                var axis = last - first;
                var length = axis.Length;
                // When the chain's ends coincide there is no axis, and the points serve as their
                // own feet with no offset.
                if (length <= 0)
                {
                    return (p, q);
                }

                var u = axis * (1 / length);
                var normal = new PdfPoint(-u.Y, u.X);
                // The normal is u turned 90° counter-clockwise, so a positive offset lies left of
                // first to last. First (0,0), last (10,0), offset 5 and point (4,-2) give the foot
                // (4,5).
                var origin = first + normal * offset; // the base line runs parallel to the line through the chain's two ends
                return (Foot2(origin, u, p, first), Foot2(origin, u, q, first));
            }
        }
    }

    /// <summary>The short line from a feature out to its dimension line, starting a gap off the feature and running past the foot.</summary>
    private void Extension(PdfPoint feature, PdfPoint foot, PdfDimensionStyle style)
    {
        var step = foot - feature;
        var length = step.Length;
        // A feature within the gap of its foot gets no extension line. Otherwise the line starts
        // ExtensionGap from the feature and ends ExtensionOvershoot beyond the foot.
        if (length <= style.ExtensionGap)
        {
            return;
        }

        var u = step * (1 / length);
        var pen = new PdfPen(style.Color, style.LineWidth);
        StrokePath(PdfShapes.Line(feature.X + u.X * style.ExtensionGap, feature.Y + u.Y * style.ExtensionGap, foot.X + u.X * style.ExtensionOvershoot, foot.Y + u.Y * style.ExtensionOvershoot), pen);
    }

    /// <summary>
    ///     The dimension line between the two feet, terminated the selected way. Arrows and dots are line markers;
    ///     an oblique termination is drawn as a short stroke across each marked end.
    /// </summary>
    private void DimensionLine(PdfPoint a, PdfPoint b, PdfDimensionStyle style, bool startMark, bool endMark)
    {
        PdfLineMarker? marker = style.Terminator switch
        {
            PdfDimensionTerminator.Arrow => new PdfLineMarker(PdfMarkerShape.Arrow, style.TerminatorSize / style.LineWidth), // the marker is drawn at stroke width
            PdfDimensionTerminator.OpenArrow => new PdfLineMarker(PdfMarkerShape.OpenArrow, style.TerminatorSize / style.LineWidth),
            PdfDimensionTerminator.Dot => new PdfLineMarker(PdfMarkerShape.Circle, style.TerminatorSize / 0.6 / style.LineWidth),
            _ => null,
        };
        // For Oblique the marker is null, and the ticks are drawn below.
        var line = new PdfPen(style.Color, style.LineWidth) { StartMarker = startMark ? marker : null, EndMarker = endMark ? marker : null };
        StrokePath(PdfShapes.Line(a.X, a.Y, b.X, b.Y), line);

        if (style.Terminator != PdfDimensionTerminator.Oblique)
        {
            return;
        }

        var step = b - a;
        var length = step.Length;
        if (length <= 0)
        {
            return;
        }

        var u = step * (1 / length);
        // (u.X - u.Y, u.X + u.Y) is u turned 45° and lengthened by √2. Dividing by √2 leaves a
        // half-tick of TerminatorSize / 2. For u = (1, 0) and size 4, half is about (1.414,
        // 1.414), giving a tick 4 long.
        var half = new PdfPoint(u.X - u.Y, u.X + u.Y) * (style.TerminatorSize / 2 / Math.Sqrt(2)); // across the line, at 45°
        var pen = new PdfPen(style.Color, style.LineWidth);
        foreach (var (point, wanted) in new[] { (a, startMark), (b, endMark) })
        {
            if (wanted)
            {
                StrokePath(PdfShapes.Line(point.X - half.X, point.Y - half.Y, point.X + half.X, point.Y + half.Y), pen);
            }
        }
    }

    /// <summary>
    ///     A text set along the dimension line's own direction, centred at the given proportion of the way along it.
    ///     Unequal tolerance deviations are set as a smaller stack beside the figure.
    /// </summary>
    private void DimensionText(PdfPoint a, PdfPoint b, string text, PdfDimensionTolerance? tolerance, PdfDimensionStyle style, double position)
    {
        static string With(string text, PdfDimensionTolerance tolerance, PdfDimensionStyle style)
        {
            if (tolerance.Fit is { } fit)
            {
                return text + " " + fit;
            }

            return tolerance.IsSymmetric
                ? text + " ± " + tolerance.Upper.ToString(style.Format, style.FormatProvider)
                : text; // the two deviations are set above and below instead, below
        }

        if (tolerance is not null)
        {
            text = With(text, tolerance, style);
        }

        var angle = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI;
        // Atan2 gives (-180, 180]. Directions pointing left are turned half round, so the text
        // never reads upside down. The small margin keeps a line just off vertical on the side of
        // straight up: 90 stays and -90 becomes 90. A line from (10, 0) to (0, 0) gives 180 and is
        // set at 0.
        if (angle > 90.0001 || angle < -89.9999)
        {
            angle += 180; // keep the text upright
        }

        var (sin, cos) = Math.SinCos(angle * Math.PI / 180);
        // The offset runs along the normal of the upright text direction, so the text sits TextGap
        // out on its own upper side whichever way a to b runs.
        var anchor = a + (b - a) * position + new PdfPoint(-sin, cos) * style.TextGap;
        // x and y are offsets in the rotated text frame, x along the line and y across it. They
        // are turned into page space about the anchor.
        void Show(string s, double fontSize, double x, double y) =>
            BeginText().SetFont(style.Font, fontSize).SetFillColor(style.Color).SetTextMatrix(cos, sin, -sin, cos, anchor.X + x * cos - y * sin, anchor.Y + x * sin + y * cos).ShowText(s).EndText();

        // The figure, and, where the two deviations are set apart, a smaller pile of them beside it.
        var fontSize = style.FontSize;
        var width = style.Font.MeasureWidth(text, fontSize);
        string? upper = null, lower = null;
        var smallSize = fontSize * 0.7;
        var gap = 0.0;
        // Only the case With leaves unchanged gets a stack. A fit or a symmetric tolerance is
        // already part of text, and so of width.
        if (tolerance is not null && tolerance.Fit is null && !tolerance.IsSymmetric)
        {
            upper = style.FormatDeviation(tolerance.Upper);
            lower = style.FormatDeviation(tolerance.Lower);
            gap = fontSize * 0.25 + Math.Max(style.Font.MeasureWidth(upper, smallSize), style.Font.MeasureWidth(lower, smallSize));
        }

        // The whole figure centred on the anchor, the upper deviation over the lower one.
        var left = -(width + gap) / 2;
        SaveState();
        Show(text, fontSize, left, 0);
        if (upper is not null && lower is not null)
        {
            var x = left + width + fontSize * 0.25;
            // The upper deviation is raised three quarters of the main size; the lower one shares
            // the figure's baseline.
            Show(upper, smallSize, x, fontSize * 0.75);
            Show(lower, smallSize, x, 0);
        }

        RestoreState();
    }

    /// <summary>
    ///     The current transformation matrix as tracked by the canvas; q/Q saves and restores it with the state.
    /// </summary>
    public PdfMatrix CurrentTransform => _state.Ctm;

    /// <summary>Opens a state scope; disposing it emits its matching Q operator.</summary>
    public PdfCanvasScope Save()
    {
        SaveState();
        return new PdfCanvasScope(this, SavedStateDepth);
    }

    /// <summary>Emits a skew transformation in degrees.</summary>
    public PdfCanvas Skew(double xDegrees, double yDegrees) => Transform(PdfMatrix.Skewing(xDegrees, yDegrees));

    /// <summary>Emits a counter-clockwise rotation around a point.</summary>
    public PdfCanvas RotateAround(double degrees, double x, double y) => Transform(PdfMatrix.RotationAt(degrees, x, y));

    /// <summary>Emits scaling around a point.</summary>
    public PdfCanvas ScaleAround(double sx, double sy, double x, double y) => Transform(PdfMatrix.ScalingAt(sx, sy, x, y));

    /// <summary>
    ///     Sets fill and, separately when supplied or by default, stroke alpha. Both values must be in [0,1].
    ///     References equivalent states through a local ExtGState cache.
    /// </summary>
    public PdfCanvas SetOpacity(double fill, double? stroke = null)
    {
        PdfValues.InRange(fill, 0, 1, nameof(fill));
        if (stroke is { } value)
        {
            PdfValues.InRange(value, 0, 1, nameof(stroke));
        }

        // Stroke alpha defaults to the fill alpha.
        return SetExtGState(CachedState(fill, stroke ?? fill, null));
    }

    /// <summary>Sets and caches the PDF blend mode.</summary>
    public PdfCanvas SetBlendMode(PdfBlendMode mode) => SetExtGState(CachedState(null, null, mode));

    /// <summary>
    ///     Sets the ExtGState soft mask.
    /// </summary>
    public PdfCanvas SetSoftMask(PdfSoftMask mask)
    {
        ArgumentNullException.ThrowIfNull(mask);
        return SetExtGState(new PdfExtGState { SoftMask = mask });
    }

    /// <summary>
    ///     Draws a transparency group: the callback draws into a form XObject, which this canvas then paints with the
    ///     given opacity and blend mode. <paramref name="opacity" /> must be in [0,1].
    /// </summary>
    public PdfCanvas DrawTransparencyGroup(PdfRectangle bounds, Action<PdfCanvas> draw, double opacity = 1, PdfBlendMode? blendMode = null, bool isolated = false, bool knockout = false)
    {
        ArgumentNullException.ThrowIfNull(draw);
        PdfValues.InRange(opacity, 0, 1, nameof(opacity));
        Require(Allowed.Page, nameof(DrawTransparencyGroup));

        var group = new PdfFormXObject(bounds) { Group = new PdfTransparencyGroup(null, isolated, knockout) };
        draw(group.Canvas);
        // The group's content is completed before it is painted.
        group.Canvas.EnsureComplete();

        SaveState();
        // The ExtGState is set only when it changes something, and inside q/Q so it ends with this
        // call.
        if (opacity < 1 || blendMode is not null)
        {
            SetExtGState(CachedState(opacity < 1 ? opacity : null, opacity < 1 ? opacity : null, blendMode));
        }

        return DrawXObject(group).RestoreState();
    }

    /// <summary>Intersects the clip with a path; an empty path clips everything away.</summary>
    public PdfCanvas ClipPath(PdfPath path, PdfFillRule rule = PdfFillRule.NonZero)
    {
        ArgumentNullException.ThrowIfNull(path);
        Require(Allowed.Page, nameof(ClipPath));
        if (path.IsEmpty)
        {
            // A zero-size rectangle gives an empty clip, so nothing paints until the state is
            // restored.
            return Rectangle(0, 0, 0, 0).Clip().EndPath();
        }

        AppendPath(path);
        if (rule != PdfFillRule.EvenOdd)
        {
            Clip();
        }
        else
        {
            ClipEvenOdd();
        }

        return EndPath();
    }

    /// <summary>Clips to a text drawn with the given font and size at the given position.</summary>
    public PdfCanvas ClipText(PdfFont font, double size, double x, double y, string text)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(text);
        Require(Allowed.Page, nameof(ClipText));
        // In perspective, text clips only when it can be drawn as glyph outlines.
        if (_projection is not null && !CanProjectClipText(font, text))
        {
            throw new InvalidOperationException(ClipTextInPerspective);
        }

        // Glyphs shown in clip mode join the clip at ET. Tr goes back to Fill first so later text
        // is painted.
        return BeginText().SetFont(font, size).SetTextRenderingMode(PdfTextRenderingMode.Clip).MoveText(x, y).ShowText(text).SetTextRenderingMode(PdfTextRenderingMode.Fill).EndText();
    }

    /// <summary>Fill a path with any brush supported by <see cref="PdfBrush" />.</summary>
    public PdfCanvas FillPath(PdfPath path, PdfBrush brush, PdfFillRule rule = PdfFillRule.NonZero)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(brush);
        Require(Allowed.Page, nameof(FillPath));
        if (path.IsEmpty)
        {
            return this;
        }

        // For a fill, geometry and coverage are both the path's bounds.
        var paint = path.Bounds;
        // Gradient and image brushes clip and transform; q/Q confines that.
        SaveState();
        PaintFill(path, brush, rule, paint, paint);
        return RestoreState();
    }

    /// <summary>
    ///     Stroke with alignment, joins, caps, dashes, markers and the pen's brush.
    /// </summary>
    public PdfCanvas StrokePath(PdfPath path, PdfPen pen)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(pen);
        Require(Allowed.Page, nameof(StrokePath));
        if (path.IsEmpty)
        {
            return this;
        }

        var markerExtent = Math.Max(pen.StartMarker?.Extent(pen.Width) ?? 0, pen.EndMarker?.Extent(pen.Width) ?? 0);
        var geometry = Widen(path.Bounds, pen.Width);
        // Inside and Outside alignment stroke at twice the pen width because the clip below
        // removes the half on the wrong side of the path. A width of 2 strokes at 4 and leaves 2
        // visible.
        var lineWidth = pen.Alignment == PdfPenAlignment.Center ? pen.Width : pen.Width * 2;
        // The margin covers miter spikes and markers: half the stroke times the miter limit (at
        // least 2), plus the larger marker extent. Width 1, limit 10 and no markers give 5 on
        // every side. Outside alignment uses this box as the outer edge of its clip.
        var paint = Expand(path.Bounds, lineWidth * Math.Max(pen.MiterLimit, 2) / 2 + markerExtent);
        // The stroke is shortened at each end by its marker's trim, while the markers themselves
        // are placed on the ends of the untrimmed path further down.
        var trimmed = path.TrimEnds(pen.StartMarker?.Trim(pen.Width) ?? 0, pen.EndMarker?.Trim(pen.Width) ?? 0); // the marker covers what the trim leaves bare
        SaveState();
        if (pen.Alignment == PdfPenAlignment.Inside)
        {
            AppendPath(path).Clip().EndPath();
        }
        else if (pen.Alignment == PdfPenAlignment.Outside)
        {
            // The box plus the path under the even-odd rule leaves only the area outside the path,
            // within the paint box.
            Rectangle(paint.Left, paint.Bottom, paint.Width, paint.Height).AppendPath(path).ClipEvenOdd().EndPath();
        }

        SetLineWidth(lineWidth).SetLineCap(pen.LineCap).SetLineJoin(pen.LineJoin).SetMiterLimit(pen.MiterLimit);
        var dash = pen.GetEffectiveDashPattern();
        if (dash.Length != 0)
        {
            SetDash(dash.AsSpan(), pen.DashPhase);
        }

        SetStrokePaint(pen.Brush, geometry, paint);
        AppendPath(trimmed).Stroke();
        RestoreState();
        // Markers are drawn after the restore, so they take neither the dash pattern nor the
        // alignment clip. They read their tangents from the untrimmed path.
        DrawMarker(path, pen, pen.StartMarker, true, geometry, paint);
        DrawMarker(path, pen, pen.EndMarker, false, geometry, paint);
        return this;
    }

    /// <summary>Fill then stroke the same path.</summary>
    public PdfCanvas FillAndStrokePath(PdfPath path, PdfBrush brush, PdfPen pen, PdfFillRule rule = PdfFillRule.NonZero) => FillPath(path, brush, rule).StrokePath(path, pen);

    private void DrawMarker(PdfPath path, PdfPen pen, PdfLineMarker? marker, bool atStart, PdfRectangle geometry, PdfRectangle coverage)
    {
        if (marker is null)
        {
            return;
        }

        if (!(atStart ? path.TryGetStartTangent(out var point, out var tangent) : path.TryGetEndTangent(out point, out tangent)))
        {
            return;
        }

        var length = tangent.Length;
        var uX = tangent.X / length;
        var uY = tangent.Y / length;
        // Maps the marker's local x-axis onto the unit tangent at the end point.
        var shape = marker.Outline(pen.Width).Transform(new PdfMatrix(uX, uY, -uY, uX, point.X, point.Y));
        SaveState(); // a pen's brush owns its state: no leak into the caller's
        // Open arrows are stroked with the pen's settings; every other shape is filled with its
        // brush.
        if (marker.Shape == PdfMarkerShape.OpenArrow)
        {
            SetLineWidth(pen.Width).SetLineCap(pen.LineCap).SetLineJoin(pen.LineJoin).SetMiterLimit(pen.MiterLimit);
            SetStrokePaint(pen.Brush, geometry, coverage);
            AppendPath(shape).Stroke();
        }
        else
        {
            PaintFill(shape, pen.Brush, PdfFillRule.NonZero, geometry, coverage);
        }

        RestoreState();
    }

    private void PaintFill(PdfPath path, PdfBrush brush, PdfFillRule rule, PdfRectangle geometry, PdfRectangle coverage)
    {
        switch (brush)
        {
            case PdfSolidBrush solid:
                ApplyOpacity(brush.Opacity, true);
                SetFillColor(solid.Color);
                AppendPath(path);
                if (rule != PdfFillRule.EvenOdd)
                {
                    Fill();
                }
                else
                {
                    FillEvenOdd();
                }

                break;
            case PdfPatternBrush pattern:
                ApplyOpacity(brush.Opacity, true);
                SetFillColor(pattern.Color);
                AppendPath(path);
                if (rule != PdfFillRule.EvenOdd)
                {
                    Fill();
                }
                else
                {
                    FillEvenOdd();
                }

                break;
            case PdfGradientBrush gradient:
                // A shading paints the whole clip, so the path must become the clip first. The
                // caller's SaveState confines this clip.
                ClipPath(path, rule);
                // Widened so a horizontal or vertical path still yields a box with area.
                geometry = Widen(geometry, 1);
                ApplyGradientState(gradient, coverage, true, geometry);
                var matrix = gradient.ShadingMatrix(geometry, coverage);
                if (!matrix.IsIdentity)
                {
                    Transform(matrix);
                }

                PaintShading(gradient.ShadingFor(matrix, coverage, false));
                break;
            case PdfHatchBrush hatch:
                ApplyOpacity(brush.Opacity, true);
                if (hatch.Background is { } hatchFill)
                {
                    // The background is painted first so the hatch lines lie over it.
                    SetFillColor(hatchFill);
                    AppendPath(path);
                    if (rule != PdfFillRule.EvenOdd)
                    {
                        Fill();
                    }
                    else
                    {
                        FillEvenOdd();
                    }
                }

                SetFillColor(PdfColor.FromPattern(hatch.PatternFor(_state.Ctm, false)));
                AppendPath(path);
                if (rule != PdfFillRule.EvenOdd)
                {
                    Fill();
                }
                else
                {
                    FillEvenOdd();
                }

                break;
            case PdfImageBrush image:
                ClipPath(path, rule);
                ApplyOpacity(brush.Opacity, true);
                if (image.Mode == PdfImageBrushMode.Stretch)
                {
                    var imageBox = Widen(geometry, 1);
                    // An image XObject fills the unit square, so this cm maps it onto the widened
                    // box.
                    Transform(imageBox.Width, 0, 0, imageBox.Height, imageBox.Left, imageBox.Bottom).DrawXObject(image.Image);
                }
                else
                {
                    SetFillColor(PdfColor.FromPattern(ImagePattern(image, geometry)));
                    // The path clip set above bounds this rectangle to the shape.
                    Rectangle(coverage.Left, coverage.Bottom, coverage.Width, coverage.Height).Fill();
                }

                break;
            default:
                throw new ArgumentException($"Unsupported brush type {brush.GetType().Name}.", nameof(brush));
        }
    }

    private void SetStrokePaint(PdfBrush brush, PdfRectangle geometry, PdfRectangle coverage)
    {
        switch (brush)
        {
            case PdfSolidBrush solid:
                ApplyOpacity(brush.Opacity, false);
                SetStrokeColor(solid.Color);
                break;
            case PdfPatternBrush pattern:
                ApplyOpacity(brush.Opacity, false);
                SetStrokeColor(pattern.Color);
                break;
            case PdfGradientBrush gradient:
                ApplyGradientState(gradient, coverage, false, geometry);
                var matrix = gradient.ShadingMatrix(geometry, coverage);
                // The current CTM is folded into the pattern matrix, since pattern space does not
                // follow the current transform.
                var shadingPattern = new PdfShadingPattern(gradient.ShadingFor(matrix, coverage, false), null) { Matrix = matrix * _state.Ctm };
                SetStrokeColor(PdfColor.FromPattern(shadingPattern));
                break;
            case PdfHatchBrush hatch:
                ApplyOpacity(brush.Opacity, false);
                SetStrokeColor(PdfColor.FromPattern(hatch.PatternFor(_state.Ctm, true)));
                break;
            case PdfImageBrush image:
                ApplyOpacity(brush.Opacity, false);
                SetStrokeColor(PdfColor.FromPattern(ImagePattern(image, geometry)));
                break;
            default:
                throw new ArgumentException($"Unsupported brush type {brush.GetType().Name}.", nameof(brush));
        }
    }

    private PdfTilingPattern ImagePattern(PdfImageBrush brush, PdfRectangle geometry)
    {
        var box = Widen(geometry, 1);
        var (width, height) = brush.Mode == PdfImageBrushMode.Stretch ? (box.Width, box.Height) : (brush.TileWidth, brush.TileHeight);
        // A pattern's matrix maps into the default space of the page or form, not the current one,
        // so the current CTM is folded in. The step equals the cell size, so tiles abut, starting
        // at the box's lower-left corner.
        var pattern = new PdfTilingPattern(new PdfRectangle(0, 0, width, height), width, height, true) { Matrix = PdfMatrix.Translation(box.Left, box.Bottom) * _state.Ctm };
        pattern.Canvas.DrawImage(brush.Image, 0, 0, width, height);
        return pattern;
    }

    /// <summary>
    ///     Applies the gradient's own opacity; where its stops carry opacity, that is applied through an ExtGState
    ///     soft mask built from the gradient.
    /// </summary>
    private void ApplyGradientState(PdfGradientBrush gradient, PdfRectangle coverage, bool fill, PdfRectangle geometry)
    {
        if (!gradient.HasStopOpacity)
        {
            ApplyOpacity(gradient.Opacity, fill);
            return;
        }

        // Stop opacity needs a soft mask built for this gradient and these boxes, so the state is
        // made fresh rather than cached. Constant alpha is set only on the side being painted, and
        // only below 1.
        var opacity = gradient.Opacity < 1 ? gradient.Opacity : (double?)null;
        var state = new PdfExtGState
        {
            SoftMask = PdfSoftMask.FromGradientOpacity(gradient, Widen(coverage, 1), geometry),
            FillAlpha = fill ? opacity : null,
            StrokeAlpha = fill ? null : opacity,
        };
        SetExtGState(state);
    }

    private void ApplyOpacity(double opacity, bool fill)
    {
        // At 1 or above nothing is emitted.
        if (opacity < 1)
        {
            SetExtGState(fill ? CachedState(opacity, null, null) : CachedState(null, opacity, null));
        }
    }

    /// <summary>
    /// Equal (fill, stroke, mode) tuples return the same object, so repeated settings share one
    /// ExtGState. A null member leaves that entry out.
    /// </summary>
    private PdfExtGState CachedState(double? fill, double? stroke, PdfBlendMode? mode)
    {
        _gsCache ??= [];
        var key = (fill, stroke, mode);
        if (!_gsCache.TryGetValue(key, out var state))
        {
            state = new PdfExtGState { FillAlpha = fill, StrokeAlpha = stroke, BlendMode = mode };
            _gsCache.Add(key, state);
        }

        return state;
    }

    /// <summary>Expands a box by the given margin on every side.</summary>
    private static PdfRectangle Expand(PdfRectangle box, double margin) => new(box.Left - margin, box.Bottom - margin, box.Right + margin, box.Top + margin);

    /// <summary>
    ///     Opens a zero-width or zero-height box to the given size, so that painting over it still covers an area.
    /// </summary>
    private static PdfRectangle Widen(PdfRectangle box, double size)
    {
        // A size of zero or less falls back to 1. Sides that already have extent are kept. A
        // zero-width box at x = 5 with size 2 becomes 4 to 6.
        size = size > 0 ? size : 1;
        var left = box.Width > 0 ? box.Left : box.Left - size / 2;
        var right = box.Width > 0 ? box.Right : box.Right + size / 2;
        var bottom = box.Height > 0 ? box.Bottom : box.Bottom - size / 2;
        var top = box.Height > 0 ? box.Top : box.Top + size / 2;
        return new PdfRectangle(left, bottom, right, top);
    }

    /// <summary>Gets the number of currently open BX/undeclared-operator compatibility sections.</summary>
    public int CompatibilityDepth => _compatibilityDepth;

    /// <summary>
    ///     Emits an inline image (BI...ID...EI).
    /// </summary>
    public PdfCanvas InlineImage(PdfImageXObject image)
    {
        Require(Allowed.Page, "InlineImage (BI)");
        var (filter, encoded) = PrepareInline(image);
        // In perspective the image is drawn as an XObject instead. PrepareInline has already run,
        // so the image goes through it either way.
        if (_projection is not null)
        {
            return DrawXObject(image);
        }

        _buffer.Write("BI\n"u8);
        Key("W"u8);
        ContentSyntax.WriteInteger(_buffer, image.Width);
        Key("H"u8);
        ContentSyntax.WriteInteger(_buffer, image.Height);
        if (image.IsStencilMask)
        {
            Key("IM"u8);
            _buffer.Write("true "u8);
        }
        else
        {
            if (image.ColorSpace is { } colourSpace)
            {
                Key("CS"u8);
                WriteInlineColorSpace(colourSpace);
            }

            Key("BPC"u8);
            ContentSyntax.WriteInteger(_buffer, image.BitsPerComponent);
        }

        if (image.Decode is { } decode)
        {
            Key("D"u8);
            WriteInline(PdfValues.Numbers([.. decode]));
        }

        if (image.Interpolate)
        {
            Key("I"u8);
            _buffer.Write("true "u8);
        }

        // The data is written in hex, so ASCIIHexDecode comes first in the filter chain and the
        // image's own filter after it.
        Key("F"u8);
        _buffer.Write("[/AHx "u8);
        Name(filter);
        _buffer.Write("] "u8);
        if (image.DecodeParms is { } parameters)
        {
            Key("DP"u8);
            // DecodeParms entries line up with the filters: null for the hex stage, then the
            // image's parameters for its own filter.
            _buffer.Write("[null "u8);
            WriteInline(parameters);
            _buffer.Write("] "u8);
        }

        _buffer.Write("\nID "u8);
        WriteHex(encoded.Span);
        // ">" ends the ASCIIHex data before EI.
        _buffer.Write(">\nEI\n"u8);
        return this;
    }

    /// <summary>
    ///     Paints an inline image inside q, cm, BI...EI, Q.
    /// </summary>
    public PdfCanvas DrawInlineImage(PdfImageXObject image, double x, double y, double width, double height)
    {
        ContentSyntax.Validate(x, nameof(x));
        ContentSyntax.Validate(y, nameof(y));
        ContentSyntax.Validate(width, nameof(width));
        ContentSyntax.Validate(height, nameof(height));
        Require(Allowed.Page, "DrawInlineImage (BI)");
        // Preparing before SaveState puts any exception from PrepareInline ahead of the q.
        PrepareInline(image);
        // An inline image fills the unit square; the cm scales it to width by height at (x, y).
        return SaveState().Transform(width, 0, 0, height, x, y).InlineImage(image).RestoreState();
    }

    /// <summary>Emits d0 legally from a type 3 glyph's content stream.</summary>
    public PdfCanvas SetGlyphWidth(double wx, double wy = 0)
    {
        RequireGlyphStart("SetGlyphWidth (d0)");
        Emit("d0"u8, [wx, wy]);
        return this;
    }
}
