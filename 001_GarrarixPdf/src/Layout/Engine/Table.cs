using System.Buffers;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// One cell of either layout: the content it carries, how many tracks it spans, and how it
/// sits in the space the tracks give it. In a row layout these are the columns of its row;
/// in a grid layout its cells are placed at the tracks their rows and columns name.
/// </summary>
internal sealed class CellSpec(IReadOnlyList<Node> content, int span, int rowSpan, StyleRequest style,
    VerticalAlign vertical, PdfColor? fill, Borders? border = null)
{
    /// <summary>The cell's border, when the cell says one: the document's default applies when this is null.</summary>
    public Borders? Border { get; } = border;

    /// <summary>
    /// Whether the cell is a placeholder for the empty space of a grid table, with no
    /// fill of its own.
    /// </summary>
    public bool IsEmpty => IsPlaceholder && !Fill.HasValue;

    /// <summary>The content the cell carries.</summary>
    public IReadOnlyList<Node> Content { get; } = content;

    /// <summary>The columns the cell spans.</summary>
    public int Span { get; } = span;

    /// <summary>The rows the cell spans.</summary>
    public int RowSpan { get; } = rowSpan;

    public StyleRequest Style { get; } = style;

    public VerticalAlign Vertical { get; } = vertical;

    public PdfColor? Fill { get; } = fill;

    /// <summary>The height the cell is at least, or none.</summary>
    public Length? MinHeight { get; set; }

    /// <summary>The width the document asks of the cell, or none.</summary>
    public Length? Width { get; set; }

    /// <summary>The element references the cell's content carries, gathered when it is measured.</summary>
    public List<ElementRef>? Refs { get; set; }

    /// <summary>Whether the cell stands for the empty space of a grid table rather than holding a document's content.</summary>
    public bool IsPlaceholder { get; init; }
}

/// <summary>
/// One declared row of a table: its cells, and, for the head, whether it repeats on
/// every page the table continues on.
/// </summary>
internal sealed class RowSpec(IReadOnlyList<CellSpec> cells, bool? keepTogether, PdfColor? fill,
    bool keepWithNext = false)
{
    public IReadOnlyList<CellSpec> Cells { get; } = cells;

    /// <summary>The item the row was built from, for a table built from a sequence of items.</summary>
    public object? Item { get; init; }

    /// <summary>Whether the row was built from an item, which a null <see cref="Item"/> cannot tell.</summary>
    public bool HasItem { get; init; }

    public bool KeepWithNext { get; } = keepWithNext;

    public bool? KeepTogether { get; } = keepTogether;

    public PdfColor? Fill { get; } = fill;

    /// <summary>The element references the row's cells carry, gathered when the table is measured.</summary>
    public List<ElementRef>? Refs { get; init; }

    /// <summary>The height the row is at least, or none.</summary>
    public Length? MinHeight { get; init; }
}

/// <summary>What a minimum height is checked and resolved against.</summary>
internal static class MinHeights
{
    /// <summary>The largest minimum height, in points: taller than any page.</summary>
    public const double Max = 1_000_000;

    /// <summary>The caught mistakes of a declared height: a length is a number of a known unit, and a row takes a height in a unit that is its own, so a share of something larger is refused.</summary>
    public static Length Check(Length length, string name)
    {
        // Refuses NaN, infinities, negatives, and a unit value outside LengthUnit, such as one
        // cast from an integer.
        if (!double.IsFinite(length.Value) || length.Value < 0 || !Enum.IsDefined(length.Unit))
            throw new ArgumentOutOfRangeException(name, length.Value,
                "A minimum height must be a finite length, zero or more.");
        if (length.Unit == LengthUnit.Percent)
            throw new ArgumentOutOfRangeException(name, length.Value,
                "A minimum height takes points or em: a table row has no height a percentage could be a share of.");
        // Returns the length unchanged so a caller can check and store it in one expression.
        return length;
    }

