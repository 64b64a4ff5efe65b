namespace Garrarix.Pdf.Barcodes;

/// <summary>A ready-made QR text format, such as a payment code, with the symbol settings its standard asks for.</summary>
public interface IQrPayload
{
    /// <summary>The text the QR code carries.</summary>
    string ToPayload();

    /// <summary>The error correction level the standard asks for.</summary>
    QrErrorCorrection ErrorCorrection { get; }

    /// <summary>The largest QR version the standard allows.</summary>
    int MaxVersion { get; }
}
