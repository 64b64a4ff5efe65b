namespace Garrarix.Pdf.Graphics;

/// <summary>
/// Ready-made outlines for the shapes writing code asks for over and over: straight
/// pieces, rounded boxes, stars and callouts. Every factory returns an ordinary
/// <see cref="PdfPath"/>, so a shape can be filled, stroked, clipped with or derived
/// from like one built by hand.
/// </summary>
/// <remarks>
/// Angles are degrees measured counterclockwise from the positive x axis.
/// </remarks>
public static class PdfShapes
{
    /// <summary>A straight segment from one point to another.</summary>
    /// <param name="x1">The x coordinate of the first end (user space).</param>
    /// <param name="y1">The y coordinate of the first end (user space).</param>
    /// <param name="x2">The x coordinate of the second end (user space).</param>
    /// <param name="y2">The y coordinate of the second end (user space).</param>
    public static PdfPath Line(double x1, double y1, double x2, double y2)
        => new PdfPathBuilder().MoveTo(x1, y1).LineTo(x2, y2).ToPath();

    /// <summary>The open path through the given points, in order.</summary>
    /// <param name="points">The vertices, at least one.</param>
    public static PdfPath Polyline(params ReadOnlySpan<PdfPoint> points)
        => new PdfPathBuilder().AddPolyline(points).ToPath();

    /// <summary>The closed path through the given points, in order.</summary>
    /// <param name="points">The vertices, at least one.</param>
    public static PdfPath Polygon(params ReadOnlySpan<PdfPoint> points)
        => new PdfPathBuilder().AddPolygon(points).ToPath();

