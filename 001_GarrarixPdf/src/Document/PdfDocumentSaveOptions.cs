using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Document;

/// <summary>How a document is rewritten on save.</summary>
public sealed record class PdfDocumentSaveOptions
{
    /// <summary>Defaults: the default file save options and no pruning.</summary>
    public static PdfDocumentSaveOptions Default { get; } = new();

    /// <summary>
    /// Smaller output: removes objects nothing references and packs objects into compressed object streams.
    /// </summary>
    public static PdfDocumentSaveOptions Optimized { get; } = new()
    {
        RemoveUnusedObjects = true,
        File = new PdfSaveOptions { ObjectStreams = PdfObjectStreamMode.Generate, CompressUnfilteredStreams = true },
    };

    /// <summary>
    /// Appends a new revision instead of regenerating the file (PDF 32000-1 7.5.6).
    /// </summary>
    public static PdfDocumentSaveOptions Incremental { get; } = new()
    {
        File = new PdfSaveOptions { Incremental = true },
    };

    /// <summary>The low-level save options applied to the rewritten file.</summary>
    public PdfSaveOptions File { get; init; } = PdfSaveOptions.Default;

    /// <summary>Drops objects nothing references before writing.</summary>
    public bool RemoveUnusedObjects { get; init; }

    /// <summary>
    /// How the output's version header is chosen.
    /// </summary>
    public PdfVersionPolicy VersionPolicy { get; init; }
}
