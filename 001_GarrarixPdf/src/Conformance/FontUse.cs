using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

/// <summary>How one font is used in the document.</summary>
internal sealed class FontUse
{
    /// <summary>
    /// Pages starts with the page given here. Further pages are added by whoever records later
    /// uses.
    /// </summary>
    public FontUse(PdfDictionary font, PdfObjectId? id, int page)
    {
        Font = font;
        Id = id;
        Page = page;
        Codes = [];
        Pages = [page];
        CodesWithoutActualText = [];
        PrivateUseCodes = [];
    }

    public PdfDictionary Font { get; }

    /// <summary>The font's object id, if it has one.</summary>
    public PdfObjectId? Id { get; set; }

    /// <summary>
    /// The page this use was first recorded from; Pages holds every page.
    /// </summary>
    public int Page { get; }

    /// <summary>The character codes recorded for the font.</summary>
    public HashSet<int> Codes { get; }

    /// <summary>Every page it is used from.</summary>
    public HashSet<int> Pages { get; }

    /// <summary>It is shown from visible content.</summary>
    public bool Visible { get; set; }

    /// <summary>It draws at least one glyph.</summary>
    public bool Shown { get; set; }

    /// <summary>
    /// Codes drawn outside any ActualText region, with their page and drawing mode.
    /// </summary>
    public HashSet<(int Code, int Page, int Mode, bool Soft)> CodesWithoutActualText { get; }

    /// <summary>Codes whose text is a Private Use Area character.</summary>
    public HashSet<int> PrivateUseCodes { get; }
}
