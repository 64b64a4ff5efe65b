namespace Garrarix.Pdf.Extract;

/// <summary>A font used on a page, as recorded in its resources.</summary>
public sealed class ExtractedFont
{
    internal ExtractedFont(string postScriptName, string subtype, bool isEmbedded,
        bool isBold, bool isItalic, bool isMonospaced)
    {
        PostScriptName = postScriptName;
        // IsSubset depends on Name, so Name must be set first.
        Name = StripSubsetPrefix(postScriptName);
        // Stripping only ever removes exactly seven characters, so any change in length means a
        // prefix was found.
        IsSubset = Name.Length != postScriptName.Length;
        Subtype = subtype;
        IsEmbedded = isEmbedded;
        IsBold = isBold;
        IsItalic = isItalic;
        IsMonospaced = isMonospaced;
    }

    /// <summary>The font's PostScript name with any six-letter subset prefix removed, so it reads as it reads in a font list.</summary>
    public string Name { get; }

    /// <summary>The font's name exactly as its dictionary recorded it, subset prefix included.</summary>
    public string PostScriptName { get; }

    /// <summary>Whether the embedded program is a subset carrying only the glyphs the document uses.</summary>
    public bool IsSubset { get; }

    /// <summary>The kind of font; simple-font subtypes reflect their character code range and the four composite subtypes reflect their CMap usage.</summary>
    public string Subtype { get; }

    /// <summary>Whether the font program is embedded in the document.</summary>
    public bool IsEmbedded { get; }

    /// <summary>Whether the font is a bold weight.</summary>
    public bool IsBold { get; }

    /// <summary>Whether the font is an italic or oblique style.</summary>
    public bool IsItalic { get; }

    /// <summary>Whether the font is monospaced, with one advance width for every glyph.</summary>
    public bool IsMonospaced { get; }

    /// <inheritdoc />
    public override string ToString() => Name;

    // A six-letter tag followed by a plus sign is how a subset font's PostScript name is written;
    // a name shorter than seven characters cannot carry one.
    internal static string StripSubsetPrefix(string name)
    {
        // A name of exactly seven characters, such as a bare tag and plus sign, is also kept
        // whole, so stripping never yields an empty name.
        if (name.Length <= 7 || name[6] != '+')
        {
            return name;
        }
        // Only ASCII capitals count as a tag. "ABCDEF+Helvetica" becomes "Helvetica", while
        // "abcdef+Helvetica" stays unchanged.
        for (var i = 0; i < 6; i++)
        {
            if (name[i] is < 'A' or > 'Z')
            {
                return name;
            }
        }
        // This drops both the six-letter tag and the plus sign.
        return name.Substring(7);
    }
}
