namespace Garrarix.Pdf.EInvoice;

/// <summary>A structured object identifier (<c>cbc:UUID</c>, <c>cbc:ID</c>).</summary>
public sealed record ObjectIdentifier(string Value, string? Scheme = null);
