using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using System.Buffers.Text;

namespace Garrarix.Pdf.Forms;

/// <summary>The font for a field's appearance: an embedded font, or a standard font.</summary>
internal interface IFieldFont
{
    /// <summary>The DA resource name.</summary>
    string Name { get; }
    /// <summary>The resource object — the Font.</summary>
    PdfObject FontObject { get; }
    /// <summary>
    /// A font that keeps the default run members measures and writes the same way in both
    /// directions: MeasureRun and WriteRun ignore rightToLeft and call Measure and WriteText.
    /// </summary>
    double Ascent { get; }
    double Descent { get; }
    /// <summary>The code point of the first character the font cannot show, or <see langword="null"/> when all the text is shown.</summary>
    int? FirstMissing(ReadOnlySpan<char> text);
    /// <summary>The advance of the text at that size.</summary>
    double Measure(ReadOnlySpan<char> text, double size);
    /// <summary>Writes the text (an empty literal for the empty text).</summary>
    void WriteText(ContentWriter content, ReadOnlySpan<char> text);

    #region complex scripts on the form text
    /// <summary>Whether the text is shaped by OpenType glyph substitution (Arabic forms and ligatures, Indic conjuncts) and the other complex-script machinery. Latin text — including Arabic digits and punctuation — never is.</summary>
    bool ShapesText => false;

    /// <summary>The advance of the text laid out with its directionality: a left-to-right form shows it as typed, a right-to-left one shows it in display order, reshaped into connected forms. A shaping font overrides this and shapes the run's logical text as a whole, its embedded copy included. A font with nothing to shape — a standard font — shows the same text no matter the direction a renderer then draws it.</summary>
    double MeasureRun(ReadOnlySpan<char> text, double size, bool rightToLeft) => Measure(text, size);
    /// <summary>Writes the text laid out with its directionality — see <see cref="MeasureRun" />.</summary>
    void WriteRun(ContentWriter content, ReadOnlySpan<char> text, bool rightToLeft) => WriteText(content, text);
    #endregion
}
