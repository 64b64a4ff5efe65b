/*
 * Holds one text replacement on one page: where the original text sits, the text state captured
 * for it, and the plan that ReplacementPlanner fills in, which is the encoded pieces, width, scale
 * and outcome. The defaults describe an unplanned target: no glyph located, skipped as
 * NotInContent, drawn at full scale.
 */
using Garrarix.Pdf.Extract.FontDecoding;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Redaction;

internal sealed class ReplaceTarget
{
    public ReplaceTarget(int pageIndex, IReadOnlyList<PdfRectangle> boxes, string original, string replacement)
    {
        PageIndex = pageIndex;
        Boxes = boxes;
        Original = original;
        Replacement = replacement;
    }

    public int PageIndex { get; }
    public IReadOnlyList<PdfRectangle> Boxes { get; }
    public string Original { get; }
    public string Replacement { get; set; }
    /// <summary>
    /// -1 means no glyph run has been located for the original, and the planner then skips the
    /// target with NotInContent.
    /// </summary>
    public int FirstGlyph { get; set; } = -1;
    public int GlyphCount { get; set; }
    public bool SpansLines { get; set; }
    public bool Vertical { get; set; }
    public int Mcid { get; set; } = -1;
    public TextFont? Font { get; set; }
    public double FontSize { get; set; }
    public double HorizontalScaling { get; set; } = 1;
    public double CharacterSpacing { get; set; }
    public double WordSpacing { get; set; }
    public double UnitLength { get; set; }
    public double OriginX { get; set; }
    public double OriginY { get; set; }
    public double DirectionX { get; set; } = 1;
    public double DirectionY { get; set; }
    public double UserFontSize { get; set; }
    public double Span { get; set; }
    public PdfReplaceOutcome Outcome { get; set; } = PdfReplaceOutcome.Skipped;
    public PdfReplaceSkipReason Reason { get; set; } = PdfReplaceSkipReason.NotInContent;
    public double Scale { get; set; } = 1;
    public bool Overflowed { get; set; }
    public double Width { get; set; }
    /// <summary>
    /// The planner adds pieces in the order of the replacement's runes and clears them on every
    /// planning pass, and ShowWriter.Insert replays them in that same order.
    /// </summary>
    public List<object> Pieces { get; } = new(); // byte[] for original/font codes, double for TJ spaces
    public bool ExtendsFont { get; set; }
    public PdfReplaceSkipReason EncodeFailure { get; set; } = PdfReplaceSkipReason.MissingGlyphs;
    /// <summary>
    /// Overlaid and Skipped give false here. Commit relies on this to decide whether
    /// subset-extension glyphs are kept.
    /// </summary>
    public bool IsWrittenInPlace => Outcome is PdfReplaceOutcome.RewroteInPlace
        or PdfReplaceOutcome.Condensed or PdfReplaceOutcome.ExtendedSubset;
    public bool RemovesOriginal => Outcome != PdfReplaceOutcome.Skipped;
}
