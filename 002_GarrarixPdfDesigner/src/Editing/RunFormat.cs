namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// The character formatting of one run.
/// </summary>
public sealed record RunFormat(
    bool Bold = false,
    bool Italic = false,
    bool Underline = false,
    bool Strike = false,
    string? Color = null,
    string? Font = null,
    string? Size = null,
    string? Link = null)
{
    /// <summary>The plain run, with no formatting.</summary>
    public static RunFormat Plain { get; } = new();

    /// <summary>True for a run with no formatting at all.</summary>
    public bool IsPlain => Equals(Plain);

    /// <summary>True when the span's own ops are needed (not just bold/italic/link).</summary>
    internal bool NeedsSpan => Underline || Strike || Color is not null || Font is not null || Size is not null;
}
