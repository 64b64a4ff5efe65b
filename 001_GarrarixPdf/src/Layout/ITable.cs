using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout;

/// <summary>A table being described (fluent): its tracks, head, body and foot rows, and how it is ruled and carried over pages.</summary>
public interface ITable
{
    /// <summary>Sets the tracks of the columns, in the grammar of <see cref="Tracks"/>.</summary>
    ITable Columns(string tracks);
    /// <summary>Sets the alignment of a column by its number, counted from 1.</summary>
    ITable Align(int column, Align align);
    /// <summary>Adds a row of header cells; they repeat on every page the table continues on.</summary>
    ITable Head(params string[] titles);
    /// <summary>Adds a row of header cells filled with the callback.</summary>
    ITable Head(Action<IRow> row);
    /// <summary>Adds a row of the body; it comes out whole on a page (unless turned off) and with a fill of its own.</summary>
    ITable Row(Action<IRow> row, bool? keepTogether = null, PdfColor? fill = null, bool keepWithNext = false);
    /// <summary>Adds a row of the foot; on a table that splits over pages it is repeated at the bottom of every page.</summary>
    ITable Foot(Action<IRow> row);
    /// <summary>Adds a row that every page but the last says, at the foot of each page.</summary>
    ITable CarriedForward(Action<IRow> row);
    /// <summary>Adds a row that every page after the first says, at the head of each page.</summary>
    ITable BroughtForward(Action<IRow> row);
    /// <summary>Keeps a running total of the figures of a column under <paramref name="name"/>, read in <paramref name="culture"/>.</summary>
    ITable Running(string name, int column, string? culture = null);
    /// <summary>Puts every other row of the body on the fill.</summary>
    ITable Zebra(PdfColor fill);
    /// <summary>Sets whether the rows of the body are kept from being split over pages.</summary>
    ITable KeepRowsTogether(bool keep = true);
    /// <summary>Sets whether the head rows repeat on every page the table continues on.</summary>
    ITable RepeatHead(bool repeat = true);
    /// <summary>Sets how many columns from the left are the row headers of a tagged table.</summary>
    ITable RowHeaders(int columns = 1);
    /// <summary>Sets where the table is ruled, with the colour and width of the rules.</summary>
    ITable Lines(TableLines lines, PdfColor? color = null, double? width = null);
    /// <summary>Sets the lines of the head, the body and the foot separately.</summary>
    ITable Lines(TableLines? head = null, TableLines? body = null, TableLines? foot = null, PdfColor? color = null, double? width = null);
    /// <summary>A padding each cell holds its content off its border with, in each direction.</summary>
    ITable Padding(Length horizontal, Length vertical);
    /// <summary>The space between two cells, per direction.</summary>
    ITable Gap(Length column, Length row);
}
