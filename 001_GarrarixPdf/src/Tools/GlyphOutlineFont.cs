using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Extract.Encodings;
using Garrarix.Pdf.Extract.FontDecoding;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Fonts.Cff;
using Garrarix.Pdf.Fonts.OpenType;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// Maps character codes to outline geometry in a (possibly embedded)
/// TrueType or CFF program. Both programs draw into the same normalized
/// em space (1/unitsPerEm), so coverage thresholds carry across fonts.
/// </summary>
internal sealed class GlyphOutlineFont
{
    /// <summary>
    /// Caps the point records kept for one document, at about one million; once spent, glyphs are
    /// still traced but no longer retained.
    /// </summary>
    private const long MaxCachedPoints = 1048576L;
    /// <summary>
    /// Scales outside this range, 1/16384 to 1/16 em, are rejected and fall back to
    /// DefaultUnitScale.
    /// </summary>
    private const double MinUnitScale = 1.0 / 16384;
    private const double MaxUnitScale = 1.0 / 16;
    private const double DefaultUnitScale = 0.001;

    private readonly PdfFontDecoder _decoder;
    private readonly OpenTypeFont? _openType;
    private readonly CffFont? _cff;
    private readonly TrueTypeCmap? _cmap;
    private readonly bool _symbolic;
    private readonly bool _composite;
    private readonly int[]? _cidToGid;
    private readonly bool _identityCidToGid;
    private readonly double _unitScale;
    private readonly Dictionary<int, List<List<PdfPoint>>> _glyphs = new();
    private Dictionary<string, int>? _cffGlyphsByText;
    private string[]? _differenceNames;
    private PostGlyphs? _postGlyphs;
    private Type1FontProgram? _type1;
    private bool _namedEncoding;
    private bool _resolved;

    /// <summary>
    /// Budget for glyph geometry retained in this object. One deep document
    /// must not be able to spend an unbounded amount of memory in its cache.
    /// </summary>
    public GlyphOutlineCacheBudget CacheBudget { get; set; } = new(MaxCachedPoints);

    private GlyphOutlineFont(PdfFontDecoder decoder, OpenTypeFont? openType, CffFont? cff,
        bool symbolic, bool composite, int[]? cidToGid, bool identity, double unitScale)
    {
        _decoder = decoder;
        _openType = openType;
        _cff = cff;
        _cmap = openType is null ? null : TrueTypeCmap.Read(openType);
        _symbolic = symbolic;
        _composite = composite;
        _cidToGid = cidToGid;
        _identityCidToGid = identity;
        _unitScale = unitScale;
    }

    public PdfFontDecoder Decoder => _decoder;

    /// <summary>
    /// Whether the program is used through the PDF/A substitute resolver
    /// rather than the embedded-program reader.
    /// </summary>
    public bool IsResolved => _resolved;

