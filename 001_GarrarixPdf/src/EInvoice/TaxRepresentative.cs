namespace Garrarix.Pdf.EInvoice;

/// <summary>The seller's fiscal representative (<c>cac:TaxRepresentativeParty</c>, BG-11).</summary>
public sealed record TaxRepresentative(string? Name, string? VatId, PostalAddress? Address);
