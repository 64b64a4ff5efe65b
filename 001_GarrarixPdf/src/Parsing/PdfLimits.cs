namespace Garrarix.Pdf.Parsing;

/// <summary>
/// The resource limits a file is read under: how deep objects nest, how much a stream and a
/// file may decode to, how many objects, sections and attachments a file may have. Going past
/// one throws <see cref="PdfLimitExceededException"/>.
/// </summary>
public sealed record PdfLimits
{
    /// <summary>The limits used when none are given.</summary>
    public static PdfLimits Default { get; } = new();

    /// <summary>How deep arrays and dictionaries may nest.</summary>
    public int MaxNestingDepth { get; init; } = 256;

    /// <summary>The most bytes one stream may decode to.</summary>
    public long MaxStreamBytes { get; init; } = 1L << 30;

    /// <summary>The most bytes all the streams of one file may decode to together.</summary>
    public long MaxDecodedBytesPerFile { get; init; } = 4L << 30;

    /// <summary>How many times its encoded size a stream larger than one mebibyte may decode to.</summary>
    public int MaxDecompressionRatio { get; init; } = 200;

    /// <summary>The most filters one stream may name.</summary>
    public int MaxFilterChainLength { get; init; } = 8;

    /// <summary>The most objects a file may have.</summary>
    public int MaxObjects { get; init; } = 8_000_000;

    /// <summary>The most objects the repair scan of a damaged file recovers.</summary>
    public int MaxRepairObjects { get; init; } = 1_000_000;

    /// <summary>The most cross-reference sections followed through /Prev.</summary>
    public int MaxXrefSections { get; init; } = 1024;

    /// <summary>The most files a document may have attached.</summary>
    public int MaxAttachments { get; init; } = 10_000;

    /// <summary>The most bytes one attached file may have.</summary>
    public long MaxAttachmentBytes { get; init; } = 1L << 30;

    /// <summary>The most bytes a written file may have for it to be read back and checked.</summary>
    public long MaxFileBytes { get; init; } = 1L << 31;

    /// <summary>The limits that allow what each of <paramref name="limits"/> allows: every bound at its widest.</summary>
    public static PdfLimits Widest(IEnumerable<PdfLimits> limits)
    {
        ArgumentNullException.ThrowIfNull(limits);
        PdfLimits? widest = null;
        foreach (var l in limits)
        {
            widest = widest is null ? l : new PdfLimits
            {
                MaxNestingDepth = Math.Max(widest.MaxNestingDepth, l.MaxNestingDepth),
                MaxStreamBytes = Math.Max(widest.MaxStreamBytes, l.MaxStreamBytes),
                MaxDecodedBytesPerFile = Math.Max(widest.MaxDecodedBytesPerFile, l.MaxDecodedBytesPerFile),
                MaxDecompressionRatio = Math.Max(widest.MaxDecompressionRatio, l.MaxDecompressionRatio),
                MaxFilterChainLength = Math.Max(widest.MaxFilterChainLength, l.MaxFilterChainLength),
                MaxObjects = Math.Max(widest.MaxObjects, l.MaxObjects),
                MaxRepairObjects = Math.Max(widest.MaxRepairObjects, l.MaxRepairObjects),
                MaxXrefSections = Math.Max(widest.MaxXrefSections, l.MaxXrefSections),
                MaxAttachments = Math.Max(widest.MaxAttachments, l.MaxAttachments),
                MaxAttachmentBytes = Math.Max(widest.MaxAttachmentBytes, l.MaxAttachmentBytes),
                MaxFileBytes = Math.Max(widest.MaxFileBytes, l.MaxFileBytes),
            };
        }
        return widest ?? Default;
    }

    /// <summary>
    /// Whether <paramref name="decoded"/> bytes from <paramref name="encoded"/> go past
    /// <see cref="MaxDecompressionRatio"/>; output up to one mebibyte never does.
    /// </summary>
    public bool ExceedsDecompressionRatio(long decoded, long encoded) =>
        decoded > RatioFloor && decoded > Math.Max(1, encoded) * (double)MaxDecompressionRatio;

    /// <summary>Whether data compressed from <paramref name="decoded"/> to <paramref name="encoded"/> bytes can be read back under these limits.</summary>
    public bool AllowsCompression(long decoded, long encoded) => !ExceedsDecompressionRatio(decoded, encoded);

    private const long RatioFloor = 1L << 20;
}
