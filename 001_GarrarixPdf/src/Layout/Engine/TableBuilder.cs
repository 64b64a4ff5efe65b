using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Collects the rows and the tracks of a table in the order the callback writes them.</summary>
sealed class TableBuilder : ITable
{
    /// <summary>The description all rows go into.</summary>
    public TableSpec Spec { get; } = new();

    /// <summary>Sets the tracks of the columns, in the grammar of <see cref="Layout.Tracks"/>.</summary>
    public ITable Columns(string tracks)
    {
        Spec.Tracks = Tracks.Parse(tracks, "tracks");
        return this;
    }

    /// <summary>Sets the alignment of a column by its number.</summary>
    public ITable Align(int column, Align align)
    {
        // Columns are counted from 1. The upper bound can be checked only once the table knows its
        // column count, in PreparedTable.Aligns.
        if (column < 1)
            throw new ArgumentOutOfRangeException(nameof(column), column, "Columns are counted from 1.");
        Spec.ColumnAlign[column] = ContentBuilder.CheckAlign(align);
        return this;
    }

    /// <summary>Adds a row of header cells; they repeat on every page the table continues on.</summary>
    public ITable Head(params string[] titles)
    {
        ArgumentNullException.ThrowIfNull(titles);
        Spec.Head.Add(RowBuilder.Build(r =>
        {
            foreach (var title in titles)
                r.Text(title, 1, 1, null, null, null, null, null, null);
        }, default, default, false));
        return this;
    }

    /// <summary>Adds a row of header cells filled with the callback.</summary>
    public ITable Head(Action<IRow> row)
    {
        Spec.Head.Add(RowBuilder.Build(row, default, default, false));
        return this;
    }

    /// <summary>Adds a row of the body; it comes out whole on a page (unless turned off) and with a fill of its own.</summary>
    public ITable Row(Action<IRow> row, bool? keepTogether = null, PdfColor? fill = null, bool keepWithNext = false)
    {
        Spec.Body.Add(RowBuilder.Build(row, keepTogether, fill, keepWithNext));
        return this;
    }

    /// <summary>Adds a row of the foot; on a table that splits over pages it is repeated at the bottom of every page.</summary>
    public ITable Foot(Action<IRow> row)
    {
        Spec.Foot.Add(RowBuilder.Build(row, default, default, false));
        return this;
    }

    /// <summary>Adds a row of the body that presents an item of a tagged repeating container.</summary>
    internal ITable Row(Action<IRow> row, bool? keepTogether, PdfColor? fill, bool keepWithNext, object item)
    {
        var built = RowBuilder.Build(row, keepTogether, fill, keepWithNext);
        // The built row is copied to add the item. MinHeight and Refs are copied by hand because
        // the constructor does not take them.
        Spec.Body.Add(new RowSpec(built.Cells, built.KeepTogether, built.Fill, built.KeepWithNext)
        {
            Item = item,
            HasItem = true,
            MinHeight = built.MinHeight,
            Refs = built.Refs,
        });
        return this;
    }

    /// <summary>Adds a row that every page but the last says, at the foot of each page.</summary>
    public ITable CarriedForward(Action<IRow> row)
    {
        Spec.Carried.Add(RowBuilder.Build(row, default, default, false));
        return this;
    }

    /// <summary>Adds a row that every page after the first says, at the head of each page; see <see cref="ITable.BroughtForward"/>.</summary>
    public ITable BroughtForward(Action<IRow> row)
    {
        Spec.Brought.Add(RowBuilder.Build(row, default, default, false));
        return this;
    }

    /// <summary>Puts the last text set by a body cell in a column into a row that reaches over the whole table; see <see cref="ITable.Running"/>.</summary>
    public ITable Running(string name, int column, string? culture = null)
    {
        // As with Align, the upper bound is checked against the columns in
        // PreparedTable.CheckRunning.
        if (column < 1)
            throw new ArgumentOutOfRangeException(nameof(column), column, "Columns are counted from 1.");
        // Without a culture, the running value uses the invariant culture.
        AddRunning(new RunningSpec(CheckName(name), column, culture == null ? System.Globalization.CultureInfo.InvariantCulture : Culture(culture), null));
        return this;
    }

    private static System.Globalization.CultureInfo Culture(string culture)
    {
        // A failed lookup becomes an ArgumentException on the parameter, with the original kept as
        // the inner exception.
        try { return System.Globalization.CultureInfo.GetCultureInfo(culture); }
        catch (System.Globalization.CultureNotFoundException exception)
        {
            throw new ArgumentException($"There is no culture named '{culture}' here; with invariant globalization most cultures are not available.", nameof(culture), exception);
        }
    }

