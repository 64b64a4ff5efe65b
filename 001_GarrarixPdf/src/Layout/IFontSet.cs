using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Fonts.Shaping;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout;

/// <summary>Font registry for a document (<see cref="IDocumentBuilder.Fonts"/>): families → OpenType files.</summary>
public interface IFontSet
{
    /// <summary>Register a parsed <paramref name="font"/> under <paramref name="family"/> (a family may hold regular/bold/italic/bold-italic faces).</summary>
    IFontSet Add(string family, OpenTypeFont font);
    /// <summary>Parse and register a .ttf/.otf/.ttc file.</summary>
    IFontSet Add(string family, string path);
    /// <summary>Parse and register font bytes.</summary>
    IFontSet Add(string family, byte[] data);
    /// <summary>Family to try when a glyph is missing, in order (e.g. Fallback("Noto Sans", "Segoe UI Symbol")).</summary>
    IFontSet Fallback(params string[] families);
    /// <summary>Hook to load *system* fonts: resolve (family, bold, italic) → font, or null.</summary>
    IFontSet Resolver(Func<string, bool, bool, OpenTypeFont?> resolver);
    /// <summary>The text shaper (GSUB/GPOS) for text that needs OpenType shaping.</summary>
    /// <param name="shaper">The shaper to use.</param>
    IFontSet Shaper(ITextShaper shaper) {
        // The default always throws. Builders without a shaper override lay out text that needs
        // GSUB or GPOS shaping without it.
        throw new NotSupportedException($"{GetType().Name} does not support a text shaper.");
    }
    /// <summary>
    /// Configure color-font preferences.</summary>
    IFontSet ColorFonts(PdfColorFontOptions options) {
        // The default always throws; colour-font choices need an override.
        throw new NotSupportedException($"{GetType().Name} does not support colour font options.");
    }
}
