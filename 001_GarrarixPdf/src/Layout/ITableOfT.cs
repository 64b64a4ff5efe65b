using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout;

/// <summary>A table whose body rows are made from items, one row an item (fluent); the other calls are those of <see cref="ITable"/>.</summary>
public interface ITable<T>
{
    /// <summary>Sets the tracks of the columns.</summary>
    ITable<T> Columns(string tracks);
    /// <summary>Sets the alignment of a column by its number, counted from 1.</summary>
    ITable<T> Align(int column, Align align);
    /// <summary>Adds a row of header cells.</summary>
    ITable<T> Head(params string[] titles);
    /// <summary>Adds a row of header cells filled with the callback.</summary>
    ITable<T> Head(Action<IRow> row);
    /// <summary>Adds one body row for each item, filled by the callback; the selectors keep a row together or with the next.</summary>
    ITable<T> Row(Action<IRow, T> row, Func<T, bool>? keepTogether = null, Func<T, bool>? keepWithNext = null);
    /// <summary>Adds one body row of its own, between the rows of the items.</summary>
    ITable<T> Row(Action<IRow> row, bool? keepTogether = null, PdfColor? fill = null, bool keepWithNext = false);
    /// <summary>Adds a row of the foot.</summary>
    ITable<T> Foot(Action<IRow> row);
    /// <summary>Adds a row that every page but the last says, at the foot of each page.</summary>
    ITable<T> CarriedForward(Action<IRow> row);
    /// <summary>Adds a row that every page after the first says, at the head of each page.</summary>
    ITable<T> BroughtForward(Action<IRow> row);
    /// <summary>Keeps a running total of the figures of a column.</summary>
    ITable<T> Running(string name, int column, string? culture = null);
    /// <summary>Keeps a running total of a figure taken from each item.</summary>
    ITable<T> Running(string name, Func<T, decimal?> value);
    /// <summary>Puts every other row of the body on the fill.</summary>
    ITable<T> Zebra(PdfColor fill);
    /// <summary>Sets whether the rows of the body are kept from being split over pages.</summary>
    ITable<T> KeepRowsTogether(bool keep = true);
    /// <summary>Sets whether the head rows repeat on every page the table continues on.</summary>
    ITable<T> RepeatHead(bool repeat = true);
    /// <summary>Sets how many columns from the left are the row headers of a tagged table.</summary>
    ITable<T> RowHeaders(int columns = 1);
    /// <summary>Sets where the table is ruled.</summary>
    ITable<T> Lines(TableLines lines, PdfColor? color = null, double? width = null);
    /// <summary>Sets the lines of the head, the body and the foot separately.</summary>
    ITable<T> Lines(TableLines? head = null, TableLines? body = null, TableLines? foot = null, PdfColor? color = null, double? width = null);
    /// <summary>A padding each cell holds its content off its border with, in each direction.</summary>
    ITable<T> Padding(Length horizontal, Length vertical);
    /// <summary>The space between two cells, per direction.</summary>
    ITable<T> Gap(Length column, Length row);
}
