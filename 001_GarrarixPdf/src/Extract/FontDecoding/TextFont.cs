using System.Collections.Generic;
using Garrarix.Pdf.Extract.ContentStreams;
using Garrarix.Pdf.Extract.Encodings;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Fonts.OpenType;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Extract.FontDecoding;

/// <summary>
///     One font, reduced to the queries the interpreter and the model need: character codes to Unicode text and widths
///     to fractions of the text space. When a <c>ToUnicode</c> map is missing or unusable, simple fonts decode through
///     their encoding, and a composite falls back to a Unicode CMap's own codes, to the legacy code tables of a
///     predefined encoding, to Adobe's published Unicode collection, and to the embedded program's glyphs.
/// </summary>
internal sealed partial class TextFont
{
    /// <summary>Bits of a font descriptor's <c>Flags</c> entry.</summary>
    private const int FlagFixedPitch = 0x01;
    private const int FlagSymbolic = 0x04;
    private const int FlagItalic = 0x40;
    private const int FlagForceBold = 0x40000;

    /// <summary>Simple-font text and shape-name marks by code. Empty above 0xFF.</summary>
    private readonly string[] _simpleText = new string[256];
    /// <summary>
    /// This parallels _simpleText and tells GetShapeText which codes were named by a program or a
    /// Differences entry.
    /// </summary>
    private readonly bool[] _shapeNamed = new bool[256];

    private CMap _toUnicode;
    private CMap _encoding;
    internal enum UnicodeForm
    {
        None, Utf16, Utf32, Utf8
    }
    private UnicodeForm _unicodeForm;

    /// <summary>Composite text without a usable ToUnicode: code to character through a predefined CID-keyed encoding's CMap resource (§9.7.5.2).</summary>
    private PredefinedCharacterSet _legacyCodes;
    /// <summary>Composite text without a usable ToUnicode: code to character through a predefined encoding's codespace over Adobe's published per-collection mapping (§9.7.5.2).</summary>
    private CodeTextTable _collection;
    private EmbeddedGlyphText _programText;
    private readonly double[] _simpleWidths = new double[256];

    /// <summary>Widths by CID. Sparse and bounded by the W array itself, never sized by a CID or a range counter read from the file.</summary>
    private readonly Dictionary<int, double> _cidWidths = new();
    private readonly RangeLookup<double> _cidWidthRanges = new();
    /// <summary>
    /// One full unit. LoadComposite replaces it with DW.
    /// </summary>
    private double _defaultWidth = 1;

    /// <summary>Glyph space to text space. A Type 3 font's own matrix.</summary>
    public PdfMatrix FontMatrix { get; private init; } = new(0.001, 0, 0, 0.001, 0, 0);

    /// <summary>Typographic height bounds in text-space units.</summary>
    public double Ascent { get; private init; } = 0.8;
    public double Descent { get; private init; } = -0.2;

    /// <summary>The default vertical advance from <c>DW2</c> in text-space units; −1 when none is declared or the declared one is zero.</summary>
    public double VerticalAdvance { get; private init; } = -1;
    /// <summary>
    /// Only simple fonts recompute this. Composite fonts keep 0.25.
    /// </summary>
    public double SpaceWidth { get; private set; } = 0.25;

    /// <summary>The font's resource dictionary.</summary>
    public PdfDictionary Dictionary { get; private set; }

    public ExtractedFont Info { get; }
    public bool IsComposite { get; private init; }
    public bool IsVertical { get; private init; }

    /// <summary>A font that decodes codes through the WinAnsi encoding with a half-em width.</summary>
    public static TextFont Fallback { get; } = CreateFallback();

    private TextFont(ExtractedFont info) => Info = info;

    /// <summary>Loads a font from its resource dictionary.</summary>
    public static TextFont Load(PdfDictionary font, List<string> warnings)
    {
        // A missing Subtype is read as a Type 1 font.
        string subtype = PdfValue.Name(font.Get(PdfName.Subtype)) ?? "Type1";
        TextFont loaded = subtype == "Type0" ? LoadComposite(font, warnings) : LoadSimple(font, subtype, warnings);
        // Assigned here because both loaders construct the instance themselves.
        loaded.Dictionary = font;
        return loaded;
    }

    /// <summary>Reads the next character code from a string operand under this font's encoding.</summary>
    public int ReadCode(ReadOnlySpan<byte> bytes, int position, out int length)
    {
        // Only composite fonts have an encoding. Simple fonts read one byte per code.
        if (_encoding == null)
        {
            length = 1;
            return bytes[position];
        }

        return _encoding.ReadCode(bytes, position, out length);
    }

