namespace Garrarix.Pdf.EInvoice;

/// <summary>The date the VAT falls due on (BT-8), valued as its UNTDID 2005 code.</summary>
public enum TaxPointDateCode
{
    /// <summary>The invoice issue date.</summary>
    InvoiceIssueDate = 3,

    /// <summary>The actual delivery date.</summary>
    DeliveryDate = 35,

    /// <summary>The date the invoice is paid.</summary>
    PaidToDate = 432,
}
