
namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// The box table with every cell of every part placed on the grid. It is made once, from the spec, and laid out
/// as often as the table box needs to size its columns (distribute the columns of the page). Nothing here depends
/// on a page: the grid, the track sizes and the reuse of the head and the foot rows on every page are the same for
/// every layout. The column sizes do depend on the space, so they are not in here; the box table decides them for
/// the space it got.
/// <para>
/// An asynchronous table can have more rows than the body of a document holds at once. Its body is not all in here
/// then: a <see cref="Stream"/> produces it one body part at a time, as the flow asks for the next one, so a part
/// of the body is tied to a part of the flow. A table whose rows are all there is at once stays the ordinary table.
/// In here <see cref="Body"/> is the part of the body of the page being laid out right now, not the whole body.
/// </para>
/// </summary>
sealed class PreparedTable
{
    private PreparedTable(
        Track[] tracks,
        Align?[] align,
        TablePart head,
        TablePart body,
        TablePart foot,
        TablePart? carried = null,
        TablePart? brought = null)
    {
        Tracks = tracks;
        ColumnAlign = align;
        Head = head;
        Body = body;
        Foot = foot;
        // The rows a split table adds on a page, carried forward at the foot and brought forward at the head;
        // empty when there are none.
        Carried = carried ?? TablePart.Empty;
        Brought = brought ?? TablePart.Empty;
    }

    /// <summary>The carried forward balance rows (repeated at the foot of every page); empty when there are none.</summary>
    public TablePart Carried { get; }

    /// <summary>The brought forward rows (repeated at the head of every page); empty when there are none.</summary>
    public TablePart Brought { get; }

    /// <summary>The fixed and fractional column sizes; every page lays them out the same way.</summary>
    public Track[] Tracks { get; }

    /// <summary>The alignment of a column, null when the column takes the alignment of a document or a box.</summary>
    public Align?[] ColumnAlign { get; }

    /// <summary>
    /// The head rows, placed on the same columns as the body; nothing here sets them again after
    /// Create.
    /// </summary>
    public TablePart Head { get; }

    /// <summary>
    /// The body to lay out. For an ordinary table this is the whole body; for an asynchronous table it is the part
    /// behind the page being laid out, and <see cref="NextBody"/> sets the next one.
    /// </summary>
    public TablePart Body { get; private set; }

    public TablePart Foot { get; }

    /// <summary>The body parts of an asynchronous table, made one part at a time; null for an ordinary table.</summary>
    public BodyStream? Stream { get; private init; }

    /// <summary>The index of the first row that comes after the rows laid out so far; the whole count of rows
    /// once the last part of the body has been laid out.</summary>
    public int BodyRows => Body.RowOffset + Body.RowCount;

    /// <summary>Whether an asynchronous table has parts left to lay out after the one at hand; false for an
    /// ordinary table, which only has one body.</summary>
    public bool MoreBody => Stream is { Finished: false };

    /// <summary>
    /// Set only once a part after the first has replaced Body; from then on the earlier rows are
    /// gone, and StartRun refuses another run.
    /// </summary>
    private bool _movedOn;

    /// <summary>
    /// Checks that a part of an asynchronous table is laid out as the flow runs, in order, once it does, and says
    /// which element it is when that is not what happens. Checking and saying come together here because the two
    /// have to agree, and saying needs the path of the element. What it refuses is the table being laid out again
    /// once its rows were let go of, and asks to put the table directly in the flow or to stream without
    /// StrictStreaming. The check costs nothing when the table is not asynchronous, which is every ordinary table.
    /// </summary>
    public void StartRun(string path)
    {
        // An ordinary table keeps its whole body, so it can be laid out any number of times.
        if (Stream == null)
            return;
        if (_movedOn)
            throw new InvalidOperationException(
                "The rows of this asynchronous table were already laid out and let go of. Under StrictStreaming an untagged document lays the rows out "
                + "as they come and does not keep them, so the table can be laid out only once. Content that measures or tries its content before it is laid "
                + "out, such as columns, a box that does not split or a list item that starts with the table, lays it out twice. Put the table directly "
                + "in the flow, or stream without StrictStreaming. Element: " + path + ".");
    }

