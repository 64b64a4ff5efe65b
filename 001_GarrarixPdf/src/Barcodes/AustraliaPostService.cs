namespace Garrarix.Pdf.Barcodes;

/// <summary>The kinds of Australia Post 4-state barcodes.</summary>
public enum AustraliaPostService
{
    /// <summary>Standard customer barcode (FCC 11, or 59 and 62 with customer information).</summary>
    Customer,

    /// <summary>Reply paid barcode (FCC 45).</summary>
    ReplyPaid,

    /// <summary>Routing barcode (FCC 87).</summary>
    Routing,

    /// <summary>Redirection barcode (FCC 92).</summary>
    Redirection,
}
