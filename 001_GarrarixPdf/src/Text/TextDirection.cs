namespace Garrarix.Pdf.Text;

/// <summary>
/// The direction a paragraph of text runs in, or that it takes from its first strong character.
/// </summary>
public enum TextDirection
{
    /// <summary>The first strong character decides, as the Unicode Bidirectional Algorithm rule P2 says.</summary>
    Auto = 0,

    /// <summary>Left to right.</summary>
    LeftToRight = 1,

    /// <summary>Right to left.</summary>
    RightToLeft = 2
}
