/*
 * Holds one glyph's raw bytes with its advance, side bearing and bounds.
 */
namespace Garrarix.Pdf.Fonts.TrueType;

/// <summary>
/// Record equality compares Data by array reference, not by byte contents.
/// </summary>
internal readonly record struct GlyphGeometry(byte[] Data, int Advance, int LeftSideBearing, FontBoundingBox Bounds);
