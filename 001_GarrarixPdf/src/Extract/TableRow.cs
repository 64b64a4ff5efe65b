namespace Garrarix.Pdf.Extract;

/// <summary>One row of a detected table.</summary>
public sealed class TableRow
{
    internal TableRow(int index, IReadOnlyList<TableCell> cells)
    {
        Index = index;
        Cells = cells;
    }

    /// <summary>The zero-based index of the row.</summary>
    public int Index { get; }

    /// <summary>The cells whose top edge lies in this row, left to right.</summary>
    public IReadOnlyList<TableCell> Cells { get; }
}
