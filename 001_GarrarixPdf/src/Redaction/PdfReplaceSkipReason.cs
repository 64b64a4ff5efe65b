namespace Garrarix.Pdf.Redaction;

/// <summary>
/// Why a text replacement was not made.
/// </summary>
public enum PdfReplaceSkipReason
{
    /// <summary>It was made.</summary>
    None = 0,

    /// <summary>The text is not drawn by the page's content.</summary>
    NotInContent = 1,

    /// <summary>The text runs over more than one line.</summary>
    SpansLines = 2,

    /// <summary>The text is set vertically.</summary>
    VerticalText = 3,

    /// <summary>The font lacks glyphs the new text needs.</summary>
    MissingGlyphs = 4,

    /// <summary>The font is a subset that cannot take the glyphs it lacks.</summary>
    FontNotExtendable = 5,

    /// <summary>No font program was given that matches the font.</summary>
    NoMatchingFontProgram = 6,

    /// <summary>No font was given to write the new text over the old.</summary>
    NoOverlayFont = 7,

    /// <summary>The new text does not fit where the old text stood.</summary>
    Overflow = 8
}
