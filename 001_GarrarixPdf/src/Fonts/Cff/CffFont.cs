using static Garrarix.Pdf.Fonts.OpenType.BigEndian;

namespace Garrarix.Pdf.Fonts.Cff;

/// <summary>
/// A Compact Font Format program (Adobe Technical Note #5176), or a CFF2 table of an OpenType
/// font: its charstrings and subroutines, its font and Private DICTs, and the maps between
/// glyphs, string ids and CIDs.
/// </summary>
internal sealed class CffFont
{
    private readonly int[] _fdSelect;
    private readonly int[] _charset;
    private Dictionary<int, int>? _glyphsBySid;

    /// <summary>Reads a CFF program, or with <paramref name="variable"/> a CFF2 table.</summary>
    /// <exception cref="InvalidDataException">The program is damaged.</exception>
    public CffFont(ReadOnlyMemory<byte> data, bool variable)
    {
        Data = data;
        var span = data.Span;
        if (span.Length < 4)
        {
            throw new InvalidDataException("The CFF program is truncated.");
        }
        IsCff2 = variable || span[0] == 2;
        int headerSize = span[2];
        List<CffDictEntry> top;
        int next;
        if (IsCff2)
        {
            int topLength = U16(span, 3);
            if (headerSize + topLength > span.Length) throw new InvalidDataException("The CFF2 top DICT is truncated.");
            top = CffDict.Parse(span.Slice(headerSize, topLength));
            next = headerSize + topLength;
            Strings = default;
        }
        else
        {
            var names = CffIndex.Read(data, headerSize, false);
            FontName = names.Count > 0 ? System.Text.Encoding.ASCII.GetString(names[0].Span) : null;
            var tops = CffIndex.Read(data, names.End, false);
            if (tops.Count == 0) throw new InvalidDataException("The CFF program has no top DICT.");
            top = CffDict.Parse(tops[0].Span);
            Strings = CffIndex.Read(data, tops.End, false);
            next = Strings.End;
        }
        TopDict = top;
        GlobalSubrs = CffIndex.Read(data, next, IsCff2);
        var charStrings = CffDict.GetInt(top, 17, 0, -1);
        if (charStrings <= 0) throw new InvalidDataException("The CFF program has no charstrings.");
        CharStrings = CffIndex.Read(data, charStrings, IsCff2);
        GlyphCount = CharStrings.Count;
        FontMatrix = CffDict.Find(top, 1207)?.Operands is { Length: 6 } matrix ? matrix : null;
        IsCidKeyed = !IsCff2 && CffDict.Find(top, 1230) is not null;

        // The font DICTs: those of the FDArray, or the top DICT alone.
        var fdArray = CffDict.GetInt(top, 1236, 0, -1);
        if (fdArray > 0)
        {
            var index = CffIndex.Read(data, fdArray, IsCff2);
            for (var i = 0; i < index.Count; i++) FontDicts.Add(CffDict.Parse(index[i].Span));
        }
        else
        {
            FontDicts.Add(top);
        }
        foreach (var dict in FontDicts)
        {
            Privates.Add(ReadPrivate(dict));
        }

        _fdSelect = new int[GlyphCount];
        var fdSelect = CffDict.GetInt(top, 1237, 0, -1);
        if (fdSelect > 0 && FontDicts.Count > 1)
        {
            ReadFdSelect(span, fdSelect);
        }
        _charset = IsCff2 ? [] : ReadCharset(span, CffDict.GetInt(top, 15, 0, 0));
    }

    /// <summary>The program's bytes.</summary>
    public ReadOnlyMemory<byte> Data { get; }

    /// <summary>Whether this is a CFF2 table.</summary>
    public bool IsCff2 { get; }

    /// <summary>Whether the font is CID-keyed (its top DICT has <c>ROS</c>).</summary>
    public bool IsCidKeyed { get; }

    /// <summary>The font's name from the Name INDEX; none in CFF2.</summary>
    public string? FontName { get; }

    /// <summary>The top DICT.</summary>
    public List<CffDictEntry> TopDict { get; }

    /// <summary>The String INDEX of the strings after the 391 standard ones; empty in CFF2.</summary>
    public CffIndex Strings { get; }

    /// <summary>The global subroutines.</summary>
    public CffIndex GlobalSubrs { get; }

    /// <summary>The charstrings, one per glyph.</summary>
    public CffIndex CharStrings { get; }

    /// <summary>The number of glyphs.</summary>
    public int GlyphCount { get; }

    /// <summary>The top DICT's <c>FontMatrix</c>, or <see langword="null"/> for the default.</summary>
    public double[]? FontMatrix { get; }

    /// <summary>The font DICTs: the FDArray's, or the top DICT alone.</summary>
    public List<List<CffDictEntry>> FontDicts { get; } = [];

