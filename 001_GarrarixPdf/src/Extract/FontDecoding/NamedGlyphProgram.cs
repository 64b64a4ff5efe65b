using Garrarix.Pdf.Extract.Encodings;

namespace Garrarix.Pdf.Extract.FontDecoding;

/// <summary>A font program that names its glyphs — the names are what ToUnicode is matched on.</summary>
abstract class NamedGlyphProgram
{
    /// <summary>
    /// The cache is built on the first GlyphForText and never rebuilt, so Names must not change
    /// after that.
    /// </summary>
    private Dictionary<string, int>? _byText;

    public abstract int GlyphCount { get; }

    /// <summary>The glyph names, indexed by glyph; missing names are null or empty, glyph 0 is .notdef.</summary>
    public abstract IReadOnlyList<string?> Names { get; }

    /// <summary>The glyph a name picks, or negative for one the font doesn't contain.</summary>
    public abstract int GlyphForName(string name);

    /// <summary>The built-in code to glyph map of a symbolic simple font, or negative when the code is unmapped.</summary>
    public abstract int BuiltInGlyph(int code);

    /// <summary>The width of a glyph in thousandths of text space, or null for one the font doesn't define.</summary>
    public abstract double? Width(int glyph);

    /// <summary>The glyph a CID picks in a CID-keyed program — only those programs identify glyphs by CID.</summary>
    public virtual int GlyphForCid(int cid) => -1;

    public virtual bool IsCidKeyed => false;

    /// <summary>
    /// The glyph whose name stands for precisely this text, the lowest such glyph when
    /// several do; negative when the text names no glyph of the font outright.
    /// </summary>
    public int GlyphForText(string text)
    {
        // An empty text returns before the cache is built.
        if (string.IsNullOrEmpty(text)) return -1;
        if (_byText is null)
        {
            var byText = new Dictionary<string, int>(StringComparer.Ordinal);
            // Walking downward lets a lower glyph overwrite a higher one with the same text, so
            // the lowest glyph wins.
            for (int i = Names.Count - 1; i >= 0; i--)
            {
                string? name = Names[i];
                // Unnamed (null) glyphs and .notdef never match.
                if (name is null or ".notdef") continue;
                string? unicode = GlyphList.ToUnicode(name);
                if (unicode is not null) byText[unicode] = i;
            }
            _byText = byText;
        }
        return _byText.TryGetValue(text, out int glyph) ? glyph : -1;
    }
}