    /// <summary>Character information for a code, or null when none exists anywhere in the font.</summary>
    public string GetText(int code)
    {
        // ToUnicode, when usable, wins over every other source for both font kinds.
        string text = _toUnicode?.ToUnicode(code);
        if (text != null)
            return text;
        // Simple fonts have no further fallback, and codes above 255 yield null.
        if (!IsComposite)
            return (uint)code < 256 ? _simpleText[code] : null;
        if (_unicodeForm != UnicodeForm.None)
        {
            // The code's byte length is passed because a numeric code alone does not say how many
            // bytes it spanned, e.g. 0x41 against 0x0041.
            string unicode = UnicodeText(code, _unicodeForm, _encoding.CodeLength(code));
            if (unicode != null)
                return unicode;
        }

        string legacy = _legacyCodes?.GetText(code, _encoding.CodeLength(code));
        if (legacy != null)
            return legacy;

        // Clamping a negative CID to 0 keeps the uint cast below from wrapping to a huge CID.
        int cid = System.Math.Max(_encoding.ToCid(code), 0);
        return _collection?.GetText((uint)cid) ?? _programText?.ForCid(cid);
    }

    /// <summary>The CID a code selects; codes of a simple font select themselves.</summary>
    public int ToCid(int code) => IsComposite && _encoding != null ? _encoding.ToCid(code) : code;

    /// <summary>
    ///     The character an embedded program or a <c>Differences</c> entry names for a simple-font code (ISO 32000 §9.6.6.2).
    ///     Null unless this is a simple font whose code is marked as named.
    /// </summary>
    public string GetShapeText(int code) => !IsComposite && (uint)code < 256 && _shapeNamed[code] ? _simpleText[code] : null;

    /// <summary>The encoding's own character for a simple-font code (PDF 32000-1 §9.6.6), whether or not a program names it.</summary>
    public string GetEncodingText(int code) => !IsComposite && (uint)code < 256 ? _simpleText[code] : null;

    /// <summary>The number of bytes a code occupies.</summary>
    public int CodeLength(int code) => _encoding?.CodeLength(code) ?? 1;

    /// <summary>The encoding's declared codespace ranges (PDF 32000-1 §9.7.6.2). Empty for a simple font.</summary>
    public IEnumerable<(int low, int high, int length)> Codespaces => _encoding?.Codespaces ?? System.Array.Empty<(int, int, int)>();
    /// <summary>
    /// This gives the same result as ToCid, since only composite fonts carry an encoding.
    /// </summary>
    public int GetCid(int code) => _encoding?.ToCid(code) ?? code;
    public double GetWidth(int code)
    {
        if (!IsComposite)
            return (uint)code < 256 ? _simpleWidths[code] : 0;
        // Composite fonts always carry an encoding, because every branch in LoadComposite assigns
        // one.
        int cid = _encoding.ToCid(code);
        // An individual W entry wins over a W range, which wins over DW. All values are already in
        // text-space units.
        return _cidWidths.TryGetValue(cid, out var width) ? width : _cidWidthRanges.TryFind(cid, out var ranged) ? ranged : _defaultWidth;
    }

    /// <summary>A font that acts as the WinAnsi encoding with the substitute width.</summary>
    private static TextFont CreateFallback()
    {
        // The fallback never runs FillSimpleWidths, so SpaceWidth stays 0.25 and no code is marked
        // as named.
        TextFont font = new(new ExtractedFont("Unknown", "Type1", false, false, false, false));
        for (int code = 0; code < 256; code++)
        {
            font._simpleText[code] = GlyphList.Decode(BaseEncoding.WinAnsi, code);
            font._simpleWidths[code] = 500.0 / 1000.0;
        }

        return font;
    }

    // ------------------------------------------------------------------------------------------
    //  Simple fonts
    // ------------------------------------------------------------------------------------------
    private static PdfName ToUnicodeKey { get; } = PdfName.Of("ToUnicode");
    private static PdfName EncodingKey { get; } = PdfName.Of("Encoding");
    private static PdfName BaseEncodingKey { get; } = PdfName.Of("BaseEncoding");
    private static PdfName DifferencesKey { get; } = PdfName.Of("Differences");
    private static PdfName BaseFontKey { get; } = PdfName.Of("BaseFont");
    private static PdfName FontDescriptorKey { get; } = PdfName.Of("FontDescriptor");
    private static PdfName DescendantFontsKey { get; } = PdfName.Of("DescendantFonts");
    private static PdfName FirstCharKey { get; } = PdfName.Of("FirstChar");
    private static PdfName WidthsKey { get; } = PdfName.Of("Widths");
    private static PdfName FontMatrixKey { get; } = PdfName.Of("FontMatrix");
    private static PdfName FontBBoxKey { get; } = PdfName.Of("FontBBox");
    private static PdfName WKey { get; } = PdfName.Of("W");
    private static PdfName DWKey { get; } = PdfName.Of("DW");
    private static PdfName DW2Key { get; } = PdfName.Of("DW2");
    private static PdfName NameKey { get; } = PdfName.Of("Name");
    private static PdfName CIDSystemInfoKey { get; } = PdfName.Of("CIDSystemInfo");

