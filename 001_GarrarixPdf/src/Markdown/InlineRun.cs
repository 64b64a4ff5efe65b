namespace Garrarix.Pdf.Markdown;

/// <summary>
/// One run of inline Markdown text with the same styles: the text, its styles, and the target and title of the link
/// or image it belongs to.
/// </summary>
internal record struct InlineRun(string Text, InlineStyle Style, string? Url = null, string? Title = null);
