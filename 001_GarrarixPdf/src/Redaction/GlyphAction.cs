namespace Garrarix.Pdf.Redaction;

/// <summary>
/// What the content rewriter does with one glyph of a text show.
/// </summary>
internal enum GlyphAction
{
    /// <summary>Keep the glyph.</summary>
    Keep = 0,

    /// <summary>Remove it, moving the following glyphs back into place.</summary>
    Remove = 1,

    /// <summary>Remove it and start the replacement text here.</summary>
    ReplaceStart = 2
}
