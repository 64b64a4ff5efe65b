namespace Garrarix.Pdf.Graphics;

/// <summary>
/// Whether a piece of extracted text can be seen on the page, and if not, why.
/// </summary>
public enum TextVisibility
{
    /// <summary>It can be seen.</summary>
    Visible = 0,

    /// <summary>Its rendering mode paints nothing.</summary>
    Invisible = 1,

    /// <summary>The clipping path hides it.</summary>
    Clipped = 2,

    /// <summary>Something painted later covers it.</summary>
    Covered = 3,

    /// <summary>It is in optional content that is off.</summary>
    OptionalContentOff = 4,

    /// <summary>It lies outside the crop box.</summary>
    OutsideCropBox = 5,

    /// <summary>It has the colour of what lies behind it.</summary>
    SameColorAsBackground = 6,

    /// <summary>It is too small to read.</summary>
    TooSmall = 7,

    /// <summary>It is fully transparent.</summary>
    Transparent = 8
}
