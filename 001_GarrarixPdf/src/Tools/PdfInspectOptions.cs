
namespace Garrarix.Pdf.Tools;

/// <summary>
/// How to measure a document.
/// </summary>
public sealed record PdfInspectOptions
{
    /// <summary>
    /// These defaults hold whenever an initializer or a `with` expression leaves the property
    /// unset, since the init accessor runs only when a value is assigned.
    /// </summary>
    private readonly double _minimumImageResolution = 150;
    private readonly double _wordsPerMinute = 230;
    private readonly int _topTermCount = 10;
    private readonly int _sectionDepth = 1;

    /// <summary>
    /// The language to profile for.
    /// </summary>
    public string Language { get; init; } = "en";

    /// <summary>
    /// The lowest resolution an image may have, in DPI. 0 or more.
    /// </summary>
    public double MinimumImageResolution
    {
        get => _minimumImageResolution;
        init
        {
            // Negated so that NaN is rejected too: every comparison with NaN is false, so a plain
            // `value < 0d` would accept it. Positive infinity still passes.
            if (!(value >= 0d))
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "The resolution is 0 or more.");
            }
            _minimumImageResolution = value;
        }
    }

    /// <summary>
    /// How fast someone reads, in words per minute. Must be positive.
    /// </summary>
    public double WordsPerMinute
    {
        get => _wordsPerMinute;
        init
        {
            // The negation rejects NaN as well as zero and negatives, while positive infinity is
            // accepted.
            if (!(value > 0d))
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "The reading speed is positive.");
            }
            _wordsPerMinute = value;
        }
    }

    /// <summary>
    /// How many of the most frequent words to report. 0 or more.
    /// </summary>
    public int TopTermCount
    {
        get => _topTermCount;
        init
        {
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "The count is 0 or more.");
            }
            _topTermCount = value;
        }
    }

    /// <summary>
    /// Whether to measure the compressed size of the document. On by default.
    /// </summary>
    public bool MeasureCompression { get; init; } = true;

    /// <summary>
    /// How to treat an ink-only version of the document - one with no text - so that its
    /// reports still describe something.
    /// </summary>
    public PdfInkOptions Ink { get; init; } = new();

    /// <summary>
    /// Text a reader can select that is not book content, left out of the text measurements.
    /// </summary>
    public PdfTextExclusions TextExclusions { get; init; } = new();

    /// <summary>
    /// How many heading levels the outline makes sections from, from 1 to 64.
    /// </summary>
    public int SectionDepth
    {
        get => _sectionDepth;
        init
        {
            // Both bounds are inclusive, so 1 and 64 are accepted while 0 and 65 throw.
            if (value < 1 || value > 64)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "The depth is from 1 to 64 levels.");
            }
            _sectionDepth = value;
        }
    }

    /// <summary>
    /// The defaults.
    /// </summary>
    public static PdfInspectOptions Default { get; } = new();
}
