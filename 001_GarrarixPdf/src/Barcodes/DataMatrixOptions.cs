namespace Garrarix.Pdf.Barcodes;


/// <summary>
/// The size of a DataMatrix symbol as a number of rows and columns.
/// </summary>
/// <param name="Rows">The number of rows of modules, including the finder pattern.</param>
/// <param name="Columns">The number of columns of modules, including the finder pattern.</param>
public readonly record struct DataMatrixSize(int Rows, int Columns)
{
    /// <summary>
    /// Gets a value indicating whether this size is a DMRE (rectangular) symbol size. In a
    /// DMRE symbol the row and column counts differ and the size is not one of the standard
    /// ECC 200 rectangular sizes.
    /// </summary>
    public bool IsDmre
        => Rows != Columns && !((Rows == 8 && (Columns == 18 || Columns == 32))
            || (Rows == 12 && (Columns == 26 || Columns == 36))
            || (Rows == 16 && (Columns == 36 || Columns == 48)));

    /// <summary>
    /// Returns a display of the format <c>Rows × Columns</c>.
    /// </summary>
    public override string ToString() => $"{Rows} × {Columns}";
}

/// <summary>
/// Configuration for DataMatrix symbols (ECC 200).
/// </summary>
public sealed record DataMatrixOptions
{
    /// <summary>
    /// Gets the default options.
    /// </summary>
    public static DataMatrixOptions Default { get; } = new();

    /// <summary>
    /// Gets the shape of the symbol to produce.
    /// </summary>
    public DataMatrixShape Shape { get; init; }

    /// <summary>
    /// Gets a value indicating whether DMRE rectangular symbol sizes may be used.
    /// </summary>
    public bool AllowDmre { get; init; }

    /// <summary>
    /// Gets the fixed symbol size, or <see langword="null"/> when no size is fixed.
    /// </summary>
    public DataMatrixSize? Size { get; init; }
}
