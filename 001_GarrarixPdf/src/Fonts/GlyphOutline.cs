using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Garrarix.Pdf.Fonts;

/// <summary>
/// The vector outline of one glyph — its contours as lists of points — plus whether
/// the read finished and how much work it took.
/// </summary>
internal readonly record struct GlyphOutline(
    List<List<(double X, double Y)>> Contours, bool IsRead, long Work);
