using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Fonts.OpenType;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// The embedded font program behind a font dictionary, with the mapping from codes and CIDs
/// to its glyphs.
/// </summary>
internal sealed class EmbeddedFontProgram
{
    /// <summary>
    /// Bit 3 of the PDF FontDescriptor Flags, value 4, is the Symbolic flag.
    /// </summary>
    private const int FlagSymbolic = 4;
    private readonly int[]? _cidToGid;
    private readonly bool _identityCidToGid;

    private EmbeddedFontProgram(OpenTypeFont font, TrueTypeCmap? cmap, bool symbolic, int[]? cidToGid, bool identity)
    {
        Font = font;
        Cmap = cmap;
        IsSymbolic = symbolic;
        _cidToGid = cidToGid;
        _identityCidToGid = identity;
    }

    /// <summary>The parsed program.</summary>
    public OpenTypeFont Font { get; }

    /// <summary>The TrueType cmap subtables, or null when the program has none.</summary>
    public TrueTypeCmap? Cmap { get; }

    /// <summary>Whether the descriptor's Symbolic flag is set.</summary>
    public bool IsSymbolic { get; }

    /// <summary>
    /// The font dictionary's FontDescriptor, from the right place: on the font itself for a
    /// simple font, on the descendant font (reached through DescendantFonts) for a Type 0 one.
    /// </summary>
    public static PdfDictionary? Descriptor(PdfDictionary font)
    {
        if (Cos.Type0.Equals(font.GetName(PdfName.Subtype)))
        {
            return Descendant(font)?.GetDictionary(Cos.FontDescriptor);
        }
        return font.GetDictionary(Cos.FontDescriptor);
    }

    /// <summary>The first descendant font of a Type 0 font dictionary, or null.</summary>
    public static PdfDictionary? Descendant(PdfDictionary font)
    {
        var descendants = font.GetArray(Cos.DescendantFonts);
        return descendants is { Count: > 0 } ? ValidationRun.SafeResolve(descendants[0]) as PdfDictionary : null;
    }

    /// <summary>Whether a FontDescriptor's Flags set the Symbolic bit.</summary>
    public static bool IsSymbolicFlag(PdfDictionary? descriptor) => descriptor is not null && (descriptor.GetInt(Cos.Flags, 0) & FlagSymbolic) != 0;

