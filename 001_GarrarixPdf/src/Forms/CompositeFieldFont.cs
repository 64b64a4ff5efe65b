using System.Buffers;
using System.Diagnostics;
using System.Text;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Extract.ContentStreams;
using Garrarix.Pdf.Extract.FontDecoding;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Forms;

/// <summary>
/// A field font that writes with a composite (Type 0) font from the source document, through the
/// document's own encoding, widths and ToUnicode: each character is written under the code the
/// font already names it with.
/// </summary>
internal sealed class CompositeFieldFont : IFieldFont
{
    /// <summary>
    /// Upper bound on any width taken from W or DW, in 1000ths of text space, so one stray value
    /// cannot swamp a measured line.
    /// </summary>
    private const double MaxGlyphWidth = 100_000;

    /// <summary>
    /// The most codes the reverse map enumerates over all codespace ranges together, so that a
    /// 4-byte codespace cannot grow the map without bound.
    /// </summary>
    private const int MaxCodes = 1 << 17;

    private readonly PdfObject _fontObject;
    private readonly CodeMap _map;

    private CompositeFieldFont(string name, PdfObject fontObject, CodeMap map)
    {
        Name = name;
        _fontObject = fontObject;
        _map = map;
    }

    public string Name { get; }

    /// <summary>
    /// The font as horizontal text - the font itself, or a copy of it under the matching
    /// horizontal twin of its vertical encoding, which lays the same codes out across the page.
    /// </summary>
    public PdfObject FontObject => _map.HorizontalFont() ?? _fontObject;

    /// <summary>The glyph space above the baseline, in 1000ths of text space.</summary>
    public double Ascent => _map.Ascent;

    /// <summary>The glyph space below the baseline, in 1000ths of text space.</summary>
    public double Descent => _map.Descent;

    /// <summary>
    /// The source document's font, described well enough to write with: its encoding, widths and
    /// ToUnicode. Null when it has no descendant font, no usable encoding, no way to tell which
    /// character a code stands for, no horizontal twin for a vertical encoding, or no character
    /// it can write at all.
    /// </summary>
    public static CompositeFieldFont TryCreate(string name, PdfObject fontObject, PdfDictionary font, PdfDocument? document = null)
    {
        PdfArray? descendants = font.GetArray(FontNames.DescendantFonts);
        // Only the first descendant is read.
        if (descendants == null || descendants.Count == 0 || descendants[0].Resolve() is not PdfDictionary descendant)
            return null;
        List<string> resources = [];

        CMap? encoding = null;
        string? encodingName = null;
        // An embedded CMap carries its own code-to-CID map, so it counts as known.
        bool predefined = true;
        if (font.Get(FontNames.Encoding) is PdfName encodingPart)
        {
            encodingName = encodingPart.ToString();
            bool identity = encodingName is "Identity-H" or "Identity-V";
            encoding = identity
                ? CMap.Identity(encodingName == "Identity-V")
                : CMap.Predefined(encodingName);

            // Whether the encoding's code-to-CID map is known: always for the Identity ones,
            // for the other predefined ones only when their CMap is available.
            predefined = identity ||
                         PredefinedCMaps.Current?.Contains(encodingName) == true;
        }
        else if (font.Get(FontNames.Encoding) is PdfStream encodingStream)
        {
            byte[]? bytes = PdfValue.Decode(encodingStream, resources);
            if (bytes != null)
                encoding = CMap.Parse(bytes);
        }
        if (encoding == null)
            return null;

        // Under an encoding named as a UCS-2 or UTF-16 one, the codes are the text itself.
        UnicodeCodes unicode = UnicodeCodesOf(encodingName);

        PdfStream? toUnicodeStream = font.Get(FontNames.ToUnicode) as PdfStream;
        byte[]? toUnicodeBytes = toUnicodeStream == null ? null : PdfValue.Decode(toUnicodeStream, resources);
        CMap? toUnicode = toUnicodeBytes == null ? null : CMap.Parse(toUnicodeBytes);

        // With neither a ToUnicode nor a Unicode encoding, the collection's own table is the
        // last way to tell the characters, and it needs the CIDs the encoding selects.
        CodeTextTable? collection = toUnicode == null && unicode == UnicodeCodes.None &&
                                    predefined
            ? Collection(descendant)
            : null;
        if (toUnicode == null && unicode == UnicodeCodes.None && collection == null)
            return null;

        // Field text is horizontal: a named vertical encoding is replaced by its horizontal
        // twin, an embedded one by Identity-H with the CIDs written as the codes.
        PdfName? horizontalEncoding = null;
        bool cidCodes = false;
        if (encoding.IsVertical)
        {
            if (encodingName != null)
            {
                horizontalEncoding = HorizontalTwin(encodingName);
                if (horizontalEncoding == null)
                    return null;
            }
            else
            {
                // The rebuilt ToUnicode is added to the document, so an embedded vertical encoding
                // cannot be written without one.
                if (document == null)
                    return null;
                horizontalEncoding = FontNames.IdentityH;
                // Under Identity-H the code is the CID, so writing each glyph's CID as two bytes
                // selects the same glyphs. The ToUnicode must then be rebuilt by CID.
                cidCodes = true;
            }
        }

        Dictionary<int, FieldCode> codes = ReverseMap(encoding, predefined, toUnicode, unicode, collection);

        // No character the font can write.
        if (codes.Count == 0)
            return null;

        // The descriptor's extents when they are sane, otherwise typical ones.
        double ascent = 718, descent = -207;
        if (descendant.GetDictionary(FontNames.FontDescriptor) is { } descriptor)
        {
            double a = FormCos.Number(descriptor.Get(FontNames.Ascent));
            double d = FormCos.Number(descriptor.Get(FontNames.Descent));
            // Kept only with an ascent above zero, a descent at or below zero and a total strictly
            // between 100 and 3000: 880 and -120 pass, 50 and -20 do not.
            if (a > 0 && d <= 0 && a - d > 100 && a - d < 3000)
                (ascent, descent) = (a, d);
        }

        // Without a known code-to-CID map every CID is -1 and measures at DW, so W is not read. DW
        // defaults to 1000 and is clamped to 0 through MaxGlyphWidth.
        CodeMap map = new(codes, encoding, predefined, unicode,
            predefined ? Widths(descendant) : null)
        {
            DefaultWidth = Math.Clamp(FormCos.Number(descendant.Get(FontNames.DW), 1000), 0,
                MaxGlyphWidth),
            Ascent = ascent,
            Descent = descent,
            Font = font,
            HorizontalEncoding = horizontalEncoding,
            CidCodes = cidCodes,
            Document = document
        };
        return new CompositeFieldFont(name, fontObject, map);
    }

