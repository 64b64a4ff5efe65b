namespace Garrarix.Pdf.EInvoice;

/// <summary>The seller on a credit note line (<c>cac:SellerSupplierParty</c>, BT-X-171).</summary>
public sealed record InvoiceLineSeller
{
    /// <summary>Seller's name (<c>cbc:RegistrationName</c>).</summary>
    public string? Name { get; init; }

    /// <summary>Other seller identifiers (<c>cac:PartyIdentification</c>).</summary>
    public PartyIdentifier? Identifier { get; init; }

    /// <summary>The GLN of the seller (<c>cac:PartyLegalEntity</c>).</summary>
    public PartyIdentifier? LegalRegistrationId { get; init; }

    /// <summary>The BT-31 VAT identifier of the seller, as it appears in the document.</summary>
    public string? VatId { get; init; }

    /// <summary>Seller's address.</summary>
    public PostalAddress? Address { get; init; }
}
