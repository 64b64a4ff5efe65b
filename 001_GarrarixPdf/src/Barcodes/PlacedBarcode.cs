using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Barcodes;

/// <summary>A barcode where it landed on a page.</summary>
/// <param name="Page">The page number, from 1.</param>
/// <param name="Spec">The symbol as drawn.</param>
/// <param name="Bounds">The symbol without its quiet zone, in top-left-origin page space.</param>
/// <param name="QuietZone">The symbol with its quiet zone, likewise.</param>
/// <param name="Text">The human-readable text under it, if any.</param>
/// <param name="Bearers">Its bearer bars, if any.</param>
/// <param name="Upright">Whether it was drawn without scaling, rotation or shear.</param>
/// <param name="Transform">The transform in force when it was drawn.</param>
/// <param name="Logical">The symbol's rectangle before the transform, in the canvas's own space.</param>
internal sealed record PlacedBarcode(int Page, PlacedBarcodeSpec Spec, LayoutBox Bounds, LayoutBox QuietZone,
    LayoutBox? Text, LayoutBox? Bearers, bool Upright, PdfMatrix Transform, PdfRectangle Logical);
