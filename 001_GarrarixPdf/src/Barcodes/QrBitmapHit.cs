namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// Result of running <see cref="QrDecoder.TryDecodeFromBitmap"/> against a bitmap:
/// the decoded QR payload plus its corners in the bitmap's pixel space.
/// </summary>
/// <param name="Code">The decoded QR.</param>
/// <param name="Corners">
/// Bitmap-pixel coordinates of the corners.
/// </param>
internal sealed record QrBitmapHit(QrDecoded Code, (double X, double Y)[] Corners);
