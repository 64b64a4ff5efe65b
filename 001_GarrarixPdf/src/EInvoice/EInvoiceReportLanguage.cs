namespace Garrarix.Pdf.EInvoice;

/// <summary>The languages of the validation and conversion reports.</summary>
public enum EInvoiceReportLanguage
{
    /// <summary>English.</summary>
    English,

    /// <summary>German.</summary>
    German,

    /// <summary>French.</summary>
    French,
}
