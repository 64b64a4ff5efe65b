namespace Garrarix.Pdf.Text;

/// <summary>
/// The Bidi_Class property of UAX #9, in the order of the standard's table of classes; the
/// value is the one the Unicode property table stores.
/// </summary>
public enum BidiClass : byte
{
    /// <summary>Left-to-right.</summary>
    L = 0,

    /// <summary>Right-to-left.</summary>
    R = 1,

    /// <summary>Right-to-left Arabic.</summary>
    AL = 2,

    /// <summary>European number.</summary>
    EN = 3,

    /// <summary>European number separator.</summary>
    ES = 4,

    /// <summary>European number terminator.</summary>
    ET = 5,

    /// <summary>Arabic number.</summary>
    AN = 6,

    /// <summary>Common number separator.</summary>
    CS = 7,

    /// <summary>Nonspacing mark.</summary>
    NSM = 8,

    /// <summary>Boundary neutral.</summary>
    BN = 9,

    /// <summary>Paragraph separator.</summary>
    B = 10,

    /// <summary>Segment separator.</summary>
    S = 11,

    /// <summary>Whitespace.</summary>
    WS = 12,

    /// <summary>Other neutral.</summary>
    ON = 13,

    /// <summary>Left-to-right embedding.</summary>
    LRE = 14,

    /// <summary>Left-to-right override.</summary>
    LRO = 15,

    /// <summary>Right-to-left embedding.</summary>
    RLE = 16,

    /// <summary>Right-to-left override.</summary>
    RLO = 17,

    /// <summary>Pop directional format.</summary>
    PDF = 18,

    /// <summary>Left-to-right isolate.</summary>
    LRI = 19,

    /// <summary>Right-to-left isolate.</summary>
    RLI = 20,

    /// <summary>First strong isolate.</summary>
    FSI = 21,

    /// <summary>Pop directional isolate.</summary>
    PDI = 22,

    /// <summary>The same as <see cref="R"/>.</summary>
    RightToLeft = R,

    /// <summary>The same as <see cref="AL"/>.</summary>
    ArabicLetter = AL,

    /// <summary>The same as <see cref="AL"/>.</summary>
    Arabic = AL,
}