    /// <summary>A minimum height as points: a length already, an em size of its font, and none as zero.</summary>
    public static double Points(Length? length, double fontSize)
    {
        // An em length is multiplied by the font size, so 1.5 em at 10 pt is 15 pt. None, or a
        // percent, gives 0.
        double value = length is { Unit: LengthUnit.Points } points ? points.Value
            : length is { Unit: LengthUnit.Em } em ? em.Value * fontSize : 0d;
        // NaN is caught first because Math.Clamp returns NaN unchanged. A negative value becomes 0
        // and infinity becomes Max.
        return double.IsNaN(value) ? 0d : Math.Clamp(value, 0, Max);
    }
}

/// <summary>
/// One cell of a table placed at the ranges of rows and columns it occupies.
/// </summary>
internal readonly record struct PlacedCell(int Row, int Column, int Span, int RowSpan, CellSpec Cell);

/// <summary>
/// One contiguous part of a table: its cells placed at their row and column ranges, its
/// rows, and the lookups the row layout reads while it places and draws them.
/// </summary>
internal sealed class TablePart
{
    /// <summary>The part with no rows, for a streaming table that has drawn them all.</summary>
    public static readonly TablePart Empty = new([], [], 0);

    /// <param name="rowCount">The number of rows the part lays out.</param>
    public TablePart(PlacedCell[] cells, RowSpec[] rows, int rowCount)
    {
        Cells = cells;
        Rows = rows;
        RowCount = rowCount;
        // Empty placeholders are skipped, so a placeholder's border alone never sets HasBorders.
        HasBorders = Array.Exists(cells, placed => !placed.Cell.IsEmpty && placed.Cell.Border.HasValue);

        // the index of the first cell of each row
        CellStart = new int[rowCount + 1];
        // Counts the cells of each row at index row + 1, then turns the counts into running sums.
        // Cells must come grouped by row in ascending order, with every Row below rowCount. Cell
        // rows 0, 0, 1, 2 in three rows give counts 0, 2, 1, 1 and sums 0, 2, 3, 4, so row 1 holds
        // only index 2.
        foreach (PlacedCell placed in cells)
            CellStart[placed.Row + 1]++;
        for (int row = 0; row < rowCount; row++)
            CellStart[row + 1] += CellStart[row];

        // A track the earlier ones continue into, and the one a declared row stayed
        // with, are one group of rows: two tracks belong together wherever a span or
        // that promise joins them.
        GroupEnd = new int[rowCount];
        int start = 0;
        while (start < rowCount)
        {
            int end = start;
            // The loop condition reads end again on every pass, so a span reached from a later row
            // of the group pushes the group further. If row 0 spans two rows and row 1 spans two,
            // end becomes 2 and rows 0 to 2 form one group. A row kept with the next joins its
            // following row the same way, and the last row's promise has no row to join.
            for (int row = start; row <= end; row++)
            {
                for (int index = CellStart[row]; index < CellStart[row + 1]; index++)
                    end = Math.Max(end, cells[index].Row + cells[index].RowSpan - 1);

                // a row kept with the next reaches the next row
                if (row + 1 < rowCount && Rows[row] is { KeepWithNext: true })
                    end = Math.Max(end, row + 1);
            }
            // Every row of a group records the same last row, so the layout can read any row's
            // group directly.
            for (int row = start; row <= end; row++)
                GroupEnd[row] = end;
            // end is never below start, so each pass moves on at least one row, and a part with no
            // rows skips the loop.
            start = end + 1;
        }
    }

    /// <summary>The cells placed at the rows and columns they occupy, in row-major order.</summary>
    public PlacedCell[] Cells { get; }

    /// <summary>The declared rows of the part, by row.</summary>
    public RowSpec[] Rows { get; }

    /// <summary>The number of rows the part lays out.</summary>
    public int RowCount { get; }

    /// <summary>The index of the first cell of every track and the one past its last: the ranges of Cells the row layout walks while it settles and draws a row's heights.</summary>
    public int[] CellStart { get; }

    /// <summary>The last row of the group every row belongs to: rows joined by a cell spanning them or by a row kept with the next.</summary>
    public int[] GroupEnd { get; }