    private static TextFont LoadSimple(PdfDictionary font, string subtype, List<string> warnings)
    {
        string baseFont = PdfValue.Name(font.Get(BaseFontKey)) ?? PdfValue.Name(font.Get(NameKey)) ?? (subtype == "Type3" ? "Type3" : "Unknown");

        //  This cannot require a FontDescriptor: the standard fourteen appear without one.
        PdfDictionary descriptor = PdfValue.Dictionary(font.Get(FontDescriptorKey));
        // The subset prefix is stripped so that a subset of a standard face still finds its
        // metrics.
        string standard = StandardFontName(ExtractedFont.StripSubsetPrefix(baseFont));

        //  Type3 programs are procedures, not widths in thousandths: the font's own matrix and bounding box are
        //  the only ground truth (PDF 32000-1 §9.6.5). Every other type uses the fixed thousandths matrix.
        PdfMatrix fontMatrix = subtype == "Type3" ? PdfValue.Matrix(font.Get(FontMatrixKey)) ?? new PdfMatrix(0.001, 0, 0, 0.001, 0, 0) : new PdfMatrix(0.001, 0, 0, 0.001, 0, 0);
        (double ascent, double descent) = VerticalMetrics(descriptor, subtype == "Type3" ? PdfValue.Rectangle(font.Get(FontBBoxKey)) : null, fontMatrix, standard);
        TextFont loaded = new(Describe(baseFont, subtype, descriptor)) { FontMatrix = fontMatrix, Ascent = ascent, Descent = descent, _toUnicode = ReadToUnicode(font, warnings) };
        // This must run before FillSimpleWidths: the width pass measures standard faces by each
        // code's decoded text and finds the space code by searching _simpleText for " ".
        loaded.FillSimpleEncoding(font, descriptor, subtype, standard, warnings);
        loaded.FillSimpleWidths(font, descriptor, standard, fontMatrix);
        return loaded;
    }

    // ------------------------------------------------------------------------------------------
    //  Composite fonts
    // ------------------------------------------------------------------------------------------
    private static TextFont LoadComposite(PdfDictionary font, List<string> warnings)
    {
        string baseFont = PdfValue.Name(font.Get(BaseFontKey)) ?? "Unknown";
        // DescendantFonts is normally a one-element array, but a bare dictionary is accepted. An
        // empty array leaves no CIDFont, so DW and the metrics take their defaults.
        PdfDictionary descendants = font.Get(DescendantFontsKey)?.Resolve() is { } resolved ? resolved is PdfArray array ? array.Count > 0 ? PdfValue.Dictionary(array[0]) : null : resolved as PdfDictionary : null;
        PdfDictionary cidFont = descendants;
        PdfDictionary descriptor = PdfValue.Dictionary(cidFont?.Get(FontDescriptorKey));

        UnicodeForm unicodeForm = UnicodeForm.None;
        bool windowsMappings = true;
        string collection = null;
        PredefinedCharacterSet legacy = null;
        CMap encoding;
        switch (font.Get(EncodingKey))
        {
            // Under Identity-H and Identity-V each two-byte code is its own CID. The V form writes
            // vertically.
            case PdfName name when name.ToString() is "Identity-H" or "Identity-V":
                {
                    encoding = CMap.Identity(name.ToString() == "Identity-V");
                    break;
                }

            case PdfName name:
                {
                    string cmapName = name.ToString();
                    unicodeForm = UnicodeFormOf(cmapName);
                    //  Legacy character codes are tried only for a CMap that does not encode Unicode itself (§9.7.5.2).
                    legacy = unicodeForm == UnicodeForm.None ? PredefinedCharacterSet.For(cmapName) : null;
                    // With no registry loaded, every predefined name takes the codespace-only
                    // branch.
                    PredefinedCMaps registry = PredefinedCMaps.Current;
                    if (registry?.Get(cmapName) is { } predefined)
                    {
                        encoding = predefined;
                        collection = registry.OrderingOf(cmapName);
                    }
                    else
                    {
                        // A "-V" suffix selects vertical writing for the identity fallback.
                        encoding = CMap.PredefinedCodespace(cmapName) ?? CMap.Identity(cmapName.EndsWith("-V", System.StringComparison.Ordinal));
                        // An unrecognised predefined CMap only splits codes. Clearing this flag
                        // keeps the collection table from being applied to CIDs that were never
                        // really mapped.
                        windowsMappings = false;
                    }

                    // The warning fires only when nothing could supply text for this CMap: no
                    // Unicode form, no legacy table with non-ASCII codes, and no registry entry.
                    if (unicodeForm == UnicodeForm.None && (legacy?.IsAsciiOnly ?? true) && !windowsMappings)
                        warnings.Add($"The predefined CMap /{cmapName} is not supported; its codes have no Unicode text.");
                    break;
                }

            case PdfStream stream:
                {
                    byte[] data = PdfValue.Decode(stream, warnings);
                    // An undecodable embedded CMap falls back to horizontal identity, as does a
                    // missing or unexpected Encoding below.
                    encoding = data != null ? CMap.Parse(data) : CMap.Identity(vertical: false);
                    break;
                }

            default:
                encoding = CMap.Identity(vertical: false);
                break;
        }

        CMap toUnicode = ReadToUnicode(font, warnings);
        // DW defaults to 1000 thousandths, a full unit.
        double defaultWidth = PdfValue.Number(cidFont?.Get(DWKey), 1000) / 1000;

        //  DW2 holds the default vertical origin and advance in thousandths of a text-space unit
        //  (PDF 32000-1 §9.7.4.3); only its second entry, the advance, is read here.
        double verticalAdvance = -1;
        // DW2 is read only with exactly two entries. The advance defaults to −1000, i.e. −1.0.
        if (cidFont?.Get(DW2Key) is PdfArray w2 && w2.Count == 2)
            verticalAdvance = PdfValue.Number(w2[1], -1000) / 1000;

        (double ascent, double descent) = VerticalMetrics(descriptor, null, new PdfMatrix(0.001, 0, 0, 0.001, 0, 0), null);

        // Composite metrics come only from the descriptor. A zero vertical advance is treated as
        // undeclared.
        TextFont loaded = new(Describe(baseFont, "Type0", descriptor))
        {
            IsComposite = true, IsVertical = encoding.IsVertical, Ascent = ascent, Descent = descent,
            VerticalAdvance = verticalAdvance == 0 ? -1 : verticalAdvance
        };
        loaded._encoding = encoding;
        loaded._toUnicode = toUnicode;
        loaded._unicodeForm = unicodeForm;
        loaded._legacyCodes = legacy;
        // The collection table needs no ToUnicode and a CMap that the registry knows or that was
        // never a predefined name. The registry's ordering wins over the CIDFont's CIDSystemInfo.
        loaded._collection = toUnicode == null && windowsMappings ? CidToUnicode.Current?.For(collection ?? AdobeOrdering(cidFont)) : null;
        // Glyph names from the embedded program are the last resort. They are loaded only with no
        // ToUnicode, no collection table, no Uni* form and no legacy table beyond ASCII.
        loaded._programText = toUnicode == null && loaded._collection == null && unicodeForm == UnicodeForm.None && (legacy?.IsAsciiOnly ?? true) ? EmbeddedGlyphText.ForCidFont(cidFont, descriptor, warnings) : null;
        loaded._defaultWidth = defaultWidth;
        // Without W, every CID takes DW.
        loaded.ReadCidWidths(cidFont?.Get(WKey) as PdfArray);
        return loaded;
    }

