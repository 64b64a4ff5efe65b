#pragma warning disable CA1716

namespace Garrarix.Pdf.Markdown;

/// <summary>One block of Markdown text a page holds, its style applied when it is set.</summary>
internal abstract record Block;

/// <summary>One heading, at its level in the Markdown text, from <c>1</c>; <c>###</c> names the third.</summary>
internal sealed record HeadingBlock(int Level, string Text) : Block;

/// <summary>A paragraph of text.</summary>
internal sealed record ParagraphBlock(string Text) : Block;
