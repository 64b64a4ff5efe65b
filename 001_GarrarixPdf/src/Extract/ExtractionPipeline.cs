#nullable disable
namespace Garrarix.Pdf.Extract;

using System.Buffers;
using System.Runtime.CompilerServices;
using Garrarix.Pdf.Objects;

/// <summary>Bounds and behavior shared by one text extraction run.</summary>
public sealed record ExtractionOptions
{
    /// <summary>The deepest XObject/pattern nesting evaluated by this reader.</summary>
    public const int FormDepthLimit = 64;

    /// <summary>The process-wide default extraction options.</summary>
    public static ExtractionOptions Default { get; } = new();

    /// <summary>
    /// Invisible text is included by default.
    /// </summary>
    public bool IncludeInvisibleText { get; init; } = true;

    /// <summary>
    /// Reports, per character, overlay text under a <see cref="RenderMode.Invisible"/> image.
    /// Detection only - output text is unchanged unless
    /// <see cref="ExcludeHiddenText"/> also removes it.
    /// </summary>
    /// <remarks>
    /// Detection explicitly walks the whole content stream of every OCRed page, which
    /// otherwise bails out at the watermark's clipping fill - a full extra interpreter
    /// pass plus the image's filter chain. Off by default; set it (together with
    /// <c>PdfExtractor</c>'s <c>onHiddenText</c>) to report hidden text at all.
    /// </remarks>
    public bool DetectHiddenText { get; init; }

    /// <summary>
    /// Drops hidden overlay text (implies <see cref="DetectHiddenText"/>) and redirects
    /// vector content inside invisible or clipped-away marked content to the region's real
    /// appearance, so path-drawn accessibility replacements survive.
    /// </summary>
    public bool ExcludeHiddenText { get; init; }
    /// <summary>
    /// Duplicate glyphs are removed by default.
    /// </summary>
    public bool RemoveDuplicateGlyphs { get; init; } = true;

    /// <summary>
    /// Default nesting is 16 levels. The init setter accepts only 0 through FormDepthLimit (64)
    /// inclusive. A value of 0 allows no nesting below the page root content stream.
    /// </summary>
    private readonly int _maxFormDepth = 16;

    /// <summary>The nesting allowed below the merged page root content stream.</summary>
    public int MaxFormDepth
    {
        get => _maxFormDepth;
        init
        {
            // Validation runs only when the property is set. A with-expression copies the backing
            // field as it is, so an already validated value carries over unchecked.
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(
                value, FormDepthLimit);
            _maxFormDepth = value;
        }
    }

    /// <summary>
    /// Defaults for the per-page caps: 5,000,000 operators, 2,000,000 characters, 1,000,000 stroke
    /// segments, 10,000 image placements, 100,000 filled polygons. At roughly 500 bytes each, the
    /// segment cap alone allows about 500 MB.
    /// </summary>
    private readonly int _maxOperatorsPerPage = 5_000_000;
    private readonly int _maxGlyphsPerPage = 2_000_000;
    private readonly int _maxSegmentsPerPage = 1_000_000;
    private readonly int _maxImagesPerPage = 10_000;
    private readonly int _maxPathsPerPage = 100_000;
    /// <summary>
    /// With the default 0.5, a gap of 0.3 text-space units between glyphs is kept tight, while a
    /// gap of 0.7 gets a space.
    /// </summary>
    private readonly double _wordSpacingTolerance = 0.5;

    /// <summary>
    /// Maximum interpreted content operators across the whole page tree. The resource
    /// limit cannot be disabled; <see cref="PdfDocument"/> clamps oversized values.
    /// </summary>
    public int MaxOperatorsPerPage
    {
        get => _maxOperatorsPerPage;
        init
        {
            // Zero throws along with negatives, so setting this property cannot switch the
            // operator cap off.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            _maxOperatorsPerPage = value;
        }
    }

    /// <summary>
    /// Maximum characters accepted for one page, the only limit bounding
    /// <see cref="PdfExtractor"/>'s default materialization. <see cref="PdfGlyphRenderer"/>
    /// is a lazy enumerable that yields one <see cref="PdfGlyph"/> per shown
    /// character without this bound - a page can legitimately be hundreds of
    /// megabytes on scan or watermark pages, so callers holding that renderer
    /// should input untrusted files through
    /// <c>PdfPageContent.Interpret(options: MaxGlyphsPerPage = ...)</c> instead.
    /// Device clipping does not remove glyphs from that enumeration. The resource limit
    /// cannot be disabled; <see cref="PdfDocument"/> clamps oversized values.
    /// </summary>
    public int MaxGlyphsPerPage
    {
        get => _maxGlyphsPerPage;
        init
        {
            // As with the operator cap, 0 throws rather than meaning "unlimited". The smallest
            // accepted budget is one character per page.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            _maxGlyphsPerPage = value;
        }
    }

