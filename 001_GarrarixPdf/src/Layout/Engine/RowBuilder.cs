/*
 * Builds one table row from a caller's IRow callback. Build creates a fresh builder, runs the
 * callback on it, and wraps the collected cells, row minimum height and row refs into a RowSpec.
 * Text, Cell and Empty append cells through Make, which checks spans, vertical alignment, borders
 * and classes. CellWidth, CellMinHeight and RefCell change the cell appended last, so they must
 * come after a cell-adding call.
 */
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Fills in one <see cref="RowSpec"/>: its cells, in order, with nothing between them.
/// </summary>
internal sealed class RowBuilder : IRow
{
    /// <summary>
    /// Cells are kept in call order, and the last entry is the one CellWidth, CellMinHeight and
    /// RefCell change.
    /// </summary>
    private readonly List<CellSpec> _cells = [];
    private Length? _minHeight;
    /// <summary>
    /// Stays null until RefRow first runs, so a row without refs hands null to its RowSpec.
    /// </summary>
    private List<ElementRef>? _refs;

    /// <summary>
    /// Runs the rows of a table body or part, collecting what <paramref name="row"/> adds.
    /// </summary>
    public static RowSpec Build(
        Action<IRow> row,
        bool? keepTogether,
        PdfColor? fill,
        bool keepWithNext = false)
    {
        ArgumentNullException.ThrowIfNull(row);

        var builder = new RowBuilder();
        // The callback runs synchronously, so every cell, height and ref it adds is in the builder
        // before the RowSpec is made.
        row(builder);
        return new RowSpec(builder._cells, keepTogether, fill, keepWithNext)
               {
                   MinHeight = builder._minHeight,
                   Refs = builder._refs
               };
    }

    public IRow MinHeight(Length height)
    {
        // A later call replaces the earlier height; only the last one reaches the RowSpec.
        _minHeight = MinHeights.Check(height, nameof(height));
        return this;
    }

    /// <summary>
    /// Gives the cell just added its own width, in points or a percentage of the whole
    /// table's width.
    /// </summary>
    public IRow CellWidth(Length width)
    {
        // The width is checked before the row is checked for a cell, so a bad width throws
        // ArgumentOutOfRangeException even in an empty row.
        var checkedWidth = CheckCellWidth(width, nameof(width));

        if (_cells.Count == 0)
            throw new InvalidOperationException(
                "CellWidth applies to the cell added last, and the row has no cell yet. Add a cell first.");

        // A second call for the same cell overwrites the first width.
        _cells[^1].Width = checkedWidth;
        return this;
    }

    /// <summary>
    /// Checks a cell width: finite, zero or more, and in points or a percentage.
    /// </summary>
    internal static Length CheckCellWidth(Length width, string name)
    {
        // A negative, NaN or infinite width can not have been meant, and NaN does not
        // even compare as such, so the naive check (width <= 0) lets it right through.
        var valid = double.IsFinite(width.Value) && width.Value >= 0
                    && width.Unit is LengthUnit.Point or LengthUnit.Percent;

        // For example 50 percent and 0 points pass, while -1 point, NaN points or any em length
        // throw.
        if (!valid)
            throw new ArgumentOutOfRangeException(name, width.Value,
                "A cell width must be a finite length of zero or more, in points or a percentage of the " +
                "table width; Em() is not taken.");

        return width;
    }

    public IRow CellMinHeight(Length height)
    {
        // The same order as CellWidth: an invalid height throws before a missing cell does.
        var minHeight = MinHeights.Check(height, nameof(height));

        if (_cells.Count == 0)
            throw new InvalidOperationException(
                "CellMinHeight applies to the cell added last, and the row has no cell yet. Add a cell first.");

        _cells[^1].MinHeight = minHeight;
        return this;
    }

    internal void RefCell(out ElementRef element)
    {
        if (_cells.Count == 0)
            throw new InvalidOperationException("Ref names the cell added just before it; add a cell first.");

        // Each call adds a new anonymous ref, so calling twice after one cell gives that cell two
        // refs.
        element = ElementRef.Anonymous("Cell");
        var cell = _cells[^1];
        (cell.Refs ??= []).Add(element);
    }

    internal void RefRow(out ElementRef element)
    {
        // Needs no cell: the ref names the row as a whole and is kept in the row's own list.
        element = ElementRef.Anonymous("Row");
        (_refs ??= []).Add(element);
    }

