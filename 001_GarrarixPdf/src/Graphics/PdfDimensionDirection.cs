namespace Garrarix.Pdf.Graphics;

/// <summary>The direction a dimension measures in.</summary>
public enum PdfDimensionDirection
{
    /// <summary>Along the line between the measured points: the true distance.</summary>
    Aligned,

    /// <summary>Along the x axis: the horizontal distance.</summary>
    Horizontal,

    /// <summary>Along the y axis: the vertical distance.</summary>
    Vertical,
}
