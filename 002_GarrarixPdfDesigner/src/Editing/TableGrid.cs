using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>A table's cells laid out on its grid - which cell holds each square, and how far each is merged.</summary>
internal sealed class TableGrid
{
    private TableGrid(
        List<AxtElement> rows,
        Dictionary<AxtElement, (int Row, int Column, int Span, int RowSpan)> cells,
        List<List<AxtElement?>> owners)
    {
        Rows = rows;
        Cells = cells;
        Owners = owners;
    }

    /// <summary>The table's rows, in the order the nodes hold them.</summary>
    public List<AxtElement> Rows { get; }

    /// <summary>Each cell's place, by identity - so two cells that read alike are still two.</summary>
    public Dictionary<AxtElement, (int Row, int Column, int Span, int RowSpan)> Cells { get; }

    /// <summary>Which cell holds each square - null inside a hole.</summary>
    public List<List<AxtElement?>> Owners { get; }

    /// <summary>The cell holding a square, or null past the grid or inside a hole.</summary>
    public AxtElement? Owner(int row, int column) =>
        row >= 0 && row < Owners.Count && column >= 0 && column < Owners[row].Count
            ? Owners[row][column]
            : null;

    /// <summary>Read a table's cells onto its grid: each cell takes the next square not held by a cell reaching into it from above, and a cell's span and rowspan clamp to the table's edges, so crafted numbers cannot size the grid.</summary>
    /// <param name="rows">The table's rows, in the order the nodes hold them.</param>
    /// <param name="cellsOf">A row's cells, in the order given.</param>
    /// <param name="spanOf">A cell's span.</param>
    /// <param name="rowSpanOf">A cell's vertical span.</param>
    /// <param name="columnLimit">How many columns the table allows.</param>
    public static TableGrid Read(
        IEnumerable<AxtElement> rows,
        Func<AxtElement, IEnumerable<AxtElement>> cellsOf,
        Func<AxtElement, int> spanOf,
        Func<AxtElement, int> rowSpanOf,
        int columnLimit = 1000)
    {
        ArgumentNullException.ThrowIfNull(spanOf);
        ArgumentNullException.ThrowIfNull(rowSpanOf);

        var rowList = rows.ToList();
        // Keyed by reference, so cells that compare equal by value keep separate places. A cell
        // yielded twice keeps only its last place.
        var cells = new Dictionary<AxtElement, (int, int, int, int)>(ReferenceEqualityComparer.Instance);
        var owners = new List<List<AxtElement?>>();
        // Every row gets its list up front, because a rowspan writes into rows below before they
        // are read.
        for (var i = 0; i < rowList.Count; i++)
            owners.Add(new List<AxtElement?>());

        for (var row = 0; row < rowList.Count; row++)
        {
            var line = owners[row];
            var column = 0;
            foreach (var cell in cellsOf(rowList[row]))
            {
                // Step past squares already held by a cell from a row above.
                while (column < line.Count && line[column] != null)
                    column++;
                // A span below one becomes one. Near the limit it is cut, so with limit 1000 at
                // column 998 a span of 5 becomes 2. At or past the limit a cell still takes one
                // square.
                var span = Math.Clamp(spanOf(cell), 1, Math.Max(1, columnLimit - column));
                // This is never below one, since row is less than the count. With 3 rows at row 1,
                // a rowspan of 5 becomes 2.
                var down = Math.Clamp(rowSpanOf(cell), 1, rowList.Count - row);
                cells[cell] = (row, column, span, down);
                for (var r = row; r < row + down; r++)
                {
                    var next = owners[r];
                    while (next.Count < column + span)
                        next.Add(null);
                    // Where squares overlap, the cell placed first keeps them.
                    for (var as_column = column; as_column < column + span; as_column++)
                        next[as_column] ??= cell;
                }

                column += span;
            }
        }

        return new TableGrid(rowList, cells, owners);
    }
}
