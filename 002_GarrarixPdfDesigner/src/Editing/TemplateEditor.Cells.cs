using System.Globalization;
using System.Security;
using System.Text;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// Edits an EPS template as source text, one operation at a time.
/// </summary>
public sealed partial class TemplateEditor
{
    // ---------------------------------------------------- repeat / condition

    /// <summary>
    /// Removes the <c>&lt;for&gt;</c> or <c>&lt;if&gt;</c> that wraps the selected row or
    /// element and puts its content in its place; given a <c>&lt;for&gt;</c> or an
    /// <c>&lt;if&gt;</c> itself it is unwrapped.
    /// </summary>
    public EditResult StopRepeat(SourcePosition position)
    {
        AxtElement element = ElementAt(position)
            ?? throw new InvalidOperationException("Select a repeated row or block.");
        // A selection inside a cell finds the repeat or condition around its row. The element's
        // own parent covers blocks outside tables.
        AxtElement group = element.LocalName is "for" or "if" ? element
            : RowOf(position) is AxtElement row && row.Parent is AxtElement container &&
              container.LocalName is "for" or "if" ? container
            : element.Parent is AxtElement owner && owner.LocalName is "for" or "if" ? owner
            : throw new InvalidOperationException("The selection does not repeat.");
        string label = group.LocalName == "for" ? "Stop the repeat" : "Remove the condition";
        return Apply(label, position, () => UnwrapNow(group));
    }

    /// <summary>
    /// The <c>&lt;for&gt;</c> or <c>&lt;if&gt;</c> around the row containing
    /// <paramref name="position"/>, or the markup itself when it already is one.
    /// </summary>
    public AxtElement? RepeatOf(SourcePosition position)
    {
        if (ElementAt(position) is not AxtElement element)
        {
            return null;
        }
        if (element.LocalName is "for" or "if")
        {
            return element;
        }
        // Outside a row, the element's own parent is checked.
        return (RowOf(position) ?? element).Parent is AxtElement owner &&
            owner.LocalName is "for" or "if" ? owner : null;
    }

    // -------------------------------------------------------------- tables

    /// <summary>
    /// The position of the next cell (or, when <paramref name="forward"/> is not set, the
    /// previous one), in reading order and across rows. When there is no next cell and
    /// <paramref name="forward"/> is set, a new row is added and its selection is the answer.
    /// </summary>
    public SourcePosition? NextCell(SourcePosition position, bool forward, out EditResult? added)
    {
        added = null;
        if (CellOf(position) is not { } place)
        {
            return null;
        }
        var cells = Rows(place.Table).SelectMany(Cells).ToList();
        // Cells are flattened across rows, so stepping past the last cell of a row lands on the
        // first cell of the next.
        int index = cells.FindIndex(cell => ReferenceEquals(cell, place.Cell)) + (forward ? 1 : -1);
        if (index >= 0 && index < cells.Count)
        {
            return PositionOf(cells[index]);
        }
        if (!forward)
        {
            return null;
        }
        // The new row goes below the current cell's row. When no row is added, the answer is null.
        added = InsertRow(PositionOf(place.Cell), below: true);
        return added?.Selection;
    }

    /// <summary>
    /// Every cell of the enclosing table, in reading order, positioned.
    /// </summary>
    public IReadOnlyList<SourcePosition> CellPositions(SourcePosition position)
    {
        return TableOf(position) is not { } table ? [] : Rows(table).SelectMany(Cells)
            .Select<AxtElement, SourcePosition>(PositionOf).ToList();
    }

    /// <summary>
    /// Sets the columns of the enclosing table — one width per column.
    /// </summary>
    public EditResult? SetColumnWidths(SourcePosition position, IReadOnlyList<string> tracks,
        string label = "Set the column widths", SourcePosition? selection = null)
    {
        ArgumentNullException.ThrowIfNull(tracks);
        AxtElement table = TableOf(position)
            ?? throw new InvalidOperationException("Select a table or a cell of it.");
        // Tracks are joined with single spaces below, so a track containing whitespace would read
        // back as several columns.
        if (tracks.Count == 0 || tracks.Any(track => string.IsNullOrWhiteSpace(track) || track.Any(char.IsWhiteSpace)))
        {
            throw new ArgumentException("Give one width per column.", nameof(tracks));
        }
        EditResult? result = SetAttributes(PositionOf(table), label,
            new KeyValuePair<string, string?>("columns", string.Join(' ', tracks)));
        // The selection is put back where the caller asks, else at its position, so it stays in
        // the cell rather than moving to the table.
        return result is null ? null : result with { Selection = selection ?? position };
    }

