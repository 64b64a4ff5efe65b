namespace Garrarix.Pdf.Barcodes;

/// <summary>The edition of the Swiss Implementation Guidelines for the QR-bill a bill follows.</summary>
public enum QrBillGuidelines
{
    /// <summary>Version 2.4 of the Swiss Implementation Guidelines for the QR-bill.</summary>
    Version24,
}
