namespace Garrarix.Pdf.EInvoice;

/// <summary>The fields of an invoice checked against the visible text of its PDF.</summary>
public enum VisibleField
{
    /// <summary>The invoice number (BT-1).</summary>
    InvoiceNumber,

    /// <summary>The issue date (BT-2).</summary>
    IssueDate,

    /// <summary>The due date (BT-9).</summary>
    DueDate,

    /// <summary>The seller's name (BT-27).</summary>
    Seller,

    /// <summary>The buyer's name (BT-44).</summary>
    Buyer,

    /// <summary>The total without VAT (BT-109).</summary>
    NetTotal,

    /// <summary>The VAT total (BT-110).</summary>
    VatTotal,

    /// <summary>The total with VAT (BT-112).</summary>
    GrossTotal,

    /// <summary>The payment account (BT-84).</summary>
    Iban,
}
