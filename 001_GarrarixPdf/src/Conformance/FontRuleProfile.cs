namespace Garrarix.Pdf.Conformance;

/// <summary>Which edition of the PDF/A font program rules applies.</summary>
internal enum FontRuleProfile
{
    /// <summary>PDF/A-1: subsets must list their glyphs (CharSet, CIDSet).</summary>
    PdfA1,

    /// <summary>PDF/A-2 and PDF/A-3: a CharSet or CIDSet that is present must be complete.</summary>
    PdfA2,

    /// <summary>PDF/A-4: CharSet and CIDSet are no longer checked.</summary>
    PdfA4,
}
