namespace Garrarix.Pdf.Graphics;

/// <summary>The mark at each end of a dimension line.</summary>
public enum PdfDimensionTerminator
{
    /// <summary>A filled arrowhead.</summary>
    Arrow,

    /// <summary>An open arrowhead.</summary>
    OpenArrow,

    /// <summary>A filled dot.</summary>
    Dot,

    /// <summary>A short oblique stroke, as in architectural drawings.</summary>
    Oblique,
}
