namespace Garrarix.Pdf.Review;

/// <summary>
/// The icon of a note. The order follows the icon names the notes are written with.
/// </summary>
public enum PdfNoteIcon
{
    Comment,

    Note,

    Help,

    Insert,

    Key,

    NewParagraph,

    Paragraph
}
