namespace Garrarix.Pdf.Tools;

/// <summary>
/// Rectangular clip region with an optional per-pixel coverage mask.
/// </summary>
sealed class ClipMask
{
  public ClipMask(int left, int top, int right, int bottom, byte[] mask)
  {
    Left = left;
    Top = top;
    Right = right;
    Bottom = bottom;
    Mask = mask;
  }

  /// <summary>
  /// Right is below Left and Bottom is below Top, so Contains is false for every point.
  /// </summary>
  public static ClipMask Empty { get; } = new(0, 0, -1, -1, null);
  public int Left { get; }
  public int Top { get; }
  public int Right { get; }
  public int Bottom { get; }
  public byte[] Mask { get; }
  /// <summary>
  /// Size of the retained mask in bytes.
  /// </summary>
  public long Bytes => Mask?.Length ?? 0;

  /// <summary>
  /// Bounds are inclusive and Mask is row-major with width Right-Left+1. With Left 10 and Right 13,
  /// point (12, Top+1) reads Mask[1*4+2], which is Mask[6]. A null Mask covers the whole rectangle.
  /// </summary>
  public bool Contains(int x, int y)
    => x >= Left && x <= Right && y >= Top && y <= Bottom &&
       (Mask == null || Mask[(y - Top) * (Right - Left + 1) + (x - Left)] != 0);
}

/// <summary>
/// Soft-mask alpha plane with its own origin.
/// The plane keeps those coordinates so later group paints can move with it.
/// </summary>
sealed class SoftMaskPlane
{
  int left;
  int top;
  int width;
  int height;
  byte[] values;
  byte outside;

  public SoftMaskPlane(int left, int top, int width, int height,
    byte[] values, byte outside)
  {
    this.left = left;
    this.top = top;
    this.width = width;
    this.height = height;
    this.values = values;
    this.outside = outside;
  }

  /// <summary>
  /// Retained alpha plane size in bytes.
  /// </summary>
  public long Bytes => values.Length;

  /// <summary>
  /// The moved plane shares the same values array, and a zero move returns this instance.
  /// </summary>
  public SoftMaskPlane Moved(int dx, int dy)
    => dx == 0 && dy == 0 ? this : new(left+dx, top+dy, width, height, values, outside);

  /// <summary>
  /// Coordinates outside the retained plane have the initial backdrop value.
  /// </summary>
  public double At(int x, int y)
  {
    // Row-major with stride width: left 5, top 2 and width 3 map (6, 3) to values[4]. The result
    // lies in 0..1.
    var localX = x - left;
    var localY = y - top;
    return (localX >= 0 && localY >= 0 && localX < width && localY < height ?
      values[localY * width + localX] : outside) / 255d;
  }
}
