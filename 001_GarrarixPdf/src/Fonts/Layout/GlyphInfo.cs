namespace Garrarix.Pdf.Fonts.Layout;

/// <summary>One glyph of the shaping buffer: its id, source cluster and the state lookups match on.</summary>
internal struct GlyphInfo
{
    public int Glyph;
    /// <summary>Index of the first source character the glyph stands for.</summary>
    public int Cluster;
    public GlyphFlags Flags;
    /// <summary>The feature bits this glyph takes part in; lookups skip glyphs without their bit.</summary>
    public ulong Mask;
    /// <summary>The bits of the glyph's joining form and mirroring, joined into <see cref="Mask"/> by the shaper.</summary>
    public ulong JoiningMask;
    /// <summary>GDEF glyph class (1 base, 2 ligature, 3 mark, 4 component).</summary>
    public int GlyphClass;
    public int MarkAttachClass;
    public int LigatureId;
    public int LigatureComponent;
    public int ComponentCount;
    public bool UnicodeMark;
    public byte PositionClass;
    public bool StretchContext;
}