    public CompositeFieldFont Renamed(string name, PdfObject fontObject) => new(name, fontObject, _map);

    public int? FirstMissing(ReadOnlySpan<char> text)
    {
        // Steps by code point, so a surrogate pair is looked up as one character. Line breaks are
        // never reported as missing.
        for (int i = 0; i < text.Length; i += FormCos.CodePointLength(text, i))
        {
            int codePoint = FormCos.CodePointAt(text, i);
            if (codePoint != '\n' && codePoint != '\r' && !_map.TryGet(codePoint, out _))
                return codePoint;
        }

        return null;
    }

    public double Measure(ReadOnlySpan<char> text, double size)
    {
        double total = 0;
        for (int i = 0; i < text.Length; i += FormCos.CodePointLength(text, i))
        {
            // A character with no code counts at the default width.
            total += _map.TryGet(FormCos.CodePointAt(text, i), out FieldCode code)
                ? _map.Width(code.Cid)
                : _map.DefaultWidth;
        }

        return total * size / 1000;
    }

    public void WriteText(ContentWriter content, ReadOnlySpan<char> text)
    {
        // ArrayBufferWriter rejects a capacity of zero, hence at least 1 for empty text.
        ArrayBufferWriter<byte> hex = new(2 * Math.Max(text.Length, 1));
        Span<byte> code = stackalloc byte[4];
        for (int i = 0; i < text.Length; i += FormCos.CodePointLength(text, i))
        {
            (int number, int length) = _map.TryGet(FormCos.CodePointAt(text, i), out FieldCode coded)
                ? (_map.CidCodes ? coded.Cid : coded.Value, _map.CidCodes ? 2 : coded.Length)
                : (0, 2);
            // Bytes go high first: 0x8140 of length 2 writes 81 40. A character with no code
            // writes two zero bytes.
            for (int b = 0; b < length; b++)
                code[b] = (byte)(number >> 8 * (length - 1 - b));
            hex.Write(code[..length]);
        }

        content.Hex(hex.WrittenSpan);
    }