    /// <summary>The Private DICT of each font DICT.</summary>
    public List<PrivateDict> Privates { get; } = [];

    /// <summary>The font DICT a glyph uses.</summary>
    public int GetFontDictIndex(int glyph) =>
        (uint)glyph < (uint)_fdSelect.Length && _fdSelect[glyph] < Privates.Count ? _fdSelect[glyph] : 0;

    /// <summary>The string id of a glyph's name, or its CID in a CID-keyed font.</summary>
    public int GlyphSid(int glyph) => (uint)glyph < (uint)_charset.Length ? _charset[glyph] : 0;

    /// <summary>The glyph whose name has the string id <paramref name="sid"/>, or -1.</summary>
    public int GlyphForSid(int sid)
    {
        _glyphsBySid ??= BuildSidMap();
        return _glyphsBySid.TryGetValue(sid, out var glyph) ? glyph : -1;
    }

    /// <summary>The glyph of a CID in a CID-keyed font, or 0, the .notdef glyph.</summary>
    public int GlyphForCid(int cid)
    {
        if (!IsCidKeyed)
        {
            return (uint)cid < (uint)GlyphCount ? cid : 0;
        }
        var glyph = GlyphForSid(cid);
        return glyph < 0 ? 0 : glyph;
    }

    /// <summary>The CID of each glyph of a CID-keyed font, in glyph order.</summary>
    public int[] ReadCids() => [.. _charset];

    /// <summary>
    /// The entries of a font DICT's Private DICT. In CFF2, blended operands take their default
    /// values; the deltas of the variation store are not applied.
    /// </summary>
    public List<CffDictEntry> ResolvePrivate(int fd, IReadOnlyList<double>? coordinates)
    {
        var entries = Privates[Math.Clamp(fd, 0, Privates.Count - 1)].Entries;
        var resolved = new List<CffDictEntry>(entries.Count);
        foreach (var entry in entries)
        {
            // vsindex and blend have no meaning once the values are fixed.
            if (entry.Operator is 22 or 23) continue;
            resolved.Add(entry);
        }
        return resolved;
    }

    /// <summary>
    /// The scalar of each region that the item variation data <paramref name="vsindex"/> of the
    /// CFF2 variation store lists, at the normalized coordinates <paramref name="coordinates"/>
    /// (F2Dot14, 16384 for 1); empty where the table has no store.
    /// </summary>
    public double[] RegionScalars(int vsindex, IReadOnlyList<int> coordinates)
    {
        var offset = CffDict.GetInt(TopDict, 24, 0, 0);
        var span = Data.Span;
        if (!IsCff2 || offset <= 0 || offset + 10 > span.Length)
        {
            return [];
        }
        // The store follows its own two-byte length; its offsets count from there.
        var store = offset + 2;
        var regionList = store + Offset32(span, store + 2);
        int dataCount = U16(span, store + 6);
        if ((uint)vsindex >= (uint)dataCount)
        {
            throw new InvalidDataException($"A CFF2 charstring selects the missing variation data {vsindex}.");
        }
        var data = store + Offset32(span, store + 8 + 4 * vsindex);
        int axisCount = U16(span, regionList), regionCount = U16(span, regionList + 2);
        int regionIndexCount = U16(span, data + 4);
        var scalars = new double[regionIndexCount];
        for (var r = 0; r < regionIndexCount; r++)
        {
            int region = U16(span, data + 6 + 2 * r);
            if (region >= regionCount)
            {
                throw new InvalidDataException("A CFF2 variation store names a missing region.");
            }
            var scalar = 1d;
            for (var axis = 0; axis < axisCount && scalar != 0; axis++)
            {
                var at = regionList + 4 + (region * axisCount + axis) * 6;
                double start = I16(span, at), peak = I16(span, at + 2), end = I16(span, at + 4);
                double coordinate = axis < coordinates.Count ? coordinates[axis] : 0;
                if (peak == 0 || start > peak || peak > end || (start < 0 && end > 0))
                {
                    continue; // the axis does not limit this region
                }
                if (coordinate < start || coordinate > end)
                {
                    scalar = 0;
                }
                else if (coordinate < peak)
                {
                    scalar *= (coordinate - start) / (peak - start);
                }
                else if (coordinate > peak)
                {
                    scalar *= (end - coordinate) / (end - peak);
                }
            }
            scalars[r] = scalar;
        }
        return scalars;
    }

