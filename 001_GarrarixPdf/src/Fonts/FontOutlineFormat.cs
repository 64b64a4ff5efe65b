namespace Garrarix.Pdf.Fonts;

/// <summary>How a font stores its glyph outlines.</summary>
public enum FontOutlineFormat
{
    /// <summary>Quadratic TrueType outlines (<c>glyf</c>).</summary>
    TrueType,

    /// <summary>Cubic outlines in a Compact Font Format table (<c>CFF </c>).</summary>
    Cff,

    /// <summary>Cubic outlines in a <c>CFF2</c> table, which may vary.</summary>
    Cff2,

    /// <summary>Bitmaps only, no outlines.</summary>
    Bitmap,

    /// <summary>A bare Compact Font Format program, outside any OpenType wrapper.</summary>
    CompactFontFormat,

    /// <summary>A TrueType collection of several fonts.</summary>
    TrueTypeCollection,
}
