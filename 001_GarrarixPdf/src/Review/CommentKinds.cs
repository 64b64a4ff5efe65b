/*
 * Translates comment kinds, note icons, stamp names and review states to and from the names used
 * in annotation dictionaries and XFDF. Each lookup by enum indexes a table with the enum's numeric
 * value, so every table's order must match its enum's values. Lookups by name search the table and
 * return null for an unknown name; icons instead fall back to Note.
 */
namespace Garrarix.Pdf.Review;

/// <summary>Kinds of annotations, and where they live in Annot.Subtype and XFDF.</summary>
internal static class CommentKinds
{
    /// <summary>
    /// Each row holds a kind, its Annot Subtype name and its XFDF element name; Subtype and Xfdf
    /// index this array by the kind's number.
    /// </summary>
    static readonly (PdfCommentType Type, string Subtype, string Xfdf)[] Types =
    [
        (PdfCommentType.Note, "Text", "text"),
        (PdfCommentType.FreeText, "FreeText", "freetext"),
        (PdfCommentType.Highlight, "Highlight", "highlight"),
        (PdfCommentType.Underline, "Underline", "underline"),
        (PdfCommentType.StrikeOut, "StrikeOut", "strikeout"),
        (PdfCommentType.Squiggly, "Squiggly", "squiggly"),
        (PdfCommentType.Square, "Square", "square"),
        (PdfCommentType.Circle, "Circle", "circle"),
        (PdfCommentType.Line, "Line", "line"),
        (PdfCommentType.Polygon, "Polygon", "polygon"),
        (PdfCommentType.PolyLine, "PolyLine", "polyline"),
        (PdfCommentType.Ink, "Ink", "ink"),
        (PdfCommentType.Stamp, "Stamp", "stamp"),
        (PdfCommentType.Caret, "Caret", "caret"),
        (PdfCommentType.FileAttachment, "FileAttachment", "fileattachment"),
        (PdfCommentType.Sound, "Sound", "sound"),
        (PdfCommentType.Redact, "Redact", "redact"),
    ];

    /// <summary>
    /// IconFrom casts an entry's position to PdfNoteIcon, so position and enum value must agree.
    /// </summary>
    static readonly string[] Icons = ["Comment", "Note", "Help", "Insert", "Key", "NewParagraph", "Paragraph"];

    static readonly string[] Stamps =
    [
        "Approved", "Experimental", "NotApproved", "AsIs", "Expired",
        "NotForPublicRelease", "Confidential", "Final", "Sold", "Departmental",
        "ForComment", "TopSecret", "Draft", "ForPublicRelease",
    ];

    static readonly string[] States = ["None", "Accepted", "Rejected", "Cancelled", "Completed"];

    public static PdfCommentType? FromSubtype(string subtype)
    {
        // The match is ordinal and case-sensitive, so "text" is found only through FromXfdf and
        // "Text" only here.
        foreach (var t in Types)
            if (t.Subtype == subtype) return t.Type;
        return null;
    }

    public static string Subtype(PdfCommentType type) => Types[(int) type].Subtype;

    public static string Xfdf(PdfCommentType type) => Types[(int) type].Xfdf;

    public static PdfCommentType? FromXfdf(string element)
    {
        foreach (var t in Types)
            if (t.Xfdf == element) return t.Type;
        return null;
    }

    public static string Icon(PdfNoteIcon icon) => Icons[(int) icon];

    public static PdfNoteIcon IconFrom(string name)
    {
        var i = Array.IndexOf(Icons, name);
        // A null or unknown name gives Note rather than null, since no entry is null and IndexOf
        // returns -1.
        return i < 0 ? PdfNoteIcon.Note : (PdfNoteIcon) i;
    }

    public static string Stamp(PdfStampKind kind) => Stamps[(int) kind];

    public static PdfStampKind? StampFrom(string name)
    {
        var i = Array.IndexOf(Stamps, name);
        // Unlike IconFrom, an unknown stamp name yields null, with no default.
        return i < 0 ? null : (PdfStampKind) i;
    }

    /// <summary>"NotApproved" to "NOT APPROVED", as viewers show it.</summary>
    public static string StampLabel(PdfStampKind kind)
    {
        var name = Stamps[(int) kind];
        var sb = new System.Text.StringBuilder(name.Length + 4);
        for (var i = 0; i < name.Length; i++)
        {
            // Each capital after the first starts a new word: "NotApproved" gives "NOT APPROVED"
            // and "TopSecret" gives "TOP SECRET".
            if (i > 0 && char.IsUpper(name[i])) sb.Append(' ');
            sb.Append(char.ToUpperInvariant(name[i]));
        }
        return sb.ToString();
    }

    public static string State(PdfReviewState state) => States[(int) state];

    public static PdfReviewState? StateFrom(string name)
    {
        var i = Array.IndexOf(States, name);
        // An unknown state name gives null; StateHistory turns that into None.
        return i < 0 ? null : (PdfReviewState) i;
    }
}
