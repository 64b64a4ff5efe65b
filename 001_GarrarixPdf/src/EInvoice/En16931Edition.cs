namespace Garrarix.Pdf.EInvoice;

/// <summary>The edition of EN 16931-1 an invoice follows.</summary>
public enum En16931Edition
{
    /// <summary>The 2017 edition, with its amendments.</summary>
    V2017,

    /// <summary>The 2026 edition, which adds the VAT accounting exchange rate, several references and payment terms, and more.</summary>
    V2026,
}
