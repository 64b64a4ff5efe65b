namespace Garrarix.Pdf.Tools;

/// <summary>Whole-file analysis: every page plus document-level rollups.</summary>
public sealed record PdfReport
{
    /// <summary>File-level container statistics.</summary>
    public required PdfFileStatistics File { get; init; }

    /// <summary>Per-page reports, index-aligned with the document.</summary>
    public required IReadOnlyList<PdfPageReport> Pages { get; init; }

    /// <summary>Document-wide font register.</summary>
    public required IReadOnlyList<PdfFontReport> Fonts { get; init; }

    /// <summary>Document-wide image register.</summary>
    public required IReadOnlyList<PdfImageReport> Images { get; init; }

    /// <summary>Color spaces encountered anywhere in the file.</summary>
    public required PdfColorReport Color { get; init; }

    /// <summary>Logical structure summary.</summary>
    public required PdfStructureReport Structure { get; init; }

    /// <summary>Document-wide text statistics.</summary>
    public required PdfTextStatistics Text { get; init; }

    /// <summary>Preflight findings across all sections.</summary>
    public required IReadOnlyList<PdfPreflightFinding> Findings { get; init; }

    /// <summary>Whole-document ink coverage, when available.</summary>
    public PdfInkReport? Ink { get; init; }

    /// <summary>Serialize the report to JSON.</summary>
    public string ToJson(bool indented = true) => PdfReportJson.Write(this, indented);

    /// <summary>
    /// Render the report as a Markdown document.
    /// </summary>
    public string ToMarkdown() => PdfReportMarkdown.Write(this);

    /// <summary>
    /// Structurally diff two serialized reports by JSON path.
    /// </summary>
    public IReadOnlyList<PdfReportChange> CompareTo(PdfReport other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Both sides are serialized with the same compact setting, so formatting never differs
        // between the two texts being compared.
        return PdfReportDiff.Compare(ToJson(indented: false), other.ToJson(indented: false));
    }

    /// <summary>Structurally diff two reports previously produced by <see cref="ToJson"/>.</summary>
    public static IReadOnlyList<PdfReportChange> CompareJson(string oldJson, string newJson)
    {
        // Both arguments are checked here, so a null fails with its own parameter name before any
        // diffing starts.
        ArgumentNullException.ThrowIfNull(oldJson);
        ArgumentNullException.ThrowIfNull(newJson);
        return PdfReportDiff.Compare(oldJson, newJson);
    }
}

/// <summary>
/// One difference between two serialized PDF reports, addressed by <see cref="Path"/>.
/// </summary>
public sealed record PdfReportChange
{
    /// <summary>
    /// Parameter names match the properties, so named arguments read as they would for a positional
    /// record. Keep the order in step with Deconstruct.
    /// </summary>
    public PdfReportChange(string Path, string? OldValue, string? NewValue)
    {
        this.Path = Path;
        this.OldValue = OldValue;
        this.NewValue = NewValue;
    }

    /// <summary>Path of the changed value.</summary>
    public string Path { get; init; }

    /// <summary>Previous value. <see langword="null"/> when added.</summary>
    public string? OldValue { get; init; }

    /// <summary>New value. <see langword="null"/> when removed.</summary>
    public string? NewValue { get; init; }

    /// <summary>Human-readable <c>path: old -> new</c> form.</summary>
    public override string ToString() =>
        $"{Path}: {OldValue ?? "(none)"} -> {NewValue ?? "(none)"}";

    /// <summary>
    /// Uses the constructor's order, so deconstructing a change returns path, old value and new
    /// value exactly as they were passed in.
    /// </summary>
    public void Deconstruct(out string Path, out string? OldValue, out string? NewValue)
    {
        Path = this.Path;
        OldValue = this.OldValue;
        NewValue = this.NewValue;
    }
}
