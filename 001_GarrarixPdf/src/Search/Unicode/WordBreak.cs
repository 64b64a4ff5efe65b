namespace Garrarix.Pdf.Search.Unicode;

/// <summary>
/// The Word_Break property of a code point, as Unicode Standard Annex #29 defines it. The numbers are the
/// ones the segmentation table stores.
/// </summary>
internal enum WordBreak : byte
{
    Other = 0,
    CR = 1,
    LF = 2,
    Newline = 3,
    Extend = 4,
    ZWJ = 5,
    RegionalIndicator = 6,
    Format = 7,
    Katakana = 8,
    HebrewLetter = 9,
    ALetter = 10,
    SingleQuote = 11,
    DoubleQuote = 12,
    MidNumLet = 13,
    MidLetter = 14,
    MidNum = 15,
    Numeric = 16,
    ExtendNumLet = 17,
    WSegSpace = 18
}
