using System.Globalization;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Layout.Letters;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Merge;

/// <summary>
/// The merge call. Required fields are declared so that a field missing from the
/// variables fails <i>before</i> anything is printed.
/// </summary>
public sealed record MergeOptions
{
    /// <summary>The declared merge fields.</summary>
    public IReadOnlyList<MergeField> Fields { get; init; } = [];

    /// <summary>Required without a declared field to take it from. Any missing one fails the record.</summary>
    public IReadOnlyList<string> RequiredFields { get; init; } = [];

    /// <summary>Skip a record with a missing required field instead of failing the run.</summary>
    public bool SkipIncomplete { get; init; } = true;

    /// <summary>Skip a record that fails to render, and carry on with the batch.</summary>
    public bool SkipFailed { get; init; } = true;

    /// <summary>The field that keys each record.</summary>
    public string? KeyField { get; init; }

    /// <summary>
    /// Output name. <c>{n}</c> is the one-based document number, <c>{#}</c> is the first
    /// <see cref="ManifestFields"/> value. Default <c>{#}.pdf</c>.
    /// </summary>
    public string FileName { get; init; } = "{#}.pdf";

    /// <summary>Data-source fields written to the manifest row by row and to <c>{#}</c>. Empty writes none.</summary>
    public IReadOnlyList<string> ManifestFields { get; init; } = [];

    /// <summary>Document title.</summary>
    public string? Title { get; init; }

    /// <summary>Document keywords.</summary>
    public string? Keywords { get; init; }

    /// <summary>Document subject.</summary>
    public string? Subject { get; init; }

    /// <summary>The attachments for each rendered record.</summary>
    public Func<MergeRecord, IEnumerable<Attachment>>? Attachments { get; init; }

    /// <summary>Produce a duplex-ready file.</summary>
    public bool Duplex { get; init; }

    /// <summary>OMR marks.</summary>
    public OmrMarks? Omr { get; init; }

    /// <summary>Which machine-readable code the inserter reads.</summary>
    public InserterCode? InserterCode { get; init; }

    /// <summary>
    /// The record order. See <see cref="MergeOrder.Postal"/> and
    /// <see cref="MergeOrder.DeutschePost"/> for postal batches.
    /// </summary>
    public IComparer<MergeRecord>? Order { get; init; }

    /// <summary>The first N after ordering.</summary>
    public int? Take { get; init; }

    /// <summary>A single record — for reproducing one document that went wrong.</summary>
    public int? Only { get; init; }

    /// <summary>For number formatting.</summary>
    public CultureInfo? Culture { get; init; }

    /// <summary>Prepended once.</summary>
    public MergeTemplate? Cover { get; init; }

    /// <summary>After each document.</summary>
    public MergeTemplate? Separator { get; init; }

    /// <summary>The field that decides where the <see cref="Separator"/> is emitted.</summary>
    public string? SeparatorField { get; init; }

    /// <summary>Save options, applied to each rendered document.</summary>
    public PdfDocumentSaveOptions? Save { get; init; }

    /// <summary>Encrypts each rendered letter.</summary>
    public MergePassword? Password { get; init; }

    /// <summary>Convert to a PDF/VT archival form.</summary>
    public PdfXConversionOptions? PdfVt { get; init; }

    /// <summary>Parsing limits.</summary>
    public PdfLimits? Limits { get; init; }

    /// <summary>The defaults.</summary>
    public static MergeOptions Default { get; } = new();
}
