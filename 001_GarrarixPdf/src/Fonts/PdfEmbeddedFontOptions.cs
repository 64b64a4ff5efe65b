using Garrarix.Pdf.Fonts.Shaping;

namespace Garrarix.Pdf.Fonts;

/// <summary>
/// Options covering the size-vs-fidelity trade-offs when embedding a font
/// into a PDF document.
/// </summary>
public sealed record PdfEmbeddedFontOptions
{
    /// <summary>
    /// A shared default instance with subsetting enabled and every other
    /// option at its default. Derive variations with a <c>with</c>-expression.
    /// </summary>
    public static PdfEmbeddedFontOptions Default { get; } = new PdfEmbeddedFontOptions();

    /// <summary>
    /// Initializes a new instance of the <see cref="PdfEmbeddedFontOptions"/> class with
    /// <see cref="Subset"/> already switched on, matching the workflow most
    /// callers want when embedding a font in a PDF body.
    /// </summary>
    public PdfEmbeddedFontOptions()
    {
        // Set here rather than left at the bool default so every new instance starts with
        // subsetting on. An object initializer runs after this constructor, so it can still turn
        // it off. A with-expression copies its source without running this constructor, so a
        // derived instance keeps the source's Subset value.
        Subset = true;
    }

    /// <summary>
    /// Gets a value indicating whether the embedder should subset the font before writing it.
    /// Defaults to <see langword="true" />.
    /// </summary>
    public bool Subset { get; init; }

    /// <summary>
    /// Gets an optional text-shaping engine to attach to the embedded font.
    /// </summary>
    public ITextShaper? Shaper { get; init; }

    /// <summary>
    /// Gets optional per-pass shaping options used together with <see cref="Shaper"/>.
    /// </summary>
    public TextShapingOptions? Shaping { get; init; }

    /// <summary>
    /// Gets a value indicating whether hinting bytecode stays in the embedded program.
    /// </summary>
    public bool KeepHinting { get; init; }

    /// <summary>
    /// Gets a value indicating whether to bypass the font's fsType embedding restriction.
    /// </summary>
    public bool IgnoreEmbeddingRestrictions { get; init; }

    /// <summary>
    /// Gets a value indicating whether callers plan to write the embedded font vertically.
    /// </summary>
    public bool Vertical { get; init; }
}
