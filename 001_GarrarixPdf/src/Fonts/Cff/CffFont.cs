using System.Text;
using Garrarix.Pdf.Fonts.Variations;

namespace Garrarix.Pdf.Fonts.Cff;

using static OpenType.BigEndian;

/// <summary>
/// A parsed CFF or CFF2 font program (Adobe Technical Note #5176, and the OpenType CFF2
/// table): the first font of its Name INDEX with its Top DICT, strings, global and local
/// subroutines, charstrings, charset, encoding, and for a CID-keyed or CFF2 font its
/// FDArray and FDSelect.
/// </summary>
/// <remarks>Keeps the bytes it was read from: the INDEXes are views onto them.</remarks>
internal sealed partial class CffFont
{
    private const int CharsetOp = 15, EncodingOp = 16, CharStringsOp = 17, PrivateOp = 18, SubrsOp = 19,
        DefaultWidthXOp = 20, NominalWidthXOp = 21, VStoreOp = 24,
        FontMatrixOp = 1207, RosOp = 1230, FdArrayOp = 1236, FdSelectOp = 1237;

    private readonly ReadOnlyMemory<byte> _data;
    private readonly List<CffDictEntry> _topDict;
    private readonly ItemVariationStore? _store;
    private readonly int _encodingOffset;

    /// <summary>The SID (or in a CID-keyed font the CID) of each glyph; null in CFF2, which has no charset.</summary>
    private readonly int[]? _charset;

    /// <summary>The font DICT of each glyph; null when there is a single one.</summary>
    private readonly ushort[]? _fdSelect;

    private Dictionary<int, int>? _glyphBySid;
    private int[]? _glyphByCode;

    /// <summary>Parses a CFF table (<paramref name="variable"/> false) or a CFF2 table (true).</summary>
    public CffFont(ReadOnlyMemory<byte> data, bool variable)
    {
        _data = data;
        var span = data.Span;
        IsCff2 = variable;
        var major = U8(span, 0);
        if (major != (variable ? 2 : 1))
            throw new InvalidDataException($"The font program is not {(variable ? "CFF2" : "CFF")}: its major version is {major}.");
        int hdrSize = U8(span, 2);

        int next;
        if (variable)
        {
            int topLength = U16(span, 3);
            Check(span, hdrSize, topLength);
            _topDict = CffDict.Parse(span.Slice(hdrSize, topLength));
            Strings = default;
            next = hdrSize + topLength;
            if (CffDict.Find(_topDict, VStoreOp) is { Operands.Length: > 0 } vstore)
            {
                // The store is preceded by its 16-bit length.
                _store = new ItemVariationStore(data, (int)vstore.Operands[0] + 2);
            }
        }
        else
        {
            var names = CffIndex.Read(data, hdrSize, false);
            var tops = CffIndex.Read(data, names.End, false);
            if (names.Count == 0 || tops.Count == 0)
                throw new InvalidDataException("The CFF font program holds no font.");
            FontName = Encoding.ASCII.GetString(names[0].Span);
            _topDict = CffDict.Parse(tops[0].Span);
            Strings = CffIndex.Read(data, tops.End, false);
            next = Strings.End;
        }

        GlobalSubrs = CffIndex.Read(data, next, variable);
        if (CffDict.GetInt(_topDict, 1206, 0, 2) != 2)
            throw new NotSupportedException("The CFF font program has Type 1 charstrings.");

        var charStrings = CffDict.GetInt(_topDict, CharStringsOp, 0, 0);
        if (charStrings <= 0)
            throw new InvalidDataException("The CFF font program has no CharStrings.");
        CharStrings = CffIndex.Read(data, charStrings, variable);
        FontMatrix = CffDict.Find(_topDict, FontMatrixOp)?.Operands is { Length: 6 } matrix ? matrix : null;
        IsCidKeyed = !variable && CffDict.Find(_topDict, RosOp) is not null;

        var fdArray = CffDict.GetInt(_topDict, FdArrayOp, 0, 0);
        if (IsCidKeyed || (variable && fdArray > 0))
        {
            var fonts = CffIndex.Read(data, fdArray, variable);
            var fontDicts = new List<List<CffDictEntry>>(fonts.Count);
            var privates = new List<PrivateDict>(fonts.Count);
            for (var i = 0; i < fonts.Count; i++)
            {
                var fontDict = CffDict.Parse(fonts[i].Span);
                fontDicts.Add(fontDict);
                privates.Add(ReadPrivate(fontDict));
            }

            if (fontDicts.Count == 0)
                throw new InvalidDataException("The CFF font program has an empty FDArray.");
            FontDicts = fontDicts;
            Privates = privates;
            var fdSelect = CffDict.GetInt(_topDict, FdSelectOp, 0, 0);
            if (fdSelect > 0)
                _fdSelect = ReadFdSelect(span, fdSelect, CharStrings.Count, fontDicts.Count);
            else if (IsCidKeyed)
                throw new InvalidDataException("The CID-keyed CFF font program has no FDSelect.");
        }
        else
        {
            // A name-keyed font is its own single font DICT.
            FontDicts = [_topDict];
            Privates = [ReadPrivate(_topDict)];
        }

        if (!variable)
        {
            _encodingOffset = CffDict.GetInt(_topDict, EncodingOp, 0, 0);
            _charset = ReadCharset(span, CffDict.GetInt(_topDict, CharsetOp, 0, 0), CharStrings.Count);
        }
    }

