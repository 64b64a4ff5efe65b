using System;
using Garrarix.Pdf.Fonts.OpenType;

namespace Garrarix.Pdf.Fonts.Layout;

/// <summary>
/// The glyph classes GDEF assigns. Lookups are only meant for glyphs of
/// one class, and ignore-flags act on them.
/// </summary>
internal sealed class GdefTable
{
    private readonly ReadOnlyMemory<byte> _data;
    private readonly int _glyphClassDef;
    private readonly int _markAttachClassDef;
    private readonly int _markGlyphSets;

    public GdefTable(ReadOnlyMemory<byte> data)
    {
        _data = data;
        ReadOnlySpan<byte> span = data.Span;
        // This is the minor version, since the major one sits at offset 0. It decides which header
        // fields exist.
        ushort version = BigEndian.U16(span, 2);
        _glyphClassDef = Otl.Offset16(span, 0, 4);
        _markAttachClassDef = Otl.Offset16(span, 0, 10);
        // The mark glyph sets offset exists only from minor version 2 with a 14-byte header.
        // Otherwise it stays 0 and InMarkSet answers false.
        if (version >= 2 && span.Length >= 14)
        {
            _markGlyphSets = Otl.Offset16(span, 0, 12);
        }

        // The item variation store is an Offset32 at 14, present only from minor version 3 with an
        // 18-byte header.
        if (version >= 3 && span.Length >= 18)
        {
            int at = BigEndian.Offset32(span, 14);
            if (at != 0)
            {
                VariationStore = new Variations.ItemVariationStore(data, at);
            }
        }
    }

    /// <summary>
    /// Whether the font states which class each glyph belongs to.
    /// </summary>
    public bool HasGlyphClasses
    {
        get { return _glyphClassDef != 0; }
    }

    /// <summary>
    /// The item variation store that drives glyph variations, or null.
    /// </summary>
    public Variations.ItemVariationStore VariationStore { get; }

    /// <summary>
    /// The glyph's class, 0 if the font gives none.
    /// </summary>
    public int GlyphClass(int glyph)
    {
        return Otl.Class(_data.Span, _glyphClassDef, glyph);
    }

    /// <summary>
    /// The glyph's mark attachment class, 0 when the font has no such definition.
    /// </summary>
    public int MarkAttachClass(int glyph)
    {
        return Otl.Class(_data.Span, _markAttachClassDef, glyph);
    }

    /// <summary>
    /// Whether a glyph is in one of the sets an ignore-flags lookup refers
    /// to.
    /// </summary>
    public bool InMarkSet(int set, int glyph)
    {
        if (_markGlyphSets == 0)
        {
            return false;
        }

        ReadOnlySpan<byte> span = _data.Span;
        // The count sits after a 2-byte format field. Offset32 entries follow from +4 and are
        // relative to the mark glyph sets table.
        ushort count = BigEndian.U16(span, _markGlyphSets + 2);
        // A set index the font does not define matches no glyph instead of throwing.
        if (set >= count)
        {
            return false;
        }

        int at = _markGlyphSets + BigEndian.Offset32(
            span, _markGlyphSets + 4 + 4 * set);
        return Otl.Coverage(span, at, glyph) >= 0;
    }
}
