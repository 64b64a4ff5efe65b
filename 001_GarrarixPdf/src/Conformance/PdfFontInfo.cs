using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// Describes a font used in a document.
/// </summary>
public sealed class PdfFontInfo
{
    internal PdfFontInfo(string baseFont, string subtype, PdfFontProgramFormat program, bool symbolic, bool hasToUnicode, string encoding, IReadOnlyList<int> pages, PdfObjectId? objectRef, int usedCodes)
    {
        BaseFont = baseFont;
        // The prefix must be exactly six ASCII uppercase letters and '+', with at least one
        // character after it. "ABCDEF+Helvetica" gives "Helvetica", while "ABCDEF+" and
        // "abcdef+Helvetica" stay whole.
        Name = baseFont.Length > 7 && baseFont[6] == '+' && baseFont[..6].All(char.IsAsciiLetterUpper)
            ? baseFont[7..] : baseFont;
        Subtype = subtype;
        Program = program;
        IsSymbolic = symbolic;
        HasToUnicode = hasToUnicode;
        Encoding = encoding;
        Pages = pages;
        ObjectRef = objectRef;
        UsedCodes = usedCodes;
    }

    /// <summary>The font's name as the file declares it, including any subset prefix.</summary>
    public string BaseFont { get; }

    /// <summary><see cref="BaseFont"/> with the six-uppercase-letters-and-'+' subset prefix removed.</summary>
    public string Name { get; }

    public string Subtype { get; }
    public PdfFontProgramFormat Program { get; }
    /// <summary>
    /// Every program format except NotEmbedded counts as embedded.
    /// </summary>
    public bool IsEmbedded => Program != PdfFontProgramFormat.NotEmbedded;

    /// <summary>Whether <see cref="Name"/> differs from <see cref="BaseFont"/>.</summary>
    public bool IsSubset => Name.Length != BaseFont.Length;

    /// <summary>Whether <see cref="Name"/> is one of the 14 standard font names.</summary>
    public bool IsStandard14 => PdfARules.IsStandardFontName(Name);

    /// <summary>Whether the font is symbolic.</summary>
    public bool IsSymbolic { get; }
    public bool HasToUnicode { get; }

    /// <summary>The font's encoding.</summary>
    public string Encoding { get; }

    /// <summary>
    /// The pages this font is used on.
    /// </summary>
    public IReadOnlyList<int> Pages { get; }

    /// <summary>The font dictionary's reference, for a font reached through one.</summary>
    public PdfObjectId? ObjectRef { get; }

    /// <summary>The number of codes used.</summary>
    public int UsedCodes { get; }

    public override string ToString() =>
        $"{BaseFont} ({Subtype}, {(IsEmbedded ? Program.ToString() : "not embedded")})";
}
