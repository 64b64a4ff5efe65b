/*
 * Holds one invoice line's name, quantity, unit code, gross unit price and VAT category, and
 * derives its rounded amount.
 */
namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Its amount rounds midpoints away from zero, so 3 × 0.835 = 2.505 becomes 2.51.
/// </summary>
public sealed record GrossPriceItem(
    string Name,
    decimal Quantity,
    string UnitCode,
    decimal GrossUnitPrice,
    VatCategory Vat)
{
    /// <summary>Gross line amount, rounded to 2 decimals.</summary>
    public decimal GrossAmount => decimal.Round(Quantity * GrossUnitPrice, 2, MidpointRounding.AwayFromZero);
}
