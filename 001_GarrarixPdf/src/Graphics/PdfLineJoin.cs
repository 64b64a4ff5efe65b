namespace Garrarix.Pdf.Graphics;

/// <summary>Shape at the corners of a stroked path; the value is the one the <c>j</c> operator writes.</summary>
public enum PdfLineJoin
{
    /// <summary>The outer edges are extended until they meet, up to the miter limit.</summary>
    Miter = 0,

    /// <summary>A circular arc is drawn around the corner.</summary>
    Round = 1,

    /// <summary>The corner is cut off by a straight line.</summary>
    Bevel = 2,
}