    /// <summary>
    /// Collects stroke segments, filled polygons, and painted image placements into
    /// <see cref="PdfLayout.Segments"/>, <see cref="PdfLayout.Paths"/>, and
    /// <see cref="PdfLayout.Images"/> for the table recognizer. Off by default: <c>re</c>
    /// cell backgrounds, hairlines, and dark-mode page rectangles otherwise spend the
    /// segment and polygon budgets on lines no text query ever reads. Forcing it on also
    /// restores stroke capture for PDFs with <c>/Widths</c>, which skip glyph
    /// materialization.
    /// </summary>
    public bool IncludePaths { get; init; }

    /// <summary>
    /// Maximum stroke segments retained for one page; each costs roughly 500 bytes of
    /// interpreter memory. Polylines are shattered one segment each while under this
    /// budget, then collected bounded-per-polyline (128 segments), so a page can reach
    /// segments-plus-stroke-count segments (each of them collected, not a tail) and is
    /// exceeded only by many simultaneous strokes. The resource limit cannot be
    /// disabled; <see cref="PdfDocument"/> clamps oversized values.
    /// </summary>
    public int MaxSegmentsPerPage
    {
        get => _maxSegmentsPerPage;
        init
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            _maxSegmentsPerPage = value;
        }
    }

    /// <summary>
    /// Maximum filled polygons retained for one page. The resource limit cannot be
    /// disabled; <see cref="PdfDocument"/> clamps oversized values.
    /// </summary>
    public int MaxPathsPerPage
    {
        get => _maxPathsPerPage;
        init
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            _maxPathsPerPage = value;
        }
    }

    /// <summary>
    /// Maximum image placements retained for one page; each retains a
    /// <see cref="FillPath"/>, the same size as one filled polygon. The resource limit
    /// cannot be disabled; <see cref="PdfDocument"/> clamps oversized values.
    /// <see cref="PdfLayout"/> never builds the arrays <see cref="TableCandidates.Images"/>
    /// reads when the recognizer is not invoked.
    /// </summary>
    public int MaxImagesPerPage
    {
        get => _maxImagesPerPage;
        init
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            _maxImagesPerPage = value;
        }
    }

    /// <summary>
    /// Minimum horizontal advance, in text-space units, inserted between adjacent
    /// glyphs in <see cref="PdfGlyphRenderer.AsText()"/> when the trailing edge of
    /// one and the leading edge of the next do not touch. A horizontal kern or
    /// positioning adjustment (TJ offset) is recorded as a gap greater than this
    /// value but still visually tight, so the spacing comes out smaller than one
    /// inserted for an unrelated curve and the line reads "CLOSELY." rather than
    /// "CLOSEL Y.". Larger values are a part of the extracted contract: they
    /// insert spaces where two characters are farther apart in text space, so an
    /// increase can change the output even where the distance being measured is
    /// a real authored space. Non-negative.
    /// </summary>
    public double WordSpacingTolerance
    {
        get => _wordSpacingTolerance;
        init
        {
            // IsFinite is needed as well as the sign test. NaN compares false with 0, so it would
            // pass a bare `value < 0` check, and positive infinity would pass too. Here NaN and
            // both infinities throw, while 0 is accepted.
            if (!double.IsFinite(value) || value < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(value),
                    value,
                    "The tolerance must be a finite value of 0 or more.");
            }
            _wordSpacingTolerance = value;
        }
    }
}

/// <summary>
/// Record value equality and the hash code cover the positional members and also Stream, Resolved,
/// Element and Order. Setting Resolved, Element or Order after an instance is stored in a hashed
/// collection changes its hash code.
/// </summary>
internal sealed record MarkedContentInfo(
    string Tag,
    int? Mcid,
    string Language,
    bool IsArtifact,
    string ArtifactType,
    string ArtifactSubtype)
{
    public PdfStream Stream { get; init; }
    public bool Resolved { get; set; }
    public PdfStructureElement Element { get; set; }
    /// <summary>
    /// Starts at -1, so an instance whose Order was never set is told apart from one given position
    /// 0.
    /// </summary>
    public int Order { get; set; } = -1;
}
