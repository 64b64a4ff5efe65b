using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Barcodes;

/// <summary>A QR code found on a page and read.</summary>
/// <param name="PageNumber">The page it is on, from 1.</param>
/// <param name="Text">The text it carries.</param>
/// <param name="Version">Its version, 1 to 40.</param>
/// <param name="ErrorCorrection">Its error correction level.</param>
/// <param name="Bounds">Where it lies on the page, in points.</param>
/// <param name="Source">Whether it was drawn as an image or as vector paths.</param>
public sealed record FoundQrCode(int PageNumber, string Text, int Version, QrErrorCorrection ErrorCorrection, PdfRectangle Bounds, QrCodeSource Source);
