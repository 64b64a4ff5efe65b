namespace Garrarix.Pdf.Graphics;

/// <summary>Text rendering mode; the value is the one the <c>Tr</c> operator writes.</summary>
public enum PdfTextRenderingMode
{
    /// <summary>Fill text.</summary>
    Fill = 0,

    /// <summary>Stroke text.</summary>
    Stroke = 1,

    /// <summary>Fill, then stroke text.</summary>
    FillStroke = 2,

    /// <summary>Neither fill nor stroke: invisible text.</summary>
    Invisible = 3,

    /// <summary>Fill text and add it to the clipping path.</summary>
    FillClip = 4,

    /// <summary>Stroke text and add it to the clipping path.</summary>
    StrokeClip = 5,

    /// <summary>Fill, stroke and add text to the clipping path.</summary>
    FillStrokeClip = 6,

    /// <summary>Add text to the clipping path only.</summary>
    Clip = 7,

    /// <summary>The same as <see cref="StrokeClip"/>.</summary>
    ClipStroke = StrokeClip,

    /// <summary>The same as <see cref="FillStrokeClip"/>.</summary>
    ClipFillStroke = FillStrokeClip,

    /// <summary>The same as <see cref="Clip"/>: invisible text that clips.</summary>
    InvisibleClip = Clip,
}
