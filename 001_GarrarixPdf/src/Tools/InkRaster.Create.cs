namespace Garrarix.Pdf.Tools;

internal sealed partial class InkRaster
{
    /// <summary>
    /// A blank raster of <paramref name="width"/> by <paramref name="height"/> pixels with the four process
    /// planes, which may spend <paramref name="budget"/> units of work.
    /// </summary>
    public InkRaster(int width, int height, long budget, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(width);
        ArgumentOutOfRangeException.ThrowIfNegative(height);
        Width = width;
        Height = height;
        Budget = budget;
        _cancellationToken = cancellationToken;
        var size = width * height;
        _names = ["Cyan", "Magenta", "Yellow", "Black"];
        _planes = [new byte[size], new byte[size], new byte[size], new byte[size]];
        _shape = new byte[size];
        ResetDirty();
    }
}
