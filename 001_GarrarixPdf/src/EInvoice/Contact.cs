namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Counterparty contact details on an invoice.
/// All fields are optional independently.
/// </summary>
public sealed record Contact(string? Name = null, string? Phone = null, string? Email = null);