    /// <summary>
    /// Takes the body part the flow needs after the one at hand and sets it as <see cref="Body"/>, or null when
    /// there are no parts left, so an asynchronous table carries on with its next part there.
    /// </summary>
    public TablePart? NextBody()
    {
        // Null for an ordinary table, whose Stream is null, and when the feed has no part left;
        // Body then stays as it was.
        var part = Stream?.Next();
        if (part == null)
            return null;
        Body = part;
        // Only a part after the first gets here. A table whose body came in its first part never
        // sets this, so it can still be laid out again.
        _movedOn = true;
        return part;
    }

    /// <summary>The number of columns.</summary>
    public int Columns => Tracks.Length;

    /// <summary>Whether a column takes the size of its content.</summary>
    public bool HasAuto => Array.Exists(Tracks, t => t.Kind == TrackKind.Auto);

    /// <summary>Whether a column takes its size from the width to fill (a percentage or a fraction).</summary>
    public bool FillsWidth => Array.Exists(Tracks, t => t.Kind is TrackKind.Percent or TrackKind.Fraction);

    /// <summary>Whether a column is of the width that is left over.</summary>
    public bool HasFraction => Array.Exists(Tracks, t => t.Kind == TrackKind.Fraction);

    /// <summary>
    /// Builds the prepared table from the spec and lays out nothing. Placing puts every cell on the grid and checks
    /// the column counts; a cell with more content than the page is still only placed, what happens then is up to
    /// the box table and not up to the table. An asynchronous table, one whose body has more rows than a document
    /// holds at once, is different: its body stays behind the <see cref="Stream"/> until the flow asks for the
    /// parts of it, and only its head, its foot and its fixed balance rows are placed here.
    /// </summary>
    public static PreparedTable Create(TableSpec spec, string path)
    {
        var feed = spec.Feed;
        // Only a feed that lets go of its rows takes the streamed path. Any other table, with or
        // without a feed, is placed here from spec.Body or spec.GridCells.
        if (feed is { Releases: true })
            return CreateStreamed(spec, feed, path);

        // Given tracks decide the count outright, and Place refuses a wider row. The rows are
        // counted only when there are no tracks.
        var columns = spec.Tracks?.Length ?? WidestRow(spec, path);
        // A table with no columns at all gets one fractional column and no rows.
        if (columns == 0)
            return new PreparedTable([Track.Fr(1)], new Align?[1], TablePart.Empty, TablePart.Empty, TablePart.Empty);
        // Without tracks every column gets an equal share: three columns become three 1fr tracks.
        var tracks = spec.Tracks ?? Enumerable.Repeat(Track.Fr(1), columns).ToArray();
        var columnAlign = Aligns(spec, columns, path);

        // A grid places its cells in reading order, each in the first spot of its row where it fits; a table's cells
        // keep the rows they are written in.
        var body = spec.GridCells is { } grid
            ? PlaceGrid(grid, columns, path)
            : Place(spec.Body, columns, "body", path);
        // Checked against the same column count as the alignments, whether it came from the tracks
        // or from the widest row.
        CheckRunning(spec, columns, path);
        var head = Place(spec.Head, columns, "head", path);
        var foot = Place(spec.Foot, columns, "foot", path);
        var carried = Place(spec.Carried, columns, "carried forward rows", path);
        var brought = Place(spec.Brought, columns, "brought forward rows", path);
        // The column widths asked for on cells of one column replace the tracks that do not fix a width, and of
        // several of them the widest wins. No widths asked for keep the track list of the table.
        return new PreparedTable(
            WithCellWidths(tracks, [head, body, foot, carried, brought]),
            columnAlign,
            head,
            body,
            foot,
            carried,
            brought);
    }

