namespace Garrarix.Pdf.Svg;

/// <summary>What an <see cref="SvgPaint"/> paints with.</summary>
internal enum PaintKind
{
    /// <summary>Nothing.</summary>
    None,

    /// <summary>A colour.</summary>
    Color,

    /// <summary>The inherited <c>color</c> property.</summary>
    CurrentColor,

    /// <summary>A gradient or pattern, by its id.</summary>
    Reference,

    /// <summary>The fill of the text a glyph is drawn for.</summary>
    ContextFill,

    /// <summary>The stroke of the text a glyph is drawn for.</summary>
    ContextStroke,
}
