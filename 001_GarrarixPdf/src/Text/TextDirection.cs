namespace Garrarix.Pdf.Text;

/// <summary>The base direction of a paragraph of text (UAX #9).</summary>
public enum TextDirection
{
    /// <summary>Taken from the first strong character of the paragraph.</summary>
    Auto,

    /// <summary>Left to right.</summary>
    LeftToRight,

    /// <summary>Right to left.</summary>
    RightToLeft,

    /// <summary>The same as <see cref="LeftToRight"/>.</summary>
    Ltr = LeftToRight,

    /// <summary>The same as <see cref="RightToLeft"/>.</summary>
    Rtl = RightToLeft,
}
