namespace Garrarix.Pdf.Graphics;

/// <summary>
/// How text is painted: the operand of the Tr operator.
/// </summary>
public enum PdfTextRenderingMode
{
    /// <summary>Fill the glyphs.</summary>
    Fill = 0,

    /// <summary>Stroke the glyph outlines.</summary>
    Stroke = 1,

    /// <summary>Fill, then stroke.</summary>
    FillStroke = 2,

    /// <summary>Neither fill nor stroke.</summary>
    Invisible = 3,

    /// <summary>Fill and add to the clipping path.</summary>
    FillClip = 4,

    /// <summary>Stroke and add to the clipping path.</summary>
    StrokeClip = 5,

    /// <summary>Fill, stroke and add to the clipping path.</summary>
    FillStrokeClip = 6,

    /// <summary>Only add to the clipping path.</summary>
    Clip = 7
}
