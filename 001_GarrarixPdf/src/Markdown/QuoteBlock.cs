namespace Garrarix.Pdf.Markdown;

/// <summary>A block quote whose interior is parsed as ordinary blocks.</summary>
internal sealed record QuoteBlock(List<Block> Children) : Block;
