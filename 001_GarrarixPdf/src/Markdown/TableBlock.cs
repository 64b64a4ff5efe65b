namespace Garrarix.Pdf.Markdown;

/// <summary>A GFM pipe table: one column alignment per column, the header cells and
/// each row's cells as raw (not yet inline-parsed) text.</summary>
internal sealed record TableBlock(
    char[] Alignments, string[] Header, List<string[]> Rows) : Block;
