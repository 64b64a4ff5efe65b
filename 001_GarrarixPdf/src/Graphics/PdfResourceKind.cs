namespace Garrarix.Pdf.Graphics;

/// <summary>The resource dictionary category a <see cref="PdfResource"/> is listed under.</summary>
public enum PdfResourceKind
{
    /// <summary>Graphics state parameter dictionaries (<c>/ExtGState</c>).</summary>
    ExtGState,

    /// <summary>Colour spaces (<c>/ColorSpace</c>).</summary>
    ColorSpace,

    /// <summary>Patterns (<c>/Pattern</c>).</summary>
    Pattern,

    /// <summary>Shadings (<c>/Shading</c>).</summary>
    Shading,

    /// <summary>External objects (<c>/XObject</c>).</summary>
    XObject,

    /// <summary>Fonts (<c>/Font</c>).</summary>
    Font,

    /// <summary>Property lists for marked content (<c>/Properties</c>).</summary>
    Properties,
}
