namespace Garrarix.Pdf.Conformance;

/// <summary>
/// The format of a font's embedded program.
/// </summary>
public enum PdfFontProgramFormat
{
    /// <summary>The font has no embedded program.</summary>
    NotEmbedded = 0,

    /// <summary>A Type 1 program (FontFile).</summary>
    Type1 = 1,

    /// <summary>A TrueType program (FontFile2).</summary>
    TrueType = 2,

    /// <summary>A bare CFF program (FontFile3 of subtype Type1C or CIDFontType0C).</summary>
    Cff = 3,

    /// <summary>An OpenType program (FontFile3 of subtype OpenType).</summary>
    OpenType = 4,

    /// <summary>A Type 3 font, whose glyphs are content streams.</summary>
    Type3 = 5
}
