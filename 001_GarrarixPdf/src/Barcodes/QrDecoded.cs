namespace Garrarix.Pdf.Barcodes;

/// <summary>The text read from a QR symbol, with the symbol's version and error-correction level.</summary>
internal sealed record QrDecoded(string Text, int Version, QrErrorCorrection ErrorCorrection);
