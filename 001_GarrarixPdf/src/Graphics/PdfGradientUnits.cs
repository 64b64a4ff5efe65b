namespace Garrarix.Pdf.Graphics;

/// <summary>The space a gradient's geometry is given in.</summary>
public enum PdfGradientUnits
{
    /// <summary>The user space of the canvas the gradient is painted on.</summary>
    UserSpace,

    /// <summary>The unit square stretched over the bounding box of the painted shape.</summary>
    BoundingBox,
}
