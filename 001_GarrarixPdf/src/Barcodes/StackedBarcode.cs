namespace Garrarix.Pdf.Barcodes;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A <i>stacked</i> symbol, carried as explicit rows rather than as a square array of
/// modules, each of whose rows may be of a different height in modules. Used internally by
/// the symbol encoders; the public surface is <see cref="Barcode"/>.
/// </summary>
public sealed class StackedBarcode
{
    /// <summary>
    /// The raster is built on the first read of Modules and then reused.
    /// </summary>
    private ModuleMatrix? _modules;

    /// <summary>Builds a symbol from one dark/light array per row.</summary>
    /// <param name="symbology">The symbology's standardized name.</param>
    /// <param name="rows">Dark/light for each row, left to right.</param>
    /// <param name="heights">The height in modules of each of those rows.</param>
    /// <param name="text">The value it encodes.</param>
    public StackedBarcode(string symbology, IReadOnlyList<bool[]> rows, IReadOnlyList<int> heights, string text)
    {
        // An empty row list is rejected here, because Max at the Width assignment would throw on
        // it. The lists must pair one height to each row.
        if (rows.Count == 0 || rows.Count != heights.Count)
        {
            throw new ArgumentException("A stacked symbol needs one height for each of its rows.", nameof(heights));
        }

        Symbology = symbology;
        Rows = rows;
        Heights = heights;
        Text = text;
        // Rows may differ in length. Width is the longest, and shorter rows stay unwritten on the
        // right.
        Width = rows.Max(row => row.Length);
        Height = heights.Sum();
    }

    public string Symbology { get; }

    public IReadOnlyList<bool[]> Rows { get; }

    public IReadOnlyList<int> Heights { get; }

    public string Text { get; }

    /// <summary>The widest row, in modules.</summary>
    public int Width { get; }

    /// <summary>The sum of <see cref="Heights"/>: the symbol's height in modules.</summary>
    public int Height { get; }

    /// <summary>Rasterizes each row at its <see cref="Heights"/> entry.</summary>
    public ModuleMatrix Modules => _modules ??= Build();

    /// <summary>The symbol's rows as <c>1</c>/<c>0</c> strings, each padded to <see cref="Width"/>.</summary>
    public IReadOnlyList<string> RowStrings()
    {
        var strings = new List<string>();
        // Positions past a row's end read as '0'. For example, row [true, false, true] with Width
        // 5 gives "10100".
        strings.AddRange(Rows.Select(row => new string(
            Enumerable.Range(0, Width).Select(x => x < row.Length && row[x] ? '1' : '0').ToArray())));
        return strings;
    }

    private ModuleMatrix Build()
    {
        var matrix = new ModuleMatrix(Width, Height);
        int y = 0;
        for (int i = 0; i < Rows.Count; i++)
        {
            bool[] row = Rows[i];
            // Each row is copied Heights[i] times, so a height of 0 adds no lines. y ends at
            // Height, the sum of Heights.
            for (int repeat = 0; repeat < Heights[i]; repeat++)
            {
                for (int x = 0; x < row.Length; x++)
                {
                    matrix[x, y] = row[x];
                }

                y++;
            }
        }

        return matrix;
    }
}