    /// <summary>
    /// The prepared table of an asynchronous one: its head, its foot and its fixed balance rows placed here, its
    /// body handed to a <see cref="BodyStream"/> that makes one body part at a time, as the flow asks for the next
    /// one. The first part is made here, so the table has a body when it is measured.
    /// </summary>
    private static PreparedTable CreateStreamed(TableSpec spec, RowFeed feed, string path)
    {
        // The blocker is refused before anything is placed and before a part is asked of the feed.
        if (feed.Blocker is { } blocker)
            throw new InvalidOperationException(
                $"This asynchronous table cannot be laid out as its rows come, because {blocker}. Under StrictStreaming an untagged document lays out the rows of an "
                + "asynchronous table one part at a time and lets go of them, so it cannot measure all rows first. Change the table, or stream without StrictStreaming to keep "
                + "the rows. Element: " + path + ".");

        // An asynchronous table takes its columns from its tracks; its rows are not there to be counted.
        var tracks = spec.Tracks;
        var columns = tracks.Length;
        var columnAlign = Aligns(spec, columns, path);
        CheckRunning(spec, columns, path);

        var head = Place(spec.Head, columns, "head", path);
        var foot = Place(spec.Foot, columns, "foot", path);
        var carried = Place(spec.Carried, columns, "carried forward rows", path);
        var brought = Place(spec.Brought, columns, "brought forward rows", path);

        // The primary constructor only stores its arguments, so no part exists until the call
        // below makes the first one.
        var stream = new BodyStream(feed, tracks, columns, path);
        // The body that is in the prepared table when the table is measured and placed on a box: its first part, or
        // an empty part when there are no rows.
        var body = stream.Next() ?? TablePart.Empty;

        // The cell widths come from the head, the foot and the balance rows; the body parts are not all there.
        return new PreparedTable(WithCellWidths(tracks, [head, foot, carried, brought]), columnAlign, head, body, foot, carried, brought)
        {
            Stream = stream,
        };
    }

    /// <summary>
    /// The alignment each column has as a document or a box says, by its number in the row, checked against the
    /// number of columns. The ones that say nothing follow the alignment of the document and of the box table.
    /// </summary>
    private static Align?[] Aligns(TableSpec spec, int columns, string path)
    {
        // The spec numbers columns from 1 and the array from 0, so column 3 goes to align[2].
        // TableBuilder.Align already refuses numbers below 1, so only the upper bound is checked
        // here.
        var align = new Align?[columns];
        foreach (var (column, value) in spec.ColumnAlign)
        {
            if (column > columns)
                throw new InvalidOperationException(
                    $"Align(column: {column}) names a column the table does not have; it has {columns}. Columns are counted from 1. Element: {path}.");
            align[column - 1] = value;
        }
        return align;
    }

    /// <summary>
    /// Checks that every running value is put in a column the table has, so a name in the wrong column is a
    /// mistake of the document and not a value that never shows; a name no cell takes at all is a mistake too,
    /// but the table cannot check it, only the paragraphs that take the values can.
    /// </summary>
    private static void CheckRunning(TableSpec spec, int columns, string path)
    {
        // As with the alignments, TableBuilder.Running refuses numbers below 1, so only the upper
        // bound is checked.
        foreach (var running in spec.Running)
            if (running.Column > columns)
                throw new InvalidOperationException(
                    $"Running('{running.Name}', column: {running.Column}) names a column the table does not have; it has {columns}. Columns are counted from 1. Element: {path}.");
    }

    /// <summary>
    /// The width a cell asks for, as a column track: the columns whose tracks fix a width or a percentage stay the
    /// ones the tracks say, and any other column takes the width the widest cell asks for alone in it, as a fixed
    /// spacing when the width is absolute, and as a percentage of the table when it is relative. Only cells that
    /// stay in one column take part: a cell that spans several columns has its width split between them, so
    /// handing it to one of the columns would give that column the width of all of them.
    /// </summary>
    private static Track[] WithCellWidths(Track[] tracks, TablePart[] parts)
    {
        // Made only when some cell asks for a width, and then both together. When none does, the
        // track array passed in comes back uncopied.
        double[]? fixedWidths = null;
        double[]? relativeWidths = null;
        foreach (var part in parts)
            foreach (var cell in part.Cells)
            {
                // Skipped: spanning cells, cells that ask for no width, and columns whose tracks
                // fix a width or a percentage. Only the other track kinds can be replaced.
                if (cell.Span != 1 || cell.Cell.Width is not { } width || tracks[cell.Column].Kind is TrackKind.Fixed or TrackKind.Percent)
                    continue;
                fixedWidths ??= new double[tracks.Length];
                relativeWidths ??= new double[tracks.Length];
                var target = width.Unit == LengthUnit.Percent ? relativeWidths : fixedWidths;
                // Per column the largest request wins, each capped at 1e6: cells asking for 80 and
                // 120 in one column give 120.
                target[cell.Column] = Math.Max(target[cell.Column], Math.Min(width.Value, 1e6));
            }
        if (fixedWidths == null || relativeWidths == null)
            return tracks;
        // Cloned, so the track array of the spec is left as it was.
        var result = (Track[])tracks.Clone();
        // An absolute width wins over a relative one in the same column: cells asking for 50 and
        // 20% give a fixed 50.
        for (var column = 0; column < result.Length; column++)
            if (fixedWidths[column] > 0)
                result[column] = new Track(TrackKind.Fixed, fixedWidths[column]);
            else if (relativeWidths[column] > 0)
                result[column] = new Track(TrackKind.Percent, relativeWidths[column]);
        return result;
    }

