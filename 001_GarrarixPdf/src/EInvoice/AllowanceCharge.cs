namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// A document-level allowance (discount) or charge (surcharge), carrying its own VAT treatment and
/// entering that category's tax base just as a line does.
/// </summary>
/// <param name="IsCharge"><c>true</c> for a charge, <c>false</c> for an allowance.</param>
/// <param name="Amount">The amount; always non-negative.</param>
/// <param name="Vat">The VAT treatment.</param>
public sealed record AllowanceCharge(bool IsCharge, decimal Amount, VatCategory Vat)
{
    /// <summary>Gets the base amount the percentage was computed against, where given.</summary>
    public decimal? BaseAmount { get; init; }

    /// <summary>Gets the percentage, where given.</summary>
    public decimal? Percentage { get; init; }

    /// <summary>Gets the textual reason.</summary>
    public string? Reason { get; init; }

    /// <summary>Gets the coded reason.</summary>
    public string? ReasonCode { get; init; }

    /// <summary>Creates an allowance.</summary>
    /// <param name="amount">The amount.</param>
    /// <param name="vat">The VAT treatment.</param>
    /// <param name="reason">The textual reason.</param>
    public static AllowanceCharge Allowance(decimal amount, VatCategory vat, string reason) => new(false, amount, vat) { Reason = reason };

    /// <summary>Creates a charge.</summary>
    /// <param name="amount">The amount.</param>
    /// <param name="vat">The VAT treatment.</param>
    /// <param name="reason">The textual reason.</param>
    public static AllowanceCharge Charge(decimal amount, VatCategory vat, string reason) => new(true, amount, vat) { Reason = reason };
}