    public IRow Text(
        string text,
        int span = 1,
        int rowSpan = 1,
        Align? align = null,
        VerticalAlign? vertical = null,
        bool? bold = null,
        double? size = null,
        PdfColor? color = null,
        PdfColor? fill = null,
        string? cls = null,
        int? maxLines = null,
        Borders? border = null)
    {
        // Only the string overload checks for null; the RichText overload passes its spans as they
        // are.
        ArgumentNullException.ThrowIfNull(text);
        // A plain string becomes a single span.
        return AddText([new TextSpan(text)], span, rowSpan, align, vertical, bold, size, color,
            fill, cls, maxLines, border);
    }

    public IRow Text(
        RichText text,
        int span = 1,
        int rowSpan = 1,
        Align? align = null,
        VerticalAlign? vertical = null,
        bool? bold = null,
        double? size = null,
        PdfColor? color = null,
        PdfColor? fill = null,
        string? cls = null,
        int? maxLines = null,
        Borders? border = null)
        => AddText(text.Spans, span, rowSpan, align, vertical, bold, size, color, fill, cls, maxLines, border);

    public IRow Cell(
        Action<IContent> content,
        int span = 1,
        int rowSpan = 1,
        Align? align = null,
        VerticalAlign? vertical = null,
        PdfColor? fill = null,
        string? cls = null,
        Borders? border = null)
    {
        // The content callback runs here, before the cell is added, so its nodes are complete when
        // Make sees them.
        var nodes = ContentBuilder.Build(content);
        // Alignment is the only direct style a content cell takes; text cells also take bold, size
        // and color.
        var direct = new StyleProps { Align = align is { } a ? ContentBuilder.CheckAlign(a) : null };
        _cells.Add(Make(nodes, span, rowSpan, direct, vertical, fill, cls, border));
        return this;
    }

    public IRow Empty(int span = 1, int rowSpan = 1)
    {
        // An empty cell has no nodes, no style, no fill, no class and no border, and still takes
        // up its spans.
        _cells.Add(Make([], span, rowSpan, StyleProps.None, null, null, null));
        return this;
    }

    private RowBuilder AddText(
        IReadOnlyList<TextSpan> spans,
        int span,
        int rowSpan,
        Align? align,
        VerticalAlign? vertical,
        bool? bold,
        double? size,
        PdfColor? color,
        PdfColor? fill,
        string? cls,
        int? maxLines,
        Borders? border)
    {
        // Each direct style is set only when given, and size must be positive.
        var direct = new StyleProps
        {
            Align = align is { } a ? ContentBuilder.CheckAlign(a) : null,
            Bold = bold,
            Size = size is { } s ? ContentBuilder.Positive(s, nameof(size)) : null,
            Color = color
        };
        // The node has no style request of its own; styling comes from the cell's request made in
        // Make.
        var text = new TextNode(spans, StyleRequest.None, "Text")
                   { MaxLines = ContentBuilder.CheckMaxLines(maxLines) };
        _cells.Add(Make([text], span, rowSpan, direct, vertical, fill, cls, border));
        return this;
    }

    /// <summary>
    /// Builds a cell over its nodes, after checking its spans, alignment and borders.
    /// </summary>
    internal static CellSpec Make(
        IReadOnlyList<Node> nodes,
        int span,
        int rowSpan,
        StyleProps direct,
        VerticalAlign? vertical,
        PdfColor? fill,
        string? cls,
        Borders? border = null)
    {
        CheckSpan(span, nameof(span));
        CheckSpan(rowSpan, nameof(rowSpan));
        // Enum.IsDefined rejects a cast integer outside the enum's named values.
        if (vertical is { } v && !Enum.IsDefined(v))
            throw new ArgumentOutOfRangeException(nameof(vertical), v, "Unknown vertical alignment.");
        // Any bit outside Borders.All is rejected, while Borders.All itself passes.
        if (border is { } b && (b & ~Borders.All) != 0)
            throw new ArgumentOutOfRangeException(nameof(border), b, "Unknown cell borders.");

        // A missing vertical alignment becomes the enum's zero value.
        return new CellSpec(nodes, span, rowSpan,
            new StyleRequest(null, StyleSheet.CheckClasses(cls, nameof(cls)), direct),
            vertical.GetValueOrDefault(), fill, border);
    }

    private static void CheckSpan(int span, string name)
    {
        // Both spans share this range: 1 and 1000 pass, 0 and 1001 throw.
        if (span is < 1 or > 1000)
            throw new ArgumentOutOfRangeException(name, span, "A cell spans from 1 to 1000 columns or rows.");
    }
}