    /// <summary>Makes every column of the enclosing table the same width (<c>1fr</c>).</summary>
    public EditResult? DistributeColumns(SourcePosition position)
    {
        AxtElement table = TableOf(position)
            ?? throw new InvalidOperationException("Select a table or a cell of it.");
        return SetColumnWidths(position, Enumerable.Repeat("1fr", ColumnCount(table)).ToList(), "Distribute the columns evenly");
    }

    /// <summary>
    /// The widths in points the columns of <paramref name="table"/> come to: fixed lengths as
    /// given, and what is left of <paramref name="width"/> shared among the <c>fr</c> columns
    /// by their weight. Columns the table does not declare count as <c>1fr</c>.
    /// </summary>
    public static IReadOnlyList<double> ColumnWidths(AxtElement table, double width)
    {
        ArgumentNullException.ThrowIfNull(table);
        int count = ColumnCount(table);
        var tracks = Tracks(table.GetAttribute("columns")).ToList();
        // Undeclared columns are padded with 1fr. Declared tracks beyond the column count are
        // never read.
        while (tracks.Count < count)
        {
            tracks.Add("1fr");
        }
        var widths = new double[count];
        double fixedTotal = 0;
        double fractions = 0;
        for (int i = 0; i < count; i++)
        {
            if (Lengths.TryParse(tracks[i], out double points))
            {
                widths[i] = points;
                fixedTotal += points;
            }
            else
            {
                // "2fr" weighs 2. A bare "fr", a zero or negative weight, or a track that is
                // neither a length nor fr weighs 1.
                double weight = tracks[i].EndsWith("fr", StringComparison.Ordinal)
                    && double.TryParse(tracks[i][..^2], NumberStyles.Float, CultureInfo.InvariantCulture, out double part) && part > 0
                    ? part : 1;
                // A negative value marks an fr column and holds its weight until the free space is
                // known in the second pass.
                widths[i] = -weight;
                fractions += weight;
            }
        }
        // Free space is clamped at zero. When fixed columns overfill the width, fr columns get
        // zero rather than a negative width. For example, fixed columns totalling 100 and tracks
        // 1fr 3fr in a width of 500 leave 400 free, giving 100, 100 and 300.
        double free = Math.Max(0, width - fixedTotal);
        for (int i = 0; i < count; i++)
        {
            if (widths[i] < 0)
            {
                widths[i] = fractions > 0 ? free * -widths[i] / fractions : 0;
            }
        }
        return widths;
    }

    // ------------------------------------------------------------- helpers

    /// <summary>
    /// The name of one item of <paramref name="list"/>: <c>users</c> → <c>user</c>,
    /// <c>boxes</c> → <c>box</c>, <c>categories</c> → <c>category</c>,
    /// <c>analysis</c> → <c>item</c>.
    /// </summary>
    public static string ItemName(string list)
    {
        ArgumentNullException.ThrowIfNull(list);
        // Only the last dotted segment is used: "order.lines" gives "lines". Without a dot, the
        // whole name is used.
        string last = list[(list.LastIndexOf('.') + 1)..];
        if (UncountableNames.Contains(last))
        {
            return "item";
        }
        // Rules in order: "ies" becomes "y", as in "categories" to "category"; "sses", "xes",
        // "ches", "shes", and "uses" after a listed Latin ending lose "es"; otherwise one trailing
        // "s" is dropped unless the word ends in "ss", "us" or "is".
        string singular =
            last.EndsWith("ies", StringComparison.Ordinal) && last.Length > 3 ? last[..^3] + "y" :
            last.Length > 4 && (last.EndsWith("sses", StringComparison.Ordinal) ||
                last.EndsWith("xes", StringComparison.Ordinal) ||
                last.EndsWith("ches", StringComparison.Ordinal) ||
                last.EndsWith("shes", StringComparison.Ordinal) ||
                last.EndsWith("uses", StringComparison.Ordinal) &&
                    LatinUs.Any(ending => last[..^2].EndsWith(ending, StringComparison.Ordinal)))
                ? last[..^2] :
            last.EndsWith('s') && !last.EndsWith("ss", StringComparison.Ordinal) &&
                !last.EndsWith("us", StringComparison.Ordinal) && !last.EndsWith("is", StringComparison.Ordinal) && last.Length > 1
                ? last[..^1] : "item";
        return singular != last && singular.Length > 0 ? singular : "item";
    }

