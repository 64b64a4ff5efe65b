using System.Collections.Generic;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// A parsed Facturae document: one or more bundled invoices.
/// </summary>
public sealed record FacturaeDocument(
    string Version,
    IReadOnlyList<FacturaeInvoice> Invoices,
    IReadOnlyList<FacturaeCentre> BuyerCentres,
    bool IsSigned)
{
    /// <summary>The first invoice (single-invoice documents are the norm).</summary>
    public Invoice Invoice => Invoices[0].Invoice;
}

/// <summary>
/// One invoice within a Facturae bundle, with the Facturae-specific fields
/// that the rest of the model does not carry.
/// </summary>
public sealed record FacturaeInvoice(
    Invoice Invoice,
    IReadOnlyList<FacturaeTax> WithheldTaxes,
    decimal ExecutableAmount)
{
    /// <summary>Date of the exchange rate applied to a foreign-currency invoice.</summary>
    public DateOnly? ExchangeRateDate { get; init; }
}