    /// <summary>
    /// "UniJIS-UCS2-H" reads as UCS-2 and "UniJIS-UTF16-H" as UTF-16. Any name not starting with
    /// "Uni" reads as neither.
    /// </summary>
    private static UnicodeCodes UnicodeCodesOf(string? name) =>
        name is not null && name.StartsWith("Uni", StringComparison.Ordinal)
            ? name.Contains("-UTF16-", StringComparison.Ordinal)
                ? UnicodeCodes.Utf16
                : name.Contains("-UCS2-", StringComparison.Ordinal)
                    ? UnicodeCodes.Ucs2
                    : UnicodeCodes.None
            : UnicodeCodes.None;

    /// <summary>
    /// The predefined vertical encoding's horizontal twin - the same CIDs under the same codes,
    /// laid out across the page; null when there is none available.
    /// </summary>
    private static PdfName? HorizontalTwin(string vertical)
    {
        // "UniJIS-UTF16-V" becomes "UniJIS-UTF16-H". A name not ending in V has no twin.
        string? twin = vertical switch
        {
            "Identity-V" => "Identity-H",
            "V" => "H",
            _ when vertical.EndsWith("-V", StringComparison.Ordinal) =>
                string.Concat(vertical.AsSpan(0, vertical.Length - 2), "-H"),
            _ => null
        };
        // Identity-H always counts as available. Any other twin counts only when its CMap can be
        // loaded.
        return twin is "Identity-H" || twin != null && CMap.Predefined(twin) != null
            ? PdfName.Of(twin)
            : null;
    }

    /// <summary>
    /// The character table of the descendant's Adobe character collection, by CID; null when
    /// the font names no Adobe collection or no table for it is available.
    /// </summary>
    private static CodeTextTable? Collection(PdfDictionary descendant)
    {
        if (descendant.GetDictionary(FontNames.CIDSystemInfo) is not { } system ||
            FormCos.Text(system.Get(FontNames.Registry)) is not "Adobe" ||
            FormCos.Text(system.Get(FontNames.Ordering)) is not { } ordering)
            return null;

        return CidToUnicode.Current?.For(ordering);
    }

    /// <summary>
    /// The text a code stands for under a UCS-2 or UTF-16 encoding: a two-byte code is one
    /// UTF-16 unit, a four-byte one under UTF-16 a surrogate pair.
    /// </summary>
    private static string? UnicodeText(UnicodeCodes unicode, int code, int length)
    {
        if (unicode == UnicodeCodes.None)
            return null;
        // A lone surrogate unit is no character.
        if (length == 2)
            return char.IsSurrogate((char)code) ? null : ((char)code).ToString();
        // A one- or three-byte code, or a four-byte one under UCS-2, gives no text.
        char high = (char)(code >>> 16), low = (char)code;
        return length == 4 && unicode == UnicodeCodes.Utf16 && char.IsSurrogatePair(high, low)
            ? new string([high, low])
            : null;
    }

