namespace Garrarix.Pdf.Designer.Editing;

using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;
using Garrarix.Pdf.Templates;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System;

public sealed partial class TemplateEditor
{
    /// <summary>The table containing <paramref name="position"/>.</summary>
    public AxtElement TableOf(SourcePosition position)
    {
        // Walks outward from the element at the position, so the innermost enclosing table is
        // returned.
        for (var current = ElementAt(position); current is not null; current = current.Parent as AxtElement)
        {
            if (IsTable(current))
            {
                return current;
            }
        }

        return null;
    }

    /// <summary>Where the cell containing <paramref name="position"/> is, spans included; <c>null</c> outside a table.</summary>
    public TablePlace CellOf(SourcePosition position)
    {
        for (var current = ElementAt(position); current is not null; current = current.Parent as AxtElement)
        {
            // The cell must sit directly in a row and be known to the table's grid. Row and column
            // come from the grid, so spans are counted.
            if (current.LocalName == "cell" && current.Parent is AxtElement cellRow && RowNames.Contains(cellRow.LocalName)
                && TableOf(PositionOf(cellRow)) is { } cellTable
                && GridOf(cellTable).Cells.TryGetValue(current, out var cell))
            {
                return new TablePlace(cellTable, cellRow, current, cell.Column, cell.Span) { RowSpan = cell.RowSpan };
            }

            // Reaching a table first means the position is in the table but not in a cell; outer
            // tables are not searched.
            if (IsTable(current))
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>The element a new row would be added after or before, for a selection; <c>null</c> outside a table.</summary>
    public AxtElement RowOf(SourcePosition position)
    {
        for (var current = ElementAt(position); current is not null; current = current.Parent as AxtElement)
        {
            // The row must sit in the table itself or in a row group.
            if (RowNames.Contains(current.LocalName) && current.Parent is AxtElement rowBody
                && (IsTable(rowBody) || RowGroups.Contains(rowBody.LocalName))
                && TableOf(PositionOf(current)) is not null)
            {
                return current;
            }

            if (IsTable(current))
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>The number of columns a table has: its declared tracks and the widest row, at least one.</summary>
    public static int ColumnCount(AxtElement table)
    {
        ArgumentNullException.ThrowIfNull(table);
        var declared = Tracks(table.GetAttribute("columns"));
        // A table without rows gives 0 here. With columns="1fr 2fr" and a widest row of 3 owners,
        // the count is 3.
        var rows = GridOf(table).Owners.Select(r => r.Count).DefaultIfEmpty().Max();
        return Math.Max(1, Math.Max(declared.Count, rows));
    }

    /// <summary>
    /// The tracks of a <c>columns</c> declaration, one item per column. Spaces inside the parentheses of a
    /// <c>repeat(3, 1fr 2fr)</c> track do not start a new track.
    /// </summary>
    public static IReadOnlyList<string> Tracks(string columns)
    {
        // Null or blank input gives an empty list. "repeat(3, 1fr 2fr) 100pt" gives "repeat(3, 1fr
        // 2fr)" and "100pt".
        var tracks = new List<string>();
        if (string.IsNullOrWhiteSpace(columns))
        {
            return tracks;
        }

        var depth = 0;
        var current = new StringBuilder();
        foreach (var character in columns)
        {
            depth += character == '(' ? 1 : character == ')' ? -1 : 0;
            if (char.IsWhiteSpace(character) && depth == 0)
            {
                if (current.Length > 0)
                {
                    tracks.Add(current.ToString());
                    current.Clear();
                }

                continue;
            }

            current.Append(character);
        }

        if (current.Length > 0)
        {
            tracks.Add(current.ToString());
        }

        return tracks;
    }

    /// <summary>A ready table: <paramref name="rows"/> rows of <paramref name="columns"/> empty cells, with thin grid lines.</summary>
    public static string TableMarkup(int rows, int columns, bool headerRow = false)
    {
        // Both sizes must lie from 1 to MaxNewTableSize.
        ArgumentOutOfRangeException.ThrowIfLessThan(rows, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(columns, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(rows, MaxNewTableSize);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(columns, MaxNewTableSize);

        var markup = new StringBuilder();
        markup.Append("<table columns=\"").Append(string.Join(' ', Enumerable.Repeat("1fr", columns))).Append("\" padding=\"4pt 6pt\" lines=\"all\" line-color=\"#c4ccd6\" line-width=\"0.5\"");
        markup.Append(headerRow ? " repeat-head=\"true\">\n" : ">\n");
        for (var row = 0; row < rows; row++)
        {
            // With a header row, only the first row is a head; its cells are bold and filled.
            var tag = headerRow && row == 0 ? "head" : "row";
            markup.Append("  <").Append(tag).Append(">\n");
            for (var column = 0; column < columns; column++)
            {
                markup.Append(headerRow && row == 0 ? "    <cell bold=\"true\" fill=\"#e8edf3\"></cell>\n" : "    <cell></cell>\n");
            }

            markup.Append("  </").Append(tag).Append(">\n");
        }

        return markup.Append("</table>").ToString();
    }

    /// <summary>
    /// Adds a row of empty cells above or below the row with <paramref name="position"/> in it. Cells that span
    /// across the new row grow by one, so the columns stay where they are.
    /// </summary>
    public EditResult InsertRow(SourcePosition position, bool below)
    {
        var row = RowOf(position) ?? throw new InvalidOperationException("Select a cell or a row of a table.");
        var table = TableOf(PositionOf(row));
        var loop = row.Parent as AxtElement;
        // A row that is the only child of a for loop is anchored on the loop, so the new row is
        // not repeated with it.
        var anchor = loop is { LocalName: "for" } && loop.Elements().Count() == 1 ? loop : row;
        var tag = row.LocalName;
        var description = below ? "Insert a row below" : "Insert a row above";

        if (row.LocalName == "head" && below)
        {
            // Below a head row, the new row is a head only when Sibling(row, true) is also a head.
            tag = Sibling(row, true) is { LocalName: "head" } ? "head" : "row";
        }
        else if (row.LocalName == "foot")
        {
            var body = table.Elements().FirstOrDefault(e => e.LocalName == "foot");
            if (body is not null)
            {
                // In the footer a new row goes above it, not below where nothing further down belongs.
                tag = "row";
                anchor = body;
                below = false;
                description = "Insert a row above the footer";
            }
        }

        var grid = GridOf(table);
        // The anchor may be a for loop, which is not a grid row; the selected row stands for it
        // then.
        var anchorRow = RowNames.Contains(anchor.LocalName) ? anchor : row;
        var at = grid.Rows.FindIndex(r => ReferenceEquals(r, anchorRow));
        // Below takes the anchor row's grid index; above takes the index of the row before it.
        var crossing = CrossingCells(grid, below ? at : at - 1);
        var markup = EmptyRowMarkup(grid, grid.Rows.FindIndex(r => ReferenceEquals(r, row)), tag, crossing);
        var newline = NewlineOf();

        // Parsed before Apply, so markup that fails to parse throws before the document changes.
        // Indentation follows the anchor.
        var element = AxtElement.Parse(Reindent(markup, IndentOf(anchor), newline), Limits);
        return Apply(
            description,
            position,
            () =>
            {
                // Spans grow in the same edit as the insert, so one undo restores both.
                foreach (var cell in crossing)
                {
                    SetRowSpan(cell, RowSpanOf(cell) + 1);
                }

                if (below)
                {
                    anchor.AddAfterSelf(element);
                }
                else
                {
                    anchor.AddBeforeSelf(element);
                }

                // Returns the first new cell, or the row itself when it has no cells.
                return element.Elements().FirstOrDefault() ?? element;
            });
    }
}
