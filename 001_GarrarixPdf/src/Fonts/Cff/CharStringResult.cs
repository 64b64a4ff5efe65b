namespace Garrarix.Pdf.Fonts.Cff;

/// <summary>
/// Outcome of interpreting a Type 2 charstring: the regenerated
/// charstring and its glyph bounds.
/// </summary>
/// <param name="CharString">The rewritten charstring bytes.</param>
/// <param name="Bounds">Bounds of the traced outline.</param>
internal readonly record struct CharStringResult(byte[] CharString, FontBoundingBox Bounds);
