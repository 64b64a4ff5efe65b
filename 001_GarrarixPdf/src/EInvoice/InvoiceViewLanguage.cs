namespace Garrarix.Pdf.EInvoice;

/// <summary>The languages of the readable view of an invoice.</summary>
public enum InvoiceViewLanguage
{
    /// <summary>English.</summary>
    English,

    /// <summary>German.</summary>
    German,

    /// <summary>French.</summary>
    French,

    /// <summary>Italian.</summary>
    Italian,

    /// <summary>Arabic, written right to left.</summary>
    Arabic,
}