    /// <summary>True for a CFF2 table, whose charstrings carry no widths and may blend.</summary>
    public bool IsCff2 { get; }

    /// <summary>True for a CID-keyed CFF: its Top DICT starts with ROS, and its charset holds CIDs.</summary>
    public bool IsCidKeyed { get; }

    /// <summary>The PostScript name from the Name INDEX; null in CFF2, which has none.</summary>
    public string? FontName { get; }

    /// <summary>The Top DICT's FontMatrix, or null when it takes the default 1/1000 em.</summary>
    public double[]? FontMatrix { get; }

    /// <summary>The number of glyphs: the count of the CharStrings INDEX.</summary>
    public int GlyphCount => CharStrings.Count;

    /// <summary>The charstring of each glyph.</summary>
    public CffIndex CharStrings { get; }

    /// <summary>The global subroutines, shared by every glyph.</summary>
    public CffIndex GlobalSubrs { get; }

    /// <summary>The String INDEX: the strings of SID 391 onwards. Empty in CFF2.</summary>
    public CffIndex Strings { get; }

    /// <summary>The font DICTs: the FDArray, or for a name-keyed font the Top DICT alone.</summary>
    public IReadOnlyList<List<CffDictEntry>> FontDicts { get; }

    /// <summary>The Private DICT of each font DICT, at the default instance.</summary>
    public IReadOnlyList<PrivateDict> Privates { get; }

    /// <summary>The font DICT (and so the Private DICT) a glyph selects.</summary>
    public int GetFontDictIndex(int glyph) =>
        _fdSelect is { } select && (uint)glyph < (uint)select.Length ? select[glyph] : 0;

    /// <summary>
    /// The entries of a Private DICT at a location of a variable font: the blends of a CFF2
    /// Private DICT are resolved at <paramref name="coordinates"/>; otherwise the parsed entries.
    /// </summary>
    public IReadOnlyList<CffDictEntry> ResolvePrivate(int fd, int[]? coordinates)
    {
        var priv = Privates[fd];
        return IsCff2 && coordinates is { Length: > 0 }
            ? CffDict.Parse(priv.Raw.Span, _store, coordinates)
            : priv.Entries;
    }

    /// <summary>
    /// The weight each region of variation data <paramref name="vsindex"/> gives at
    /// <paramref name="coordinates"/>: what a CFF2 blend multiplies its deltas by. All zero at
    /// the default instance.
    /// </summary>
    public double[] BlendScalars(int vsindex, int[] coordinates)
    {
        if (_store is null)
            throw new InvalidDataException("A CFF2 charstring blends values without a variation store.");
        var scalars = new double[_store.RegionCount(vsindex)];
        if (scalars.Length > 0 && coordinates.Length > 0)
            _store.GetRegionScalars(vsindex, coordinates, scalars);
        return scalars;
    }

