namespace Garrarix.Pdf.Fonts.Layout;

/// <summary>Per-glyph state that lookups test and set while shaping.</summary>
[Flags]
internal enum GlyphFlags : byte
{
    None = 0,
    /// <summary>Default-ignorable: skipped by context matching.</summary>
    Ignorable = 1,
    /// <summary>Zero width non-joiner (U+200C).</summary>
    Zwnj = 2,
    /// <summary>Zero width joiner (U+200D).</summary>
    Zwj = 4,
    /// <summary>Not drawn (variation selectors, tags).</summary>
    Hidden = 8,
    /// <summary>A substitution replaced this glyph.</summary>
    Substituted = 16,
    /// <summary>A multiple substitution produced this glyph.</summary>
    Multiplied = 32,
}