    /// <summary>How a predefined CMap by name encodes character codes as Unicode (PDF 32000-1 §9.7.5.2): the <c>Uni*</c> families and their suffixed variants; None for any other CMap.</summary>
    internal static UnicodeForm UnicodeFormOf(string cmapName)
    {
        if (!cmapName.StartsWith("Uni", System.StringComparison.Ordinal))
            return UnicodeForm.None;
        // "-UCS2" has no trailing dash, so UniJIS-UCS2-HW-H maps to Utf16 as well as
        // UniJIS-UCS2-H.
        if (cmapName.Contains("-UCS2", System.StringComparison.Ordinal) || cmapName.Contains("-UTF16-", System.StringComparison.Ordinal))
            return UnicodeForm.Utf16;
        if (cmapName.Contains("-UTF32-", System.StringComparison.Ordinal))
            return UnicodeForm.Utf32;
        // A Uni* name with none of these markers is treated like any other CMap.
        return cmapName.Contains("-UTF8-", System.StringComparison.Ordinal) ? UnicodeForm.Utf8 : UnicodeForm.None;
    }

    /// <summary>
    /// The text a code of <paramref name="length"/> bytes stands for under a Unicode CMap's own form: a two-byte
    /// UTF-16 code is one unit and a four-byte one a surrogate pair, a UTF-32 code is one code point, and a UTF-8
    /// code is its bytes decoded. Null when the code is no complete, valid character in that form.
    /// </summary>
    internal static string UnicodeText(int code, UnicodeForm form, int length)
    {
        switch (form)
        {
            case UnicodeForm.Utf16 when length == 2:
                // A lone surrogate unit is no character.
                return char.IsSurrogate((char)code) ? null : ((char)code).ToString();
            case UnicodeForm.Utf16 when length == 4:
                char high = (char)(code >>> 16), low = (char)code;
                return char.IsSurrogatePair(high, low) ? new string([high, low]) : null;
            case UnicodeForm.Utf32 when length == 4:
                return System.Text.Rune.IsValid(code) ? char.ConvertFromUtf32(code) : null;
            case UnicodeForm.Utf8 when length is >= 1 and <= 4:
                System.Span<byte> bytes = stackalloc byte[length];
                for (int i = 0; i < length; i++)
                    bytes[i] = (byte)(code >>> (8 * (length - 1 - i)));
                // Only a single, complete and valid sequence names a character.
                return System.Text.Rune.DecodeFromUtf8(bytes, out System.Text.Rune rune, out int used)
                    == System.Buffers.OperationStatus.Done && used == length ? rune.ToString() : null;
            default:
                return null;
        }
    }

    /// <summary>The CIDFont's declared character collection: the CJK ones have published Unicode correspondences (PDF 32000-1 §9.7.3.1).</summary>
    internal static string AdobeOrdering(PdfDictionary cidFont)
    {
        PdfDictionary info = SafeResolve(cidFont?.Get(CIDSystemInfoKey)) as PdfDictionary;
        // Registry must be exactly "Adobe". References that fail to resolve count as absent rather
        // than throwing.
        if (info == null || (SafeResolve(info.Get(PdfName.Of("Registry"))) as PdfString)?.ToText() != "Adobe")
            return null;
        string name = (SafeResolve(info.Get(PdfName.Of("Ordering"))) as PdfString)?.ToText();
        // Other orderings, such as Identity, have no collection table here.
        return name is "GB1" or "CNS1" or "Japan1" or "Korea1" ? name : null;
    }

