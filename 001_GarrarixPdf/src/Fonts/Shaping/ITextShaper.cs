namespace Garrarix.Pdf.Fonts.Shaping;

/// <summary>Turns a run of text into positioned glyphs of a font.</summary>
public interface ITextShaper
{
    /// <summary>Shapes <paramref name="text"/> with <paramref name="font"/>.</summary>
    ShapedText Shape(OpenTypeFont font, ReadOnlySpan<char> text, TextShapingOptions options);
}
