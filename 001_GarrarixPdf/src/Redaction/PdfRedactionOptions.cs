namespace Garrarix.Pdf.Redaction;

using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;

/// <summary>
/// Options for a redaction.
/// </summary>
public sealed record PdfRedactionOptions
{
    /// <summary>
    /// Gets the default options: a black fill, 10 pt overlay text, and
    /// images, paths, annotations and metadata all handled, with verification.
    /// </summary>
    public static PdfRedactionOptions Default { get; } = new PdfRedactionOptions();

    /// <summary>
    /// Gets the colour the redaction areas are filled with.
    /// </summary>
    /// <value>
    /// A black <see cref="DeviceGray"/> by default, or <see langword="null"/>
    /// to fill nothing.
    /// </value>
    /// <group>Content</group>
    public PdfColor? Fill { get; init; } = DeviceGray.Black;

    /// <summary>
    /// Gets the text drawn over each redaction area ‚ÄĒ a label such as
    /// <c>REDACTED</c>.
    /// </summary>
    /// <value>
    /// The overlay text, or <see langword="null"/> (the default) for none.
    /// </value>
    /// <group>Content</group>
    public string? OverlayText { get; init; }

    /// <summary>
    /// Gets the point size of the overlay text.
    /// </summary>
    /// <group>Content</group>
    public double OverlayFontSize { get; init; } = 10;

    /// <summary>
    /// Gets the font used to draw the overlay text.
    /// </summary>
    /// <value>
    /// The font used to draw the overlay text, or <see langword="null"/> for
    /// the default.
    /// </value>
    /// <group>Content</group>
    public OpenTypeFont? OverlayFont { get; init; }

    /// <summary>
    /// Gets a value indicating whether images intersecting a redaction area are
    /// redacted.
    /// </summary>
    /// <group>Content</group>
    public bool RedactImages { get; init; } = true;

    /// <summary>
    /// Gets a value indicating whether vector paths intersecting a redaction
    /// area are redacted.
    /// </summary>
    /// <group>Content</group>
    public bool RedactPaths { get; init; } = true;

    /// <summary>
    /// Gets a value indicating whether the annotations intersecting a
    /// redaction area are removed.
    /// </summary>
    /// <group>Content</group>
    public bool RemoveAnnotations { get; init; } = true;

    /// <summary>
    /// Gets a value indicating whether metadata is scrubbed from the document.
    /// </summary>
    /// <group>Scrub</group>
    public bool ScrubMetadata { get; init; } = true;

    /// <summary>
    /// Gets a value indicating whether the result is verified before it is
    /// returned.
    /// </summary>
    /// <group>Verification</group>
    public bool Verify { get; init; } = true;
}
