namespace Garrarix.Pdf.Tools;

/// <summary>
/// Document-structure inspection: tagging/accessibility, optional content/layers, attachments,
/// form fields/signatures, encryption, JavaScript and open actions.
/// </summary>
public sealed record PdfStructureReport
{
    /// <summary>
    /// Title and Language default to empty rather than null, so readers need no null check.
    /// </summary>
    public string Title { get; init; } = string.Empty;
    public string Language { get; init; } = string.Empty;
    public bool IsTagged { get; init; }
    public int StructureDepth { get; init; }
    public int StructureElements { get; init; }
    public int Figures { get; init; }
    /// <summary>
    /// Keep this no greater than Figures so AltTextCoverage stays in [0,1]; 3 of 4 figures gives
    /// 0.75.
    /// </summary>
    public int FiguresWithAltText { get; init; }

    /// <summary>Fraction of figures with alternate text in [0,1], or null when there are no figures.</summary>
    public double? AltTextCoverage => Figures == 0 ? null : (double)FiguresWithAltText / Figures;

    public int Bookmarks { get; init; }
    public int Links { get; init; }
    public int Layers { get; init; }
    public int Attachments { get; init; }
    public int FormFields { get; init; }
    public int SignatureFields { get; init; }
    public int Signatures { get; init; }

    public bool IsEncrypted { get; init; }
    /// <summary>
    /// Defaults to an empty list, so an unset report has no permissions.
    /// </summary>
    public IReadOnlyList<string> Permissions { get; init; } = [];
    public bool HasJavaScript { get; init; }
    public bool HasOpenAction { get; init; }
    public bool HasAdditionalActions { get; init; }
    public int ReadingOrderIssues { get; init; }
}
