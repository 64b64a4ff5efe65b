namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// One piece of a retail code's printed digits: its text, where it is centred, and
/// whether it stands outside the bars.
/// </summary>
/// <param name="Text">The characters printed.</param>
/// <param name="Centre">The position the text is centred at.</param>
/// <param name="Outside">True for a digit printed outside the bars, such as a UPC number system or check digit.</param>
internal readonly record struct RetailText(string Text, double Centre, bool Outside);
