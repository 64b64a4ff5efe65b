namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// One thing a converted message loses, with the values involved, so a caller decides what losing it
/// means without parsing texts.
/// </summary>
internal sealed record InvoiceStatusLoss(
    InvoiceStatusLossKind Kind,
    string? First = null,
    string? Second = null,
    InvoiceStatusField Field = InvoiceStatusField.Amounts);
