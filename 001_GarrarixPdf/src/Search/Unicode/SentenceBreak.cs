namespace Garrarix.Pdf.Search.Unicode;

/// <summary>
/// The Sentence_Break property of a code point, as Unicode Standard Annex #29 defines it. The numbers are
/// the ones the segmentation table stores.
/// </summary>
internal enum SentenceBreak : byte
{
    Other = 0,
    CR = 1,
    LF = 2,
    Extend = 3,
    Sep = 4,
    Format = 5,
    Sp = 6,
    Lower = 7,
    Upper = 8,
    OLetter = 9,
    Numeric = 10,
    ATerm = 11,
    SContinue = 12,
    STerm = 13,
    Close = 14
}
