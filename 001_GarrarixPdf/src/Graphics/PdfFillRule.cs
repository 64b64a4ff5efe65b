namespace Garrarix.Pdf.Graphics;

/// <summary>Rule that decides which parts of a path are inside it when the path is filled or clipped.</summary>
public enum PdfFillRule
{
    /// <summary>Nonzero winding number rule (<c>f</c>, <c>W</c>).</summary>
    NonZero,

    /// <summary>Even-odd rule (<c>f*</c>, <c>W*</c>).</summary>
    EvenOdd,
}