    /// <summary>Whether a non-empty cell of the part has a border of its own.</summary>
    public bool HasBorders { get; }

    /// <summary>The table row the part's first row is.</summary>
    public int RowOffset { get; init; }
}

/// <summary>
/// A declared table: its head rows, which repeat on the pages a table continues on,
/// its body rows, and its optional footer block.
/// </summary>
internal sealed class TableSpec
{
    /// <summary>
    /// The initializers of PaddingX, PaddingY and LineWidth repeat these values as literals, so
    /// changing a constant does not change them.
    /// </summary>
    public const double DefaultPaddingX = 4;

    public const double DefaultPaddingY = 3;

    public const double DefaultLineWidth = 0.5;

    internal const string ReleasedMessage = "The rows of an asynchronous table were laid out by StreamAsync under StrictStreaming in an untagged document and let go of, so the document cannot be laid out again. Compose the document again to write it again, or stream it without StrictStreaming to keep the rows.";

    /// <summary>The column tracks of the table.</summary>
    public Track[] Tracks { get; set; } = null!;

    /// <summary>
    /// The body rows, all of them: a table fed from a source reads the rest of it first.
    /// </summary>
    /// <exception cref="InvalidOperationException">The rows were let go before the document was laid out again, or a part asks for the body's length under StrictStreaming.</exception>
    public List<RowSpec> Body
    {
        get
        {
            // Checked before the feed, because a released body has nothing left to pull.
            if (Released) throw new InvalidOperationException(ReleasedMessage);
            // A feed that lets its rows go once they are laid out cannot hand over
            // all of them at once.
            if (Feed is { Releases: true })
                throw new InvalidOperationException(
                    "The rows of an asynchronous table are laid out as they come under StrictStreaming in an untagged document, and let go of once they are laid out, so the layout cannot read all of them at once. Content that needs all rows of the table first, such as a table nested in a cell of an auto column, cannot stream; lay it out without StrictStreaming, or read the rows first.");
            // Pulls the rest of the feed, then hands out the same list the spec holds, not a copy.
            Feed?.Pull();
            return _body;
        }
    }

    /// <summary>
    /// The rows that are here now, without reading more from the feed.
    /// </summary>
    public IReadOnlyList<RowSpec> LoadedBody => _body;

    /// <summary>
    /// The body rows every pass reads: all of them, except for a table whose rows were
    /// let go or whose feed lets them go, where only those already here are read.
    /// </summary>
    public IReadOnlyList<RowSpec> KnownBody =>
        !Released && Feed is not { Releases: true } ? Body : _body;

    /// <summary>
    /// Whether the body rows were let go after a streamed layout, so the body can no
    /// longer be read.
    /// </summary>
    public bool Released { get; set; }

    /// <summary>
    /// The source the body rows are read from, or null when they are all in hand.
    /// </summary>
    public RowFeed? Feed { get; set; }

    public List<RowSpec> Head { get; } = [];

    private readonly List<RowSpec> _body = [];

    public List<RowSpec> Carried { get; } = [];

    public List<RowSpec> Brought { get; } = [];

    public List<RunningSpec> Running { get; } = [];

    /// <summary>Whether the head rows repeat at the top of every page the table continues on.</summary>
    public bool RepeatHead { get; set; } = true;

    /// <summary>The footer rows, drawn where the body ends.</summary>
    public List<RowSpec> Foot { get; } = [];

    public TableLines Lines { get; set; } = TableLines.Head;

    /// <summary>
    /// The lines of the head, body and foot rows, where they differ from <see cref="Lines"/>.
    /// </summary>
    public TableLines? HeadLines { get; set; }

    public TableLines? BodyLines { get; set; }

    public TableLines? FootLines { get; set; }

    /// <summary>The color the table's lines are drawn in.</summary>
    public PdfColor LineColor { get; set; } = DefaultLineColor;

    /// <summary>
    /// Static, so it is set before any instance exists, even though LineColor's initializer above
    /// reads it.
    /// </summary>
    public static readonly PdfColor DefaultLineColor = DeviceGray.Of(0.6);