    private static CMap ReadToUnicode(PdfDictionary font, List<string> warnings)
    {
        if (font.Get(ToUnicodeKey) is PdfStream stream)
        {
            byte[] data = PdfValue.Decode(stream, warnings);
            if (data != null)
            {
                CMap map = CMap.Parse(data);
                // A ToUnicode CMap without Unicode mappings is treated as absent, so the fallbacks
                // still apply.
                if (map.HasUnicodeMappings)
                    return map;
            }
        }

        return null;
    }

    /// <summary>
    ///     Vertical metrics in text-space units (positive up), from a Type3 font's own bounding box, else from the
    ///     descriptor's Ascent/Descent, else from the standard-14 metrics, in that order.
    /// </summary>
    private static (double ascent, double descent) VerticalMetrics(PdfDictionary descriptor, PdfRectangle? type3Box, PdfMatrix fontMatrix, string standard)
    {
        //  The bounding box is mapped through the font matrix into text space.
        if (type3Box is { } box)
        {
            (double, double y) top = fontMatrix.Transform(0, box.Top), bottom = fontMatrix.Transform(0, box.Bottom);
            // The box must still run upward after the matrix. With the default matrix, a Top of
            // 800 and a Bottom of −200 give (0.8, −0.2). A flipped result falls through to the
            // descriptor.
            if (top.y > bottom.y)
                return (top.y, bottom.y);
        }

        double ascent = PdfValue.Number(descriptor?.Get(PdfName.Of("Ascent")));
        double descent = PdfValue.Number(descriptor?.Get(PdfName.Of("Descent")));
        // Standard metrics replace both values, but only when the descriptor gives no positive
        // Ascent.
        if (ascent <= 0 && standard != null)
        {
            PdfStandardFontMetrics measured = PdfStandardFontMetrics.For(standard);
            ascent = measured.Ascent;
            descent = measured.Descent;
        }

        // An ascent outside (0, 3000] thousandths is discarded in favour of 0.8 and −0.2.
        if (ascent is <= 0 or > 3000)
            return (0.8, -0.2);

        // Descent is clamped to [−1000, 0]. Ascent 718 and Descent −207 give (0.718, −0.207), and
        // a positive Descent becomes 0.
        return (ascent / 1000, System.Math.Clamp(descent, -1000, 0) / 1000);
    }

    /// <summary>Font identity combined across the descriptor, the subset-name prefix, and the standard names.</summary>
    private static ExtractedFont Describe(string baseFont, string subtype, PdfDictionary descriptor)
    {
        int flags = (int)PdfValue.Number(descriptor?.Get(PdfName.Of("Flags")));
        bool embedded = descriptor != null && (descriptor.ContainsKey(PdfName.Of("FontFile")) || descriptor.ContainsKey(PdfName.Of("FontFile2")) || descriptor.ContainsKey(PdfName.Of("FontFile3")));
        double weight = PdfValue.Number(descriptor?.Get(PdfName.Of("FontWeight")));
        double angle = PdfValue.Number(descriptor?.Get(PdfName.Of("ItalicAngle")));
        string name = ExtractedFont.StripSubsetPrefix(baseFont);
        // A font counts as bold if ForceBold is set, FontWeight is at least 600, or the name
        // contains Bold, Black or Heavy in any case.
        bool bold = (flags & FlagForceBold) != 0 || weight >= 600 || name.Contains("Bold", System.StringComparison.OrdinalIgnoreCase) || name.Contains("Black", System.StringComparison.OrdinalIgnoreCase) || name.Contains("Heavy", System.StringComparison.OrdinalIgnoreCase);
        // Any nonzero ItalicAngle counts as italic.
        bool italic = (flags & FlagItalic) != 0 || angle != 0 || name.Contains("Italic", System.StringComparison.OrdinalIgnoreCase) || name.Contains("Oblique", System.StringComparison.OrdinalIgnoreCase);
        string standard = StandardFontName(name);
        bool mono = (flags & FlagFixedPitch) != 0 || (standard?.StartsWith("Courier", System.StringComparison.Ordinal) ?? false);
        return new(baseFont, subtype, embedded, bold, italic, mono);
    }

