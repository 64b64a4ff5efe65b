using System.Collections.Generic;

using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Letters;

/// <summary>
///     One address block, built from an address and the rectangle it has to fit.
/// </summary>
/// <param name="Part">The address, as the sender gave it.</param>
/// <param name="Zone">The rectangle it has to fit, in points from the top of the page.</param>
/// <param name="Top">The top of the block, in points.</param>
/// <param name="Lines">As many consecutive lines as the flow fitted, the rest kept back.</param>
/// <param name="FontSize">The size the flow settled on.</param>
/// <param name="LineHeight">The line height, as a multiple of the size.</param>
/// <param name="Underline">Whether the address carries the underline envelopes of this kind call for.</param>
/// <param name="Font">The standard font the lines were laid out in, if any.</param>
public sealed record AddressBlock(
    AddressPart Part,
    LetterZone Zone,
    double Top,
    IReadOnlyList<string> Lines,
    double FontSize,
    double LineHeight,
    bool Underline,
    PdfStandardFont? Font = null)
{
    /// <summary>The family the lines were laid out in, where that could be found standing.</summary>
    public string? FontFamily { get; init; }

    /// <summary>
    ///     The block's height in points – the lines, at their size and line height.
    /// </summary>
    public double Height => Lines.Count * FontSize * LineHeight;
}
