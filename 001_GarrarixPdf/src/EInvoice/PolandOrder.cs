using System.Collections.Generic;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// A "zamówienie" (order) within <c>Platnosc</c> (FA(3)) — a non-cash settlement instrument
/// distinct from the settled <see cref="PaymentData"/>. Wikipłatności may be declared exactly one
/// time. The line lists are reserved for the invoice's Part 1 lines and serviced tickets.
/// </summary>
public sealed record PolandOrder(decimal Value, IReadOnlyList<InvoiceLine> Lines)
{
    /// <summary>
    /// A null Lines, whether passed to the constructor or set through init or with, becomes an
    /// empty array.
    /// </summary>
    public IReadOnlyList<InvoiceLine> Lines { get; init => field = value ?? System.Array.Empty<InvoiceLine>(); } = Lines ?? System.Array.Empty<InvoiceLine>();
}
