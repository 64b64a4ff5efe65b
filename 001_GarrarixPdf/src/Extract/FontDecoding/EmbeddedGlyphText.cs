using Garrarix.Pdf.Extract.ContentStreams;
using Garrarix.Pdf.Extract.Encodings;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Extract.FontDecoding;

/// <summary>
/// The text an embedded font program's own glyph names stand for, as a last resort for a font that has
/// no ToUnicode CMap and no character collection: each glyph's name, read by the Adobe Glyph List.
/// </summary>
internal sealed class EmbeddedGlyphText
{
    /// <summary>
    /// The standard order of the 258 Macintosh glyph names that a 'post' table of version 1 lists and
    /// version 2 refers to by index below 258 (the TrueType 'post' table specification).
    /// </summary>
    private static readonly string[] StandardNames =
    [
        ".notdef", ".null", "nonmarkingreturn", "space", "exclam", "quotedbl", "numbersign", "dollar", "percent",
        "ampersand", "quotesingle", "parenleft", "parenright", "asterisk", "plus", "comma", "hyphen", "period",
        "slash", "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "colon", "semicolon",
        "less", "equal", "greater", "question", "at", "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M",
        "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z", "bracketleft", "backslash", "bracketright",
        "asciicircum", "underscore", "grave", "a", "b", "c", "d", "e", "f", "g", "h", "i", "j", "k", "l", "m", "n",
        "o", "p", "q", "r", "s", "t", "u", "v", "w", "x", "y", "z", "braceleft", "bar", "braceright", "asciitilde",
        "Adieresis", "Aring", "Ccedilla", "Eacute", "Ntilde", "Odieresis", "Udieresis", "aacute", "agrave",
        "acircumflex", "adieresis", "atilde", "aring", "ccedilla", "eacute", "egrave", "ecircumflex", "edieresis",
        "iacute", "igrave", "icircumflex", "idieresis", "ntilde", "oacute", "ograve", "ocircumflex", "odieresis",
        "otilde", "uacute", "ugrave", "ucircumflex", "udieresis", "dagger", "degree", "cent", "sterling", "section",
        "bullet", "paragraph", "germandbls", "registered", "copyright", "trademark", "acute", "dieresis", "notequal",
        "AE", "Oslash", "infinity", "plusminus", "lessequal", "greaterequal", "yen", "mu", "partialdiff", "summation",
        "product", "pi", "integral", "ordfeminine", "ordmasculine", "Omega", "ae", "oslash", "questiondown",
        "exclamdown", "logicalnot", "radical", "florin", "approxequal", "Delta", "guillemotleft", "guillemotright",
        "ellipsis", "nonbreakingspace", "Agrave", "Atilde", "Otilde", "OE", "oe", "endash", "emdash", "quotedblleft",
        "quotedblright", "quoteleft", "quoteright", "divide", "lozenge", "ydieresis", "Ydieresis", "fraction",
        "currency", "guilsinglleft", "guilsinglright", "fi", "fl", "daggerdbl", "periodcentered", "quotesinglbase",
        "quotedblbase", "perthousand", "Acircumflex", "Ecircumflex", "Aacute", "Edieresis", "Egrave", "Iacute",
        "Icircumflex", "Idieresis", "Igrave", "Oacute", "Ocircumflex", "apple", "Ograve", "Uacute", "Ucircumflex",
        "Ugrave", "dotlessi", "circumflex", "tilde", "macron", "breve", "dotaccent", "ring", "cedilla",
        "hungarumlaut", "ogonek", "caron", "Lslash", "lslash", "Scaron", "scaron", "Zcaron", "zcaron", "brokenbar",
        "Eth", "eth", "Yacute", "yacute", "Thorn", "thorn", "minus", "multiply", "onesuperior", "twosuperior",
        "threesuperior", "onehalf", "onequarter", "threequarters", "franc", "Gbreve", "gbreve", "Idotaccent",
        "Scedilla", "scedilla", "Cacute", "cacute", "Ccaron", "ccaron", "dcroat"
    ];

    private readonly string?[] _names;
    private readonly Func<int, int> _cidToGlyph;

