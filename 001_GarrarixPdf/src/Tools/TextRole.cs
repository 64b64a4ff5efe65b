namespace Garrarix.Pdf.Tools;

/// <summary>
/// What a line of text is, beyond body text, as the structure tree or the page layout says.
/// </summary>
[Flags]
internal enum TextRole
{
    /// <summary>
    /// Body text.
    /// </summary>
    None = 0,

    /// <summary>
    /// Not part of the content: a page artifact.
    /// </summary>
    Artifact = 1,

    /// <summary>
    /// A running header or footer.
    /// </summary>
    HeaderFooter = 2,

    /// <summary>
    /// A heading.
    /// </summary>
    Heading = 4,

    /// <summary>
    /// A footnote.
    /// </summary>
    Footnote = 8,

    /// <summary>
    /// Text in a table.
    /// </summary>
    Table = 16,
}