    /// <summary>
    /// Inverts the encoding over every code its codespace ranges define, up to MaxCodes in all.
    /// Each code maps to the CID it selects and the character its ToUnicode, its own Unicode form
    /// or the collection's table gives it. The first code found for a character wins, the
    /// shorter codespaces first.
    /// </summary>
    private static Dictionary<int, FieldCode> ReverseMap(CMap encoding, bool cidsKnown, CMap? toUnicode,
        UnicodeCodes unicode, CodeTextTable? collection)
    {
        Dictionary<int, FieldCode> codes = [];
        int codeBudget = MaxCodes;
        // Shorter codespaces come first, so of two codes for one character the shorter is kept.
        // The unsigned order puts lows with the top bit set after the others.
        foreach ((int length, int low, int high) in encoding.Codespaces.OrderBy(r => r.Length).ThenBy(r => (uint)r.Low))
        {
            // The range holds the product of its per-byte spans: <8140> to <9FFC> gives 31 × 189 =
            // 5859 codes.
            long count = 1;
            for (int i = 0; i < length; i++)
                count *= ByteOf(high, length, i) - ByteOf(low, length, i) + 1;
            // A count of zero or less means some byte of the high end lies below the low end. A
            // range that would overrun the remaining budget is skipped whole, while a smaller
            // later range can still fit.
            if (count <= 0 || count > codeBudget)
                continue;
            codeBudget -= (int)count;

            // Code n is read as a mixed-radix number with the last byte varying fastest: in <8140>
            // to <9FFC>, n = 189 gives <8240>.
            for (long n = 0; n < count; n++)
            {
                int code = 0;
                long rest = n;
                for (int i = length - 1; i >= 0; i--)
                {
                    int offset = ByteOf(low, length, i);
                    int span = ByteOf(high, length, i) - offset + 1;
                    code |= (int)(offset + rest % span) << 8 * (length - 1 - i);
                    rest /= span;
                }

                // -1 marks a CID that cannot be known. Such a code still maps, and its glyph
                // measures at the default width.
                int cid = cidsKnown ? encoding.ToCid(code) : -1;
                if (cid == 0)
                    continue; // .notdef in this encoding

                // ToUnicode comes first, then the code itself, then the collection. The collection
                // needs a known CID above zero.
                string? text = toUnicode?.ToUnicode(code)
                               // Under a UCS-2 or UTF-16 encoding the code is the text.
                               ?? UnicodeText(unicode, code, length)
                               // Otherwise the collection's table, by CID.
                               ?? (cid > 0 ? collection?.GetText((uint)cid) : null);

                // Only text that is exactly one valid scalar value.
                if (text is { Length: 1 or 2 } && text.Length == FormCos.CodePointLength(text.AsSpan(), 0) &&
                    Rune.IsValid(FormCos.CodePointAt(text.AsSpan(), 0)))
                    codes.TryAdd(FormCos.CodePointAt(text.AsSpan(), 0), new FieldCode(code, length, cid));
            }
        }

        return codes;
    }

    /// <summary>
    /// The unsigned shift keeps a four-byte code with the top bit set from sign-extending into the
    /// byte taken.
    /// </summary>
    private static int ByteOf(int code, int length, int index) =>
        code >>> (8 * (length - 1 - index)) & 0xFF;

    /// <summary>
    /// The descendant's own widths, kept as ranges of CIDs so that a range of any size is as
    /// cheap to keep as one glyph. A CID they do not name measures at the default width.
    /// </summary>
    private static RangeLookup<double> Widths(PdfDictionary descendant)
    {
        RangeLookup<double> widths = new();
        void Store(double low, double high, double width)
        {
            // Only well-ordered ranges that reach into the two-byte CID space, with
            // non-negative widths; the range and the width are clamped.
            if (width >= 0 && high >= 0 && low <= 65_535 && high >= low)
                widths.Add((long)Math.Max(low, 0), (long)Math.Min(high, 65_535),
                    Math.Min(width, MaxGlyphWidth));
        }

        if (descendant.GetArray(PdfName.W) is { } array)
        {
            // W holds entries "c [w1 w2 …]" and "cfirst clast w": [120 [400 500] 200 300 600]
            // gives 120 → 400, 121 → 500 and 200 to 300 → 600. An incomplete trailing entry ends
            // the read.
            for (int i = 0; i + 1 < array.Count;)
            {
                // A non-number reads as -1, so a non-numeric width fails the non-negative check in
                // Store.
                double start = FormCos.Number(array[i], -1);
                if (array[i + 1].Resolve() is PdfArray run)
                {
                    for (int j = 0; j < run.Count; j++)
                        Store(start + j, start + j, FormCos.Number(run[j], -1));
                    i += 2;
                }
                else if (i + 2 < array.Count)
                {
                    Store(start, FormCos.Number(array[i + 1], -1), FormCos.Number(array[i + 2], -1));
                    i += 3;
                }
                else
                    break;
            }
        }

        return widths;
    }

    /// <summary>One byte string the encoding names, with the CID the document gives it.</summary>
    private readonly record struct FieldCode(int Value, int Length, int Cid);

    /// <summary>
    /// How an encoding's codes read as text: not at all, as UCS-2 units, or as UTF-16.
    /// </summary>
    private enum UnicodeCodes
    {
        None,
        Ucs2,
        Utf16
    }