    /// <summary>The number of columns of a table that decides none itself: the widest row of it, cells and spans.</summary>
    private static int WidestRow(TableSpec spec, string path)
    {
        // The body rows count as well, because a row spanned from a row above also needs those columns.
        var widest = 0;
        // Each section is counted on its own, and covered starts over, so a row span never reaches
        // from one section into the next.
        foreach (var section in new[] { spec.Head, spec.Body, spec.Foot, spec.Carried, spec.Brought })
        {
            // The cells of the columns still covered from the rows above, with the number of rows left to cover.
            var covered = new List<int>();
            foreach (var row in section)
            {
                var column = 0;
                foreach (var cell in row.Cells)
                {
                    // Skip over what is covered by a row still going.
                    while (column < covered.Count && covered[column] > 0)
                        column++;
                    // Every column of the span is marked with the cell's row span, and the list
                    // grows when the row reaches past it. A row span of 1 marks only this row.
                    for (var skipped = column; skipped < column + cell.Span; skipped++)
                    {
                        if (skipped == covered.Count)
                            covered.Add(0);
                        covered[skipped] = cell.RowSpan;
                    }
                    column += cell.Span;
                    // More than 1000 columns are refused, counted up to the end of the cell just
                    // placed.
                    if (column > 1000)
                        throw new InvalidOperationException(
                            $"A row of this table needs {column} or more columns, but a table has at most {1000}. Element: {path}.");
                }
                // Columns reached only by a row span from above count too. A row of one cell under
                // a three-cell row whose first cell spans two rows still counts three.
                widest = Math.Max(widest, covered.Count);
                // The rows move on: a cell that reaches over m rows is in the next m - 1 as well.
                for (var column2 = 0; column2 < covered.Count; column2++)
                    covered[column2] = Math.Max(0, covered[column2] - 1);
            }
        }
        return widest;
    }

    /// <summary>
    /// Puts the rows of a part of a table on the grid: every cell in the first spot of its row that is still free
    /// and wide enough for its span, after the spots reached from the rows above with a row span. A row with more
    /// cells than fit in the columns is refused. The offset is the number of rows before the part; it numbers the
    /// rows of the part and of the message.
    /// </summary>
    internal static TablePart Place(List<RowSpec> rows, int columns, string part, string path, int offset = 0)
    {
        // An empty section becomes TablePart.Empty.
        if (rows.Count == 0)
            return TablePart.Empty;
        var occupancy = new Occupancy(columns);
        var cells = new List<PlacedCell>();
        for (var r = 0; r < rows.Count; r++)
        {
            var column = 0;
            foreach (var cell in rows[r].Cells)
            {
                // Skips columns taken by earlier cells of this row and by row spans from above.
                // When the row is full it yields the column count, which the first test below
                // refuses.
                column = occupancy.NextFree(r, column);
                while (column + cell.Span <= columns && !occupancy.IsFree(r, column, cell.Span))
                    column = occupancy.NextFree(r, column + 1);
                if (column + cell.Span > columns || !occupancy.IsFree(r, column, cell.Span))
                    throw new InvalidOperationException(
                        $"Row {offset + r + 1} of the table {part} has more cells than fit in its {columns} columns (counting spans and the cells of rows above that reach "
                        + "down with rowSpan). Remove a cell, lower a span or add a column. Element: " + path + ".");
                // Also marks the rows below that the cell reaches into, which may lie past the
                // last written row.
                occupancy.Take(r, column, cell.Span, cell.RowSpan);
                cells.Add(new PlacedCell(r, column, cell.Span, cell.RowSpan, cell));
                column += cell.Span;
            }
        }
        // A row that the last rows only reached down with a row span still needs its own row box, so it comes out
        // of nothing but its span.
        var rowCount = Math.Max(rows.Count, occupancy.Rows);
        // Two written rows whose last cell has a row span of 3 give four rows. ruled[2] and
        // ruled[3] stay null, because no row spec was written for them.
        var ruled = new RowSpec[rowCount];
        for (var i = 0; i < rows.Count; i++)
            ruled[i] = rows[i];
        return new TablePart(cells.ToArray(), ruled, rowCount) { RowOffset = offset };
    }

