namespace Garrarix.Pdf.EInvoice;

/// <summary>A VAT subtotal: one category/rate group over the counted lines and document allowances/charges.</summary>
/// <param name="Category">The VAT category.</param>
/// <param name="Rate">The rate; <c>null</c> for categories without a percentage (exempt, reverse charge, …).</param>
/// <param name="TaxableAmount">The net base of the group.</param>
/// <param name="TaxAmount">The VAT on the group, half-away-from-zero rounded.</param>
/// <param name="ExemptionReason">The representative textual reason when grouped by exemption reason; otherwise from the first contributor.</param>
/// <param name="ExemptionReasonCode">The representative coded reason when grouped by exemption reason; otherwise from the first contributor.</param>
public sealed record VatBreakdown(
    VatCategoryCode Category,
    decimal? Rate,
    decimal TaxableAmount,
    decimal TaxAmount,
    string? ExemptionReason = null,
    string? ExemptionReasonCode = null);
