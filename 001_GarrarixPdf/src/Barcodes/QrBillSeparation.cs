namespace Garrarix.Pdf.Barcodes;

/// <summary>How the receipt and the payment part of a Swiss QR-bill are separated.</summary>
public enum QrBillSeparation
{
    /// <summary>No separation lines.</summary>
    None,

    /// <summary>Separation lines with a scissors symbol.</summary>
    WorkLine,

    /// <summary>Separation lines with the note to separate before paying in.</summary>
    Note,
}