    /// <summary>The standard-14 font name a BaseFont designates, or null.</summary>
    internal static string StandardFontName(string name)
    {
        // Spaces are removed, then style words after a comma or dash are collected.
        // "Arial,BoldItalic" gives Helvetica-BoldOblique, and "TimesNewRomanPS-ItalicMT" gives
        // Times-Italic.
        string compact = name.Replace(" ", string.Empty, System.StringComparison.Ordinal);
        int comma = compact.IndexOf(',', System.StringComparison.Ordinal);
        string tail = comma >= 0 ? compact[(comma + 1)..] : string.Empty;
        string stem = comma >= 0 ? compact[..comma] : compact;
        int dash = stem.IndexOf('-', System.StringComparison.Ordinal);
        // With both a comma and a dash, as in "Arial-Bold,Italic", both tails are joined and the
        // font counts as bold and italic.
        if (dash >= 0)
        {
            tail += stem[(dash + 1)..];
            stem = stem[..dash];
        }

        bool bold = tail.Contains("Bold", System.StringComparison.OrdinalIgnoreCase);
        bool italic = tail.Contains("Italic", System.StringComparison.OrdinalIgnoreCase) || tail.Contains("Oblique", System.StringComparison.OrdinalIgnoreCase);

        static string Variant(string family, bool bold, bool italic, string slant, string regular)
        {
            // Times names its slanted faces "Italic" and its upright face "Times-Roman". Helvetica
            // and Courier use "Oblique" and the bare family name.
            if (bold)
                return italic ? family + "-Bold" + slant : family + "-Bold";
            return italic ? family + "-" + slant : regular;
        }

        return stem switch
        {
            "Helvetica" or "Arial" or "ArialMT" => Variant("Helvetica", bold, italic, "Oblique", "Helvetica"),
            "Times" or "Times New Roman" or "TimesNewRomanPS" or "TimesNewRoman" or "TimesNewRomanPSMT" => Variant("Times", bold, italic, "Italic", "Times-Roman"),
            "Courier" or "CourierNew" or "CourierNewPSMT" => Variant("Courier", bold, italic, "Oblique", "Courier"),
            "Symbol" or "SymbolMT" => "Symbol",
            "ZapfDingbats" => "ZapfDingbats",
            _ => null
        };
    }

    // ------------------------------------------------------------------------------------------
    //  Widths
    // ------------------------------------------------------------------------------------------
    /// <summary>Resolves a value; a reference that fails to resolve yields null rather than an exception.</summary>
    internal static PdfObject SafeResolve(PdfObject value)
    {
        try
        {
            // Every failure except running out of memory is swallowed.
            return value?.Resolve();
        }
        catch (System.Exception ex) when (ex is not System.OutOfMemoryException)
        {
            return null;
        }
    }

    private void ReadCidWidths(PdfArray widths)
    {
        if (widths == null)
            return;

        for (int i = 0; i + 1 < widths.Count;)
        {
            //  A CID is 16 bits (PDF 32000-1 §9.7.4.3): a figure beyond it is malformed data, not an invitation
            //  to grow. Clamping keeps both the sparse map and the range counter bounded, no matter what a file
            //  declares.
            int start = (int)System.Math.Clamp(PdfValue.Number(widths[i]), 0, 65536);
            if (widths.Get(i + 1) is PdfArray individual)
            {
                // An explicit list covers consecutive CIDs: 120 [400 500] gives CID 120 a width of
                // 0.4 and CID 121 a width of 0.5. A start clamped to 65536 writes nothing.
                for (int k = 0; k < individual.Count && start + k <= 65535; k++)
                    _cidWidths[start + k] = PdfValue.Number(individual[k]) / 1000;
                i += 2;
            }
            else
            {
                // A range needs three items (first, last, width). A trailing incomplete triple
                // ends the scan.
                if (i + 2 >= widths.Count)
                    break;
                int end = (int)System.Math.Clamp(PdfValue.Number(widths[i + 1]), 0, 65535);
                // A triple such as 10 20 600 gives CIDs 10 through 20 a width of 0.6.
                _cidWidthRanges.Add(start, end, PdfValue.Number(widths[i + 2]) / 1000);
                i += 3;
            }
        }
    }

    private static string[] BuiltInText(PdfDictionary descriptor, string subtype, bool symbolic, List<string> warnings)
    {
        if (descriptor == null)
            return null;

        // These are tried in order, and the first stream that decodes decides the result, even a
        // null one. Later streams are not consulted.
        if (descriptor.Get(PdfName.Of("FontFile")) is PdfStream type1)
        {
            byte[] data = PdfValue.Decode(type1, warnings);
            if (data != null)
                return FromNamedGlyphs(Type1FontProgram.TryLoad(data, (int)PdfValue.Number(type1.Dictionary.Get(PdfName.Of("Length1")))));
        }

        if (descriptor.Get(PdfName.Of("FontFile3")) is PdfStream bare && PdfValue.Name(bare.Dictionary.Get(PdfName.Subtype)) == "Type1C")
        {
            byte[] data = PdfValue.Decode(bare, warnings);
            if (data != null)
                return FromNamedGlyphs(CffFontProgram.TryLoad(data));
        }

        if (descriptor.Get(PdfName.Of("FontFile3")) is PdfStream open && PdfValue.Name(open.Dictionary.Get(PdfName.Subtype)) == "OpenType")
        {
            byte[] data = PdfValue.Decode(open, warnings);
            if (data != null)
            {
                OpenTypeFont font = LoadOpenType(data);
                if (font != null)
                {
                    //  An OpenType program can wrap either outline technology; a CFF one names its glyphs
                    //  through its charset.
                    if (font.TryGetTableData("CFF ", out var cff))
                        return FromNamedGlyphs(CffFontProgram.TryLoad(cff.ToArray()));
                    //  Otherwise only a symbolic program's cmap supplies the built-in text (PDF 32000-1 §9.6.6.4).
                    return !symbolic ? null : FromSymbolicTrueType(font);
                }
            }
        }

        // Only a symbolic TrueType takes text from FontFile2. A nonsymbolic one decodes through
        // its base encoding.
        if (subtype == "TrueType" && symbolic && descriptor.Get(PdfName.Of("FontFile2")) is PdfStream truetype)
        {
            byte[] data = PdfValue.Decode(truetype, warnings);
            if (data != null)
                return FromSymbolicTrueType(data);
        }

        return null;
    }

