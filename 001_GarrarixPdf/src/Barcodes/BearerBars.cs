namespace Garrarix.Pdf.Barcodes;

/// <summary>The bearer bars printed around an Interleaved 2 of 5 symbol.</summary>
public enum BearerBars
{
    /// <summary>No bearer bars.</summary>
    None,

    /// <summary>A bar along the top and one along the bottom.</summary>
    TopAndBottom,

    /// <summary>A frame all the way round the symbol, as ITF-14 prints it.</summary>
    Frame,
}
