namespace Garrarix.Pdf.Layout;

/// <summary>
/// The label sheets of the common makes, measured as their makers publish them for printing: the size of a label, how
/// many there are across and down, the top and left margins and the pitch between the labels.
/// </summary>
public static class LabelFormats
{
    /// <summary>Avery label sheets: the A4 L-series and the US Letter sheets.</summary>
    public static class Avery
    {
        /// <summary>L7160: 21 labels of 63.5 × 38.1 mm, 3 × 7 on A4.</summary>
        public static LabelFormat L7160 { get; } = A4("Avery L7160", 3, 7, 63.5, 38.1, 7.21, 15.15, 66.04, 38.1);

        /// <summary>L7161: 18 labels of 63.5 × 46.6 mm, 3 × 6 on A4.</summary>
        public static LabelFormat L7161 { get; } = A4("Avery L7161", 3, 6, 63.5, 46.6, 7.21, 8.7, 66.04, 46.6);

        /// <summary>L7162: 16 labels of 99.1 × 33.9 mm, 2 × 8 on A4.</summary>
        public static LabelFormat L7162 { get; } = A4("Avery L7162", 2, 8, 99.1, 33.9, 4.65, 12.9, 101.6, 33.9);

        /// <summary>L7163: 14 labels of 99.1 × 38.1 mm, 2 × 7 on A4.</summary>
        public static LabelFormat L7163 { get; } = A4("Avery L7163", 2, 7, 99.1, 38.1, 4.65, 15.15, 101.6, 38.1);

        /// <summary>L7165: 8 labels of 99.1 × 67.7 mm, 2 × 4 on A4.</summary>
        public static LabelFormat L7165 { get; } = A4("Avery L7165", 2, 4, 99.1, 67.7, 4.65, 13.1, 101.6, 67.7);

        /// <summary>L7173: 10 labels of 99.1 × 57 mm, 2 × 5 on A4.</summary>
        public static LabelFormat L7173 { get; } = A4("Avery L7173", 2, 5, 99.1, 57, 4.65, 6, 101.6, 57);

        /// <summary>L7651: 65 labels of 38.1 × 21.2 mm, 5 × 13 on A4.</summary>
        public static LabelFormat L7651 { get; } = A4("Avery L7651", 5, 13, 38.1, 21.2, 4.75, 10.7, 40.6, 21.2);

        /// <summary>5160: 30 labels of 2 5/8 × 1 in, 3 × 10 on US Letter.</summary>
        public static LabelFormat Us5160 { get; } = Letter("Avery 5160", 3, 10, 2.625, 1, 0.1875, 0.5, 2.75, 1);

        /// <summary>5163: 10 labels of 4 × 2 in, 2 × 5 on US Letter.</summary>
        public static LabelFormat Us5163 { get; } = Letter("Avery 5163", 2, 5, 4, 2, 0.15625, 0.5, 4.1875, 2);

        /// <summary>5167: 80 labels of 1 3/4 × 1/2 in, 4 × 20 on US Letter.</summary>
        public static LabelFormat Us5167 { get; } = Letter("Avery 5167", 4, 20, 1.75, 0.5, 0.3, 0.5, 2.05, 0.5);
    }

    /// <summary>Zweckform label sheets on A4, most of them cut edge to edge.</summary>
    public static class Zweckform
    {
        /// <summary>3474: 24 labels of 70 × 37 mm, 3 × 8.</summary>
        public static LabelFormat Z3474 { get; } = A4("Zweckform 3474", 3, 8, 70, 37, 0, 0.5, 70, 37);

        /// <summary>3475: 24 labels of 70 × 36 mm, 3 × 8.</summary>
        public static LabelFormat Z3475 { get; } = A4("Zweckform 3475", 3, 8, 70, 36, 0, 4.5, 70, 36);

        /// <summary>3651: 40 labels of 52.5 × 29.7 mm, 4 × 10.</summary>
        public static LabelFormat Z3651 { get; } = A4("Zweckform 3651", 4, 10, 52.5, 29.7, 0, 0, 52.5, 29.7);

        /// <summary>3652: 21 labels of 70 × 42.3 mm, 3 × 7.</summary>
        public static LabelFormat Z3652 { get; } = A4("Zweckform 3652", 3, 7, 70, 42.3, 0, 0.45, 70, 42.3);

        /// <summary>3484: 16 labels of 105 × 37 mm, 2 × 8.</summary>
        public static LabelFormat Z3484 { get; } = A4("Zweckform 3484", 2, 8, 105, 37, 0, 0.5, 105, 37);

        /// <summary>3425: 10 labels of 105 × 57 mm, 2 × 5.</summary>
        public static LabelFormat Z3425 { get; } = A4("Zweckform 3425", 2, 5, 105, 57, 0, 6, 105, 57);

        /// <summary>3427: 8 labels of 105 × 74 mm, 2 × 4.</summary>
        public static LabelFormat Z3427 { get; } = A4("Zweckform 3427", 2, 4, 105, 74, 0, 0.5, 105, 74);
    }

    /// <summary>A sheet of A4 measured in millimetres.</summary>
    private static LabelFormat A4(string name, int columns, int rows, double width, double height, double left, double top,
        double horizontalPitch, double verticalPitch)
        => new(name, PageSizes.A4, columns, rows, Units.Mm(width), Units.Mm(height), Units.Mm(left), Units.Mm(top),
            Units.Mm(horizontalPitch), Units.Mm(verticalPitch));

    /// <summary>A sheet of US Letter measured in inches.</summary>
    private static LabelFormat Letter(string name, int columns, int rows, double width, double height, double left,
        double top, double horizontalPitch, double verticalPitch)
        => new(name, PageSizes.Letter, columns, rows, Units.In(width), Units.In(height), Units.In(left), Units.In(top),
            Units.In(horizontalPitch), Units.In(verticalPitch));
}
