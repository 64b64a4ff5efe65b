namespace Garrarix.Pdf.Markdown;

/// <summary>A fenced or indented code block. <paramref name="Info"/> is the fence language
/// tag; <paramref name="Text"/> is the literal content.</summary>
internal sealed record CodeBlock(string Info, string Text) : Block;
