/*
 * Summarizes a PDF font dictionary for inspection reports. It records the name, subtype, a display
 * type, whether a font program is embedded, an encoding description and whether a ToUnicode stream
 * exists. For a Type0 font, the first descendant CIDFont supplies both the type label and the
 * dictionary searched for font files. Programs does that search, and From uses it to decide
 * embedding.
 */
using System.Text;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Tools;

/// <summary>Font resource entry for inspection reports.</summary>
internal sealed record FontEntry(string PostScriptName, string Subtype, string Type, bool IsEmbedded, string Encoding, bool HasToUnicode)
{
    private static readonly PdfName FontDescriptor = PdfName.Of("FontDescriptor");
    private static readonly PdfName DescendantFonts = PdfName.Of("DescendantFonts");
    private static readonly string[] FontFileKeys = ["FontFile", "FontFile2", "FontFile3"];

    public static FontEntry From(PdfDictionary font)
    {
        var subtype = PdfReportBuilder.Name(font.Get(PdfName.Subtype)) ?? "Unknown";
        // The name comes from BaseFont, then from Name, and is "(unnamed)" when both are absent or
        // not names.
        var name = PdfReportBuilder.Name(font.Get(PdfName.Of("BaseFont"))) ?? PdfReportBuilder.Name(font.Get(PdfName.Of("Name"))) ?? "(unnamed)";
        var type = subtype;
        PdfDictionary program = font;
        // Only the first descendant is used. If DescendantFonts is missing, empty or does not
        // resolve to a dictionary, the type stays the plain subtype and the font itself is
        // searched. For example, a CIDFontType2 descendant gives "Type0 (CIDFontType2)".
        if (subtype == "Type0" && font.Get(DescendantFonts) is PdfArray { Count: > 0 } descendants && descendants[0].Resolve() is PdfDictionary descendant)
        {
            type = "Type0 (" + (PdfReportBuilder.Name(descendant.Get(PdfName.Subtype)) ?? "CIDFont") + ")";
            program = descendant;
        }

        // Type3 fonts count as embedded even though they have no font file.
        var embedded = subtype == "Type3" || Programs(program).Any();
        // A dictionary with Differences but no BaseEncoding is reported as "built-in +
        // Differences".
        string encoding = font.Get(PdfName.Of("Encoding")) switch
        {
            PdfName n => n.ToString(),
            PdfStream => "embedded CMap",
            PdfDictionary d => (PdfReportBuilder.Name(d.Get(PdfName.Of("BaseEncoding"))) ?? "built-in") + (d.ContainsKey(PdfName.Of("Differences")) ? " + Differences" : string.Empty),
            _ => "built-in"
        };

        return new FontEntry(name, subtype, type, embedded, encoding, font.Get(PdfName.Of("ToUnicode")) is PdfStream);
    }

    /// <summary>
    /// Accepts either a top-level font or a descendant. It yields each FontFile, FontFile2 or
    /// FontFile3 stream in that order, so it can yield several streams, and it yields none when
    /// there is no descriptor.
    /// </summary>
    public static IEnumerable<PdfStream> Programs(PdfDictionary font)
    {
        if (font.Get(DescendantFonts) is PdfArray { Count: > 0 } descendants && descendants[0].Resolve() is PdfDictionary descendant)
            font = descendant;
        if (font.GetDictionary(FontDescriptor) is { } descriptor)
            foreach (var key in FontFileKeys)
                if (descriptor.Get(PdfName.Of(key)) is PdfStream stream)
                    yield return stream;
    }
}