    /// <summary>The built-in text of a named-glyph program: each code's glyph name through the glyph list; null when none maps.</summary>
    private static string[] FromNamedGlyphs(NamedGlyphProgram program)
    {
        // A CID-keyed program has no single-byte built-in encoding to read.
        if (program == null || program.IsCidKeyed)
            return null;
        string[] result = new string[256];
        bool any = false;
        for (int code = 0; code < 256; code++)
        {
            int glyph = program.BuiltInGlyph(code);
            // Glyph 0 and indices outside the name table are skipped.
            if (glyph <= 0 || glyph >= program.Names.Count)
                continue;
            string name = program.Names[glyph];
            if (name == null || name == ".notdef")
                continue;
            string text = GlyphList.ToUnicode(name);
            if (text != null)
            {
                result[code] = text;
                any = true;
            }
        }

        // Null rather than an empty table, so the caller falls back to the base encoding.
        return any ? result : null;
    }

    private static OpenTypeFont LoadOpenType(byte[] data)
    {
        try
        {
            // Only the first font of a collection is read, and any failure to load yields null.
            return OpenTypeFont.Load(data, 0);
        }
        catch (System.Exception ex) when (ex is not System.OutOfMemoryException)
        {
            return null;
        }
    }

    private static string[] FromSymbolicTrueType(byte[] data)
    {
        OpenTypeFont font = LoadOpenType(data);
        return font == null ? null : FromSymbolicTrueType(font);
    }

    /// <summary>
    ///     The built-in text of a symbolic TrueType program (PDF 32000-1 §9.6.6.4): the embedded (3,0) cmap is tried
    ///     at the code itself and then in the F0xx, F1xx and F2xx private-use planes, else the (1,0) cmap at the code;
    ///     each glyph found maps to text through the program.
    /// </summary>
    private static string[] FromSymbolicTrueType(OpenTypeFont font)
    {
        TrueTypeCmap cmap = TrueTypeCmap.Read(font);
        if (cmap == null)
            return null;
        // An identity mapping, so glyph ids are looked up directly.
        EmbeddedGlyphText glyphs = EmbeddedGlyphText.FromOpenType(font, static cid => cid);
        if (glyphs == null)
            return null;
        string[] result = new string[256];
        bool any = false;
        for (int code = 0; code < 256; code++)
        {
            int glyph = 0;
            if (cmap.Has(3, 0))
            {
                // Code 0x41 is tried at 0x41, 0xF041, 0xF141 and 0xF241, and the first nonzero
                // glyph wins.
                foreach (int plane in new[] { 0, 0xF000, 0xF100, 0xF200 })
                    if ((glyph = cmap.Map(3, 0, plane + code)) > 0)
                        break;
            }
            else if (cmap.Has(1, 0))
            {
                glyph = cmap.Map(1, 0, code);
            }

            if (glyphs.ForGlyph(glyph) is { } text)
            {
                result[code] = text;
                any = true;
            }
        }

        return any ? result : null;
    }