    /// <summary>The charset's SID of a glyph (its CID in a CID-keyed font); 0 for .notdef or a glyph out of range.</summary>
    public int GlyphSid(int glyph) =>
        _charset is { } charset && (uint)glyph < (uint)charset.Length ? charset[glyph] : 0;

    /// <summary>The first glyph whose charset SID is <paramref name="sid"/>, or -1 when none is.</summary>
    public int GlyphForSid(int sid)
    {
        if (_charset is null)
            return -1;
        _glyphBySid ??= BySid(_charset);
        return _glyphBySid.TryGetValue(sid, out var glyph) ? glyph : -1;
    }

    /// <summary>
    /// The glyph a CID selects: through the charset in a CID-keyed font, else the CID is the
    /// glyph index. 0 (.notdef) when no glyph has it.
    /// </summary>
    public int GlyphForCid(int cid)
    {
        if (IsCidKeyed)
            return GlyphForSid(cid) is var glyph and > 0 ? glyph : 0;
        return (uint)cid < (uint)GlyphCount ? cid : 0;
    }

    /// <summary>The CID of every glyph of a CID-keyed font, in glyph order.</summary>
    public IEnumerable<int> ReadCids()
    {
        for (var glyph = 0; glyph < GlyphCount; glyph++)
            yield return GlyphSid(glyph);
    }

    /// <summary>The glyph the font's own encoding gives a one-byte code; 0 (.notdef) when unmapped.</summary>
    public int GlyphForCode(int code)
    {
        if ((uint)code >= 256 || IsCidKeyed || IsCff2)
            return 0;
        _glyphByCode ??= ReadEncoding();
        return _glyphByCode[code];
    }

    private static Dictionary<int, int> BySid(int[] charset)
    {
        var map = new Dictionary<int, int>(charset.Length);
        for (var glyph = 0; glyph < charset.Length; glyph++)
            map.TryAdd(charset[glyph], glyph);
        return map;
    }

    /// <summary>Reads the Private DICT a font DICT points at, with its local subroutines.</summary>
    private PrivateDict ReadPrivate(List<CffDictEntry> fontDict)
    {
        if (CffDict.Find(fontDict, PrivateOp)?.Operands is not { Length: >= 2 } range)
            return new PrivateDict([], ReadOnlyMemory<byte>.Empty, null, 0, 0);
        int size = (int)range[0], offset = (int)range[1];
        Check(_data.Span, offset, size);
        var raw = _data.Slice(offset, size);
        var entries = CffDict.Parse(raw.Span, _store);
        // Subrs is an offset from the start of the Private DICT.
        var subrsOffset = CffDict.GetInt(entries, SubrsOp, 0, 0);
        CffIndex? subrs = subrsOffset > 0 ? CffIndex.Read(_data, offset + subrsOffset, IsCff2) : null;
        return new PrivateDict(entries, raw, subrs,
            CffDict.GetNumber(entries, DefaultWidthXOp, 0, 0),
            CffDict.GetNumber(entries, NominalWidthXOp, 0, 0));
    }

    /// <summary>Reads FDSelect format 0 or 3, or CFF2's format 4, into a font DICT per glyph.</summary>
    private static ushort[] ReadFdSelect(ReadOnlySpan<byte> span, int offset, int glyphCount, int fdCount)
    {
        var select = new ushort[glyphCount];
        var format = U8(span, offset);
        switch (format)
        {
            case 0:
                Check(span, offset + 1, glyphCount);
                for (var i = 0; i < glyphCount; i++)
                    select[i] = span[offset + 1 + i];
                break;
            case 3:
            case 4:
            {
                var wide = format == 4;
                var count = wide ? Offset32(span, offset + 1) : U16(span, offset + 1);
                var at = offset + (wide ? 5 : 3);
                var recordSize = wide ? 6 : 3;
                CheckArray(span, at, count, recordSize);
                for (var r = 0; r < count; r++)
                {
                    var record = at + r * recordSize;
                    var first = wide ? Offset32(span, record) : U16(span, record);
                    int fd = wide ? U16(span, record + 4) : U8(span, record + 2);
                    // Each range runs to the next range's first glyph, the last to the sentinel.
                    var end = wide ? Offset32(span, record + recordSize) : U16(span, record + recordSize);
                    for (var g = first; g < end && g < glyphCount; g++)
                        select[g] = (ushort)fd;
                }

                break;
            }
            default:
                throw new InvalidDataException($"A CFF FDSelect has the unknown format {format}.");
        }

        foreach (var fd in select)
        {
            if (fd >= fdCount)
                throw new InvalidDataException($"A CFF FDSelect refers to the missing font DICT {fd}.");
        }

        return select;
    }