    /// <summary>A regular polygon: equal edges, all vertices on one circle.</summary>
    /// <param name="centerX">The x coordinate of the centre (user space).</param>
    /// <param name="centerY">The y coordinate of the centre (user space).</param>
    /// <param name="radius">The distance from the centre to each vertex.</param>
    /// <param name="sides">The number of edges, at least three.</param>
    /// <param name="rotation">The rotation of the first vertex away from the top, in degrees counterclockwise.</param>
    public static PdfPath RegularPolygon(double centerX, double centerY, double radius,
        int sides, double rotation = 0)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(sides, 3);
        ArgumentOutOfRangeException.ThrowIfNegative(radius);
        var builder = new PdfPathBuilder();
        for (int i = 0; i < sides; i++)
        {
            // The 90 puts the first vertex straight above the centre; four sides with no rotation
            // give vertices at 90, 180, 270 and 360 degrees, a diamond.
            PdfPoint point = Polar(centerX, centerY, radius, 90 + rotation + 360.0 * i / sides);
            if (i == 0) builder.MoveTo(point); else builder.LineTo(point);
        }
        return builder.Close().ToPath();
    }

    /// <summary>A star: <paramref name="points"/> spikes alternating between two radii.</summary>
    /// <param name="centerX">The x coordinate of the centre (user space).</param>
    /// <param name="centerY">The y coordinate of the centre (user space).</param>
    /// <param name="outerRadius">The radius of the spike tips.</param>
    /// <param name="innerRadius">The radius of the notches between the spikes.</param>
    /// <param name="points">The number of spikes, at least two.</param>
    /// <param name="rotation">The rotation of the first spike away from the top, in degrees counterclockwise.</param>
    public static PdfPath Star(double centerX, double centerY, double outerRadius,
        double innerRadius, int points = 5, double rotation = 0)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(points, 2);
        ArgumentOutOfRangeException.ThrowIfNegative(outerRadius);
        ArgumentOutOfRangeException.ThrowIfNegative(innerRadius);
        var builder = new PdfPathBuilder();
        // Tips and notches alternate, so a star has twice as many vertices as spikes, with tips at
        // even indices.
        for (int i = 0; i < 2 * points; i++)
        {
            double radius = i % 2 == 0 ? outerRadius : innerRadius;
            // Each step is half a spike's angle: five spikes advance 36 degrees per vertex.
            PdfPoint point = Polar(centerX, centerY, radius, 90 + rotation + 180.0 * i / points);
            if (i == 0) builder.MoveTo(point); else builder.LineTo(point);
        }
        return builder.Close().ToPath();
    }

    /// <summary>An axis-aligned rectangle with square corners.</summary>
    /// <param name="x">The x coordinate of the lower-left corner (user space).</param>
    /// <param name="y">The y coordinate of the lower-left corner (user space).</param>
    /// <param name="width">The width; negative mirrors the shape.</param>
    /// <param name="height">The height; negative mirrors the shape.</param>
    public static PdfPath Rectangle(double x, double y, double width, double height)
        => new PdfPathBuilder().AddRectangle(x, y, width, height).ToPath();

    /// <summary>An axis-aligned rectangle with rounded corners.</summary>
    /// <param name="x">The x coordinate of the lower-left corner (user space).</param>
    /// <param name="y">The y coordinate of the lower-left corner (user space).</param>
    /// <param name="width">The width; negative mirrors the shape.</param>
    /// <param name="height">The height; negative mirrors the shape.</param>
    /// <param name="radii">The corner radii.</param>
    public static PdfPath RoundedRectangle(double x, double y, double width, double height, PdfCornerRadii radii)
        => new PdfPathBuilder().AddRoundedRectangle(x, y, width, height, radii).ToPath();

    /// <summary>An ellipse with possibly distinct horizontal and vertical radii.</summary>
    /// <param name="centerX">The x coordinate of the centre (user space).</param>
    /// <param name="centerY">The y coordinate of the centre (user space).</param>
    /// <param name="radiusX">The horizontal radius; negative mirrors the shape.</param>
    /// <param name="radiusY">The vertical radius; negative mirrors the shape.</param>
    public static PdfPath Ellipse(double centerX, double centerY, double radiusX, double radiusY)
        => new PdfPathBuilder().AddEllipse(centerX, centerY, radiusX, radiusY).ToPath();

    /// <summary>A circle.</summary>
    /// <param name="centerX">The x coordinate of the centre (user space).</param>
    /// <param name="centerY">The y coordinate of the centre (user space).</param>
    /// <param name="radius">The radius; negative mirrors the shape.</param>
    public static PdfPath Circle(double centerX, double centerY, double radius)
        => Ellipse(centerX, centerY, radius, radius);

    /// <summary>An arc of a circle, an open path.</summary>
    /// <param name="centerX">The x coordinate of the centre (user space).</param>
    /// <param name="centerY">The y coordinate of the centre (user space).</param>
    /// <param name="radius">The radius of the circle the arc lies on; negative mirrors the shape.</param>
    /// <param name="startAngle">Where the arc starts, in degrees.</param>
    /// <param name="sweepAngle">How far it runs; its sign gives the direction.</param>
    public static PdfPath Arc(double centerX, double centerY, double radius,
        double startAngle, double sweepAngle)
        => new PdfPathBuilder().Arc(centerX, centerY, radius, startAngle, sweepAngle).ToPath();

    /// <summary>A pie slice: the arc plus the two radii up to its centre.</summary>
    /// <param name="centerX">The x coordinate of the centre (user space).</param>
    /// <param name="centerY">The y coordinate of the centre (user space).</param>
    /// <param name="radius">The radius of the circle the slice's curved edge lies on; negative mirrors the shape.</param>
    /// <param name="startAngle">Where the arc starts, in degrees.</param>
    /// <param name="sweepAngle">How far it runs; its sign gives the direction.</param>
    public static PdfPath Pie(double centerX, double centerY, double radius,
        double startAngle, double sweepAngle)
    {
        // A full turn or more is drawn as a plain circle, with no radii back to the centre.
        if (Math.Abs(sweepAngle) >= 360) return Circle(centerX, centerY, radius);
        return new PdfPathBuilder()
            .MoveTo(centerX, centerY)
            .Arc(centerX, centerY, radius, startAngle, sweepAngle)
            .Close()
            .ToPath();
    }

    /// <summary>
    /// The band of an annulus lying between two radii, from one angle to another: a
    /// doughnut slice, one segment of a gauge or of a colour wheel.
    /// </summary>
    /// <param name="centerX">The x coordinate of the centre (user space).</param>
    /// <param name="centerY">The y coordinate of the centre (user space).</param>
    /// <param name="innerRadius">The radius of the inner edge, at least zero.</param>
    /// <param name="outerRadius">The radius of the outer edge.</param>
    /// <param name="startAngle">Where the band starts, in degrees.</param>
    /// <param name="sweepAngle">How far it runs; its sign gives the direction.</param>
    public static PdfPath RingSegment(double centerX, double centerY,
        double innerRadius, double outerRadius, double startAngle, double sweepAngle)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(innerRadius);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(innerRadius, outerRadius);
        if (Math.Abs(sweepAngle) >= 360)
        {
            // A full turn needs no walk: outer circle plus a reversed inner one is the
            // doughnut itself, drawn in the non-zero fill rule.
            PdfPath outer = Circle(centerX, centerY, outerRadius);
            return innerRadius == 0 ? outer : outer.Append(Circle(centerX, centerY, innerRadius).Reverse());
        }

        var builder = new PdfPathBuilder()
            .Arc(centerX, centerY, outerRadius, startAngle, sweepAngle);
        // With no hole the band narrows to a pie slice; otherwise the inner arc runs back from the
        // end angle with the sweep negated, so both edges join into one loop.
        if (innerRadius == 0) builder.LineTo(centerX, centerY);
        else builder.Arc(centerX, centerY, innerRadius, startAngle + sweepAngle, -sweepAngle);
        return builder.Close().ToPath();
    }

    /// <summary>An arrow along the segment from its tail to its tip.</summary>
    /// <param name="x1">The x coordinate of the tail (user space).</param>
    /// <param name="y1">The y coordinate of the tail (user space).</param>
    /// <param name="x2">The x coordinate of the tip (user space).</param>
    /// <param name="y2">The y coordinate of the tip (user space).</param>
    /// <param name="shaftWidth">The width of the shaft.</param>
    /// <param name="headWidth">The width across the head.</param>
    /// <param name="headLength">The length of the head; clamped to the arrow's own length.</param>
    public static PdfPath Arrow(double x1, double y1, double x2, double y2,
        double shaftWidth, double headWidth, double headLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(shaftWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(headLength);
        ArgumentOutOfRangeException.ThrowIfLessThan(headWidth, shaftWidth);
        var tail = new PdfPoint(x1, y1);
        var tip = new PdfPoint(x2, y2);
        double length = PdfPoint.Distance(tail, tip);
        // A zero length leaves no direction to build the outline along.
        if (length == 0) throw new ArgumentException("The tail and the tip of an arrow must differ.", nameof(x2));

        // A head longer than the arrow takes its whole length, leaving the shaft with none.
        double head = Math.Min(headLength, length);
        double shaft = shaftWidth / 2;
        double halfHead = headWidth / 2;

        // Build the outline along +x and let the transform carry it onto the segment.
        PdfPoint direction = (tip - tail) * (1 / length);
        // The matrix maps local +x onto the unit direction and local +y onto its left-hand normal,
        // then shifts to the tail: with the tail at (0, 0) and the tip at (0, 10), the local tip
        // (10, 0) lands on (0, 10).
        var transform = new PdfMatrix(direction.X, direction.Y, -direction.Y, direction.X, tail.X, tail.Y);

        // Seven vertices, counterclockwise from the lower shaft edge: along the shaft, out to one
        // barb, the tip, the other barb, and back along the shaft. The matrix is a pure rotation,
        // so the winding survives it.
        ReadOnlySpan<PdfPoint> local =
        [
            new PdfPoint(0, -shaft),
            new PdfPoint(length - head, -shaft),
            new PdfPoint(length - head, -halfHead),
            new PdfPoint(length, 0),
            new PdfPoint(length - head, halfHead),
            new PdfPoint(length - head, shaft),
            new PdfPoint(0, shaft),
        ];
        var vertices = new PdfPoint[local.Length];
        for (int i = 0; i < local.Length; i++) vertices[i] = transform.Transform(local[i]);
        return Polygon(vertices);
    }

    /// <summary>
    /// A rounded rectangle with a pointer to a tip outside it: a speech balloon, or a
    /// callout's box.
    /// </summary>
    /// <param name="x">The x coordinate of the lower-left corner (user space).</param>
    /// <param name="y">The y coordinate of the lower-left corner (user space).</param>
    /// <param name="width">The width; must be positive.</param>
    /// <param name="height">The height; must be positive.</param>
    /// <param name="cornerRadius">
    /// The radius shared by all four corners, clamped to half the shorter side; zero
    /// leaves them square.
    /// </param>
    /// <param name="tipX">The x coordinate of the pointer's tip (user space).</param>
    /// <param name="tipY">The y coordinate of the pointer's tip (user space).</param>
    /// <param name="pointerWidth">
    /// The width of the pointer's mouth, clamped to the side it sits on.
    /// </param>
    /// <remarks>
    /// The pointer leaves whichever side faces the tip, so the tip must lie outside the box.
    /// </remarks>
    public static PdfPath Callout(double x, double y, double width, double height,
        double cornerRadius, double tipX, double tipY, double pointerWidth)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentOutOfRangeException.ThrowIfNegative(cornerRadius);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pointerWidth);

        // Which side the tip lies beyond decides where the pointer's mouth opens.
        double left = x, bottom = y, right = x + width, top = y + height;
        // The tests run bottom, right, top, left, so a tip beyond a corner takes the first side it
        // passes: below and to the right of the box, the pointer leaves the bottom side.
        int side = tipY < bottom ? 0 : tipX > right ? 1 : tipY > top ? 2 : tipX < left ? 3 : -1;
        if (side < 0) throw new ArgumentException(
            "The tip of a callout must lie outside its box.", nameof(tipX));

        // Radii of half the shorter side meet in the middle; a 40 × 20 box asking for 15 uses 10.
        double radius = Math.Min(cornerRadius, Math.Min(width, height) / 2);
        var tip = new PdfPoint(tipX, tipY);
        // The walk starts just past the lower-left corner's arc and goes counterclockwise: bottom,
        // right, top, left.
        var builder = new PdfPathBuilder().MoveTo(left + radius, bottom);

        // Each step is one straight run along a side, followed by the arc of the
        // corner that ends it.
        void Side(int index, PdfPoint from, PdfPoint to)
        {
            if (index == side)
            {
                double length = PdfPoint.Distance(from, to);
                // half never exceeds length / 2, so the clamp below always has its lower bound at
                // or under its upper one.
                double half = Math.Min(pointerWidth, length) / 2;
                // When the corners take up a whole side, its length is zero; the mouth then
                // collapses onto the side's start and the pointer becomes a spike out of that
                // point.
                PdfPoint along = length == 0 ? PdfPoint.Origin : (to - from) * (1 / length);
                // Project the tip onto the edge and centre the mouth on that foot,
                // clamped so the mouth stays between the corners.
                double at = Math.Clamp(
                    (tip.X - from.X) * along.X + (tip.Y - from.Y) * along.Y, half, length - half);
                builder.LineTo(from + along * (at - half)).LineTo(tip).LineTo(from + along * (at + half));
            }
            builder.LineTo(to);
        }
        void Corner(double cx, double cy, double start)
        {
            // A zero radius leaves the corner square: the next side starts where the last one
            // ended.
            if (radius > 0) builder.Arc(cx, cy, radius, start, 90);
        }

        Side(0, new PdfPoint(left + radius, bottom), new PdfPoint(right - radius, bottom));
        // Each corner arc starts where its side ended and turns 90 degrees counterclockwise; 270
        // begins at the bottom of the lower-right corner's circle.
        Corner(right - radius, bottom + radius, 270);
        Side(1, new PdfPoint(right, bottom + radius), new PdfPoint(right, top - radius));
        Corner(right - radius, top - radius, 0);
        Side(2, new PdfPoint(right - radius, top), new PdfPoint(left + radius, top));
        Corner(left + radius, top - radius, 90);
        Side(3, new PdfPoint(left, top - radius), new PdfPoint(left, bottom + radius));
        Corner(left + radius, bottom + radius, 180);

        return builder.Close().ToPath();
    }

    /// <summary>A point at an angle of a circle; angles run counterclockwise from the positive x axis.</summary>
    private static PdfPoint Polar(double cx, double cy, double radius, double degrees)
    {
        (double sin, double cos) = PdfMatrix.SinCos(degrees);
        return new PdfPoint(cx + radius * cos, cy + radius * sin);
    }
}
