namespace Garrarix.Pdf.Review;

/// <summary>
/// The kind of a comment. The order follows the rows of the table that maps kinds to annotation subtypes and XFDF names.
/// </summary>
public enum PdfCommentType
{
    Note,

    FreeText,

    Highlight,

    Underline,

    StrikeOut,

    Squiggly,

    Square,

    Circle,

    Line,

    Polygon,

    PolyLine,

    Ink,

    Stamp,

    Caret,

    FileAttachment,

    Sound,

    Redact,

    Link,

    Reply
}
