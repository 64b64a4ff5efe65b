namespace Garrarix.Pdf.Barcodes;

/// <summary>Where on a page a QR code was found.</summary>
public enum QrCodeSource
{
    /// <summary>In an image.</summary>
    Image,

    /// <summary>In vector paths.</summary>
    Paths,
}
