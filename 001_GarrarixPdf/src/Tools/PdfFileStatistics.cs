using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// Gives file-level statistics about a PDF document.
/// </summary>
public sealed record PdfFileStatistics
{
    /// <summary>Gets the file size in bytes.</summary>
    public long FileSize { get; init; }

    /// <summary>Gets the PDF header version.</summary>
    public string Version { get; init; } = string.Empty;

    /// <summary>Gets the version declared by the catalog.</summary>
    public string EffectiveVersion { get; init; } = string.Empty;

    /// <summary>Gets whether the file has a linearization dictionary near its start.</summary>
    public bool IsLinearized { get; init; }

    /// <summary>Gets how many appended revisions are present.</summary>
    public int IncrementalUpdates { get; init; }

    /// <summary>Gets whether an Encrypt dictionary is present.</summary>
    public bool IsEncrypted { get; init; }

    /// <summary>Gets whether strict extraction recovered objects from raw bytes.</summary>
    public bool WasRepaired { get; init; }

    /// <summary>Gets the number of independently classified in-use objects.</summary>
    public int ObjectCount { get; init; }

    /// <summary>Gets the number of in-use stream objects.</summary>
    public int StreamCount { get; init; }

    /// <summary>Gets a practical byte accounting by page content, images, fonts, metadata, and attachments.</summary>
    public PdfByteBreakdown Bytes { get; init; } = new();

    /// <summary>Gets total filtered stream bytes as stored in the source.</summary>
    public long StoredStreamBytes { get; init; }

    /// <summary>Gets total stream bytes after applying every known filter.</summary>
    public long DecodedStreamBytes { get; init; }

    /// <summary>Gets decoded bytes divided by stored bytes.</summary>
    public double CompressionRatio { get; init; }
}

/// <summary>Represents PDF byte categories.</summary>
public sealed record PdfByteBreakdown
{
    /// <summary>Gets encoded content-stream bytes.</summary>
    public long Content { get; init; }

    /// <summary>Gets embedded font program bytes.</summary>
    public long Fonts { get; init; }

    /// <summary>Gets image stream bytes.</summary>
    public long Images { get; init; }

    /// <summary>Gets document metadata stream bytes.</summary>
    public long Metadata { get; init; }

    /// <summary>Gets embedded file bytes.</summary>
    public long Attachments { get; init; }

    /// <summary>Gets remaining in-use object stream bytes.</summary>
    public long Other { get; init; }
}

/// <summary>
/// Gives per-page facts about a PDF page.
/// </summary>
public sealed record PdfPageReport
{
    /// <summary>Gets the one-based page number.</summary>
    public int Number { get; init; }

    /// <summary>Gets the inherited label, or an empty string when absent.</summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>Gets the inherited visible width derived from MediaBox and Rotate.</summary>
    public double Width { get; init; }

    /// <summary>Gets the inherited visible height derived from MediaBox and Rotate.</summary>
    public double Height { get; init; }

    /// <summary>Gets the raw MediaBox in PDF coordinates.</summary>
    public PdfRectangle MediaBox { get; init; }

    /// <summary>Gets the effective CropBox, falling back to MediaBox.</summary>
    public PdfRectangle CropBox { get; init; }

    /// <summary>Gets the effective BleedBox, falling back to CropBox.</summary>
    public PdfRectangle BleedBox { get; init; }

    /// <summary>Gets the effective TrimBox, falling back to CropBox.</summary>
    public PdfRectangle TrimBox { get; init; }

    /// <summary>Gets the normalized inherited clockwise rotation.</summary>
    public int Rotation { get; init; }

    /// <summary>Gets the decoded and concatenated content-stream bytes.</summary>
    public long ContentBytes { get; init; }

    /// <summary>Gets the number of direct Annots entries.</summary>
    public int Annotations { get; init; }

    /// <summary>Gets the number of form-widget annotations.</summary>
    public int FormFields { get; init; }

    /// <summary>Gets the number of link annotations.</summary>
    public int Links { get; init; }

    /// <summary>Gets the number of image painting operators after resource and form expansion.</summary>
    public int Images { get; init; }

    /// <summary>Gets Unicode-scalar count extracted from text-showing operators.</summary>
    public int Characters { get; init; }

    /// <summary>Gets ASCII word count proxy derived from extracted text.</summary>
    public int Words { get; init; }

    /// <summary>Gets whether image content exists with fewer than twenty text scalars.</summary>
    public bool LikelyScanned { get; init; }
}
