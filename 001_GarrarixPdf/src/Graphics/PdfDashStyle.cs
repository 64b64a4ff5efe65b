namespace Garrarix.Pdf.Graphics;

/// <summary>A named dash pattern for a <see cref="PdfPen"/>, scaled with the pen's width.</summary>
public enum PdfDashStyle
{
    /// <summary>A continuous line.</summary>
    Solid,

    /// <summary>Dashes.</summary>
    Dashed,

    /// <summary>Dots.</summary>
    Dotted,

    /// <summary>Dash, dot.</summary>
    DashDot,

    /// <summary>Dash, dot, dot.</summary>
    DashDotDot,
}
