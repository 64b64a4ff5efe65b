/*
 * Wraps a parsed CFF program so that glyphs can be looked up by name, by CID or by the font's
 * built-in code, and so that their advance widths can be read. The constructor resolves each
 * glyph's charset SID to a name once and fills a name-to-glyph map. A CID-keyed font skips this
 * step and leaves every name null. Widths are computed lazily per glyph: a charstring interpreter,
 * created on first use, reads the width operand, which is combined with the glyph's Private DICT
 * defaults, scaled by the FontMatrix and cached. TryLoad is the only caller of the constructor and
 * turns the parse failures it catches into null.
 */
using Garrarix.Pdf.Fonts.Cff;

namespace Garrarix.Pdf.Extract.FontDecoding;

/// <summary>
/// An embedded bare CFF font program (FontFile3 of subtype <c>Type1C</c> or <c>CIDFontType0C</c>, or the
/// <c>CFF </c> table of an OpenType program), read through <see cref="CffFont"/>: the glyph names its charset
/// gives, its built-in encoding and its charstring widths.
/// </summary>
/// <remarks>
/// The standard strings are public data: the CFF specification's appendix A, as python3-fonttools (Debian)
/// lists them.
/// </remarks>
internal sealed class CffFontProgram : NamedGlyphProgram
{
    /// <summary>The 391 standard strings, indexed by SID; the font's own String INDEX continues at 391.</summary>
    public static readonly string[] StandardStrings =
    [
        ".notdef", "space", "exclam", "quotedbl", "numbersign", "dollar", "percent", "ampersand",
        "quoteright", "parenleft", "parenright", "asterisk", "plus", "comma", "hyphen", "period", "slash",
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "colon", "semicolon",
        "less", "equal", "greater", "question", "at", "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K",
        "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z", "bracketleft",
        "backslash", "bracketright", "asciicircum", "underscore", "quoteleft", "a", "b", "c", "d", "e", "f",
        "g", "h", "i", "j", "k", "l", "m", "n", "o", "p", "q", "r", "s", "t", "u", "v", "w", "x", "y", "z",
        "braceleft", "bar", "braceright", "asciitilde", "exclamdown", "cent", "sterling", "fraction", "yen",
        "florin", "section", "currency", "quotesingle", "quotedblleft", "guillemotleft", "guilsinglleft",
        "guilsinglright", "fi", "fl", "endash", "dagger", "daggerdbl", "periodcentered", "paragraph",
        "bullet", "quotesinglbase", "quotedblbase", "quotedblright", "guillemotright", "ellipsis",
        "perthousand", "questiondown", "grave", "acute", "circumflex", "tilde", "macron", "breve",
        "dotaccent", "dieresis", "ring", "cedilla", "hungarumlaut", "ogonek", "caron", "emdash", "AE",
        "ordfeminine", "Lslash", "Oslash", "OE", "ordmasculine", "ae", "dotlessi", "lslash", "oslash", "oe",
        "germandbls", "onesuperior", "logicalnot", "mu", "trademark", "Eth", "onehalf", "plusminus", "Thorn",
        "onequarter", "divide", "brokenbar", "degree", "thorn", "threequarters", "twosuperior", "registered",
        "minus", "eth", "multiply", "threesuperior", "copyright", "Aacute", "Acircumflex", "Adieresis",
        "Agrave", "Aring", "Atilde", "Ccedilla", "Eacute", "Ecircumflex", "Edieresis", "Egrave", "Iacute",
        "Icircumflex", "Idieresis", "Igrave", "Ntilde", "Oacute", "Ocircumflex", "Odieresis", "Ograve",
        "Otilde", "Scaron", "Uacute", "Ucircumflex", "Udieresis", "Ugrave", "Yacute", "Ydieresis", "Zcaron",
        "aacute", "acircumflex", "adieresis", "agrave", "aring", "atilde", "ccedilla", "eacute",
        "ecircumflex", "edieresis", "egrave", "iacute", "icircumflex", "idieresis", "igrave", "ntilde",
        "oacute", "ocircumflex", "odieresis", "ograve", "otilde", "scaron", "uacute", "ucircumflex",
        "udieresis", "ugrave", "yacute", "ydieresis", "zcaron", "exclamsmall", "Hungarumlautsmall",
        "dollaroldstyle", "dollarsuperior", "ampersandsmall", "Acutesmall", "parenleftsuperior",
        "parenrightsuperior", "twodotenleader", "onedotenleader", "zerooldstyle", "oneoldstyle",
        "twooldstyle", "threeoldstyle", "fouroldstyle", "fiveoldstyle", "sixoldstyle", "sevenoldstyle",
        "eightoldstyle", "nineoldstyle", "commasuperior", "threequartersemdash", "periodsuperior",
        "questionsmall", "asuperior", "bsuperior", "centsuperior", "dsuperior", "esuperior", "isuperior",
        "lsuperior", "msuperior", "nsuperior", "osuperior", "rsuperior", "ssuperior", "tsuperior", "ff",
        "ffi", "ffl", "parenleftinferior", "parenrightinferior", "Circumflexsmall", "hyphensuperior",
        "Gravesmall", "Asmall", "Bsmall", "Csmall", "Dsmall", "Esmall", "Fsmall", "Gsmall", "Hsmall",
        "Ismall", "Jsmall", "Ksmall", "Lsmall", "Msmall", "Nsmall", "Osmall", "Psmall", "Qsmall", "Rsmall",
        "Ssmall", "Tsmall", "Usmall", "Vsmall", "Wsmall", "Xsmall", "Ysmall", "Zsmall", "colonmonetary",
        "onefitted", "rupiah", "Tildesmall", "exclamdownsmall", "centoldstyle", "Lslashsmall", "Scaronsmall",
        "Zcaronsmall", "Dieresissmall", "Brevesmall", "Caronsmall", "Dotaccentsmall", "Macronsmall",
        "figuredash", "hypheninferior", "Ogoneksmall", "Ringsmall", "Cedillasmall", "questiondownsmall",
        "oneeighth", "threeeighths", "fiveeighths", "seveneighths", "onethird", "twothirds", "zerosuperior",
        "foursuperior", "fivesuperior", "sixsuperior", "sevensuperior", "eightsuperior", "ninesuperior",
        "zeroinferior", "oneinferior", "twoinferior", "threeinferior", "fourinferior", "fiveinferior",
        "sixinferior", "seveninferior", "eightinferior", "nineinferior", "centinferior", "dollarinferior",
        "periodinferior", "commainferior", "Agravesmall", "Aacutesmall", "Acircumflexsmall", "Atildesmall",
        "Adieresissmall", "Aringsmall", "AEsmall", "Ccedillasmall", "Egravesmall", "Eacutesmall",
        "Ecircumflexsmall", "Edieresissmall", "Igravesmall", "Iacutesmall", "Icircumflexsmall",
        "Idieresissmall", "Ethsmall", "Ntildesmall", "Ogravesmall", "Oacutesmall", "Ocircumflexsmall",
        "Otildesmall", "Odieresissmall", "OEsmall", "Oslashsmall", "Ugravesmall", "Uacutesmall",
        "Ucircumflexsmall", "Udieresissmall", "Yacutesmall", "Thornsmall", "Ydieresissmall", "001.000",
        "001.001", "001.002", "001.003", "Black", "Bold", "Book", "Light", "Medium", "Regular", "Roman",
        "Semibold"
    ];

