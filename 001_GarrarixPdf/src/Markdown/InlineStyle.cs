namespace Garrarix.Pdf.Markdown;

/// <summary>The styles a run of inline Markdown text carries; several combine.</summary>
[Flags]
internal enum InlineStyle
{
    /// <summary>Plain text.</summary>
    None = 0,
    /// <summary><c>*emphasis*</c>.</summary>
    Emphasis = 1 << 0,
    /// <summary><c>**strong**</c>.</summary>
    Strong = 1 << 1,
    /// <summary><c>~~strikethrough~~</c>.</summary>
    Strikethrough = 1 << 2,
    /// <summary>The same as <see cref="Strikethrough"/>.</summary>
    Strike = Strikethrough,
    /// <summary><c>`code`</c>.</summary>
    Code = 1 << 3,
    /// <summary>The text of a link, whose target is the run's URL.</summary>
    Link = 1 << 4,
    /// <summary>The description of an image, whose source is the run's URL.</summary>
    Image = 1 << 5,
    /// <summary>A footnote reference, whose text is the run's text.</summary>
    Footnote = 1 << 6,
}
