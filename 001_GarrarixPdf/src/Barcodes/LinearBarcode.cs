namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// A linear symbol: one row of dark and light modules, the text printed under it and the quiet zone
/// it needs on each side.
/// </summary>
/// <param name="Symbology">The standard the symbol follows, such as "Code 128" or "EAN-13".</param>
/// <param name="Modules">The bars (true) and spaces (false), one module each, without the quiet zone.</param>
/// <param name="Text">The text printed under the bars.</param>
/// <param name="QuietZone">The light margin a scanner needs on each side, in modules.</param>
/// <param name="BarUnits">The modules one character takes at the narrowest, for symbologies that build each character of a fixed number of units.</param>
public sealed record LinearBarcode(string Symbology, bool[] Modules, string Text, int QuietZone = 10, int BarUnits = 0)
{
    /// <summary>The width of the symbol in modules, without the quiet zone.</summary>
    public int Width => Modules.Length;

    /// <summary>The bearer bars printed around the symbol.</summary>
    public BearerBars Bearers { get; init; } = BearerBars.None;

    /// <summary>The thickness of a bearer bar in modules: twice a narrow bar, the least the standard allows.</summary>
    public int BearerWidth { get; init; } = 2;

    /// <summary>For a retail symbol, the parts its human-readable text is laid out from; null for every other symbol.</summary>
    public RetailLayout? Retail { get; init; }

    /// <summary>The size limits the symbol prints within, or null when none are set.</summary>
    public BarcodeDimensions? Dimensions { get; init; }

    /// <summary>A copy of the symbol that prints within <paramref name="dimensions"/>, or with no limits when it is null.</summary>
    public LinearBarcode WithDimensions(BarcodeDimensions? dimensions) => this with { Dimensions = dimensions };

    /// <summary>
    /// Appends bars and spaces by their widths in modules, starting with a bar: <c>"112"</c> appends one bar
    /// module, one space module and two bar modules.
    /// </summary>
    internal static void AppendWidths(List<bool> modules, ReadOnlySpan<char> widths)
    {
        bool bar = true;
        foreach (char w in widths)
        {
            for (int i = 0; i < w - '0'; i++) modules.Add(bar);
            bar = !bar;
        }
    }
}
