namespace Garrarix.Pdf.Barcodes;

/// <summary>The four bars of a postal four-state code, valued as in the character tables.</summary>
public enum FourStateBar
{
    /// <summary>A full bar, from the ascender to the descender.</summary>
    Full = 0,

    /// <summary>The tracker with the ascender above it.</summary>
    Ascender = 1,

    /// <summary>The tracker with the descender below it.</summary>
    Descender = 2,

    /// <summary>The short centre bar only.</summary>
    Tracker = 3,
}
