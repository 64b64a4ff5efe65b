namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// A partial payment (Teilzahlung) on a final invoice: the partial invoice it was
/// invoiced with, with its amounts.
/// </summary>
/// <param name="InvoiceNumber">The number of the partial invoice.</param>
/// <param name="IssueDate">The issue date of the partial invoice.</param>
/// <param name="NetAmount">Its net amount.</param>
/// <param name="VatRate">Its VAT rate in per cent (19, 7, 0, ...).</param>
/// <param name="VatAmount">The VAT shown on it.</param>
public sealed record PartialPayment(string InvoiceNumber, DateOnly IssueDate, decimal NetAmount, decimal VatRate, decimal VatAmount)
{
    /// <summary>The gross amount (net plus VAT).</summary>
    public decimal GrossAmount => NetAmount + VatAmount;
}