    /// <summary>Reads the charset: a predefined one (0 ISOAdobe, 1 Expert, 2 ExpertSubset) or format 0, 1 or 2.</summary>
    private static int[] ReadCharset(ReadOnlySpan<byte> span, int offset, int glyphCount)
    {
        var sids = new int[glyphCount];
        switch (offset)
        {
            case 0:
                for (var i = 0; i < glyphCount && i <= 228; i++)
                    sids[i] = i;
                return sids;
            case 1:
            case 2:
                var predefined = offset == 1 ? ExpertCharsetSids : ExpertSubsetCharsetSids;
                for (var i = 0; i < glyphCount && i < predefined.Length; i++)
                    sids[i] = predefined[i];
                return sids;
        }

        var format = U8(span, offset);
        var at = offset + 1;
        var glyph = 1;
        switch (format)
        {
            case 0:
                CheckArray(span, at, glyphCount - 1, 2);
                for (; glyph < glyphCount; glyph++)
                    sids[glyph] = U16(span, at + 2 * (glyph - 1));
                break;
            case 1:
            case 2:
                while (glyph < glyphCount)
                {
                    int first = U16(span, at);
                    int left = format == 1 ? U8(span, at + 2) : U16(span, at + 2);
                    at += format == 1 ? 3 : 4;
                    for (var i = 0; i <= left && glyph < glyphCount; i++)
                        sids[glyph++] = first + i;
                }

                break;
            default:
                throw new InvalidDataException($"A CFF charset has the unknown format {format}.");
        }

        return sids;
    }

    /// <summary>
    /// Reads the encoding of a name-keyed font into a glyph per code: the predefined Standard (0)
    /// or Expert (1) encoding through the charset, or format 0 or 1 with its supplements.
    /// </summary>
    private int[] ReadEncoding()
    {
        var glyphs = new int[256];
        if (_encodingOffset is 0 or 1)
        {
            var sids = _encodingOffset == 0 ? StandardEncodingSids : ExpertEncodingSids;
            for (var code = 0; code < 256; code++)
                glyphs[code] = sids[code] == 0 ? 0 : Math.Max(0, GlyphForSid(sids[code]));
            return glyphs;
        }

        var span = _data.Span;
        int at = _encodingOffset;
        var format = U8(span, at);
        at++;
        switch (format & 0x7F)
        {
            case 0:
            {
                int count = U8(span, at++);
                Check(span, at, count);
                for (var i = 0; i < count; i++)
                {
                    if (i + 1 < GlyphCount)
                        glyphs[span[at + i]] = i + 1;
                }

                at += count;
                break;
            }
            case 1:
            {
                int ranges = U8(span, at++);
                Check(span, at, 2 * ranges);
                var glyph = 1;
                for (var r = 0; r < ranges; r++)
                {
                    int first = span[at + 2 * r], left = span[at + 2 * r + 1];
                    for (var code = first; code <= first + left && code < 256; code++, glyph++)
                    {
                        if (glyph < GlyphCount)
                            glyphs[code] = glyph;
                    }
                }

                at += 2 * ranges;
                break;
            }
            default:
                throw new InvalidDataException($"A CFF encoding has the unknown format {format & 0x7F}.");
        }

        // The high bit adds supplements: further codes for glyphs named by SID.
        if ((format & 0x80) != 0)
        {
            int count = U8(span, at++);
            CheckArray(span, at, count, 3);
            for (var i = 0; i < count; i++)
            {
                int code = span[at + 3 * i];
                var glyph = GlyphForSid(U16(span, at + 3 * i + 1));
                if (glyph > 0)
                    glyphs[code] = glyph;
            }
        }

        return glyphs;
    }
}