    /// <summary>
    /// The reverse map for writing: each character's code under the font's encoding, with the
    /// widths and extents to measure it by and, for a vertical encoding, the horizontal one the
    /// text is written under.
    /// </summary>
    private sealed class CodeMap
    {
        private readonly Dictionary<int, FieldCode> _codes;
        private readonly CMap _encoding;
        private readonly bool _cidsKnown;
        private readonly UnicodeCodes _unicode;
        private readonly RangeLookup<double>? _widths;
        private PdfReference? _toUnicode;

        public CodeMap(Dictionary<int, FieldCode> codes, CMap encoding, bool cidsKnown,
            UnicodeCodes unicode, RangeLookup<double>? widths)
        {
            _codes = codes;
            _encoding = encoding;
            _cidsKnown = cidsKnown;
            _unicode = unicode;
            _widths = widths;
        }

        public required double DefaultWidth { get; init; }

        public required double Ascent { get; init; }

        public required double Descent { get; init; }

        public required PdfDictionary Font { get; init; }

        public PdfName? HorizontalEncoding { get; init; }

        public bool CidCodes { get; init; }

        public PdfDocument? Document { get; init; }

        /// <summary>
        /// The code for a scalar value: the reverse map's own first, then, under a UTF-16
        /// encoding, the surrogate pair of a supplementary-plane character, when the encoding
        /// takes that pair as one four-byte code that is not .notdef.
        /// </summary>
        public bool TryGet(int codePoint, out FieldCode code)
        {
            if (_codes.TryGetValue(codePoint, out code))
                return true;

            if (_unicode != UnicodeCodes.Utf16 || codePoint <= 0xFFFF || codePoint > 0x10FFFF)
                return false;
            int u2 = codePoint - 0x10000;
            // The UTF-16 surrogate pair, high unit in the upper half: U+1F600 gives u2 = 0xF600
            // and the pair 0xD83DDE00.
            int pair = (0xD800 + (u2 >> 10)) << 16 | (0xDC00 + (u2 & 0x3FF));
            int cid = _cidsKnown ? _encoding.ToCid(pair) : -1;
            // The four bytes must be a single code of this encoding, not two two-byte ones.
            if (cid == 0 || _encoding.CodeLength(pair) != 4)
                return false;
            code = new FieldCode(pair, 4, cid);
            return true;
        }

        /// <summary>
        /// A negative CID, or one W does not name, measures at DW.
        /// </summary>
        public double Width(int cid) =>
            cid >= 0 && _widths != null && _widths.TryFind(cid, out double width)
                ? width
                : DefaultWidth;

        /// <summary>
        /// A copy of the font under the horizontal encoding; where the codes written are CIDs,
        /// with a ToUnicode that names each CID's character. Null when the encoding is
        /// horizontal already.
        /// </summary>
        public PdfDictionary? HorizontalFont()
        {
            if (HorizontalEncoding == null)
                return null;
            // Cloned so the source document's own font keeps its vertical encoding.
            PdfDictionary font = Font.Clone();
            font[FontNames.Encoding] = HorizontalEncoding;
            if (CidCodes)
                font[FontNames.ToUnicode] = CidToUnicodeMap();
            return font;
        }

        private PdfReference CidToUnicodeMap()
        {
            // Document is set whenever CidCodes is, since TryCreate returns null without one.
            Debug.Assert(Document != null);
            PdfIndirectObjects objects = Document.File.Objects;
            // The ToUnicode is added once and reused while its object stays among the document's
            // objects. Once that object is removed, a new one is added.
            if (_toUnicode == null || !objects.Contains(_toUnicode.Id.Number))
            {
                // One entry per CID. Where several characters share a CID, the one under the
                // shortest, then lowest, code wins. Codes are two bytes to match the CIDs written.
                var ranges = _codes.GroupBy(c => c.Value.Cid)
                    .Select(g => (Cid: g.Key,
                        Text: char.ConvertFromUtf32(g.OrderBy(c => c.Value.Length)
                            .ThenBy(c => (uint)c.Value.Value).First().Key)));
                _toUnicode = objects.Add(Document.ResourceWriter.CreateStream(
                    new PdfDictionary(), ToUnicodeCMap.Write(ranges, 2)));
            }
            return _toUnicode;
        }
    }
}
