using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Extract;

/// <summary>A table found on a page, with its cells in reading order.</summary>
public sealed class DetectedTable
{
    internal DetectedTable(int pageNumber, TableDetectionMethod method, PdfRectangle bounds, int rowCount, int columnCount,
        IReadOnlyList<TableCell> cells)
    {
        PageNumber = pageNumber;
        Method = method;
        Bounds = bounds;
        RowCount = rowCount;
        ColumnCount = columnCount;
        Cells = cells;
    }

    /// <summary>The one-based number of the page the table is on.</summary>
    public int PageNumber { get; }

    /// <summary>How the table was found.</summary>
    public TableDetectionMethod Method { get; }

    /// <summary>The rectangle the table occupies on the page.</summary>
    public PdfRectangle Bounds { get; }

    /// <summary>The number of grid rows.</summary>
    public int RowCount { get; }

    /// <summary>The number of grid columns.</summary>
    public int ColumnCount { get; }

    /// <summary>Every cell, row by row, left to right.</summary>
    public IReadOnlyList<TableCell> Cells { get; }

    /// <summary>
    /// The rows, top to bottom, each with the cells whose top edge lies in it, left to right. A cell that
    /// spans rows stands in its first row only.
    /// </summary>
    public IReadOnlyList<TableRow> Rows =>
        Enumerable.Range(0, RowCount)
            .Select(row => new TableRow(row, Cells.Where(cell => cell.Row == row).OrderBy(cell => cell.Column).ToArray()))
            .ToArray();
}
