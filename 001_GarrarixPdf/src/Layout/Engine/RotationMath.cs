namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// The geometry of a box turned about its corner, which is how the layout engine places a rotated
/// frame.
/// </summary>
internal static class RotationMath
{
    /// <summary>
    /// Sine and cosine of an angle in degrees, with the four right angles their exact values rather
    /// than off by a rounding, because this is what carries a turned group into place and what sizes
    /// the frame around it.
    /// </summary>
    public static (double Sin, double Cos) SinCos(double degrees)
    {
        // Folds any angle into [0, 360). For example −90 becomes 270 and 450 becomes 90, so they
        // hit the exact cases below.
        var turn = (degrees % 360 + 360) % 360;
        if (turn == 0) return (0, 1);
        if (turn == 90) return (1, 0);
        if (turn == 180) return (0, -1);
        if (turn == 270) return (-1, 0);
        return Math.SinCos(turn * Math.PI / 180);
    }

    /// <summary>The width and height of a box of the given size after it has been turned, the corner fixed.</summary>
    public static (double Width, double Height) Bounds(double width, double height, double degrees)
    {
        var (sin, cos) = SinCos(degrees);
        // A 100×50 box turned 90° is bounded by 50×100. At 45° each side is about 106.07.
        return (Math.Abs(width * cos) + Math.Abs(height * sin), Math.Abs(width * sin) + Math.Abs(height * cos));
    }

    /// <summary>
    /// The position for a box of the given size turned about its corner, so that the turned box
    /// starts at <paramref name="x"/> and <paramref name="y"/>: each offset is the <em>minimum</em>
    /// over the four corners, so that no corner is carried past an axis that bounds the result.
    /// </summary>
    public static (double X, double Y) Offset(double width, double height, double degrees, double x, double y)
    {
        var (sin, cos) = SinCos(degrees);
        var dx = double.PositiveInfinity;
        var dy = double.PositiveInfinity;
        // Each corner is turned and the smallest x and y taken. For 100×50 at 90°, dx is 0 and dy
        // is −100, so the box is moved down by 100.
        foreach (var (cx, cy) in new ValueTuple<double, double>[] { (0, 0), (width, 0), (0, height), (width, height) })
        {
            dx = Math.Min(dx, cx * cos + cy * sin);
            dy = Math.Min(dy, cy * cos - cx * sin);
        }
        return (x - dx, y - dy);
    }
}
