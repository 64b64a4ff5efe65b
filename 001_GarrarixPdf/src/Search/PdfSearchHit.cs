using Garrarix.Pdf.Extract;

namespace Garrarix.Pdf.Search;

/// <summary>
/// A single result of a search: a standard <see cref="PdfTextRange"/> together with
/// what matched and the font of what was matched.
/// </summary>
/// <remarks>
/// The range covers the text <i>as it is displayed</i>, and a match may run over a line
/// or page break.
/// </remarks>
public sealed class PdfSearchHit : PdfTextRange
{
    internal PdfSearchHit(
        PdfSearchIndex index,
        PdfTextPosition start,
        PdfTextPosition end,
        string term,
        PdfMatchKind kind,
        double score)
        : base(index, start, end)
    {
        Term = term;
        MatchKind = kind;
        Score = score;

        // Font and structure come from the page where the match starts.
        SearchPage page = index.Page(start.PageIndex);
        // A match that runs onto a later page is looked at only up to the end of its first page.
        // If that span holds no glyph, Font is null and FontSize is 0.
        TextGlyph glyph = page.FirstGlyph(start.Offset, start.PageIndex == end.PageIndex ? end.Offset : page.Text.Length);

        Font = glyph?.Font;
        FontSize = glyph?.FontSize ?? 0;
        // Only tagged pages carry structure, so untagged text always gets null.
        StructureElement = page.IsTagged ? SearchPage.BlockOf(glyph) : null;
    }

    /// <summary>The term the query contributed to this hit, for a regex query the whole match.</summary>
    public string Term { get; }

    /// <summary>How the match was made; see <see cref="PdfMatchKind"/>.</summary>
    public PdfMatchKind MatchKind { get; }

    /// <summary>
    /// How strong the match was.
    /// </summary>
    public double Score { get; }

    /// <summary>The typeface of the first matched glyph.</summary>
    public ExtractedFont Font { get; }

    /// <summary>The size of the first matched glyph, or 0 when there is none.</summary>
    public double FontSize { get; }

    /// <summary>Structure tree element that owns the first matched glyph, or <see langword="null"/> for untagged text.</summary>
    public PdfStructureElement StructureElement { get; }

    /// <summary>Type of structure tree element containing the match start, or <see langword="null"/> for untagged text.</summary>
    public string StructureType => StructureElement?.Type;

    /// <summary>
    /// The text under the match.
    /// </summary>
    public string MatchedText => Text;
}