    /// <summary>The width the table's lines are drawn with.</summary>
    public double LineWidth { get; set; } = 0.5;

    public double GapX { get; set; }

    public double GapY { get; set; }

    /// <summary>The gaps, paddings and spaces given as lengths, resolved to points by <see cref="ResolveLengths"/>.</summary>
    public Length? RelativeGapX { get; set; }

    public Length? RelativeGapY { get; set; }

    public Length? RelativePaddingX { get; set; }

    public Length? RelativePaddingY { get; set; }

    public Length? RelativeSpaceBefore { get; set; }

    public Length? RelativeSpaceAfter { get; set; }

    /// <summary>Resolves the lengths given relative to the width and the font size to points.</summary>
    public void ResolveLengths(double width, double fontSize)
    {
        // Writes the results into the point properties and leaves the relative lengths set.
        GapX = RelativeLengths.Points(RelativeGapX, GapX, width, fontSize);
        GapY = RelativeLengths.Points(RelativeGapY, GapY, width, fontSize);
        PaddingX = RelativeLengths.Points(RelativePaddingX, PaddingX, width, fontSize);
        PaddingY = RelativeLengths.Points(RelativePaddingY, PaddingY, width, fontSize);
        SpaceBefore = RelativeLengths.Points(RelativeSpaceBefore, SpaceBefore, width, fontSize);
        SpaceAfter = RelativeLengths.Points(RelativeSpaceAfter, SpaceAfter, width, fontSize);
    }

    public double SpaceBefore { get; set; }

    public double SpaceAfter { get; set; }

    /// <summary>
    /// The cells of a grid layout table; null for a row layout.
    /// </summary>
    public List<CellSpec>? GridCells { get; set; }

    /// <summary>Whether the table lays its cells out as a grid.</summary>
    public bool IsGrid => GridCells is not null;

    /// <summary>A cell's padding across and down.</summary>
    public double PaddingX { get; set; } = 4;

    public double PaddingY { get; set; } = 3;

    /// <summary>A class a reader styles the table by, already checked.</summary>
    public string? Classes { get; set; }

    /// <summary>The fill of every other body row, or none.</summary>
    public PdfColor? Zebra { get; set; }

    /// <summary>The alignment of the cells of a column, by column index.</summary>
    public Dictionary<int, Align> ColumnAlign { get; } = [];

    public bool EmptyCellLine { get; init; } = true;

    /// <summary>The table's default for keeping a row together, which a row's own setting overrides.</summary>
    public bool KeepRowsTogether { get; set; }

    public int RowHeaders { get; set; }

    /// <summary>How the columns are distributed across the width when the tracks do not fill it.</summary>
    public GridDistribution Justify { get; set; }

    /// <summary>How the rows are distributed down the height the grid has.</summary>
    public GridDistribution Align { get; set; }

    /// <summary>The height the grid is at least.</summary>
    public double MinHeight { get; set; }

    /// <summary>Whether the grid fills the height the block leaves it.</summary>
    public bool FillsBox { get; set; }
}

/// <summary>A declared table as a block: the layout of its tracks and cells, done once.</summary>
internal sealed class TableNode(TableSpec spec, string name) : Node
{
    public TableSpec Spec { get; } = spec;

    public override string Describe() => _name;

    private string _name = name;

    private PreparedTable? _prepared;

    /// <summary>
    /// The table's layout, prepared once and shared by the passes after it; prepared
    /// again when its streamed body comes from another feed.
    /// </summary>
    public PreparedTable Prepare(string path)
    {
        // A stream bound to another feed than the table's own cannot be reused.
        BodyStream? stream = _prepared?.Stream;
        // A cached layout whose stream reads a different feed from the spec's current one is
        // dropped and prepared again. A layout with no stream is kept.
        if (stream is not null && stream.Feed != Spec.Feed)
            _prepared = null;
        // Prepared on first use; every later pass gets the same instance.
        return _prepared ??= PreparedTable.Create(Spec, path);
    }
}
