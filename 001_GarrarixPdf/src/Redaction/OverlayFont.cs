using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Redaction;

/// <summary>
/// The font overlay text is drawn in: a caller's OpenType program, embedded, or else Helvetica.
/// </summary>
internal sealed class OverlayFont
{
    private static readonly PdfName MarkInfo = PdfName.Of("MarkInfo");
    private static readonly PdfName Marked = PdfName.Of("Marked");
    private static readonly PdfName StructTreeRoot = PdfName.Of("StructTreeRoot");

    private readonly OpenTypeFont? _program;
    private PdfEmbeddedFont? _embedded;
    private readonly bool _pdfA1;

    private OverlayFont(OpenTypeFont? program, bool claimsConformance, bool tagged, bool pdfA1)
    {
        _program = program;
        // Without a program the font is Helvetica, which is not embedded. A PDF/A or PDF/UA claim
        // rules that out.
        IsUnavailable = program == null && claimsConformance;
        IsTagged = tagged;
        _pdfA1 = pdfA1;
    }

    /// <summary>A document that claims PDF/A or PDF/UA conformance and was given no font program, so no overlay text can be drawn.</summary>
    public bool IsUnavailable { get; }

    /// <summary>Whether the document is tagged, so overlay text is marked as an artifact.</summary>
    public bool IsTagged { get; }

    /// <summary>Helvetica, for an untagged document that claims no conformance.</summary>
    public static OverlayFont Standard { get; } = new(null, false, false, false);

    /// <summary>
    /// The embedded font is created on first access, so a run that never draws or measures text
    /// adds no font.
    /// </summary>
    public PdfFont Font => _program != null ? _embedded ??= new PdfEmbeddedFont(_program) : PdfStandardFont.Helvetica;

    public static OverlayFont For(PdfDocument document, OpenTypeFont? program)
    {
        var catalog = document.File.Catalog;
        var tagged = catalog.Get(StructTreeRoot) != null
            || catalog.GetDictionary(MarkInfo) is { } marked && marked.Get(Marked) is PdfBoolean b && b.Value;
        var xmp = new ValidationRun(document.File, 100).Xmp;
        // This is the pdfaid:part value. Only "1" makes Finish add a CIDSet.
        var part = xmp?.Get("http://www.aiim.org/pdfa/ns/id/", "part")?.Trim();
        var claimsConformance = !string.IsNullOrEmpty(part)
            || !string.IsNullOrWhiteSpace(xmp?.Get("http://www.aiim.org/pdfua/ns/id/", "part"));
        return new OverlayFont(program, claimsConformance, tagged, part == "1");
    }

    /// <summary>For PDF/A-1, adds the CIDSet the embedded font must carry.</summary>
    public void Finish(PdfDocument document)
    {
        if (_embedded == null || !_pdfA1)
            return;
        // Committed first so the embedded font has been written and has a reference to look up.
        document.Commit();
        if (document.ResourceWriter.TryGetWritten(_embedded, out var reference)
            && reference.Resolve() is PdfDictionary dictionary)
            PdfAConverter.AddCidSet(new ValidationRun(document.File, 100), dictionary, []);
    }

    public bool CanEncode(string text)
    {
        // Helvetica is checked per char and the embedded program per rune, so a surrogate pair
        // counts as one character only with the program.
        if (_program == null)
        {
            foreach (var c in text)
                if (!PdfStandardFont.Helvetica.CanEncode(c))
                    return false;
            return true;
        }

        foreach (var rune in text.EnumerateRunes())
            if (!_program.HasGlyph(rune.Value))
                return false;
        return true;
    }

    /// <summary>Runes the font cannot draw become '?', itself only if the face has that glyph.</summary>
    public string ReplaceUnencodable(string text)
    {
        if (_program == null)
            return PdfStandardFont.Helvetica.ReplaceUnencodable(text, '?');
        // When the face lacks '?', undrawable runes are dropped instead, so "a☃b" becomes "ab".
        var fallback = _program.HasGlyph('?') ? "?" : string.Empty;
        var builder = new System.Text.StringBuilder(text.Length);
        foreach (var rune in text.EnumerateRunes())
            if (_program.HasGlyph(rune.Value))
                builder.Append(rune.ToString());
            else
                builder.Append(fallback);
        return builder.ToString();
    }

    /// <summary>
    /// Any other font type measures as 0.
    /// </summary>
    public double Measure(string text, double size) => Font switch
    {
        PdfEmbeddedFont embedded => embedded.MeasureText(text, size),
        PdfStandardFont standard => standard.GetMetrics().MeasureText(text, size),
        _ => 0,
    };

    public void Begin(PdfCanvas canvas)
    {
        // In a tagged document the overlay is marked as an artifact, outside the structure tree.
        if (IsTagged)
            canvas.BeginMarkedContent("Artifact");
    }

    /// <summary>
    /// Must pair with Begin around the same content, or the Artifact sequence stays open.
    /// </summary>
    public void End(PdfCanvas canvas)
    {
        if (IsTagged)
            canvas.EndMarkedContent();
    }
}
