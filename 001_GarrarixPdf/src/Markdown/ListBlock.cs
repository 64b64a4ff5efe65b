namespace Garrarix.Pdf.Markdown;

/// <summary>An ordered or bulleted list. Each item holds its parsed blocks;
/// <paramref name="Tight"/> means no blank lines between items. A
/// <paramref name="Tasks"/> entry is <c>true</c> (<c>[x]</c>) / <c>false</c> (<c>[ ]</c>)
/// for a GFM task list item, <c>null</c> for a regular item.</summary>
internal sealed record ListBlock(
    bool Ordered, int Start, char Marker, bool Tight,
    List<List<Block>> Items, List<bool?> Tasks) : Block;
