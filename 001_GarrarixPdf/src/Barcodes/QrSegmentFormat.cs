using System;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// How a data segment stream is laid out: the mode-indicator width, the mapping from an indicator value to
/// a mode, the character-count widths, and the terminator width.
/// </summary>
/// <param name="EndsOnEmptyNumeric">Whether an empty numeric segment ends the payload.</param>
internal sealed record QrSegmentFormat(int ModeBits, Func<int, int> Mode, Func<QrMode, int> CountBits, int Terminator, bool EndsOnEmptyNumeric = false)
{
    /// <summary>The model of a QR segment stream.</summary>
    public static QrSegmentFormat Qr(int version) => new(
        ModeBits: 4,
        Mode: indicator => indicator,
        CountBits: mode => QrCode.CountBits(mode, version),
        Terminator: 4);
}
