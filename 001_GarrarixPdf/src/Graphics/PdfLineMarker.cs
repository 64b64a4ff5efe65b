namespace Garrarix.Pdf.Graphics;

/// <summary>The ready shapes it can draw at a line's start or end.</summary>
public enum PdfMarkerShape
{
    /// <summary>A filled triangle, its tip on the point.</summary>
    Arrow,
    /// <summary>Two strokes meeting at the point.</summary>
    OpenArrow,
    /// <summary>A disc on the point.</summary>
    Circle,
    /// <summary>A square on the point.</summary>
    Square,
    /// <summary>A four-sided diamond on the point.</summary>
    Diamond
}

/// <summary>One arrowhead or node symbol, drawn at the end of a line.</summary>
/// <param name="Shape">The shape to draw.</param>
/// <param name="Scale">
/// The size the shape is drawn at, as a multiple of the line's width.
/// </param>
public sealed record PdfLineMarker(PdfMarkerShape Shape, double Scale = 4)
{
    /// <summary>The size the shape is drawn at, as a multiple of the line's width.</summary>
    public double Scale
    {
        get;
        // The initializer checks the positional value and this accessor checks one set by a with
        // expression, so neither path keeps a bad scale.
        init => field = ValidScale(value);
    } = ValidScale(Scale);

    /// <summary>A filled arrow head.</summary>
    public static PdfLineMarker Arrow { get; } = new(PdfMarkerShape.Arrow);

    /// <summary>A two-stroke arrow head.</summary>
    public static PdfLineMarker OpenArrow { get; } = new(PdfMarkerShape.OpenArrow);

    /// <summary>A disc.</summary>
    public static PdfLineMarker Dot { get; } = new(PdfMarkerShape.Circle, 3);

    /// <summary>A square.</summary>
    public static PdfLineMarker Square { get; } = new(PdfMarkerShape.Square, 3);

    /// <summary>A diamond.</summary>
    public static PdfLineMarker Diamond { get; } = new(PdfMarkerShape.Diamond);

    /// <summary>The scale, checked.</summary>
    private static double ValidScale(double value, string name = "Scale")
    {
        // NaN passes the first test, since every comparison with it is false; IsFinite rejects it
        // and both infinities.
        if (value <= 0 || !double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(name, value,
                "The marker scale must be positive.");
        }

        return value;
    }

    /// <summary>How far back along the line the stroke is pulled, so the shape lies on the path end rather than over it.</summary>
    internal double Trim(double width) => Shape switch
    {
        PdfMarkerShape.Arrow => Scale * width * 0.6,
        PdfMarkerShape.OpenArrow => width * 0.5,
        _ => 0
    };

    /// <summary>How far the shape reaches from its point along the line, ends included.</summary>
    internal double Extent(double width) => Scale * width;

    /// <summary>
    /// The outline of the shape around the origin, its tip pointing along the positive x axis.
    /// </summary>
    internal PdfPath Outline(double width)
    {
        // Every shape is measured from this length. A default Arrow on a 2-wide line gives size 8,
        // so the triangle is 8 long and 6.4 across, and Trim pulls the stroke back 4.8.
        double size = Scale * width;

        // Circle and Square stay within 0.3 of size around the point and Diamond within 0.4; the
        // last arm catches Diamond and any other value.
        return Shape switch
        {
            PdfMarkerShape.Arrow => PdfShapes.Polygon([
                new PdfPoint(0, 0), new PdfPoint(-size, 0.4 * size), new PdfPoint(-size, -0.4 * size)]),
            PdfMarkerShape.OpenArrow => PdfShapes.Polyline([
                new PdfPoint(-size, 0.4 * size), new PdfPoint(0, 0), new PdfPoint(-size, -0.4 * size)]),
            PdfMarkerShape.Circle => PdfShapes.Circle(0, 0, 0.3 * size),
            PdfMarkerShape.Square => PdfShapes.Rectangle(-0.3 * size, -0.3 * size, 0.6 * size, 0.6 * size),
            _ => PdfShapes.Polygon([
                new PdfPoint(0.4 * size, 0), new PdfPoint(0, 0.4 * size),
                new PdfPoint(-0.4 * size, 0), new PdfPoint(0, -0.4 * size)])
        };
    }
}