    /// <summary>Adds a running value, refusing a name the table already has.</summary>
    internal void AddRunning(RunningSpec running)
    {
        // Names are compared ordinally, so "Total" and "total" are two running values.
        if (Spec.Running.Exists(r => string.Equals(r.Name, running.Name, StringComparison.Ordinal)))
            throw new ArgumentException($"The table already has a running value named '{running.Name}'; give each running value of a table its own name.");
        Spec.Running.Add(running);
    }

    /// <summary>Checks that a running value has a name.</summary>
    internal static string CheckName(string name)
    {
        // Null, empty and white-space names are all refused.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return name;
    }

    /// <summary>Puts every other row of the body on the fill.</summary>
    public ITable Zebra(PdfColor fill)
    {
        Spec.Zebra = fill;
        return this;
    }

    /// <summary>Sets whether the rows of the body are kept from being split over pages.</summary>
    public ITable KeepRowsTogether(bool keep = true)
    {
        Spec.KeepRowsTogether = keep;
        return this;
    }

    /// <summary>Sets whether the head rows repeat on every page the table continues on.</summary>
    public ITable RepeatHead(bool repeat = true)
    {
        Spec.RepeatHead = repeat;
        return this;
    }

    /// <summary>Sets how many columns from the left are the row headers of a tagged table; see <see cref="ITable.RowHeaders"/>.</summary>
    public ITable RowHeaders(int columns = 1)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(columns);
        Spec.RowHeaders = columns;
        return this;
    }

    /// <summary>Sets where the table is ruled; see <see cref="ITable.Lines"/>.</summary>
    public ITable Lines(TableLines lines, PdfColor? color = null, double? width = null)
    {
        Spec.Lines = CheckLines(lines, nameof(lines));
        // Setting all lines clears the per-section sets, so this call replaces any earlier one. A
        // missing color falls back to the default color, and a missing width to 0.5.
        Spec.HeadLines = Spec.BodyLines = Spec.FootLines = null;
        Spec.LineColor = color ?? TableSpec.DefaultLineColor;
        Spec.LineWidth = width is null ? 0.5 : ContentBuilder.NonNegative(width.Value, nameof(width));
        return this;
    }

    /// <summary>Sets the lines of the head, the body and the foot separately; see <see cref="ITable.Lines(TableLines?, TableLines?, TableLines?, PdfColor?, double?)"/>.</summary>
    public ITable Lines(TableLines? head = null, TableLines? body = null, TableLines? foot = null, PdfColor? color = null, double? width = null)
    {
        // Unlike the overload above, a null argument keeps what was set before, so several calls
        // add up.
        Spec.HeadLines = head is { } h ? CheckLines(h, nameof(head)) : Spec.HeadLines;
        Spec.BodyLines = body is { } b ? CheckLines(b, nameof(body)) : Spec.BodyLines;
        Spec.FootLines = foot is { } f ? CheckLines(f, nameof(foot)) : Spec.FootLines;
        Spec.LineColor = color ?? Spec.LineColor;
        Spec.LineWidth = width is null ? Spec.LineWidth : ContentBuilder.NonNegative(width.Value, nameof(width));
        return this;
    }

    /// <summary>Checks that a line set names only edges and sides of the cells.</summary>
    private static TableLines CheckLines(TableLines lines, string name) => (lines & ~TableLines.All) == 0
        ? lines
        : throw new ArgumentOutOfRangeException(name, lines, "Unknown table lines.");

    /// <summary>A padding each cell holds its content off its border and off the others with, in each direction.</summary>
    public ITable Padding(Length horizontal, Length vertical)
    {
        // When Absolute gives null, the absolute padding is 0; the relative part is kept next to
        // it.
        Spec.PaddingX = ContentBuilder.Absolute(horizontal, nameof(horizontal)) ?? 0;
        Spec.PaddingY = ContentBuilder.Absolute(vertical, nameof(vertical)) ?? 0;
        Spec.RelativePaddingX = ContentBuilder.Relative(horizontal, nameof(horizontal));
        Spec.RelativePaddingY = ContentBuilder.Relative(vertical, nameof(vertical));
        return this;
    }

    /// <summary>The space between two cells, per direction.</summary>
    public ITable Gap(Length column, Length row)
    {
        // The same split into an absolute and a relative part as the padding.
        Spec.GapX = ContentBuilder.Absolute(column, nameof(column)) ?? 0;
        Spec.GapY = ContentBuilder.Absolute(row, nameof(row)) ?? 0;
        Spec.RelativeGapX = ContentBuilder.Relative(column, nameof(column));
        Spec.RelativeGapY = ContentBuilder.Relative(row, nameof(row));
        return this;
    }
}
