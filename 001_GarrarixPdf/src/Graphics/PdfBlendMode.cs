namespace Garrarix.Pdf.Graphics;

/// <summary>Blend mode of the transparency model; each member is written under its own name in <c>/BM</c>.</summary>
public enum PdfBlendMode
{
    /// <summary>The source colour replaces the backdrop.</summary>
    Normal,

    /// <summary>Multiplies backdrop and source.</summary>
    Multiply,

    /// <summary>Multiplies the complements of backdrop and source.</summary>
    Screen,

    /// <summary>Multiply or screen, depending on the backdrop.</summary>
    Overlay,

    /// <summary>The darker of backdrop and source.</summary>
    Darken,

    /// <summary>The lighter of backdrop and source.</summary>
    Lighten,

    /// <summary>Brightens the backdrop to reflect the source.</summary>
    ColorDodge,

    /// <summary>Darkens the backdrop to reflect the source.</summary>
    ColorBurn,

    /// <summary>Multiply or screen, depending on the source.</summary>
    HardLight,

    /// <summary>Darkens or lightens, depending on the source.</summary>
    SoftLight,

    /// <summary>The difference of backdrop and source.</summary>
    Difference,

    /// <summary>Like difference, with lower contrast.</summary>
    Exclusion,

    /// <summary>The hue of the source with the saturation and luminosity of the backdrop.</summary>
    Hue,

    /// <summary>The saturation of the source with the hue and luminosity of the backdrop.</summary>
    Saturation,

    /// <summary>The hue and saturation of the source with the luminosity of the backdrop.</summary>
    Color,

    /// <summary>The luminosity of the source with the hue and saturation of the backdrop.</summary>
    Luminosity,
}
