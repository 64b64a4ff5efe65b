namespace Garrarix.Pdf.Barcodes;

/// <summary>Options for a DotCode symbol.</summary>
public sealed record DotCodeOptions
{
    /// <summary>
    /// The shared instance, with the options at their defaults. Changes must use a with-expression
    /// (e.g. <c>DotCodeOptions.Default with { Columns = 23 }</c>), giving independent values.
    /// </summary>
    public static DotCodeOptions Default { get; } = new();

    /// <summary>The number of columns of dots. Null lets the encoder choose.</summary>
    public int? Columns { get; init; }

    /// <summary>The number of rows of dots. Null lets the encoder choose.</summary>
    public int? Rows { get; init; }

    /// <summary>The mask to use. Null lets the encoder choose.</summary>
    public int? Mask { get; init; }

    /// <summary>The dot diameter as a fraction of the dot pitch.</summary>
    public double? DotSize { get; init; }
}
