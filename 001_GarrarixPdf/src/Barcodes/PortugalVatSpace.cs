namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// One fiscal space's VAT amounts for the invoice QR code. Exactly what was supplied,
/// nothing totalled or reconciled.
/// </summary>
/// <param name="FiscalSpace">The fiscal space code.</param>
public sealed record PortugalVatSpace(string FiscalSpace)
{
    /// <summary>The exempt base; <c>null</c> when absent.</summary>
    public decimal? ExemptBase { get; init; }

    /// <summary>The reduced-rate base.</summary>
    public decimal? ReducedBase { get; init; }

    /// <summary>The reduced-rate VAT.</summary>
    public decimal? ReducedVat { get; init; }

    /// <summary>The intermediate-rate base.</summary>
    public decimal? IntermediateBase { get; init; }

    /// <summary>The intermediate-rate VAT.</summary>
    public decimal? IntermediateVat { get; init; }

    /// <summary>The standard-rate base.</summary>
    public decimal? StandardBase { get; init; }

    /// <summary>The standard-rate VAT.</summary>
    public decimal? StandardVat { get; init; }

    /// <summary>
    /// Fixed order of seven, with nulls kept in place so each position always identifies the same
    /// amount.
    /// </summary>
    internal decimal?[] Amounts => [ExemptBase, ReducedBase, ReducedVat, IntermediateBase, IntermediateVat, StandardBase, StandardVat];
}
