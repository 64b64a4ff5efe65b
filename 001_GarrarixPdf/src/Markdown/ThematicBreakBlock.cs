namespace Garrarix.Pdf.Markdown;

/// <summary>A horizontal rule.</summary>
internal sealed record ThematicBreakBlock : Block;
