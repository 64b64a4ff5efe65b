using Garrarix.Pdf.Content;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Tools;

internal sealed partial class SeparationRasterizer
{
}

/// <summary>
/// Per-pass measurement state rather than static lists, dictionaries and counters: font
/// outlines, flattened points, function samples and colour profiles are decoded once per pass
/// and never shared with the next one.
/// </summary>
internal sealed class InkMeasureCache
{
    /// <summary>Resolves a font request to an OpenType font.</summary>
    public Func<PdfFontRequest, OpenTypeFont>? FontResolver { get; set; }

    /// <summary>The bytes a soft mask may take.</summary>
    public long SoftMaskBytes { get; set; }

    /// <summary>
    /// Each font dictionary's glyph outlines, parsed once per pass rather than once per
    /// painting operator.
    /// </summary>
    public Dictionary<PdfDictionary, GlyphOutlineFont> Fonts { get; } =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>Flattened glyph outline points across the whole pass, under their own budget.</summary>
    public GlyphOutlineCacheBudget OutlinePoints { get; } = new GlyphOutlineCacheBudget(
        4L * 1024 * 1024);

    /// <summary>
    /// Decoded FunctionType 0 sample streams, keyed by the stream object, so a stream is
    /// decoded once per pass.
    /// </summary>
    public Dictionary<PdfStream, byte[]> FunctionSamples { get; } =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>The function sample cache's byte quota.</summary>
    public GlyphOutlineCacheBudget FunctionBytes { get; } = new GlyphOutlineCacheBudget(
        64L * 1024 * 1024);

    /// <summary>Decoded colour profiles, memoised per pass.</summary>
    public InkProfileStore Profiles { get; } = new InkProfileStore(64L * 1024 * 1024, 128L * 1024 * 1024);

    /// <summary>The launch management resolved per page model, memoised by its output intents array.</summary>
    private readonly Dictionary<PdfObject, InkColorManagement> _pageColors = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Whether any page's own output intent changed the management - the source string then
    /// names the pages' intents rather than the process launch configuration.
    /// </summary>
    public bool PageIntentUsed { get; private set; }

    /// <summary>
    /// The management the RGB slices load under on this page: its own output intent where it
    /// carries one, else the launch management's.
    /// </summary>
    public InkColorManagement? ColorOf(PdfInkOptions options, PdfDictionary page)
    {
        // A page with no OutputIntents array uses the launch management, which stays null until
        // ResolveColor has run.
        if (page.Get(PdfName.Of("OutputIntents"))?.Resolve() is not PdfArray intents) return Color;

        // Memoised by the array's identity, so pages sharing one intents array resolve once; a
        // null result is stored too and is not retried.
        if (!_pageColors.TryGetValue(intents, out var management))
        {
            management = InkColorManagement.ForPage(options, page, Profiles);
            _pageColors[intents] = management;
        }

        // The flag only ever turns on, so one page with a management of its own marks the whole
        // pass. A null result falls back to the launch management.
        PageIntentUsed |= management is not null && !ReferenceEquals(management, Color);
        return management ?? Color;
    }

    /// <summary>
    /// What the colour management came from: the launch management's source, the pages'
    /// output intents, or both.
    /// </summary>
    public string? ColorSource
    {
        get
        {
            var color = Color;

            // With page intents in use but no launch management, only the pages are named. With
            // neither, the source is null.
            return PageIntentUsed
                ? color is null
                    ? "the pages' output intents"
                    : color.Source + " and, on pages that have their own, the pages' output intents"
                : color?.Source;
        }
    }

    /// <summary>What was offered and skipped across the pass's profile installs.</summary>
    public int SkippedProfiles => Profiles.SkippedProfiles;

    /// <summary>The launch color management the RGB weight slices load under, resolved once per pass.</summary>
    public void ResolveColor(PdfInkOptions options, PdfDocument document)
    {
        // Runs once per pass even when Create yields no management, so a failed resolution and its
        // warning are not repeated.
        if (ColorResolved) return;

        Color = InkColorManagement.Create(
            options,
            document,
            Profiles,
            out var warning);
        ColorWarning = warning;
        ColorResolved = true;
    }

    public bool ColorResolved { get; set; }
    public InkColorManagement? Color { get; set; }
    public string? ColorWarning { get; set; }
}
