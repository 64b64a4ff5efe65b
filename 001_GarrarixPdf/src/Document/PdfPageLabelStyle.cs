namespace Garrarix.Pdf.Document;

/// <summary>
/// The numbering style of a page label range (/S of a page label dictionary).
/// </summary>
public enum PdfPageLabelStyle
{
    /// <summary>
    /// Decimal Arabic numerals (/D).
    /// </summary>
    Arabic,

    /// <summary>
    /// Uppercase Roman numerals (/R).
    /// </summary>
    UppercaseRoman,

    /// <summary>
    /// Lowercase Roman numerals (/r).
    /// </summary>
    LowercaseRoman,

    /// <summary>
    /// Uppercase letters, A to Z, then AA to ZZ (/A).
    /// </summary>
    UppercaseLetters,

    /// <summary>
    /// Lowercase letters, a to z, then aa to zz (/a).
    /// </summary>
    LowercaseLetters,

    /// <summary>
    /// No number: the label is the prefix alone.
    /// </summary>
    None,
}
