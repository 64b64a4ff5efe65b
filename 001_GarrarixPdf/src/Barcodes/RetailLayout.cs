namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// The parts of a retail barcode symbol a renderer needs apart from its bars: which
/// symbology it is, the number printed with it and its add-on.
/// </summary>
/// <param name="Symbology">Which retail symbology the barcode is.</param>
/// <param name="Text">The number printed with the main symbol.</param>
/// <param name="SymbolWidthBits">The modules of the main symbol, the add-on left out.</param>
/// <param name="AddOnText">The add-on's digits, or null when there is none.</param>
public sealed record RetailLayout(RetailSymbology Symbology, string Text, int SymbolWidthBits, string? AddOnText)
{
    /// <summary>How far outside the bars a digit printed beside them is centred, in modules.</summary>
    private const double OutsideOffset = 4;

    /// <summary>Which retail symbology the barcode is.</summary>
    internal RetailSymbology Kind => Symbology;

    /// <summary>The modules of the main symbol, where the gap before an add-on begins.</summary>
    internal int MainWidth => SymbolWidthBits;

    /// <summary>The add-on's digits, or null when there is none.</summary>
    internal string? AddOn => AddOnText;

    /// <summary>The first module of the add-on's bars, after the gap that follows the main symbol.</summary>
    internal int AddOnStart => SymbolWidthBits + EanAddOn.Gap;

    /// <summary>
    /// The module ranges whose bars reach down beside the digits: the guard patterns and, for UPC-A,
    /// the number system and check digit characters next to them (ISO/IEC 15420).
    /// </summary>
    internal IReadOnlyList<(int From, int To)> Guards => Symbology switch
    {
        RetailSymbology.Ean13 => [(0, 3), (45, 50), (92, 95)],
        RetailSymbology.Ean8 => [(0, 3), (31, 36), (64, 67)],
        RetailSymbology.UpcA => [(0, 10), (45, 50), (85, 95)],
        _ => [(0, 3), (45, 51)],
    };

    /// <summary>
    /// The printed digits in their groups, each centred, in modules from the first bar, under the
    /// characters it stands for; a digit with no character of its own stands outside the bars.
    /// </summary>
    internal IReadOnlyList<RetailText> Groups => Symbology switch
    {
        // The first digit is carried by the number sets of the left half and printed before it.
        RetailSymbology.Ean13 =>
        [
            new(Text[..1], -OutsideOffset, true), new(Text[1..7], 24, false), new(Text[7..], 71, false),
        ],
        RetailSymbology.Ean8 => [new(Text[..4], 17, false), new(Text[4..], 50, false)],
        // The number system and check digit are printed beside their long bars.
        RetailSymbology.UpcA =>
        [
            new(Text[..1], -OutsideOffset, true), new(Text[1..6], 27.5, false),
            new(Text[6..11], 67.5, false), new(Text[11..], SymbolWidthBits + OutsideOffset, true),
        ],
        _ =>
        [
            new(Text[..1], -OutsideOffset, true), new(Text[1..7], 24, false),
            new(Text[7..], SymbolWidthBits + OutsideOffset, true),
        ],
    };
}

/// <summary>Which of the retail symbologies a linear barcode is.</summary>
public enum RetailSymbology
{
    /// <summary>
    /// A UPC-A symbol reports UpcA, not Ean13, though its bars are an EAN-13 with a leading zero.
    /// The value tells the symbologies apart, not the bar patterns.
    /// </summary>
    Ean13,
    Ean8,
    UpcA,
    UpcE
}
