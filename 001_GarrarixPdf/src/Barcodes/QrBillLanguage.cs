namespace Garrarix.Pdf.Barcodes;

/// <summary>The language of the fixed labels of a Swiss QR-bill.</summary>
public enum QrBillLanguage
{
    /// <summary>German.</summary>
    German,

    /// <summary>French.</summary>
    French,

    /// <summary>Italian.</summary>
    Italian,

    /// <summary>Romansh.</summary>
    Romansh,

    /// <summary>English.</summary>
    English,
}