    private EmbeddedGlyphText(string?[] names, Func<int, int> cidToGlyph)
    {
        _names = names;
        _cidToGlyph = cidToGlyph;
    }

    /// <summary>The text of a glyph; null when it has no name, or a name that stands for nothing known.</summary>
    public string? ForGlyph(int glyph) =>
        (uint)glyph < (uint)_names.Length && _names[glyph] is { } name && name != ".notdef" ? GlyphList.ToUnicode(name) : null;

    /// <summary>The text of the glyph a CID selects.</summary>
    public string? ForCid(int cid) => ForGlyph(_cidToGlyph(cid));

    /// <summary>
    /// The glyph names of an OpenType program's 'post' table, with <paramref name="cidToGlyph"/> to pick a
    /// CID's glyph; null when the table names no glyphs.
    /// </summary>
    public static EmbeddedGlyphText? FromOpenType(OpenTypeFont font, Func<int, int> cidToGlyph) =>
        font.TryGetTableData("post", out var post) && PostGlyphNames(post.Span, font.GlyphCount) is { } names
            ? new EmbeddedGlyphText(names, cidToGlyph)
            : null;

    /// <summary>
    /// The names of a CIDFontType2 font's embedded TrueType program, with its CIDToGIDMap; null when the
    /// font has no such program or it names no glyphs.
    /// </summary>
    public static EmbeddedGlyphText? ForCidFont(PdfDictionary? cidFont, PdfDictionary? descriptor, List<string> warnings)
    {
        if (cidFont is null || descriptor?.Get(PdfName.Of("FontFile2")) is not PdfStream program
            || PdfValue.Decode(program, warnings) is not { } data)
            return null;

        OpenTypeFont font;
        try
        {
            font = OpenTypeFont.Load(data, 0);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            warnings.Add("The embedded TrueType program cannot be read: " + exception.Message);
            return null;
        }

        // Without a map, or with /Identity, a CID is its glyph; a stream maps each CID to two bytes of glyph.
        byte[]? map = cidFont.Get(PdfName.Of("CIDToGIDMap"))?.Resolve() is PdfStream stream ? PdfValue.Decode(stream, warnings) : null;
        Func<int, int> cidToGlyph = map is null
            ? static cid => cid
            : cid => cid >= 0 && 2 * cid + 1 < map.Length ? map[2 * cid] << 8 | map[2 * cid + 1] : 0;
        return FromOpenType(font, cidToGlyph);
    }

    /// <summary>
    /// The glyph names a 'post' table gives, indexed by glyph: version 1 lists the standard names, version 2
    /// names each glyph by a standard index or one of its own strings. Null for a table that names no glyphs.
    /// </summary>
    public static string?[]? PostGlyphNames(ReadOnlySpan<byte> post, int glyphCount)
    {
        if (post.Length < 32)
            return null;
        uint version = (uint)(post[0] << 24 | post[1] << 16 | post[2] << 8 | post[3]);
        if (version == 0x00010000)
            return StandardNames.Take(Math.Min(glyphCount, StandardNames.Length)).ToArray();
        if (version != 0x00020000 || post.Length < 34)
            return null;

        int count = post[32] << 8 | post[33];
        int indexes = 34;
        int strings = indexes + 2 * count;
        if (strings > post.Length)
            return null;

        // The table's own names are Pascal strings, one after another.
        var own = new List<string>();
        for (int at = strings; at < post.Length;)
        {
            int length = post[at];
            if (at + 1 + length > post.Length)
                break;
            own.Add(System.Text.Encoding.ASCII.GetString(post.Slice(at + 1, length)));
            at += 1 + length;
        }

        var names = new string?[Math.Min(count, Math.Max(glyphCount, 0))];
        for (int glyph = 0; glyph < names.Length; glyph++)
        {
            int index = post[indexes + 2 * glyph] << 8 | post[indexes + 2 * glyph + 1];
            names[glyph] = index < StandardNames.Length ? StandardNames[index]
                : index - StandardNames.Length < own.Count ? own[index - StandardNames.Length] : null;
        }

        return names;
    }
}