    /// <summary>
    /// Builds an outline mapper for a resolver-chosen program, requested
    /// from the same font description the PDF/A conformance pass uses.
    /// </summary>
    private static GlyphOutlineFont? Resolve(
        PdfDictionary font,
        bool composite,
        bool symbolic,
        Func<PdfFontRequest, OpenTypeFont?>? resolver)
    {
        if (resolver is null)
            return null;
        try
        {
            var request = PdfFonts.Request(font, PdfFonts.Describe(
                new FontUse(font, null, 1)));
            var openType = resolver(request);
            if (openType is null)
                return null;
            var outlines = new GlyphOutlineFont(
                PdfFontDecoder.Load(font), openType, null,
                symbolic || request.IsSymbolic, composite, null, true,
                1.0 / Math.Max(1, openType.UnitsPerEm)) { _resolved = true };
            return WithNames(outlines, font, composite);
        }
        catch (Exception ex) when (
            ex is InvalidDataException or InvalidOperationException or
            IndexOutOfRangeException or ArgumentException or NotSupportedException or
            FormatException or IOException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// The em scale of a CFF program, whose outlines are written in the
    /// font's own design units, read from <c>FontMatrix</c> in the Top DICT
    /// and the font dictionary; a font-dictionary matrix multiplies the one
    /// above it. Anything outside 1/16384 to 1/16 em falls back to 1/1000,
    /// the default matrix of a CFF program.
    /// </summary>
    internal static double CffUnitScale(double[]? top, double[]? fontDict)
    {
        var scale = 1.0;
        var any = false;
        // The Top DICT matrix comes first; a font-dictionary matrix multiplies it. For example,
        // 0.001 and then 0.5 give 0.0005.
        foreach (var matrix in new[] { top, fontDict })
        {
            // A matrix that is short or has a non-positive first element is skipped, not treated
            // as an error.
            if (matrix is null || matrix.Length < 4 || matrix[0] <= 0)
                continue;
            scale *= matrix[0];
            any = true;
        }
        // With no usable matrix, or a product outside the range, the scale is 1/1000.
        return any && scale is >= MinUnitScale and <= MaxUnitScale ? scale : DefaultUnitScale;
    }

    /// <summary>
    /// The outline mapper of a font dictionary: its embedded TrueType or OpenType (FontFile2, FontFile3
    /// OpenType), bare CFF (Type1C, CIDFontType0C) or Type 1 (FontFile) program, or without one the program
    /// <paramref name="resolver"/> gives for it. Null when there is no program or it cannot be read.
    /// </summary>
    /// <param name="decode">Decodes a font stream within the caller's limits; null when it cannot.</param>
    public static GlyphOutlineFont? Load(PdfDictionary font, Func<PdfStream, byte[]?> decode,
        Func<PdfFontRequest, OpenTypeFont?>? resolver)
    {
        var composite = PdfName.Of("Type0").Equals(font.GetName(PdfName.Subtype));
        // A composite font's program hangs off its descendant CIDFont.
        var owner = composite
            ? font.GetArray(PdfName.Of("DescendantFonts")) is { Count: > 0 } descendants ? descendants[0].Resolve() as PdfDictionary : null
            : font;
        if (owner is null)
            return null;
        var descriptor = owner.GetDictionary(PdfName.Of("FontDescriptor"));
        var symbolic = EmbeddedFontProgram.IsSymbolicFlag(descriptor);
        var trueType = descriptor?.GetStream(PdfName.Of("FontFile2"));
        var fontFile3 = descriptor?.GetStream(PdfName.Of("FontFile3"));
        var type1 = descriptor?.GetStream(PdfName.Of("FontFile"));
        if (trueType is null && fontFile3 is null && type1 is null)
            return Resolve(font, composite, symbolic, resolver);
        try
        {
            var decoder = PdfFontDecoder.Load(font);
            if (trueType is not null || fontFile3 is not null
                && fontFile3.Dictionary.GetName(PdfName.Subtype)?.ToString() == "OpenType")
            {
                if (decode(trueType ?? fontFile3!) is not { } data)
                    return null;
                var outlines = FromOpenType(decoder, OpenTypeFont.Load(data), symbolic, composite, owner, decode);
                return outlines is null ? null : WithNames(outlines, font, composite);
            }
            if (fontFile3 is not null)
            {
                if (decode(fontFile3) is not { } data)
                    return null;
                var cff = new CffFont(data, false);
                // A CID-keyed program's font DICT may scale the Top DICT's matrix further.
                var fontDictMatrix = cff.IsCidKeyed && cff.FontDicts.Count > 0
                    ? CffDict.Find(cff.FontDicts[0], 1207)?.Operands : null;
                var outlines = new GlyphOutlineFont(decoder, null, cff, symbolic, composite, null, true,
                    CffUnitScale(cff.FontMatrix, fontDictMatrix is { Length: 6 } ? fontDictMatrix : null));
                return WithNames(outlines, font, composite);
            }
            // Type 1 programs are read for simple fonts only.
            if (composite || decode(type1!) is not { } program
                || Type1FontProgram.TryLoad(program, type1!.Dictionary.GetInt(PdfName.Of("Length1"))) is not { } loaded)
                return null;
            // Type 1 outlines come in thousandths of an em, already scaled by the program's FontMatrix.
            var named = new GlyphOutlineFont(decoder, null, null, symbolic, false, null, true, DefaultUnitScale)
            {
                _type1 = loaded,
                // A base encoding named by the font itself replaces the program's built-in one.
                _namedEncoding = font.Get(PdfName.Of("Encoding"))?.Resolve() is PdfName
                    || font.GetDictionary(PdfName.Of("Encoding"))?.Get(PdfName.Of("BaseEncoding")) is not null,
            };
            return WithNames(named, font, false);
        }
        catch (Exception ex) when (
            ex is InvalidDataException or InvalidOperationException or
            IndexOutOfRangeException or ArgumentException or NotSupportedException or
            FormatException or IOException or OverflowException)
        {
            return null;
        }
    }

    private static GlyphOutlineFont WithNames(GlyphOutlineFont outlines,
        PdfDictionary font, bool composite)
    {
        if (!composite)
        {
            var differences = font.GetDictionary(PdfName.Of("Encoding"))
                ?.GetArray(PdfName.Of("Differences"));
            if (differences is not null)
            {
                var names = new string[256];
                // Names that come before any integer start at code 0.
                var code = 0;
                foreach (var item in differences)
                {
                    var value = item.Resolve();
                    if (value is PdfInteger number)
                        code = (int)Math.Clamp(number.Value, -1, 256);
                    else if (value is PdfName name)
                    {
                        if ((uint)code < 256)
                            names[code] = name.ToString();
                        // The code advances even when a name is dropped, so [32 /space /exclam]
                        // fills slots 32 and 33.
                        code++;
                    }
                }
                outlines._differenceNames = names;
            }
        }
        return outlines;
    }

    private static GlyphOutlineFont? FromOpenType(PdfFontDecoder decoder,
        OpenTypeFont font, bool symbolic, bool composite, PdfDictionary owner,
        Func<PdfStream, byte[]?> decode)
    {
        int[]? cidToGid = null;
        var identity = true;
        if (composite)
        {
            var value = owner.Get(PdfName.Of("CIDToGIDMap"))?.Resolve();
            if (value is PdfStream stream)
            {
                if (decode(stream) is { } map)
                {
                    // Entries are two-byte big-endian GIDs indexed by CID, so bytes 01 02 give GID
                    // 258. A trailing odd byte is ignored.
                    cidToGid = new int[map.Length / 2];
                    for (var i = 0; i < cidToGid.Length; i++)
                        cidToGid[i] = (map[2 * i] << 8) | map[2 * i + 1];
                    identity = false;
                }
            }
            else if (value is PdfName name && name.ToString() != "Identity")
                identity = false;
        }
        return new GlyphOutlineFont(decoder, font, null, symbolic, composite,
            cidToGid, identity, 1.0 / Math.Max(1, font.UnitsPerEm));
    }

    /// <summary>
    /// Contours of the outline drawn for <paramref name="code"/>, or null
    /// when the program has no glyph for it or its outline cannot be read.
    /// </summary>
    /// <remarks>
    /// The tracing work is charged to the raster's budget when one is given.
    /// </remarks>
    public List<List<PdfPoint>>? Outline(int code, InkRaster? raster = null)
    {
        var glyph = GlyphOf(code);
        // Glyph 0 and negative results are never traced or cached.
        if (glyph <= 0)
            return null;
        // An entry may hold null for an outline that could not be read, which saves retracing it.
        if (_glyphs.TryGetValue(glyph, out var cached))
            return cached;
        var outline = _type1 is not null ? Type1Outline(glyph)
            : _openType is not null ? GlyphOutlines.Read(_openType, glyph)
            : GlyphOutlines.Read(_cff!, glyph);
        // Work is charged even when the result is not cached.
        raster?.Spend(outline.Work);
        var contours = outline.IsRead
            ? outline.Contours.Select(c => c.Select(p => new PdfPoint(
                p.X * _unitScale, p.Y * _unitScale)).ToList()).ToList()
            : null;
        // The +1 keeps a glyph without points from being free to retain forever.
        var cost = 1L + (contours is null ? 0L : (long)contours.Sum(c => c.Count));
        // When the budget is spent, the glyph is left uncached and is traced again on every call.
        if (CacheBudget.TryTake(cost))
            _glyphs[glyph] = contours!;
        return contours;
    }

    /// <summary>
    /// Outline of a Type 1 glyph; an unreadable one yields an empty, unread outline.
    /// </summary>
    private GlyphOutline Type1Outline(int glyph)
    {
        try
        {
            var records = _type1!.Outline(glyph);
            return GlyphOutlines.FromRecords(records, records.Count);
        }
        catch (Exception ex) when (
            ex is InvalidDataException or InvalidOperationException or
            IndexOutOfRangeException or ArgumentException or OverflowException)
        {
            // An unread outline has no contours and no work, so it caches as null at a cost of 1.
            return new GlyphOutline(new List<List<(double X, double Y)>>(), false, 0);
        }
    }

    /// <summary>Glyph chosen for a character code.</summary>
    private int GlyphOf(int code)
    {
        // A resolver-chosen program takes precedence over every embedded-program path.
        if (_resolved)
            return ResolvedGlyph(code);
        if (_type1 is not null)
            return Type1Glyph(code);
        if (_composite)
        {
            var cid = _decoder.ToCid(code);
            if (_cff is not null)
                return _cff.GlyphForCid(cid);
            // CFF outlines inside an OpenType file map CIDs through their own charset, ahead of
            // CIDToGIDMap.
            var embedded = _openType!.Core.Cff;
            if (embedded is not null)
                return embedded.GlyphForCid(cid);
            if (_cidToGid is not null)
                return (uint)cid < (uint)_cidToGid.Length ? _cidToGid[cid] : 0;
            return _identityCidToGid ? cid : 0;
        }
        if (_cff is not null)
            return CffSimpleGlyph(code);
        return TrueTypeSimpleGlyph(code);
    }

    private int Type1Glyph(int code)
    {
        var type1 = _type1!;
        if ((uint)code < 256)
        {
            // A Differences name is final: a name the program lacks yields 0 and skips the other
            // lookups.
            var name = _differenceNames?[code];
            if (name is not null)
                return Math.Max(0, type1.GlyphForName(name));
        }
        if (_namedEncoding)
        {
            var glyph = type1.GlyphForText(_decoder.GetEncodingText(code));
            if (glyph > 0)
                return glyph;
        }
        var builtIn = type1.BuiltInGlyph(code);
        return builtIn > 0 ? builtIn : Math.Max(0, type1.GlyphForText(_decoder.GetEncodingText(code)));
    }

    /// <summary>
    /// The glyph a resolver-chosen program shows a code with.
    /// </summary>
    private int ResolvedGlyph(int code)
    {
        // A composite font maps through the cmap by the decoded text; a
        // multi-character text maps through its first scalar.
        if (!_composite)
            return TrueTypeSimpleGlyph(code);
        if (_cmap is null)
            return 0;
        var text = _decoder.GetText(code);
        if (text is null || text.Length == 0)
            return 0;
        // A lone surrogate is looked up as its own code unit.
        var unicode = char.IsSurrogatePair(text, 0) ? char.ConvertToUtf32(text, 0) : text[0];
        // The (3,1) subtable covers only the BMP; (3,10) is tried for anything it misses.
        var glyph = unicode <= 0xFFFF ? _cmap.Map(3, 1, unicode) : 0;
        return glyph != 0 ? glyph : _cmap.Map(3, 10, unicode);
    }

    /// <summary>
    /// The glyph a simple TrueType font shows a code with: cmap, then post
    /// names, and without a cmap the code itself indexed as a glyph.
    /// </summary>
    private int TrueTypeSimpleGlyph(int code)
    {
        if (_cmap is null)
        {
            var mapped = PostGlyph(code);
            // Without a cmap, a code below GlyphCount is used directly as the glyph index.
            return mapped != 0 ? mapped : (code < _openType!.GlyphCount ? code : 0);
        }
        var fromCmap = CmapGlyph(code);
        return fromCmap != 0 ? fromCmap : PostGlyph(code);
    }

    private int CmapGlyph(int code)
    {
        var cmap = _cmap!;
        String? text;
        // Symbolic fonts, and fonts lacking (3,1), use (3,0) or (1,0) by raw code. When (3,0)
        // exists, its result is final even if it is 0.
        if (_symbolic || !cmap.Has(3, 1))
        {
            if (cmap.Has(3, 0))
            {
                // Symbolic (3,0) subtables are keyed by the code itself or
                // by the code in the F000, F100 or F200 range.
                foreach (var basePlane in new[] { 0x0000, 0xF000, 0xF100, 0xF200 })
                {
                    var glyph = cmap.Map(3, 0, basePlane + code);
                    if (glyph != 0)
                        return glyph;
                }
                return 0;
            }
            if (cmap.Has(1, 0))
                return MacRomanGlyph(code);
        }
        // Encoding text is preferred over ToUnicode text.
        text = _decoder.GetEncodingText(code) ?? _decoder.GetText(code);
        if (text is null || text.Length == 0)
            return 0;
        var unicode = char.IsSurrogatePair(text, 0) ? char.ConvertToUtf32(text, 0) : text[0];
        var glyph31 = unicode <= 0xFFFF ? cmap.Map(3, 1, unicode) : 0;
        return glyph31 != 0 ? glyph31 : cmap.Map(3, 10, unicode);
    }

    /// <summary>
    /// The glyph the post table names for a code: by its Differences name,
    /// or, for a nonsymbolic font without one, by its encoding text.
    /// </summary>
    private int PostGlyph(int code)
    {
        // Post names only cover single-byte codes.
        if ((uint)code > 255)
            return 0;
        var difference = _differenceNames?[code];
        var nonsymbolic = difference is null && !_symbolic;
        var text = nonsymbolic ? _decoder.GetEncodingText(code) : null;
        // With no Differences name, the code needs non-empty encoding text, which only a
        // nonsymbolic font looks up.
        if (difference is null && text is not (not null and not ""))
            return 0;
        // The post table is parsed at most once per font; a font without one shares the empty
        // instance.
        _postGlyphs ??= PostGlyphs.Read(_openType!);
        return difference is not null
            ? _postGlyphs.ByName.GetValueOrDefault(difference)
            : _postGlyphs.ByText.GetValueOrDefault(text!);
    }

    private int MacRomanGlyph(int code)
    {
        // Encoding text first, and the code as a MacRoman position only
        // where the text names no glyph.
        if (!_symbolic)
        {
            var text = _decoder.GetEncodingText(code) ?? _decoder.GetText(code);
            if (text is { Length: > 0 } && MacRomanCodes.Value.TryGetValue(text, out var position))
            {
                var glyph = _cmap!.Map(1, 0, position);
                if (glyph != 0)
                    return glyph;
            }
        }
        return _cmap!.Map(1, 0, code);
    }

    private static readonly Lazy<Dictionary<string, int>> MacRomanCodes = new(BuildMacRomanCodes);

    /// <summary>Text-keyed index of standard MacRoman codes, first code per name.</summary>
    private static Dictionary<string, int> BuildMacRomanCodes()
    {
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var code = 0; code < 256; code++)
        {
            var text = GlyphList.Decode(BaseEncoding.MacRoman, code);
            // TryAdd keeps the lowest code when two codes decode to the same text.
            if (text is not null)
                map.TryAdd(text, code);
        }
        return map;
    }

    /// <summary>
    /// A CFF glyph for a simple font: the code's encoding text looked up in
    /// the charset, else the program's own encoding of the code.
    /// </summary>
    private int CffSimpleGlyph(int code)
    {
        var text = _decoder.GetEncodingText(code);
        if (text is { Length: > 0 })
        {
            _cffGlyphsByText ??= CffGlyphsByText(_cff!);
            if (_cffGlyphsByText.TryGetValue(text, out var glyph))
                return glyph;
        }
        return _cff!.GlyphForCode(code);
    }

    /// <summary>Text-keyed index of a CFF charset, first glyph per SID.</summary>
    private static Dictionary<string, int> CffGlyphsByText(CffFont cff)
    {
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        // Glyph 0 is skipped so .notdef never becomes a lookup target.
        for (var glyph = 1; glyph < cff.GlyphCount; glyph++)
        {
            var sid = cff.GlyphSid(glyph);
            string? sidText = null;
            // SID 0 is skipped; other SIDs below the standard-string count name standard glyphs.
            if (sid > 0 && sid < CffFontProgram.StandardStrings.Length)
                sidText = GlyphList.ToUnicode(CffFontProgram.StandardStrings[sid]);
            else if (sid >= 391)
            {
                // Custom strings start at SID 391; SIDs past the font's string INDEX are dropped.
                var index = sid - 391;
                if (index < cff.Strings.Count)
                    sidText = GlyphList.ToUnicode(System.Text.Encoding.ASCII.GetString(cff.Strings[index].Span));
            }
            if (sidText is not null)
                map.TryAdd(sidText, glyph);
        }
        return map;
    }
}

/// <summary>
/// A shared budget, in point records, for the glyph geometry a validation
/// run retains.
/// </summary>
internal sealed class GlyphOutlineCacheBudget(long points)
{
    public long Remaining { get; private set; } = points;

