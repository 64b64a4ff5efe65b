namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// An axis-aligned box in the layout's own coordinates: the origin at the
/// sheet's top-left, y growing downward.
/// </summary>
internal readonly record struct Rect(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Right and Bottom are the far edges. X 10 with Width 5 gives Right 15.
    /// </summary>
    public double Right => X + Width;

    /// <summary>
    /// Lower than the top edge — layout coordinates.
    /// </summary>
    public double Bottom => Y + Height;

    /// <summary>
    /// Some of the band <c>top .. bottom</c> falls inside this rectangle, with a
    /// small tolerance for floating-point noise.
    /// </summary>
    public bool OverlapsBand(double top, double bottom) => Y < bottom - 0.000001 && Bottom > top + 0.000001;

    /// <summary>
    /// Moves the box without changing its size.
    /// </summary>
    public Rect Offset(double dx, double dy) => new(X + dx, Y + dy, Width, Height);
}
