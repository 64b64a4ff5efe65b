using Avalonia;

namespace Garrarix.Pdf.Designer.Rendering;

/// <summary>A path as the canvas holds one: verbs and points in page space, independent of how Avalonia draws or hit-tests them.</summary>
public sealed class ScenePath
{
    /// <summary>
    /// Verbs and points are parallel lists. MoveTo and LineTo add one point, CubicTo adds three and
    /// Close adds none; readers walk the points by verb, so both lists must change together.
    /// </summary>
    private readonly List<ScenePathVerb> verbs = [];
    private readonly List<Point> points = [];

    public IReadOnlyList<ScenePathVerb> Verbs => verbs;

    public IReadOnlyList<Point> Points => points;

    public bool IsEmpty => verbs.Count == 0;

    /// <summary>
    /// The renderer's cache of the geometry it last built from this path.
    /// </summary>
    internal object? Cache { get; set; }

    public void MoveTo(Point point)
    {
        verbs.Add(ScenePathVerb.MoveTo);
        points.Add(point);
    }

    public void LineTo(Point point)
    {
        verbs.Add(ScenePathVerb.LineTo);
        points.Add(point);
    }

    public void CubicTo(Point control1, Point control2, Point end)
    {
        verbs.Add(ScenePathVerb.CubicTo);
        points.Add(control1);
        points.Add(control2);
        points.Add(end);
    }

    public void Close()
    {
        verbs.Add(ScenePathVerb.Close);
    }

    public void Rectangle(double x, double y, double width, double height)
    {
        MoveTo(new Point(x, y));
        LineTo(new Point(x + width, y));
        LineTo(new Point(x + width, y + height));
        LineTo(new Point(x, y + height));
        Close();
    }

    public void Append(ScenePath other, Matrix transform)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Verbs are copied as they are and each point is transformed, so the verb-to-point pairing
        // still holds.
        verbs.AddRange(other.verbs);
        foreach (var point in other.points)
        {
            points.Add(point.Transform(transform));
        }
    }

    public ScenePath Transformed(Matrix transform)
    {
        // The result is a new path; this one is left unchanged and its Cache is not carried over.
        var result = new ScenePath();
        result.Append(this, transform);
        return result;
    }

    public Rect Bounds()
    {
        // An empty path gives a zero rectangle at the origin.
        if (points.Count == 0)
        {
            return default;
        }
        // Starting from the extremes lets the first point set all four edges. A single point gives
        // a zero-size rectangle.
        double left = double.MaxValue;
        double top = double.MaxValue;
        double right = double.MinValue;
        double bottom = double.MinValue;
        foreach (var point in points)
        {
            left = Math.Min(left, point.X);
            top = Math.Min(top, point.Y);
            right = Math.Max(right, point.X);
            bottom = Math.Max(bottom, point.Y);
        }
        return new Rect(left, top, right - left, bottom - top);
    }
}
