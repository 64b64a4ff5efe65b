/*
 * Reports what a sanitization pass did: one removal count for each kind of PDF content, plus the
 * structural problems still present afterwards.
 */
namespace Garrarix.Pdf.Redaction;

/// <summary>Work performed and cannot-remove problems found during sanitization.</summary>
public sealed class PdfSanitizeResult
{
    /// <summary>
    /// The constructor and every setter are internal, so callers outside this assembly can only
    /// read results; all counts start at zero.
    /// </summary>
    internal PdfSanitizeResult() { }

    public int JavaScriptRemoved { get; internal set; }

    public int ActionsRemoved { get; internal set; }

    public int AttachmentsRemoved { get; internal set; }

    public int MetadataRemoved { get; internal set; }

    public int HiddenLayersRemoved { get; internal set; }

    public int HiddenContentRemoved { get; internal set; }

    public int CommentsRemoved { get; internal set; }

    public int ThumbnailsRemoved { get; internal set; }

    public int PrivateDataRemoved { get; internal set; }

    public int MediaAnnotationsRemoved { get; internal set; }

    /// <summary>
    /// Nothing here links this total to the other counters, so do not assume it equals their sum.
    /// </summary>
    public int ObjectsRemoved { get; internal set; }

    /// <summary>Structural conditions that remain after the requested sanitization.</summary>
    public IReadOnlyList<string> Problems { get; internal set; } = Array.Empty<string>();
}
