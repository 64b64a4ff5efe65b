namespace Garrarix.Pdf.Graphics;

/// <summary>Shape at the open ends of a stroked path; the value is the one the <c>J</c> operator writes.</summary>
public enum PdfLineCap
{
    /// <summary>The stroke is squared off at the endpoint.</summary>
    Butt = 0,

    /// <summary>A semicircular arc is drawn around the endpoint.</summary>
    Round = 1,

    /// <summary>The stroke continues half a line width past the endpoint, squared off.</summary>
    ProjectingSquare = 2,
}