    /// <summary>
    /// Glyph names indexed by glyph. Glyph 0 holds .notdef in a name-keyed font, and a glyph whose
    /// SID resolves to no string stays null.
    /// </summary>
    private readonly string?[] _names;
    /// <summary>
    /// TryAdd keeps the first glyph that carries a name, so a duplicate name later in the charset
    /// never replaces it. Ordinal comparison makes lookups case-sensitive.
    /// </summary>
    private readonly Dictionary<string, int> _byName = new(StringComparer.Ordinal);
    /// <summary>
    /// Widths already scaled, indexed by glyph. Null means not read yet; a failed read stores
    /// nothing, so it is tried again on the next call.
    /// </summary>
    private readonly double?[] _widths;
    /// <summary>
    /// For example, a FontMatrix whose first entry is 0.0005 gives 0.5. A missing matrix or a zero
    /// first entry gives 1.0.
    /// </summary>
    private readonly double _scale;
    /// <summary>
    /// Created by the first Width call that reaches the charstrings and reused by every later call.
    /// </summary>
    private CharStringInterpreter? _interpreter;

    private CffFontProgram(CffFont cff)
    {
        Cff = cff;
        // Both arrays are sized by the glyph count, so any index that passes the bound check in
        // Width is valid for both.
        _names = new string?[cff.GlyphCount];
        _widths = new double?[cff.GlyphCount];
        // The FontMatrix's scale against the usual 1/1000 em, by which widths are scaled.
        _scale = cff.FontMatrix is { } matrix && matrix[0] != 0 ? matrix[0] / 0.001 : 1.0;
        // A CID-keyed charset holds CIDs, not names.
        if (cff.IsCidKeyed)
            return;
        for (int glyph = 0; glyph < _names.Length; glyph++)
        {
            // Glyph 0 is named directly. For any other glyph, SID 0 gives null through SidName, so
            // only glyph 0 is ever called .notdef here.
            _names[glyph] = glyph == 0 ? ".notdef" : SidName(cff, cff.GlyphSid(glyph));
            // Null names are left out of the map, so GlyphForName never returns such a glyph.
            if (_names[glyph] is { } name)
                _byName.TryAdd(name, glyph);
        }
    }

