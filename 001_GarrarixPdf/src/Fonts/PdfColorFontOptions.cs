using Garrarix.Pdf.Fonts.Shaping;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Fonts;

/// <summary>
/// How coloured glyphs from a colour font are painted.
/// </summary>
public sealed record PdfColorFontOptions
{
    /// <summary>
    /// Backing fields let each init accessor validate its value before storing it.
    /// </summary>
    private int palette;
    private int preferredPixelsPerEm;
    private ITextShaper? shaper;
    private TextShapingOptions? shaping;
    private bool ignoreEmbeddingRestrictions;
    private ISvgGlyphRenderer? svgGlyphs;
    private PdfColor? textColor;

    /// <summary>
    /// The CPAL palette the layers are taken from.
    /// </summary>
    public int Palette
    {
        get => palette;
        init
        {
            // Zero is accepted; no upper bound is checked here.
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(Palette), value, "The palette index must not be negative.");
            }

            palette = value;
        }
    }

    /// <summary>
    /// The bitmap strike wanted, in pixels per em.
    /// </summary>
    public int PreferredPixelsPerEm
    {
        get => preferredPixelsPerEm;
        init
        {
            // Zero is accepted here as well.
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(PreferredPixelsPerEm), value, "The strike size must not be negative.");
            }

            preferredPixelsPerEm = value;
        }
    }

    /// <summary>
    /// The shaper used when a run is laid out.
    /// </summary>
    public ITextShaper? Shaper
    {
        get => shaper;
        init => shaper = value;
    }

    /// <summary>
    /// The options a run is shaped with.
    /// </summary>
    public TextShapingOptions? Shaping
    {
        get => shaping;
        init => shaping = value;
    }

    /// <summary>
    /// Whether a font's embedding restrictions are ignored.
    /// </summary>
    public bool IgnoreEmbeddingRestrictions
    {
        get => ignoreEmbeddingRestrictions;
        init => ignoreEmbeddingRestrictions = value;
    }

    /// <summary>
    /// The renderer used for SVG colour glyphs.
    /// </summary>
    public ISvgGlyphRenderer? SvgGlyphs
    {
        get => svgGlyphs;
        init => svgGlyphs = value;
    }

    /// <summary>
    /// The ink of the text.
    /// </summary>
    /// <remarks>
    /// The value must be a DeviceGray or DeviceRgb colour without a pattern.
    /// </remarks>
    public PdfColor? TextColor
    {
        get => textColor;
        init
        {
            // Null skips the checks and clears the colour.
            if (value is { } color)
            {
                // Reference comparison means only the shared DeviceGray and DeviceRgb instances
                // pass; any other colour-space instance is rejected.
                if (color.Pattern is not null
                    || (!ReferenceEquals(color.ColorSpace, DeviceColorSpace.Gray)
                        && !ReferenceEquals(color.ColorSpace, DeviceColorSpace.Rgb)))
                {
                    throw new ArgumentException("The text colour must be a DeviceGray or DeviceRgb colour.", nameof(TextColor));
                }
            }

            textColor = value;
        }
    }

    /// <summary>
    /// <see cref="TextColor"/> with a DeviceGray colour converted to DeviceRGB; any other value
    /// passes through.
    /// </summary>
    internal PdfColor? TextColorRgb => textColor is { ColorSpace: var space }
            && ReferenceEquals(space, DeviceColorSpace.Gray)
        ? DeviceRgb.Of(textColor.Value[0], textColor.Value[0], textColor.Value[0])
        : textColor;

    /// <summary>
    /// The default options.
    /// </summary>
    public static PdfColorFontOptions Default { get; } = new();
}
