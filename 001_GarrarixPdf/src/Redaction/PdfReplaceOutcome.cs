namespace Garrarix.Pdf.Redaction;

/// <summary>
/// How one text replacement was made.
/// </summary>
public enum PdfReplaceOutcome
{
    /// <summary>It was not made; the skip reason says why.</summary>
    Skipped = 0,

    /// <summary>The text was rewritten in the content with the glyphs the font has.</summary>
    RewroteInPlace = 1,

    /// <summary>The text was rewritten in place, condensed to fit.</summary>
    Condensed = 2,

    /// <summary>The font subset was extended with the glyphs the text needs.</summary>
    ExtendedSubset = 3,

    /// <summary>The old text was removed and the new text written over it in another font.</summary>
    Overlaid = 4
}
