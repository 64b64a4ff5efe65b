namespace Garrarix.Pdf.Text;

/// <summary>
/// The Line_Break property of UAX #14, in the order of the standard's table of classes; the
/// value is the one the Unicode property table stores.
/// </summary>
public enum LineBreakClass : byte
{
    /// <summary>Mandatory break.</summary>
    BK = 0,

    /// <summary>Carriage return.</summary>
    CR = 1,

    /// <summary>Line feed.</summary>
    LF = 2,

    /// <summary>Combining mark.</summary>
    CM = 3,

    /// <summary>Next line.</summary>
    NL = 4,

    /// <summary>Surrogate.</summary>
    SG = 5,

    /// <summary>Word joiner.</summary>
    WJ = 6,

    /// <summary>Zero width space.</summary>
    ZW = 7,

    /// <summary>Non-breaking (glue).</summary>
    GL = 8,

    /// <summary>Space.</summary>
    SP = 9,

    /// <summary>Zero width joiner.</summary>
    ZWJ = 10,

    /// <summary>Break opportunity before and after.</summary>
    B2 = 11,

    /// <summary>Break after.</summary>
    BA = 12,

    /// <summary>Break before.</summary>
    BB = 13,

    /// <summary>Hyphen.</summary>
    HY = 14,

    /// <summary>Contingent break opportunity.</summary>
    CB = 15,

    /// <summary>Close punctuation.</summary>
    CL = 16,

    /// <summary>Closing parenthesis.</summary>
    CP = 17,

    /// <summary>Exclamation or interrogation.</summary>
    EX = 18,

    /// <summary>Inseparable.</summary>
    IN = 19,

    /// <summary>Nonstarter.</summary>
    NS = 20,

    /// <summary>Open punctuation.</summary>
    OP = 21,

    /// <summary>Quotation.</summary>
    QU = 22,

    /// <summary>Infix numeric separator.</summary>
    IS = 23,

    /// <summary>Numeric.</summary>
    NU = 24,

    /// <summary>Postfix numeric.</summary>
    PO = 25,

    /// <summary>Prefix numeric.</summary>
    PR = 26,

    /// <summary>Symbols allowing a break after.</summary>
    SY = 27,

    /// <summary>Ambiguous (alphabetic or ideographic).</summary>
    AI = 28,

    /// <summary>Aksara.</summary>
    AK = 29,

    /// <summary>Alphabetic.</summary>
    AL = 30,

    /// <summary>Aksara pre-base.</summary>
    AP = 31,

    /// <summary>Aksara start.</summary>
    AS = 32,

    /// <summary>Conditional Japanese starter.</summary>
    CJ = 33,

    /// <summary>Emoji base.</summary>
    EB = 34,

    /// <summary>Emoji modifier.</summary>
    EM = 35,

    /// <summary>Hangul LV syllable.</summary>
    H2 = 36,

    /// <summary>Hangul LVT syllable.</summary>
    H3 = 37,

    /// <summary>Hebrew letter.</summary>
    HL = 38,

    /// <summary>Ideographic.</summary>
    ID = 39,

    /// <summary>Hangul L jamo.</summary>
    JL = 40,

    /// <summary>Hangul V jamo.</summary>
    JV = 41,

    /// <summary>Hangul T jamo.</summary>
    JT = 42,

    /// <summary>Regional indicator.</summary>
    RI = 43,

    /// <summary>Complex context dependent (South East Asian).</summary>
    SA = 44,

    /// <summary>Virama final.</summary>
    VF = 45,

    /// <summary>Virama.</summary>
    VI = 46,

    /// <summary>Unknown.</summary>
    XX = 47,
}