    public bool TryTake(long points)
    {
        // A request larger than what remains takes nothing; there is no partial charge.
        if (points > Remaining)
            return false;
        Remaining -= points;
        return true;
    }

    /// <summary>
    /// Give returns points taken earlier, so one budget can be shared across fonts.
    /// </summary>
    public void Give(long points) => Remaining += points;
}

/// <summary>
/// Glyphs of a post table, keyed by glyph name and by the text each name
/// stands for, first glyph per key.
/// </summary>
internal sealed class PostGlyphs
{
    private static readonly PostGlyphs Empty = new();

    public Dictionary<string, int> ByName { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> ByText { get; } = new(StringComparer.Ordinal);

    public static PostGlyphs Read(OpenTypeFont font)
    {
        if (!font.TryGetTableData("post", out var table) ||
            Extract.FontDecoding.EmbeddedGlyphText.PostGlyphNames(table.Span,
                font.GlyphCount) is not { } names)
            return Empty;
        var glyphs = new PostGlyphs();
        // Glyph 0 is skipped, and TryAdd keeps the lowest glyph for each name and text.
        for (var glyph = 1; glyph < names.Length; glyph++)
        {
            var name = names[glyph];
            if (name is null or "" or ".notdef")
                continue;
            glyphs.ByName.TryAdd(name, glyph);
            var text = GlyphList.ToUnicode(name);
            if (text is not null)
                glyphs.ByText.TryAdd(text, glyph);
        }
        return glyphs;
    }
}
