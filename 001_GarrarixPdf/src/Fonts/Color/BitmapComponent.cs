namespace Garrarix.Pdf.Fonts.Color;

/// <summary>
/// A part of a colour glyph made of another glyph's own drawing, with the
/// pen moved first.
/// </summary>
/// <param name="Glyph">The component's glyph.</param>
/// <param name="X">How far right.</param>
/// <param name="Y">How far up, both in font units.</param>
internal readonly record struct BitmapComponent(int Glyph, int X, int Y);
