namespace Garrarix.Pdf.EInvoice;

/// <summary>The arithmetic totals of an invoice, rounded to the invoice's decimal places.</summary>
/// <param name="LineNetTotal">Σ line net amounts.</param>
/// <param name="AllowanceTotal">Σ document allowances.</param>
/// <param name="ChargeTotal">Σ document charges.</param>
/// <param name="TaxExclusive">LineNetTotal − AllowanceTotal + ChargeTotal.</param>
/// <param name="VatTotal">Σ tax amounts over the breakdown.</param>
/// <param name="TaxInclusive">TaxExclusive + VatTotal.</param>
/// <param name="Prepaid">The prepaid amount.</param>
/// <param name="Rounding">The rounding adjustment (may be negative). Unlike allowances/charges, it
/// takes part in the payable amount only — it is a final-settlement correction, not a VAT-bearing
/// base adjustment.</param>
/// <param name="Payable">TaxInclusive − Prepaid + Rounding + Σ financial adjustments + Σ third-party charges.</param>
public sealed record InvoiceTotals(
    decimal LineNetTotal,
    decimal AllowanceTotal,
    decimal ChargeTotal,
    decimal TaxExclusive,
    decimal VatTotal,
    decimal TaxInclusive,
    decimal Prepaid,
    decimal Rounding,
    decimal Payable);