    /// <summary>
    /// The nearest name starting with <paramref name="name"/> that names no enclosing
    /// <c>&lt;for&gt;</c>.
    /// </summary>
    private static string FreeItemName(AxtElement target, string name)
    {
        var taken = new HashSet<string>(StringComparer.Ordinal);
        for (AxtElement? ancestor = target.Parent as AxtElement; ancestor is not null; ancestor = ancestor.Parent as AxtElement)
        {
            if (ancestor.LocalName == "for" && ancestor.GetAttribute("each") is { } each)
            {
                // The each attribute reads "name in list". A name must stand before " in " to be
                // counted.
                int split = each.IndexOf(" in ", StringComparison.Ordinal);
                if (split > 0)
                {
                    taken.Add(each[..split].Trim());
                }
            }
        }
        string result = name;
        var number = 2;
        // Numbering starts at 2: "user" taken gives "user2", then "user3". Only enclosing repeats
        // are checked, not siblings.
        while (taken.Contains(result))
        {
            result = name + (number++).ToString(CultureInfo.InvariantCulture);
        }
        return result;
    }

    /// <summary>
    /// A prefixed element named table is not a table here.
    /// </summary>
    private static bool IsTable(AxtElement element) =>
        element.Prefix is not { Length: > 0 } && element.LocalName == "table";

    /// <summary>
    /// The rows of a table, descending into the row groups they may sit inside (each group
    /// unwrapped recursively), so that adding, removing or reordering a row looks at the
    /// real ones.
    /// </summary>
    private static IEnumerable<AxtElement> Rows(AxtElement container)
    {
        foreach (AxtElement element in container.Elements())
        {
            // Elements that are neither rows nor row groups are skipped, with anything inside
            // them.
            if (RowNames.Contains(element.LocalName))
            {
                yield return element;
            }
            else if (RowGroups.Contains(element.LocalName))
            {
                foreach (AxtElement row in Rows(element))
                {
                    yield return row;
                }
            }
        }
    }

    private static IEnumerable<AxtElement> Cells(AxtElement row) =>
        row.Elements().Where(e => e.LocalName == "cell");

    /// <summary>
    /// The grid of a table, column and row spans counted, as wide as the columns the table
    /// declares — or <see cref="MaxTableColumns"/> when it declares none.
    /// </summary>
    private static TableGrid GridOf(AxtElement table) =>
        TableGrid.Read(Rows(table), Cells, SpanOf, RowSpanOf,
            Tracks(table.GetAttribute("columns")) is { Count: > 0 } tracks ? tracks.Count : MaxTableColumns);

