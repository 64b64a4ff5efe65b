namespace Garrarix.Pdf.Graphics;

/// <summary>Where a <see cref="PdfPen"/>'s stroke lies against the outline it follows.</summary>
public enum PdfPenAlignment
{
    /// <summary>The stroke is centred on the outline, as PDF strokes are.</summary>
    Center,

    /// <summary>The stroke lies wholly inside the outline.</summary>
    Inside,

    /// <summary>The stroke lies wholly outside the outline.</summary>
    Outside,
}
