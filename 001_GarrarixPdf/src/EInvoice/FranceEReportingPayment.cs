namespace Garrarix.Pdf.EInvoice;

/// <summary>The payments of one invoice carried by an e-reporting message of flux 10 (flux 10.4, technical guide
/// v2.3).</summary>
/// <param name="InvoiceNumber">The number of the invoice whose payments are reported.</param>
/// <param name="InvoiceIssueDate">The issue date of the invoice.</param>
/// <param name="PaymentDate">The date of the payment.</param>
/// <param name="Amounts">The amounts of the payments per rate applied to the invoice, at least one.</param>
public sealed record FranceEReportingPayment(
    string InvoiceNumber,
    DateOnly InvoiceIssueDate,
    DateOnly PaymentDate,
    IReadOnlyList<FranceEReportingPaymentAmount> Amounts);

/// <summary>The amount of a received payment per rate of French VAT (G6.27) carried by one invoice of an e-reporting
/// payment element.</summary>
/// <param name="Rate">The rate of French VAT applied to the invoice, one of <see cref="FranceEReporting.Rates"/>.</param>
/// <param name="Amount">The amount in euros of the payment related to the rate on the line, with VAT.</param>
public sealed record FranceEReportingPaymentAmount(decimal Rate, decimal Amount);
