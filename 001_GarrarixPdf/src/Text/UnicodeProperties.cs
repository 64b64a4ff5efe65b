using Garrarix.Pdf.Text.Unicode;

namespace Garrarix.Pdf.Text;

/// <summary>
/// The Unicode character properties of text layout, as tables linked in with the library rather than read off the
/// machine running it.
/// </summary>
public static class UnicodeProperties
{
    /// <summary>The line-breaking class (UAX #14) of the character.</summary>
    public static LineBreakClass GetLineBreakClass(int codePoint) => (LineBreakClass)(UnicodeData.Get(codePoint) & UnicodeData.LineBreakMask);

    /// <summary>The bidirectional class (UAX #9) of the character.</summary>
    public static BidiClass GetBidiClass(int codePoint) => codePoint is < 0 or > 0x10FFFF ? BidiClass.L : (BidiClass)((UnicodeData.Get(codePoint) >> UnicodeData.BidiShift) & UnicodeData.BidiMask);

    /// <summary>
    /// The mirrored counterpart of a character with the Bidi_Mirrored property (UAX #9), or the character itself.
    /// </summary>
    public static int GetMirror(int codePoint)
    {
        // MirrorCodePoints must stay sorted ascending for BinarySearch, and MirrorGlyphs holds
        // each counterpart at the same index; a negative result means the character has no mirror.
        var i = UnicodeTables.MirrorCodePoints.BinarySearch(codePoint);
        return i < 0 ? codePoint : UnicodeTables.MirrorGlyphs[i];
    }

    /// <summary>
    /// Whether the character renders as nothing: the soft hyphen, the invisible format and joining controls, the
    /// bidirectional controls, the variation selectors and the byte order mark.
    /// </summary>
    public static bool IsInvisible(int codePoint) => codePoint switch
    {
        173 or 0x034F or 0x061C or 0x180E => true,
        >= 0x200B and <= 0x200F => true,
        >= 0x202A and <= 0x202E => true,
        >= 0x2060 and <= 0x2069 => true,
        >= 0xFE00 and <= 0xFE0F => true,
        0xFEFF => true,
        _ => false,
    };

    /// <summary>The paired bracket of the character (UAX #9) and whether it is the opening of its pair.</summary>
    internal static (int Other, bool Open) GetBracket(int codePoint)
    {
        // BracketCodePoints must stay sorted, with BracketPairs and BracketOpens parallel to it; a
        // character outside the table gives -1 as its pair.
        var i = UnicodeTables.BracketCodePoints.BinarySearch(codePoint);
        return i < 0 ? (-1, false) : (UnicodeTables.BracketPairs[i], UnicodeTables.BracketOpens[i] == 1);
    }
}
