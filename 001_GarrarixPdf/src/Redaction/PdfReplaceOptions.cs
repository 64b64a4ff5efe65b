using Garrarix.Pdf.Fonts;

namespace Garrarix.Pdf.Redaction;

/// <summary>Options controlling in-place or replace-with-overlay behaviour.</summary>
public sealed record PdfReplaceOptions
{
    /// <summary>Uses the original line geometry by default, with a complete overlay fallback behind the namespaced explicit mode.</summary>
    public static PdfReplaceOptions Default { get; } = new();

    /// <summary>Prefers the strategy ordinarily safest for the document.</summary>
    public PdfReplaceStrategy Strategy { get; init; } = PdfReplaceStrategy.InPlaceThenOverlay;

    /// <summary>Behaviour when replacement text exceeds its original widths.</summary>
    public PdfReplaceOverflow Overflow { get; init; } = PdfReplaceOverflow.Condense;

    /// <summary>Maximum percentage by which glyph advances may be compressed. Zero disables condensing.</summary>
    public double MaxCondensePercent
    {
        get;
        init
        {
            // Accepts 0 through 90 inclusive; anything else throws ArgumentOutOfRangeException
            // when the property is initialised.
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(value, 90);
            // The default of 10 is written straight to this backing field, so it never passes
            // through these checks.
            field = value;
        }
    } = 10;

    /// <summary>Loaded fonts that may be reused when their base names and coverage identify the digital original font.</summary>
    public IReadOnlyList<OpenTypeFont> OriginalFonts { get; init; } = Array.Empty<OpenTypeFont>();

    /// <summary>Retrieves or subsets the digital original font without a second replacement-only font environment.</summary>
    public Func<Conformance.PdfFontRequest, OpenTypeFont>? OriginalFontProvider { get; init; }

    /// <summary>Administrator authorisation to embed a character outline despite a declared Font Embedding Restriction.</summary>
    public bool IgnoreEmbeddingRestrictions { get; init; }

    /// <summary>Font overlaid when the selected strategy includes overlay.</summary>
    public OpenTypeFont? OverlayFont { get; init; }

    /// <summary>
    /// Internal, so callers outside this assembly always get ScaleToFit.
    /// </summary>
    internal ReplaceOverflowFallback OverflowFallback { get; init; } = ReplaceOverflowFallback.ScaleToFit;
}
