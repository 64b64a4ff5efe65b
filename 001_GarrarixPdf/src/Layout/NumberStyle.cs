namespace Garrarix.Pdf.Layout;

/// <summary>The style numbers are written in.</summary>
public enum NumberStyle
{
    /// <summary>Arabic.</summary>
    Arabic,
    /// <summary>Lower roman.</summary>
    LowerRoman,
    /// <summary>Upper roman.</summary>
    UpperRoman,
    /// <summary>Lower letter.</summary>
    LowerLetter,
    /// <summary>Upper letter.</summary>
    UpperLetter,
    /// <summary>The same as <see cref="Arabic"/>.</summary>
    Decimal = Arabic,
    /// <summary>The same as <see cref="UpperLetter"/>.</summary>
    UpperAlpha = UpperLetter,
}
