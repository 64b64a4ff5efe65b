namespace Garrarix.Pdf.Markdown;

/// <summary>A raw HTML block.</summary>
internal sealed record HtmlBlock(string Text, bool Preformatted) : Block;