    /// <summary>
    /// Loads the embedded program of a font dictionary, or null when there is none that can be
    /// parsed. A FontFile3 only counts when it holds OpenType.
    /// </summary>
    public static EmbeddedFontProgram? Load(PdfDictionary font, ValidationRun? run = null)
    {
        PdfDictionary? descriptor = Descriptor(font);
        PdfStream? stream = descriptor?.GetStream(Cos.FontFile2);
        if (stream is null)
        {
            PdfStream? otf = descriptor?.GetStream(Cos.FontFile3);
            if (otf is not null && Cos.Text(otf.Dictionary.Get(PdfName.Subtype)) == "OpenType")
            {
                stream = otf;
            }
        }
        if (stream is null)
        {
            return null;
        }
        try
        {
            var program = OpenTypeFont.Load(run is null ? stream.ReadDecoded() : run.Decode(stream));
            // A Type 0 font maps CIDs to glyphs through its descendant's CIDToGIDMap: a stream
            // of two-byte glyph ids, or the name Identity.
            int[]? cidToGid = null;
            // A Type 0 font without a CIDToGIDMap, or without a descendant, counts as Identity.
            bool identity = true;
            if (Cos.Type0.Equals(font.GetName(PdfName.Subtype)))
            {
                PdfDictionary? descendant = Descendant(font);
                if (descendant is not null)
                {
                    switch (ValidationRun.SafeResolve(descendant[Cos.CIDToGIDMap]))
                    {
                        case PdfStream map:
                            byte[] data = run is null ? map.ReadDecoded() : run.Decode(map);
                            // An odd trailing byte is ignored; a 7-byte stream yields three
                            // entries.
                            cidToGid = new int[data.Length / 2];
                            for (int i = 0; i < cidToGid.Length; i++)
                            {
                                // Entries are big-endian: bytes 0x01 0x2C give glyph 300.
                                cidToGid[i] = (data[2 * i] << 8) | data[2 * i + 1];
                            }
                            identity = false;
                            break;
                        // A name other than Identity leaves the mapping unknown, and CidGlyph then
                        // returns -1.
                        case PdfName name when !name.Equals(Cos.Identity):
                            identity = false;
                            break;
                    }
                }
            }
            // No (3,0) cmap in a symbolic font falls back to (1,0) only when one exists.
            return new EmbeddedFontProgram(program, TrueTypeCmap.Read(program), IsSymbolicFlag(descriptor), cidToGid, identity);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>
    /// The glyph a simple-font code is shown by. Without a cmap, the code is the glyph id. In a
    /// symbolic font, or one without a Windows Unicode cmap, the (3,0) cmap is tried at the
    /// code and in the F000, F100 and F200 ranges, or else the (1,0) cmap at the code.
    /// Otherwise the text the code stands for is looked up in the (3,1) cmap, then the (3,10)
    /// one.
    /// </summary>
    public int SimpleGlyph(int code, string? text)
    {
        if (Cmap is null)
        {
            return code < Font.GlyphCount ? code : 0;
        }
        if (IsSymbolic || !Cmap.Has(3, 1))
        {
            if (Cmap.Has(3, 0))
            {
                // Code 0x41 is tried at 0x41, 0xF041, 0xF141 and 0xF241; the first nonzero glyph
                // wins, and if none is found the result is 0.
                int[] records = [0, 0xF000, 0xF100, 0xF200];
                foreach (int offset in records)
                {
                    int gid = Cmap.Map(3, 0, offset + code);
                    if (gid != 0)
                    {
                        return gid;
                    }
                }
                return 0;
            }
            if (Cmap.Has(1, 0))
            {
                return Cmap.Map(1, 0, code);
            }
        }
        if (text is { Length: > 0 } && Cmap.Has(3, 1))
        {
            // Only the first code point of the text is looked up.
            int codePoint = char.IsSurrogatePair(text, 0) ? char.ConvertToUtf32(text, 0) : text[0];
            // Code points above U+FFFF skip (3,1), which covers only the BMP, and go straight to
            // (3,10).
            int gid = codePoint <= 0xFFFF ? Cmap.Map(3, 1, codePoint) : 0;
            return gid != 0 ? gid : Cmap.Map(3, 10, codePoint);
        }
        return 0;
    }

    /// <summary>The glyph a Type 0 font shows a CID by: through a CIDToGIDMap stream, directly for Identity, unknown otherwise.</summary>
    public int CidGlyph(int cid)
    {
        if (_cidToGid is not null)
        {
            return cid < _cidToGid.Length ? _cidToGid[cid] : 0;
        }
        // -1 marks an unknown mapping, distinct from glyph 0.
        return _identityCidToGid ? cid : -1;
    }

    /// <summary>
    /// Every CID the font program gives a glyph, per the CIDToGIDMap. CID 0 is always
    /// included.
    /// </summary>
    public List<int> CidsWithGlyphs()
    {
        int count = _cidToGid?.Length ?? Font.GlyphCount;
        var cids = new List<int> { 0 };
        for (int cid = 1; cid < count; cid++)
        {
            int gid = CidGlyph(cid);
            // When the mapping is unknown, CidGlyph gives -1, so only CID 0 is returned.
            if (gid > 0 && gid < Font.GlyphCount)
            {
                cids.Add(cid);
            }
        }
        return cids;
    }

    /// <summary>A glyph's advance in text space (1000 units), 0 past the last glyph.</summary>
    public double Width(int glyph)
    {
        if (glyph >= Font.GlyphCount)
        {
            return 0;
        }
        // An advance of 1024 in a 2048-unit em gives 500.
        return Font.GetAdvanceWidth(glyph) * 1000.0 / Font.UnitsPerEm;
    }
}