    /// <summary>The standard string id of each code of the Standard Encoding, 0 where it has none.</summary>
    public static ReadOnlySpan<byte> StandardEncodingSids =>
    [
        0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0,
        1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32,
        33, 34, 35, 36, 37, 38, 39, 40, 41, 42, 43, 44, 45, 46, 47, 48, 49, 50, 51, 52, 53, 54, 55, 56, 57, 58, 59, 60, 61, 62, 63, 64,
        65, 66, 67, 68, 69, 70, 71, 72, 73, 74, 75, 76, 77, 78, 79, 80, 81, 82, 83, 84, 85, 86, 87, 88, 89, 90, 91, 92, 93, 94, 95, 0,
        0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0,
        0, 96, 97, 98, 99, 100, 101, 102, 103, 104, 105, 106, 107, 108, 109, 110, 0, 111, 112, 113, 114, 0, 115, 116, 117, 118, 119, 120, 121, 122, 0, 123,
        0, 124, 125, 126, 127, 128, 129, 130, 131, 0, 132, 133, 0, 134, 135, 136, 137, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0,
        0, 138, 0, 139, 0, 0, 0, 0, 140, 141, 142, 143, 0, 0, 0, 0, 0, 144, 0, 0, 0, 145, 0, 0, 146, 147, 148, 149, 0, 0, 0, 0,
    ];

    private Dictionary<int, int> BuildSidMap()
    {
        var map = new Dictionary<int, int>(_charset.Length);
        for (var glyph = 0; glyph < _charset.Length; glyph++)
        {
            map.TryAdd(_charset[glyph], glyph);
        }
        return map;
    }

    private PrivateDict ReadPrivate(List<CffDictEntry> dict)
    {
        if (CffDict.Find(dict, 18) is not { Operands: { Length: 2 } operands })
        {
            return new PrivateDict([], ReadOnlyMemory<byte>.Empty, null, 0, 0);
        }
        int size = (int)operands[0], offset = (int)operands[1];
        if (size < 0 || offset < 0 || (long)offset + size > Data.Length)
        {
            throw new InvalidDataException("A CFF Private DICT lies outside the program.");
        }
        var raw = Data.Slice(offset, size);
        var entries = CffDict.Parse(raw.Span);
        CffIndex? subrs = null;
        var local = CffDict.GetInt(entries, 19, 0, 0);
        if (local > 0)
        {
            subrs = CffIndex.Read(Data, offset + local, IsCff2);
        }
        return new PrivateDict(entries, raw, subrs,
            CffDict.Find(entries, 20)?.Operands is { Length: > 0 } d ? d[0] : 0,
            CffDict.Find(entries, 21)?.Operands is { Length: > 0 } n ? n[0] : 0);
    }

    private void ReadFdSelect(ReadOnlySpan<byte> span, int offset)
    {
        int format = span[offset];
        switch (format)
        {
            case 0:
                for (var glyph = 0; glyph < GlyphCount; glyph++) _fdSelect[glyph] = span[offset + 1 + glyph];
                break;
            case 3 or 4:
            {
                // Ranges: a first glyph and a font DICT each, then a sentinel glyph.
                var wide = format == 4;
                var ranges = wide ? (int)Offset32(span, offset + 1) : U16(span, offset + 1);
                var at = offset + (wide ? 5 : 3);
                var step = wide ? 6 : 3;
                for (var r = 0; r < ranges; r++)
                {
                    int first = wide ? (int)Offset32(span, at + r * step) : U16(span, at + r * step);
                    int fd = wide ? U16(span, at + r * step + 4) : span[at + r * step + 2];
                    int end = wide ? (int)Offset32(span, at + (r + 1) * step) : U16(span, at + (r + 1) * step);
                    for (var glyph = first; glyph < end && glyph < GlyphCount; glyph++) _fdSelect[glyph] = fd;
                }
                break;
            }
            default:
                throw new InvalidDataException($"The CFF FDSelect format {format} is not known.");
        }
    }

    private int[] ReadCharset(ReadOnlySpan<byte> span, int offset)
    {
        var charset = new int[GlyphCount];
        if (offset <= 2)
        {
            // The predefined ISOAdobe charset names glyph i with string id i; the expert
            // charsets are not used by fonts embedded in PDF and read the same way here.
            for (var glyph = 0; glyph < GlyphCount; glyph++) charset[glyph] = glyph;
            return charset;
        }
        int format = span[offset];
        var at = offset + 1;
        var g = 1;
        switch (format)
        {
            case 0:
                for (; g < GlyphCount; g++, at += 2) charset[g] = U16(span, at);
                break;
            case 1 or 2:
                while (g < GlyphCount)
                {
                    int first = U16(span, at);
                    int left = format == 1 ? span[at + 2] : U16(span, at + 2);
                    at += format == 1 ? 3 : 4;
                    for (var k = 0; k <= left && g < GlyphCount; k++) charset[g++] = first + k;
                }
                break;
            default:
                throw new InvalidDataException($"The CFF charset format {format} is not known.");
        }
        return charset;
    }
}