    /// <summary>The parsed program.</summary>
    public CffFont Cff { get; }

    /// <inheritdoc />
    public override int GlyphCount => _names.Length;

    /// <inheritdoc />
    public override IReadOnlyList<string?> Names => _names;

    /// <inheritdoc />
    public override bool IsCidKeyed => Cff.IsCidKeyed;

    /// <summary>Reads a CFF program; null when the data is no CFF program this reader can open.</summary>
    public static CffFontProgram? TryLoad(byte[] data)
    {
        try
        {
            // Any exception of the listed types, thrown while parsing or while resolving names in
            // the constructor, becomes null. Other exception types propagate to the caller.
            return new CffFontProgram(new CffFont(data, false));
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or FormatException
            or ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public override int GlyphForName(string name) => _byName.TryGetValue(name, out int glyph) ? glyph : -1;

    /// <inheritdoc />
    public override int GlyphForCid(int cid) => Cff.IsCidKeyed && Cff.GlyphForCid(cid) is var glyph and > 0 ? glyph : -1;

    /// <inheritdoc />
    /// <remarks>The program's own Encoding, standard, expert or custom; .notdef counts as unmapped.</remarks>
    public override int BuiltInGlyph(int code) => Cff.GlyphForCode(code) is var glyph and > 0 ? glyph : -1;

    /// <summary>
    /// The advance width of a glyph: its charstring's width operand over nominalWidthX, else defaultWidthX, in
    /// thousandths of text space.
    /// </summary>
    public override double? Width(int glyph)
    {
        // The unsigned comparison rejects negative and too-large glyphs in one test; for example,
        // -1 becomes 4294967295.
        if ((uint)glyph >= (uint)_names.Length)
            return null;
        if (_widths[glyph] is { } known)
            return known;
        try
        {
            // The font dict index picks the glyph's own Private DICT, so in a CID-keyed font each
            // font dict's nominal and default widths apply.
            PrivateDict defaults = Cff.Privates[Cff.GetFontDictIndex(glyph)];
            // A null width means the charstring gave no width operand. The second result of
            // ReadWidth is discarded.
            double? width = (_interpreter ??= new CharStringInterpreter(Cff)).ReadWidth(glyph, out _);
            // The assignment both caches and returns the value. For example, an operand of 120
            // with nominalWidthX 500 and a scale of 0.5 gives 310. With no operand and
            // defaultWidthX 1000 it gives 500.
            return _widths[glyph] = (width is { } value ? defaults.NominalWidthX + value : defaults.DefaultWidthX) * _scale;
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException
            or IndexOutOfRangeException or ArgumentException)
        {
            // Nothing is cached on failure, so the interpreter runs again for this glyph on the
            // next call.
            return null;
        }
    }

    /// <summary>The string a SID names: a standard string below 391, the font's own String INDEX from there.</summary>
    private static string? SidName(CffFont cff, int sid)
    {
        // SID 0 yields null rather than ".notdef".
        if (sid < StandardStrings.Length)
            return sid > 0 ? StandardStrings[sid] : null;
        // For example, SID 391 becomes index 0 and SID 395 becomes index 4 of the font's String
        // INDEX.
        int index = sid - StandardStrings.Length;
        // A SID past the end of the String INDEX gives null. The string's bytes are read as ASCII.
        return index < cff.Strings.Count ? System.Text.Encoding.ASCII.GetString(cff.Strings[index].Span) : null;
    }
}
