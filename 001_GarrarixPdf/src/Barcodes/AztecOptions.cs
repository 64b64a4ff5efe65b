namespace Garrarix.Pdf.Barcodes;

/// <summary>Options for encoding an <see cref="Aztec"/> symbol.</summary>
public sealed record AztecOptions
{
    /// <summary>Share of the symbol given to error correction, in percent.</summary>
    public int ErrorCorrectionPercent { get; init; } = 23;

    /// <summary>Force a compact (true) or full-size (false) symbol; <see langword="null"/> leaves the choice open.</summary>
    public bool? Compact { get; init; }

    /// <summary>Force the number of layers; <see langword="null"/> leaves the choice open.</summary>
    public int? Layers { get; init; }

    /// <summary>Encode the given Extended Channel Interpretation; <see langword="null"/> omits the ECI.</summary>
    public int? Eci { get; init; }

    /// <summary>The default options.</summary>
    public static AztecOptions Default { get; } = new();
}
