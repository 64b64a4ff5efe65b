using System;
using System.Collections.Generic;

namespace Garrarix.Pdf.Fonts.Cff;

/// <summary>
/// CFF Private DICT: the per-font defaults for glyph widths and the local
/// subroutine index shared by all glyphs that select this Private DICT.
/// </summary>
/// <param name="Entries">Parsed operator/operand entries.</param>
/// <param name="Raw">Raw DICT bytes.</param>
/// <param name="Subrs">Local subroutines, or <c>null</c> if none.</param>
/// <param name="DefaultWidthX">Default advance width (Type 2 glyphs omitting width).</param>
/// <param name="NominalWidthX">Base added to an encoded advance width to get the real width.</param>
internal sealed record PrivateDict(
    List<CffDictEntry> Entries,
    ReadOnlyMemory<byte> Raw,
    CffIndex? Subrs,
    double DefaultWidthX,
    double NominalWidthX);