    private void FillSimpleEncoding(PdfDictionary font, PdfDictionary descriptor, string subtype, string standard, List<string> warnings)
    {
        bool symbolic = ((int)PdfValue.Number(descriptor?.Get(PdfName.Of("Flags"))) & FlagSymbolic) != 0;

        // Symbol and ZapfDingbats use their own encodings and never consult an embedded program.
        BaseEncoding? standardEncoding = standard switch { "Symbol" => BaseEncoding.Symbol, "ZapfDingbats" => BaseEncoding.ZapfDingbats, _ => null };
        var encodingValue = font.Get(EncodingKey);
        string encodingName = PdfValue.Name(encodingValue) ?? PdfValue.Name(PdfValue.Dictionary(encodingValue)?.Get(BaseEncodingKey));
        BaseEncoding? baseEncoding = encodingName switch { "WinAnsiEncoding" => BaseEncoding.WinAnsi, "MacRomanEncoding" => BaseEncoding.MacRoman, "StandardEncoding" => BaseEncoding.Standard, _ => null };
        // Precedence: an explicitly named base encoding, then a standard symbol face's own
        // encoding, then MacRoman for a nonsymbolic TrueType, else Standard.
        BaseEncoding initial = baseEncoding ?? standardEncoding ?? (subtype == "TrueType" && !symbolic ? BaseEncoding.MacRoman : BaseEncoding.Standard);

        //  An embedded program can supply its own built-in text for each code (PDF 32000-1 §9.6.6.2).
        string[] builtIn = standardEncoding == null && (subtype == "TrueType" || baseEncoding is not (BaseEncoding.WinAnsi or BaseEncoding.MacRoman)) ? BuiltInText(descriptor, subtype, symbolic, warnings) : null;
        // Every code counts as named unless the face is Symbol or ZapfDingbats or the font is a
        // symbolic TrueType. Differences entries mark further codes below.
        var symbolicProgram = standardEncoding == null && !(subtype == "TrueType" & symbolic);
        for (int code = 0; code < 256; code++)
        {
            // A built-in program table replaces the base encoding for every code. Codes the
            // program does not name stay null rather than taking the base encoding's text.
            _simpleText[code] = builtIn != null ? builtIn[code] : GlyphList.Decode(initial, code);
            _shapeNamed[code] = symbolicProgram;
        }

        // Differences are applied last, so they override both the base encoding and any built-in
        // program text.
        if (PdfValue.Dictionary(encodingValue)?.Get(DifferencesKey) is PdfArray differences)
        {
            int code = 0;
            foreach (PdfObject item in differences)
                switch (item.Resolve())
                {
                    case PdfInteger number:
                        // Clamping keeps the counter bounded. A name met while the counter is −1
                        // or 256 and up is not stored, but it still advances the counter. For
                        // example, [32 /space /exclam] sets 32 and 33.
                        code = (int)System.Math.Clamp(number.Value, -1, 256);
                        break;
                    case PdfName glyph when code is >= 0 and < 256:
                        _simpleText[code] = GlyphList.ToUnicode(glyph.ToString());
                        _shapeNamed[code] = true;
                        code++;
                        break;
                    default:
                        // Items that are neither numbers nor names still advance the code.
                        code++;
                        break;
                }
        }
    }

    private void FillSimpleWidths(PdfDictionary font, PdfDictionary descriptor, string standard, PdfMatrix fontMatrix)
    {
        // A missing MissingWidth reads as 0, and a missing AvgWidth as 500.
        double missing = PdfValue.Number(descriptor?.Get(PdfName.Of("MissingWidth")));

        //  Widths are declared in glyph space; the font matrix's horizontal scale brings them to text space.
        double scale = fontMatrix.A;
        PdfArray widths = font.Get(WidthsKey) as PdfArray;
        PdfStandardFontMetrics tables = standard != null ? PdfStandardFontMetrics.For(standard) : null;
        // Symbol and ZapfDingbats metrics are looked up by code, and other standard faces by
        // decoded text.
        bool symbolic = standard is "Symbol" or "ZapfDingbats";
        double average = PdfValue.Number(descriptor?.Get(PdfName.Of("AvgWidth")), 500);
        // A missing FirstChar starts the Widths array at code 0.
        int firstChar = (int)PdfValue.Number(font.Get(FirstCharKey));
        for (int code = 0; code < 256; code++)
        {
            int index = code - firstChar;
            double width;
            // A Widths entry that is not a number, or a code outside the array, takes
            // MissingWidth.
            if (widths != null && index >= 0 && index < widths.Count && PdfValue.IsNumber(widths[index]))
                width = PdfValue.Number(widths[index]);

            //  Widths is the authority for simple fonts (PDF 32000-1 §9.2.4, "use the width recorded in that font
            //  dictionary, not in the standard font"). When Widths is absent, a standard-14 face uses its metrics
            //  table, and any other simple font falls back to the descriptor's MissingWidth or AvgWidth.
            else if (widths != null)
                width = missing;

            else if (tables != null)
                width = symbolic ? tables.GetWidth((char)code) : StandardWidth(tables, _simpleText[code], missing);
            else
                width = missing > 0 ? missing : average;

            // Widths are scaled by the matrix's horizontal factor. Under the default matrix, 500
            // becomes 0.5.
            _simpleWidths[code] = width * scale;
        }

        // This is the first code whose text is exactly a space. Its width is used only when
        // positive.
        int blank = System.Array.IndexOf(_simpleText, " ");
        if (blank >= 0 && _simpleWidths[blank] > 0)
        {
            SpaceWidth = _simpleWidths[blank];
            return;
        }

        double total = 0;
        int count = 0;
        foreach (double width in _simpleWidths)
            if (width > 0)
            {
                total += width;
                count++;
            }

        // Otherwise half the mean positive width is used, so 0.4 and 0.6 give 0.25. With no
        // positive width, 0.25 is scaled by the matrix's horizontal factor relative to
        // thousandths.
        SpaceWidth = count > 0 ? total / count * 0.5 : 0.25 * System.Math.Abs(scale) * 1000;
    }

    /// <summary>The width of text under a standard face's metrics, or the missing width when the text is empty or measures nothing.</summary>
    private static double StandardWidth(PdfStandardFontMetrics metrics, string text, double missing)
    {
        if (string.IsNullOrEmpty(text))
            return missing;
        int total = 0;
        // Multi-character text such as a ligature sums each character's width in thousandths.
        foreach (char character in text)
            total += metrics.GetWidth(character);
        return total > 0 ? total : missing;
    }
}
