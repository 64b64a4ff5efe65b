using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Extract;

/// <summary>One cell of an extracted table.</summary>
public sealed class TableCell
{
    /// <summary>
    /// Values are stored as given. Row and Column mark the top-left grid cell, and the spans extend
    /// it down and right: row 2 with RowSpan 3 covers rows 2 to 4.
    /// </summary>
    internal TableCell(int row, int column, int rowSpan, int columnSpan,
        PdfRectangle bounds, string text, System.Collections.Generic.IReadOnlyList<TextGlyph> glyphs)
    {
        Row = row;
        Column = column;
        RowSpan = rowSpan;
        ColumnSpan = columnSpan;
        Bounds = bounds;
        // Text and Glyphs hold the same content in the same reading order. ToString returns Text
        // alone.
        Text = text;
        Glyphs = glyphs;
    }

    /// <summary>The zero-based row index of the cell's top edge.</summary>
    public int Row { get; }

    /// <summary>The zero-based column index of the cell's left edge.</summary>
    public int Column { get; }

    /// <summary>How many grid rows the cell covers; greater than one for a cell that spans rows.</summary>
    public int RowSpan { get; }

    /// <summary>How many grid columns the cell covers; greater than one for a cell that spans columns.</summary>
    public int ColumnSpan { get; }

    /// <summary>The rectangle the cell occupies on the page.</summary>
    public PdfRectangle Bounds { get; }

    /// <summary>The text placed inside the cell, in reading order.</summary>
    public string Text { get; }

    /// <summary>The glyphs that make up the cell's text, in reading order.</summary>
    public System.Collections.Generic.IReadOnlyList<TextGlyph> Glyphs { get; }

    /// <inheritdoc />
    public override string ToString() => Text;
}
