namespace Garrarix.Pdf.Barcodes;

/// <summary>
///   How a <see cref="Pdf417"/> symbol is laid out.
/// </summary>
/// <remarks>
///   Every member has a default, which is what <see cref="Default"/> is and
///   what <see cref="Pdf417.Encode(string, Pdf417Options?)"/> uses when no
///   options are given.
/// </remarks>
public sealed record Pdf417Options
{
    /// <summary>Copies the given options.</summary>
    private Pdf417Options(Pdf417Options original)
    {
        (this.ErrorCorrectionLevel, this.Columns, this.Rows, this.AspectRatio, this.RowHeight, this.Compact) =
            (original.ErrorCorrectionLevel, original.Columns, original.Rows, original.AspectRatio, original.RowHeight, original.Compact);
    }

    /// <summary>The error correction level, 0 to 8, or <see langword="null"/> for the recommended level for the data.</summary>
    public int? ErrorCorrectionLevel { get; init; }

    /// <summary>The data columns, 1 to 30, or <see langword="null"/> to choose from the aspect ratio.</summary>
    public int? Columns { get; init; }

    /// <summary>The rows, 3 to 90, or <see langword="null"/> to choose from the aspect ratio.</summary>
    public int? Rows { get; init; }

    /// <summary>The ratio of the overall width to the overall height aimed for when the shape is free.</summary>
    public double AspectRatio { get; init; } = 3.0;

    /// <summary>The height of a row in modules, or <see langword="null"/> for the default row height.</summary>
    public int? RowHeight { get; init; }

    /// <summary>Gets a value indicating whether the right side indicator is omitted, making a compact symbol.</summary>
    public bool Compact { get; init; }

    /// <summary>The default options.</summary>
    public static Pdf417Options Default { get; } = new();
}
