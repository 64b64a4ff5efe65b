using System.Collections.Generic;
using System.Linq;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// A four-state symbol: its symbology name, its bars, the text it encodes and the geometry it
/// is drawn with.
/// </summary>
internal sealed class FourStateBarcode
{
    private readonly FourStateBar[] _bars;

    internal FourStateBarcode(string symbology, FourStateBar[] bars, string text, FourStateGeometry? geometry = null)
    {
        Symbology = symbology;
        // The array is kept as passed and exposed through Bars, so callers must not change it
        // afterwards.
        _bars = bars;
        Text = text;
        Geometry = geometry ?? FourStateGeometry.RoyalMail;
    }

    internal FourStateGeometry Geometry { get; }

    public string Symbology { get; }

    public string Text { get; }

    public IReadOnlyList<FourStateBar> Bars => _bars;

    /// <summary>
    /// The bars as modules on a grid eight rows high, with one bar in every other column. A bar
    /// reaching the top starts at row 0 and the others at row 3. A bar reaching the bottom ends at
    /// row 7 and the others at row 4.
    /// </summary>
    public ModuleMatrix ToModules()
    {
        // There is one column per bar plus one gap column between neighbours, so 30 bars give 59
        // columns.
        ModuleMatrix modules = new(_bars.Length * 2 - 1, 8);
        for (int i = 0; i < _bars.Length; i++)
        {
            FourStateBar bar = _bars[i];
            // A tracker covers only rows 3 and 4. Ascenders run from row 0 to row 4, and
            // descenders from row 3 to row 7.
            int top = bar is FourStateBar.Full or FourStateBar.Ascender ? 0 : 3;
            int bottom = bar is FourStateBar.Full or FourStateBar.Descender ? 7 : 4;
            for (int y = top; y <= bottom; y++)
            {
                modules[i * 2, y] = true;
            }
        }

        return modules;
    }

    /// <summary>The bars as letters: F full, A ascender, D descender, T tracker.</summary>
    public override string ToString() => string.Concat(_bars.Select(bar => bar switch
    {
        FourStateBar.Full => 'F',
        FourStateBar.Ascender => 'A',
        FourStateBar.Descender => 'D',
        _ => 'T',
    }));
}
