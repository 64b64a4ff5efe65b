namespace Garrarix.Pdf.Layout;

/// <summary>The common page sizes, in points, and the construction of any other.</summary>
public static class PageSizes
{
    /// <summary>A custom size: <paramref name="width"/> wide and <paramref name="height"/> high, both in points.</summary>
    public static PageSize Custom(double width, double height) => new(width, height);

    #region ISO 216

    /// <summary>A0, 841 × 1 189 mm.</summary>
    public static PageSize A0 { get; } = Mm(841, 1189);

    /// <summary>A1, 594 × 841 mm.</summary>
    public static PageSize A1 { get; } = Mm(594, 841);

    /// <summary>A2, 420 × 594 mm.</summary>
    public static PageSize A2 { get; } = Mm(420, 594);

    /// <summary>A3, 297 × 420 mm.</summary>
    public static PageSize A3 { get; } = Mm(297, 420);

    /// <summary>A4, 210 × 297 mm.</summary>
    public static PageSize A4 { get; } = Mm(210, 297);

    /// <summary>A5, 148 × 210 mm.</summary>
    public static PageSize A5 { get; } = Mm(148, 210);

    /// <summary>A6, 105 × 148 mm.</summary>
    public static PageSize A6 { get; } = Mm(105, 148);

    /// <summary>B4, 250 × 353 mm.</summary>
    public static PageSize B4 { get; } = Mm(250, 353);

    /// <summary>B5, 176 × 250 mm.</summary>
    public static PageSize B5 { get; } = Mm(176, 250);

    /// <summary>
    /// Static property initializers run in order when PageSizes is first touched, each through the
    /// PageSize check, so a size that failed it would surface as a TypeInitializationException. The
    /// ISO sizes are whole millimetres converted by Units.Mm; the North American ones are given
    /// directly in points, 72 per inch: 8.5 × 72 = 612.
    /// </summary>
    private static PageSize Mm(int width, int height) => new(Units.Mm(width), Units.Mm(height));

    #endregion

    #region North America

    /// <summary>US Letter, 8.5 × 11 in.</summary>
    public static PageSize Letter { get; } = new(612, 792);

    /// <summary>US Legal, 8.5 × 14 in.</summary>
    public static PageSize Legal { get; } = new(612, 1008);

    /// <summary>US Tabloid, 11 × 17 in.</summary>
    public static PageSize Tabloid { get; } = new(792, 1224);

    #endregion
}
