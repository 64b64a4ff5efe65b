namespace Garrarix.Pdf.Fonts.Layout;

/// <summary>The position of one glyph of the shaping buffer, in font design units.</summary>
internal struct GlyphPos
{
    public int XAdvance;
    public int YAdvance;
    public int XOffset;
    public int YOffset;
    /// <summary>The index of the glyph this one is attached to, or -1.</summary>
    public int AttachTo;
    /// <summary>0 none, 1 mark, 2 cursive.</summary>
    public int AttachKind;
}
