namespace Garrarix.Pdf.Layout;

/// <summary>The arrangement of one make of labels on a sheet, in the document's points: the size of a label, how many there are across and down, and where the pitch between them begins and ends.</summary>
/// <remarks>Make one with <see cref="FromGaps"/> when the labels are measured in gaps between them, or with the constructor directly from the pitch.</remarks>
public sealed class LabelFormat
{
  /// <summary>
  /// The slack, in points, allowed when comparing pitches with label sizes and the labels' reach
  /// with the sheet, so measures rounded from other units are not rejected; for example a 99.1 pt
  /// pitch still passes for a 99.5 pt label, as 99.1 + 0.5 is not below 99.5.
  /// </summary>
  private const double Tolerance = 0.5;

  /// <summary>
  /// Checks every measure before storing any, so a format that fails a check is never made; each
  /// failure throws an ArgumentException naming the offending argument.
  /// </summary>
  public LabelFormat(string name, PageSize page, int columns, int rows, double width, double height, double left, double top, double horizontalPitch, double verticalPitch, double radius = 0)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(name);
    ArgumentOutOfRangeException.ThrowIfLessThan(columns, 1);
    ArgumentOutOfRangeException.ThrowIfLessThan(rows, 1);
    // The product is taken in long, because columns * rows in int can wrap round, for example
    // 65536 × 65536; this keeps PerSheet within int.
    if ((long)columns * rows > int.MaxValue)
    {
      throw new ArgumentOutOfRangeException(nameof(rows), rows, $"A sheet of {columns} × {rows} labels holds more labels than can be counted.");
    }
    Positive(width, nameof(width));
    Positive(height, nameof(height));
    NonNegative(left, nameof(left));
    NonNegative(top, nameof(top));
    NonNegative(radius, nameof(radius));
    // The IsFinite test comes first because NaN compares false with everything, so it would pass
    // both the <= 0 and the width comparisons.
    if (!double.IsFinite(horizontalPitch) || horizontalPitch <= 0 || horizontalPitch + Tolerance < width)
    {
      throw new ArgumentOutOfRangeException(nameof(horizontalPitch), horizontalPitch, "The horizontal pitch is the distance from one label's left edge to the next one's, so it is at least the label width.");
    }
    if (!double.IsFinite(verticalPitch) || verticalPitch <= 0 || verticalPitch + Tolerance < height)
    {
      throw new ArgumentOutOfRangeException(nameof(verticalPitch), verticalPitch, "The vertical pitch is the distance from one label's top edge to the next one's, so it is at least the label height.");
    }
    // The far edges of the last column and row: for example 3 columns from 20 pt at a 200 pt pitch
    // and 190 pt wide reach 20 + 2 × 200 + 190 = 610 pt. The int count is multiplied by a double,
    // so this product cannot wrap round.
    double reach = left + ((columns - 1) * horizontalPitch) + width, bottom = top + ((rows - 1) * verticalPitch) + height;
    // The labels may run past the sheet's edge by up to the tolerance.
    if (reach > page.Width + Tolerance || bottom > page.Height + Tolerance)
    {
      throw new ArgumentException($"The labels of '{name}' reach {reach:0.##} × {bottom:0.##} pt, but the sheet is {page.Width:0.##} × {page.Height:0.##} pt. Check the counts, the pitch and the margins.", nameof(page));
    }
    Name = name;
    Page = page;
    Columns = columns;
    Rows = rows;
    Width = width;
    Height = height;
    Left = left;
    Top = top;
    HorizontalPitch = horizontalPitch;
    VerticalPitch = verticalPitch;
    Radius = radius;
  }

  /// <summary>The name of the make of labels this arrangement is for.</summary>
  public string Name { get; }

  /// <summary>The size and orientation of the sheet the labels are on.</summary>
  public PageSize Page { get; }

  /// <summary>The number of columns of labels across the sheet.</summary>
  public int Columns { get; }

  /// <summary>The number of rows of labels down the sheet.</summary>
  public int Rows { get; }

  /// <summary>The number of labels on a sheet: the <see cref="Columns"/> times the <see cref="Rows"/>.</summary>
  public int PerSheet => Columns * Rows;

  /// <summary>The width of one label, in the document's points.</summary>
  public double Width { get; }

  /// <summary>The height of one label, in the document's points.</summary>
  public double Height { get; }

  /// <summary>The distance from the sheet's left edge to the left edge of the label in its first column, in points.</summary>
  public double Left { get; }

  /// <summary>The distance from the sheet's top edge to the top edge of the label in its first row, in points.</summary>
  public double Top { get; }

  /// <summary>The distance from one label's left edge to the next one's in the same row, in points; at least the <see cref="Width"/>, or two labels on the same row overlap.</summary>
  public double HorizontalPitch { get; }

  /// <summary>The distance from one label's top edge to the next one's in the same column, in points; at least the <see cref="Height"/>, or two labels in the same column overlap.</summary>
  public double VerticalPitch { get; }

  /// <summary>The radius the labels' corners are rounded with, in points; 0 leaves them square.</summary>
  public double Radius { get; }

  /// <summary>The distance between one label's right edge and the next one's left edge in a row, which is <see cref="HorizontalPitch"/> less <see cref="Width"/>.</summary>
  public double ColumnGap => Math.Max(0, HorizontalPitch - Width);

  /// <summary>The distance between one label's lower edge and the next one's upper edge in a column, which is <see cref="VerticalPitch"/> less <see cref="Height"/>.</summary>
  public double RowGap => Math.Max(0, VerticalPitch - Height);

  /// <summary>Makes a format from the gaps between the labels rather than from its pitch; the labels touch edge to edge when both gaps are 0.</summary>
  public static LabelFormat FromGaps(string name, PageSize page, int columns, int rows, double width, double height, double left, double top, double columnGap = 0, double rowGap = 0, double radius = 0)
  {
    // The gaps are checked here because the constructor accepts a pitch up to half a point below
    // the label size, so a small negative gap would otherwise make labels overlap; NaN is rejected
    // too.
    NonNegative(columnGap, nameof(columnGap));
    NonNegative(rowGap, nameof(rowGap));
    // Pitch is size plus gap: a 190 pt label with a 10 pt gap gives a 200 pt pitch. The name,
    // counts and sizes are checked by the constructor.
    return new LabelFormat(name, page, columns, rows, width, height, left, top, width + columnGap, height + rowGap, radius);
  }

  /// <summary>The format's name and its sheet's columns and rows, for example for a diagnostic.</summary>
  public override string ToString() => $"{Name} ({Columns} × {Rows})";

  /// <summary>
  /// Rejects NaN and both infinities as well as zero and negatives, since value &lt;= 0 alone lets
  /// NaN and positive infinity through.
  /// </summary>
  private static void Positive(double value, string name)
  {
    if (!double.IsFinite(value) || value <= 0)
    {
      throw new ArgumentOutOfRangeException(name, value, "The value must be a positive finite number of points.");
    }
  }

  /// <summary>
  /// Zero is allowed, for example for labels that start flush with the sheet's edge; NaN and
  /// infinities are still rejected.
  /// </summary>
  private static void NonNegative(double value, string name)
  {
    if (!double.IsFinite(value) || value < 0)
    {
      throw new ArgumentOutOfRangeException(name, value, "The value must be a finite number of points, zero or more.");
    }
  }
}