    /// <summary>
    /// A missing, unreadable, zero or negative row-span counts as 1.
    /// </summary>
    private static int RowSpanOf(AxtElement cell) =>
        int.TryParse(cell.GetAttribute("row-span"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int span)
            && span > 1 ? span : 1;

    private static void SetRowSpan(AxtElement cell, int span)
    {
        // A span of 1 or less drops the attribute rather than writing the default.
        if (span <= 1)
        {
            cell.RemoveAttribute("row-span");
        }
        else
        {
            cell.SetAttribute("row-span", span.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>The distinct cells of row <paramref name="row"/> that reach on into the next row, left to right.</summary>
    private static List<AxtElement> CrossingCells(TableGrid grid, int row)
    {
        // The last row, or a row outside the grid, has no next row to cross into.
        if (row < 0 || row + 1 >= grid.Rows.Count)
        {
            return [];
        }
        // Owners has one slot per grid column, so a cell spanning columns appears once per column.
        // Distinct by reference keeps it once, and OfType skips slots no cell holds.
        return grid.Owners[row].OfType<AxtElement>()
            .Distinct(ReferenceEqualityComparer.Instance)
            .Cast<AxtElement>()
            .Where(cell =>
            {
                var (top, column, _, rowSpan) = grid.Cells[cell];
                // A cell crosses when its last row lies below this row and the grid shows it
                // holding the next row at its start column. For example, a cell at top 1 with
                // row-span 3 covers rows 1 to 3, so for row 2, 1 + 3 - 1 = 3 > 2.
                return top + rowSpan - 1 > row && ReferenceEquals(grid.Owner(row + 1, column), cell);
            })
            .ToList();
    }

    /// <summary>
    /// Puts <paramref name="cell"/> in row <paramref name="row"/> at column
    /// <paramref name="column"/>: before the first cell of the row that starts right of that
    /// column, otherwise after the last cell of the row; into an empty row, appended. The cell
    /// is moved when <paramref name="move"/> is set and inserted otherwise.
    /// </summary>
    private static void PlaceInRow(TableGrid grid, int row, int column, AxtElement cell, bool move)
    {
        AxtElement tr = grid.Rows[row];
        // The cell itself is excluded, so a move within its own row does not anchor on itself.
        // Cells the grid does not place are passed over.
        AxtElement? right = Cells(tr).FirstOrDefault(c => !ReferenceEquals(c, cell) && grid.Cells.TryGetValue(c, out var at) && at.Item2 > column);
        if (right is not null)
        {
            if (move)
            {
                cell.MoveBefore(right);
            }
            else
            {
                right.AddBeforeSelf(cell);
            }
            return;
        }
        AxtElement? left = Cells(tr).LastOrDefault(c => !ReferenceEquals(c, cell));
        if (left is not null)
        {
            if (move)
            {
                cell.MoveAfter(left);
            }
            else
            {
                left.AddAfterSelf(cell);
            }
        }
        else if (move)
        {
            cell.MoveTo(tr);
        }
        else
        {
            tr.Add(cell);
        }
    }

    private static void InsertInRow(TableGrid grid, int row, int column, AxtElement cell) =>
        PlaceInRow(grid, row, column, cell, move: false);

    /// <summary>The <c>span</c> a cell covers some columns with — 1 when it has none.</summary>
    private static int SpanOf(AxtElement cell) =>
        int.TryParse(cell.GetAttribute("span"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int span)
            && span > 1 ? span : 1;

    /// <summary>Writes a <c>span</c> — or clears it back to one column when <paramref name="span"/> is 1.</summary>
    private static void SetSpan(AxtElement cell, int span)
    {
        if (span <= 1)
        {
            cell.RemoveAttribute("span");
        }
        else
        {
            cell.SetAttribute("span", span.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>A new empty cell copying the attributes of <paramref name="like"/> but <c>span</c> and <c>row-span</c>.</summary>
    private static AxtElement NewCell(AxtElement like)
    {
        var markup = new StringBuilder("<cell");
        foreach (var attribute in like.Attributes)
        {
            if (attribute.LocalName is not ("span" or "row-span"))
            {
                // Values are escaped so quotes, ampersands and angle brackets survive being parsed
                // again. The qualified name is written, while the filter goes by local name, so a
                // prefixed span is dropped too.
                markup.Append(' ').Append(attribute.Name).Append("=\"")
                    .Append(SecurityElement.Escape(attribute.Value)).Append('"');
            }
        }
        return AxtElement.Parse(markup.Append("></cell>").ToString(), Limits);
    }

    /// <summary>
    /// Empty markup for a new <paramref name="name"/> row with the attributes of row
    /// <paramref name="index"/>: an empty cell for every column of that row, with the
    /// attributes of the cell there but <c>span</c> and <c>row-span</c>, except the columns
    /// held by the cells in <paramref name="skip"/>.
    /// </summary>
    private static string EmptyRowMarkup(TableGrid grid, int index, string name, IReadOnlyCollection<AxtElement> skip)
    {
        AxtElement tr = grid.Rows[index];
        // The indent step is taken from the first cell, or from the row itself when it has no
        // cells.
        string inner = IndentStep(Cells(tr).FirstOrDefault() ?? tr);
        var markup = new StringBuilder("<").Append(name);
        foreach (var attribute in tr.Attributes)
        {
            markup.Append(' ').Append(attribute.Name).Append("=\"")
                .Append(SecurityElement.Escape(attribute.Value)).Append('"');
        }
        markup.Append('>');
        // A cell spanning several columns fills several slots here, so it yields one empty cell
        // per column it covered.
        foreach (var owner in grid.Owners[index])
        {
            if (owner is AxtElement cell && !skip.Contains(cell))
            {
                markup.Append('\n').Append(inner).Append("<cell");
                foreach (var attribute in cell.Attributes.Where(a => a.LocalName is not ("span" or "row-span")))
                {
                    markup.Append(' ').Append(attribute.Name).Append("=\"")
                        .Append(SecurityElement.Escape(attribute.Value)).Append('"');
                }
                markup.Append("></cell>");
            }
        }
        return markup.Append('\n').Append("</").Append(name).Append('>').ToString();
    }

    private static string Renamed(AxtElement element, string name)
    {
        string markup = MarkupOf(element);
        string oldName = element.Name;
        // The first '<' opens the start tag, and the old name is replaced by its length right
        // after it.
        int start = markup.IndexOf('<', StringComparison.Ordinal) + 1;
        markup = markup[..start] + name + markup[(start + oldName.Length)..];
        int end = markup.LastIndexOf("</" + oldName, StringComparison.Ordinal);
        // With no closing tag, as for a self-closing element, only the start tag is renamed. The
        // offset of 2 skips "</".
        return end < 0 ? markup : markup[..(end + 2)] + name + markup[(end + 2 + oldName.Length)..];
    }

    private EditResult WrapNow(AxtElement element, string name, string openTag, string label, bool selectInner)
    {
        string indent = IndentOf(element);
        string step = IndentStep(element);
        string newline = NewlineOf();
        // The element is indented one step with plain newlines first. Then the whole wrapper is
        // reindented to the element's indent and the document's newline.
        string self = Reindent(MarkupOf(element), step, "\n");
        string markup = openTag + "\n" + step + self + "\n</" + name + ">";
        // The wrapper is parsed before Apply is called, so a markup error throws before the edit
        // is handed on.
        var wrapper = AxtElement.Parse(Reindent(markup, indent, newline), Limits);
        return Apply(label, PositionOf(element), () =>
        {
            // Inserting before and then removing puts the wrapper exactly where the element stood.
            element.AddBeforeSelf(wrapper);
            element.Remove();
            // The wrapper's first element is the copy of the wrapped element.
            return selectInner ? (AxtNode?)(wrapper.Elements().FirstOrDefault() ?? wrapper) : wrapper;
        }, () => EngineRefusal([wrapper]));
    }

    // ---------------------------------------------------------------- text

    /// <summary>
    /// Whether <paramref name="element"/> is text the page editor writes into: an element
    /// whose parent is an element too, spelled with no prefix, not one of the inline elements,
    /// whose definition accepts text, and whose content reads as formatted text.
    /// </summary>
    public static bool IsWritable(AxtElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Requiring an element parent excludes the root.
        return element.Prefix is not { Length: > 0 } && element.Parent is AxtElement
            && !InlineNames.Contains(element.LocalName)
            && ElementCatalog.DefinitionOf(element) is { AcceptsText: true }
            && RichText.Parse(element) is not null;
    }

    /// <summary>
    /// The text of the element at <paramref name="position"/> as formatted text, or null when
    /// there is none to edit: the element is gone, it is one the page editor writes nothing in
    /// (<see cref="IsWritable"/>), or its text carries markup the editor does not know.
    /// </summary>
    public RichText? RichTextOf(SourcePosition position) =>
        ElementAt(position) is { } element && IsWritable(element) ? RichText.Parse(element) : null;

    /// <summary>
    /// Writes <paramref name="content"/> as the text of the element at
    /// <paramref name="position"/>. Refused when the text of that element has markup the
    /// editor does not know.
    /// </summary>
    /// <returns>
    /// The edit with its selection at the position of the element, or null when the element
    /// is gone or <paramref name="content"/> is what the element already has.
    /// </returns>
    public EditResult? SetRichText(SourcePosition position, RichText content, string label = "Edit text")
    {
        ArgumentNullException.ThrowIfNull(content);
        AxtElement? element = ElementAt(position);
        if (element is null)
        {
            return null;
        }
        // A non-writable element is refused like unknown markup, whereas RichTextOf returns null
        // for it.
        RichText? current = IsWritable(element) ? RichText.Parse(element) : null;
        if (current is null)
        {
            throw new InvalidOperationException(
                $"The text of <{element.Name}> has markup the page editor does not know. Edit it in the source.");
        }
        // Unchanged content yields no edit.
        return current.Equals(content)
            ? null
            : Apply(label, position, () => { WriteInline(element, content); return element; });
    }

    /// <summary>
    /// Changes the format of the character range <c>[start, end)</c> of the text of the element
    /// at <paramref name="position"/>, through
    /// <see cref="RichText.Format(int, int, Func{RunFormat, RunFormat})"/>.
    /// </summary>
    /// <returns>
    /// The edit, or null when there is nothing to format — the element is gone or is not one
    /// the editor writes text into.
    /// </returns>
    public EditResult? FormatRange(SourcePosition position, int start, int end,
        Func<RunFormat, RunFormat> change, string label)
    {
        ArgumentNullException.ThrowIfNull(change);
        RichText? content = RichTextOf(position);
        // RichTextOf is null for non-writable elements, so this returns null instead of throwing.
        return content is null ? null : SetRichText(position, content.Format(start, end, change), label);
    }

    /// <summary>
    /// Enter in a text element: the text is split at <paramref name="caret"/>; the element
    /// keeps the text before it, and the text after it goes into a new element of the same
    /// name and attributes placed right after the element, together with the content that
    /// follows the text. Refused for elements that cannot start a new paragraph.
    /// </summary>
    /// <remarks>
    /// On an empty last <c>&lt;item&gt;</c> with nothing after its text, inside a nested
    /// element, this is <see cref="Outdent"/>.
    /// </remarks>
    /// <returns>
    /// The edit with its selection at the new element, or null when the element is gone or
    /// is one the page editor writes nothing in.
    /// </returns>
    public WritingResult? SplitParagraph(SourcePosition position, RichText content, int caret)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (ElementAt(position) is not { } element || element.Parent is not AxtElement parent || !IsWritable(element))
        {
            return null;
        }
        if (!ParagraphNames.Contains(element.LocalName))
        {
            throw new InvalidOperationException(
                $"A new paragraph cannot start in <{element.Name}>. Use Shift+Enter for a line break.");
        }
        // The parse is needed only for the content after the text, which must move into the new
        // element.
        RichText.Parse(element, out AxtNode? adoptedTail);
        // An empty last item with nothing after its text, in a list that itself sits inside an
        // element, is outdented instead of split.
        if (element.LocalName == "item" && content.Length == 0 && adoptedTail is null
            && Sibling(element, forward: true) is null && parent.Parent is AxtElement)
        {
            return Outdent(position, content);
        }
        // An out-of-range caret is clamped. A caret of 12 on 8 characters becomes 8, leaving the
        // new element empty.
        caret = Math.Clamp(caret, 0, content.Length);
        RichText before = content.Slice(0, caret);
        RichText after = content.Slice(caret, content.Length);
        string indent = IndentOf(element);
        string newline = NewlineOf();
        var created = AxtElement.Parse(
            Reindent(StartTag(element, element.Name, keepId: false, null, null)
                + after.ToMarkup() + "</" + element.Name + ">", indent, newline),
            Limits);
        EditResult result = Apply("New paragraph", position, () =>
        {
            WriteInline(element, before);
            element.AddAfterSelf(created);
            // Moving the tail after the new element is added keeps it following the text that came
            // after the caret.
            MoveTail(adoptedTail, element, created);
            return created;
        });
        // The caret sits at offset 0 of the new element.
        return new WritingResult(result.Label, result.Selection, 0);
    }

    /// <summary>
    /// Joins the text element at <paramref name="position"/> with the last writable element
    /// before it: <paramref name="content"/> is written onto the end of the text of that
    /// element, the content following the text moves along, and the element is removed.
    /// </summary>
    /// <returns>
    /// The edit, with the offset where the joined text begins, or null when the join cannot
    /// be made — the element is gone, it is not a paragraph, or the element before it is not
    /// a paragraph or has content after its text. On a first <c>&lt;item&gt;</c> the join is
    /// <see cref="Outdent"/>.
    /// </returns>
    public WritingResult? JoinWithPrevious(SourcePosition position, RichText content)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (ElementAt(position) is not { } element || element.Parent is not AxtElement
            || !IsWritable(element) || !ParagraphNames.Contains(element.LocalName))
        {
            return null;
        }
        if (element.LocalName == "item" && Sibling(element, forward: false) is null)
        {
            // A first item has no element before it to join with; it is outdented instead.
            return Outdent(position, content);
        }
        AxtElement? sibling = Sibling(element, forward: false);
        AxtElement? target = sibling is null ? null : LastWritable(sibling);
        if (target is null || !ParagraphNames.Contains(target.LocalName))
        {
            return null;
        }
        RichText head = RichText.Parse(target, out AxtNode? adopted);
        // A target with content after its text is refused, since the joined text would not follow
        // its own text.
        if (adopted is not null)
        {
            return null;
        }
        RichText.Parse(element, out AxtNode? adoptedTail);
        // Taken before the edit, this is where the joined text begins and where the caret goes.
        int joinAt = head.Length;
        EditResult result = Apply("Join paragraphs", position, () =>
        {
            WriteInline(target, head.Concat(content));
            // The tail is moved before the element is removed, so it is not lost with it.
            MoveTail(adoptedTail, element, target);
            element.Remove();
            return target;
        });
        return new WritingResult(result.Label, result.Selection, joinAt);
    }
}