    /// <summary>
    /// Puts the cells of a grid on it in the order they were written: each goes in the next free spot it fits in,
    /// moving on to the rows below when the row has none, after the spots reached from above with a row span. An
    /// empty cell takes its spot but is not placed. The rows of a grid go as far as the cells reach.
    /// </summary>
    private static TablePart PlaceGrid(List<CellSpec> gridCells, int columns, string path)
    {
        var occupancy = new Occupancy(columns);
        var cells = new List<PlacedCell>();
        var row = 0;
        var start = 0;
        foreach (var cell in gridCells)
        {
            // Checked before the search: a cell wider than the grid fits no row, and the loop
            // below would add rows for it without end.
            if (cell.Span > columns)
                throw new InvalidOperationException(
                    $"A grid cell spans {cell.Span} columns, but the grid has {columns}. Lower the span or add a column. Element: {path}.");
            // The next spot the cell fits in, continuing after the last one it took, beginning a row when a row ends.
            while (true)
            {
                // Moves past spots taken by earlier cells and by row spans. When the span would
                // run past the last column, the search goes on at column 0 of the next row;
                // otherwise it moves one column on.
                start = occupancy.NextFree(row, start);
                if (start + cell.Span <= columns && occupancy.IsFree(row, start, cell.Span))
                    break;
                if (start + cell.Span > columns)
                {
                    row++;
                    start = 0;
                }
                else
                    start++;
            }
            occupancy.Take(row, start, cell.Span, cell.RowSpan);
            // An empty cell still takes its spot, so the cells after it move on as if it were
            // there.
            if (!cell.IsEmpty)
                cells.Add(new PlacedCell(row, start, cell.Span, cell.RowSpan, cell));
            // The next cell looks on from here, not from column 0, so the cells keep reading order
            // within a row.
            start += cell.Span;
        }
        var rowCount = occupancy.Rows;
        // Only a grid with no cells at all has no rows. The row specs of a grid are all null.
        return rowCount == 0 ? TablePart.Empty : new TablePart(cells.ToArray(), new RowSpec[rowCount], rowCount);
    }

    /// <summary>
    /// Which columns of which rows already have a cell, with the rows reaching down with a row span taken into
    /// account of the rows below as well. The rows grow as the table is filled.
    /// </summary>
    private sealed class Occupancy
    {
        private readonly int _columns;
        private readonly List<bool[]> _rows = [];

        public Occupancy(int columns) => _columns = columns;

        /// <summary>The number of rows at all.</summary>
        public int Rows => _rows.Count;

        /// <summary>The first column from the given one that no cell takes in the given row.</summary>
        public int NextFree(int row, int column)
        {
            // Returns _columns when every column from the given one on is taken.
            while (column < _columns && Taken(row, column))
                column++;
            return column;
        }

        /// <summary>Whether every column of the span in the row is free.</summary>
        public bool IsFree(int row, int column, int span)
        {
            for (var i = column; i < column + span; i++)
                if (Taken(row, i))
                    return false;
            return true;
        }

        /// <summary>Takes the columns of a cell in the row it is in and in the following ones it reaches down into.</summary>
        public void Take(int row, int column, int span, int rowSpan)
        {
            for (var r = row; r < row + rowSpan; r++)
            {
                // Rows are added on demand, also for the rows a row span reaches into.
                while (_rows.Count <= r)
                    _rows.Add(new bool[_columns]);
                // The caller must keep column + span within the columns; AsSpan throws otherwise.
                _rows[r].AsSpan(column, span).Fill(true);
            }
        }

        /// <summary>
        /// A row not yet made counts as free.
        /// </summary>
        private bool Taken(int row, int column) => row < _rows.Count && _rows[row][column];
    }
}
