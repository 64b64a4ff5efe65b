using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// Makes each change to an AXT template as one edit of its parsed element tree, with undo and redo.
/// </summary>
public sealed partial class TemplateEditor
{
    public const int MaxUndo = 200;
    public const string DataTarget = "garrarix-data";
    public const int MaxHeadingLevel = 6;
    public const int QuoteStyle = 7;
    public const int CaptionStyle = 8;
    public const int MaxParagraphStyle = 8;
    public const string QuoteClass = "quote";
    private const string QuoteClassMarkup =
        "<class name=\"quote\" italic=\"true\" color=\"#4b5563\" space-before=\"6pt\" space-after=\"6pt\"/>";
    public const int MaxColumns = 4;
    public const int MaxNewTableSize = 20;
    public const int MaxTableColumns = 1000;

    private readonly List<UndoEntry> undo = new();
    private readonly List<UndoEntry> redo = new();
    private readonly Dictionary<string, List<AxtElement>> tags = new(StringComparer.Ordinal);
    private byte[] source;

    /// <summary>
    /// Parses <paramref name="source"/> as the first version to edit.
    /// </summary>
    public TemplateEditor(byte[] source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Document = Load(source);
        this.source = source;
    }

    /// <summary>The current tree.</summary>
    public AxtDocument Document { get; private set; }

    /// <summary>The current document bytes.</summary>
    public byte[] Source => source;

    /// <summary>The current document text.</summary>
    public string Text => Document.ToString();

    /// <summary>True while there is anything to take back.</summary>
    public bool CanUndo => undo.Count > 0;

    /// <summary>True while there is anything to take again.</summary>
    public bool CanRedo => redo.Count > 0;

    /// <summary>The label of the step the next undo takes back, or null when there is none.</summary>
    public string? UndoLabel => undo.Count == 0 ? null : undo[^1].Label;

    /// <summary>The label of the step the next redo takes again, or null when there is none.</summary>
    public string? RedoLabel => redo.Count == 0 ? null : redo[^1].Label;

    /// <summary>
    /// The one-based line and column of an element: the position of its tag name.
    /// </summary>
    public static SourcePosition PositionOf(AxtElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return new SourcePosition(element.NameSpan.StartLine, element.NameSpan.StartColumn);
    }

    /// <summary>The element whose tag a one-based source position is on, or null when none is.</summary>
    public AxtElement? ElementAt(SourcePosition position)
        => position.Line >= 1 && position.Column >= 1 ? Document.ElementAt(position.Line, position.Column) : null;

    /// <summary>
    /// Where a new element with no anchor belongs: the root's first flow, else its first page,
    /// else the root itself.
    /// </summary>
    public AxtElement? DefaultContainer()
    {
        AxtElement? root = Document.Root;
        if (root is null) return null;
        AxtElement? flow = root.Elements("flow").FirstOrDefault();
        if (flow is not null) return flow;
        AxtElement? page = root.Elements("page").FirstOrDefault();
        return page ?? root;
    }

    /// <summary>True when every node an element holds directly is text.</summary>
    public static bool HoldsOnlyText(AxtElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.Nodes.All(n => n is AxtText);
    }

    /// <summary>
    /// Sets an attribute on one element, or removes it when <paramref name="value"/> is
    /// null or empty: empty text is how a field is cleared. Null when the value is already the
    /// value, so a field losing focus without an edit leaves no step in the undo to take back.
    /// </summary>
    /// <param name="name">The attribute, qualified as it is written in the document.</param>
    /// <returns>The edit, or null when nothing changed.</returns>
    public EditResult? SetAttribute(SourcePosition position, string name, string? value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        AxtElement? element = ElementAt(position);
        if (element is null) return null;
        string? current = element.GetAttribute(name);
        if (string.IsNullOrEmpty(value))
        {
            // Clearing an attribute that is not there is no change and leaves no undo step.
            if (current is null) return null;
            return Apply("Remove " + name, position, () =>
            {
                element.RemoveAttribute(name);
                return element;
            }, null);
        }
        if (current == value) return null;
        return Apply("Set " + name, position, () =>
        {
            element.SetAttribute(name, value);
            return element;
        }, null);
    }

    /// <summary>
    /// Renames an attribute of one element, keeping its value: the quick fix for a misspelt
    /// attribute name. Null when the element or the attribute is not there.
    /// </summary>
    public EditResult? RenameAttribute(SourcePosition position, string name, string newName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(newName);
        AxtElement? element = ElementAt(position);
        if (element?.GetAttribute(name) is not { } value || name == newName) return null;
        return Apply("Rename " + name + " to " + newName, position, () =>
        {
            element.RemoveAttribute(name);
            element.SetAttribute(newName, value);
            return element;
        }, null);
    }

    /// <summary>
    /// Sets or removes several attributes of one element as one edit under the caller's label:
    /// an empty value removes its attribute. Null when every value is already the value.
    /// </summary>
    public EditResult? SetAttributes(
        SourcePosition position,
        string label,
        params IReadOnlyList<KeyValuePair<string, string?>> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        AxtElement? element = ElementAt(position);
        // A missing attribute and an empty value count as the same, matching the loop below, where
        // an empty value removes the attribute.
        if (element is null || values.All(v => (element.GetAttribute(v.Key) ?? string.Empty)
            == (v.Value ?? string.Empty)))
        {
            return null;
        }
        return Apply(label, position, () =>
        {
            // Pairs are applied in list order, so a later pair for the same name wins.
            foreach ((string name, string? value) in values)
            {
                if (string.IsNullOrEmpty(value)) element.RemoveAttribute(name);
                else element.SetAttribute(name, value);
            }
            return element;
        }, null);
    }

    /// <summary>
    /// Replaces the text an element holds directly. The element must hold text only: anything
    /// else would be rewritten away. Null when the text is already the text.
    /// </summary>
    public EditResult? SetText(SourcePosition position, string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        AxtElement? element = ElementAt(position);
        // Unchanged text returns null before the markup check, so re-committing the same text on
        // an element with inline markup does not throw.
        if (element is null || element.InnerText == text) return null;
        if (!HoldsOnlyText(element))
            throw new InvalidOperationException(
                $"The text of <{element.Name}> has inline markup. Edit it in the source.");
        return Apply("Edit text", position, () =>
        {
            element.SetText(text);
            return element;
        }, null);
    }

    /// <summary>
    /// Adds the elements of one palette entry as one edit, each fragment its own element, placed
    /// before, inside or after the element at <paramref name="target"/>, or inside the default
    /// container when there is none. Throws when the container cannot take them.
    /// </summary>
    public EditResult Insert(
        string label,
        IReadOnlyList<string> markup,
        SourcePosition? target,
        DropPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(markup);
        if (markup.Count == 0) throw new ArgumentException("Nothing to insert.", nameof(markup));
        AxtElement? anchor = target is { } position ? ElementAt(position) : null;
        if (anchor is null)
        {
            anchor = DefaultContainer()
                ?? throw new InvalidOperationException("The template has no root element to insert into.");
            // With no anchor at a position, the default container can only be filled, never placed
            // around.
            placement = DropPlacement.Inside;
        }
        // An anchor with no element parent is the root and can have no siblings, so a drop before
        // or after it goes inside it.
        if (placement is not DropPlacement.Inside && anchor.Parent is not AxtElement)
            placement = DropPlacement.Inside;
        // Children are indented one level below the anchor, siblings at the anchor's own indent.
        string indent = placement is DropPlacement.Inside ? ChildIndent(anchor) : IndentOf(anchor);
        string newline = NewlineOf();
        // Every fragment is parsed before the tree is touched, so a FormatException leaves the
        // document as it was.
        List<AxtElement> elements = markup.Select(m => AxtElement.Parse(Reindent(m, indent, newline), Limits)).ToList();
        AxtElement container = placement is DropPlacement.Inside ? anchor : (AxtElement)anchor.Parent!;
        FormFields.GiveUniqueNames(Document.Root, elements);
        string? problem = RefusalOf(container, elements.Select(e => e.Name));
        if (problem is not null) throw new InvalidOperationException(problem);
        return Apply(label, target, () =>
        {
            // Before and Inside keep the fragments in palette order because each is placed against
            // the fixed anchor. After must chain on the last one added, or each AddAfterSelf on
            // the anchor would reverse them: A, B, C would land as anchor, C, B, A.
            AxtElement previous = anchor;
            for (int i = 0; i < elements.Count; i++)
            {
                switch (placement)
                {
                    case DropPlacement.Before:
                        anchor.AddBeforeSelf(elements[i]);
                        break;
                    case DropPlacement.Inside:
                        anchor.AppendChild(elements[i]);
                        break;
                    default:
                        previous.AddAfterSelf(elements[i]);
                        previous = elements[i];
                        break;
                }
            }
            return elements[0];
        }, () => EngineRefusal(elements));
    }

    /// <summary>
    /// Why the markup of a drag cannot take the place a drop offers, or null when it can: the
    /// rule on which names a container takes is asked of the container the drop lands in.
    /// </summary>
    public string? PlacementProblem(
        SourcePosition? target,
        DropPlacement placement,
        IEnumerable<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        AxtElement? anchor = target is { } position ? ElementAt(position) : null;
        if (anchor is null)
        {
            anchor = DefaultContainer();
            placement = DropPlacement.Inside;
        }
        if (anchor is null) return "The template has no root element.";
        // This mirrors Insert: an anchor with no element parent stands as its own container, so
        // the answer matches what Insert would do with the same drop.
        AxtElement container = placement is DropPlacement.Inside
            ? anchor
            : anchor.Parent as AxtElement ?? anchor;
        return RefusalOf(container, names);
    }

    /// <summary>
    /// The element names the fragments parse to, one per fragment; a fragment that does not
    /// parse is skipped.
    /// </summary>
    public static IReadOnlyList<string> RootNames(IEnumerable<string> markup)
    {
        ArgumentNullException.ThrowIfNull(markup);
        List<string> names = new();
        foreach (string fragment in markup)
        {
            // A fragment that does not parse is skipped, so the list can be shorter than the
            // markup it came from.
            try { names.Add(AxtElement.Parse(fragment, Limits).Name); }
            catch (FormatException) { }
        }
        return names;
    }

    /// <summary>
    /// Why a container would refuse elements of these names, or null when it takes them all:
    /// an unprefixed inline-only name needs a container that takes inline text, and every name
    /// must be one the container can hold.
    /// </summary>
    private static string? RefusalOf(AxtElement container, IEnumerable<string> names)
    {
        // Each name is checked once, and the first refusal found is the one reported.
        foreach (string name in names.Distinct(StringComparer.Ordinal))
        {
            int colon = name.IndexOf(':', StringComparison.Ordinal);
            string local = colon < 0 ? name : name[(colon + 1)..];
            // Only unprefixed names are held to the inline-only rule. A prefixed container never
            // takes an unprefixed inline-only element.
            if (colon < 0 && ElementCatalog.IsInlineOnly(local)
                && (!string.IsNullOrEmpty(container.Prefix) || !ElementCatalog.TakesInlineText(container.LocalName)))
            {
                return $"<{name}> goes into the text of a paragraph, a heading, a list item or a cell. Select one first.";
            }
            // The prefixed flag tells the catalog the name had a namespace prefix; only its local
            // part is checked.
            if (!ElementCatalog.CanContain(container.LocalName, local, colon >= 0))
            {
                IReadOnlyList<string> allowed = ElementCatalog.AllowedChildren(container.LocalName);
                return allowed.Count == 0
                    ? $"<{name}> cannot go into <{container.Name}>: it holds no elements."
                    : $"<{name}> cannot go into <{container.Name}>. It takes {JoinNames(allowed)}.";
            }
        }
        return null;
    }

    /// <summary>
    /// This expects at least one name; an empty list would fail on named[^1]. For example, three
    /// names give "&lt;a&gt;, &lt;b&gt; and &lt;c&gt;". Eight names give the first six joined by
    /// commas, then " and more".
    /// </summary>
    private static string JoinNames(IReadOnlyList<string> names)
    {
        List<string> named = names.Take(6).Select(n => $"<{n}>").ToList();
        string head = named.Count == 1
            ? named[0]
            : string.Join(", ", named.Take(named.Count - 1)) + (names.Count > 6 ? ", " : " and ") + named[^1];
        return names.Count > 6 ? head + " and more" : head;
    }

    /// <summary>
    /// True when an element in a flow opens a page of its own: it comes first, or right after a
    /// page break or a blank page.
    /// </summary>
    public static bool StartsEmptyPage(AxtElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Only an element directly inside a flow can open a page this way.
        if (element.Parent is not AxtElement { LocalName: "flow" }) return false;
        AxtElement? previous = Sibling(element, false);
        return previous is null || previous.LocalName is "page-break" or "blank-page";
    }

    /// <summary>
    /// True for a plain page break, with no master and going to the next page, that follows
    /// nothing on its page.
    /// </summary>
    public static bool IsBreakWithoutPage(AxtElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        bool plain = element is { LocalName: "page-break", Prefix: null or "" }
            && string.IsNullOrEmpty(element.GetAttribute("master"))
            && (element.GetAttribute("to") ?? "next").Trim() is "" or "next";
        return plain && StartsEmptyPage(element);
    }

    /// <summary>
    /// Writes the text being edited into its element and puts a blank page before it, as one
    /// edit. Null when the element cannot be written or has no element to be placed in.
    /// </summary>
    public WritingResult? InsertBlankPageBefore(SourcePosition position, RichText content, int caret)
    {
        ArgumentNullException.ThrowIfNull(content);
        AxtElement? element = ElementAt(position);
        // The blank page goes before the element as a sibling, so the element needs an element
        // parent.
        if (element is null || element.Parent is not AxtElement || !IsWritable(element)) return null;
        AxtElement blank = AxtElement.Parse("<blank-page/>", Limits);
        EditResult result = Apply("Insert a blank page", position, () =>
        {
            // The text is written before the blank page is added, and both happen inside one
            // Apply, so one undo takes back both.
            WriteInline(element, content);
            element.AddBeforeSelf(blank);
            return element;
        }, null);
        return new WritingResult(result.Label, result.Selection, caret);
    }

    /// <summary>
    /// The columns of the table at a position: each width, and the text of its header cell and
    /// first-row cell when those hold text only. Empty when there is no table there.
    /// </summary>
    public IReadOnlyList<TableColumn> ColumnsOf(SourcePosition position)
    {
        AxtElement? table = TableOf(position);
        if (table is null) return Array.Empty<TableColumn>();
        // There may be fewer widths than columns; a column with no listed width reports an empty
        // width.
        IReadOnlyList<string> widths = Tracks(table.GetAttribute("columns"));
        int count = ColumnCount(table);
        TableGrid grid = GridOf(table);
        (AxtElement? head, AxtElement? row) = ColumnRows(table);
        List<TableColumn> columns = new(count);
        for (int i = 0; i < count; i++)
        {
            string width = i < widths.Count ? widths[i] : string.Empty;
            AxtElement? headCell = ColumnCell(grid, head, i);
            string? headText = headCell is not null && HoldsOnlyText(headCell) ? headCell.InnerText : null;
            AxtElement? valueCell = ColumnCell(grid, row, i);
            columns.Add(new TableColumn(width, headText,
                valueCell is not null && HoldsOnlyText(valueCell) ? valueCell.InnerText : null));
        }
        return columns;
    }

    /// <summary>
    /// Sets the text of a column's header cell or of its first-row cell. Null when the text is
    /// already the text.
    /// </summary>
    public EditResult? SetColumnText(SourcePosition position, int column, bool header, string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        AxtElement table = TableOf(position) ?? throw new InvalidOperationException("Select a table or a cell of it.");
        (AxtElement? head, AxtElement? row) = ColumnRows(table);
        AxtElement? cell = ColumnCell(GridOf(table), header ? head : row, column);
        if (cell is null || !HoldsOnlyText(cell))
        {
            throw new InvalidOperationException(header
                ? "The column has no header cell with only text. Add a header row first, or edit the cell on the page."
                : "The column has no cell with only text in its first row. Edit the cell on the page.");
        }
        string label = (header ? "Set the header of column " : "Set the value of column ")
            + (column + 1).ToString(CultureInfo.InvariantCulture);
        EditResult? result = SetText(PositionOf(cell), text);
        if (result is null) return null;
        // Only the returned result carries the column label and the table selection; the cell edit
        // itself comes from SetText.
        return result with { Label = label, Selection = PositionOf(table) };
    }

    /// <summary>
    /// Sets the width of one column; an empty width is an equal share.
    /// </summary>
    public EditResult? SetColumnWidth(SourcePosition position, int column, string width)
    {
        ArgumentNullException.ThrowIfNull(width);
        AxtElement table = TableOf(position) ?? throw new InvalidOperationException("Select a table or a cell of it.");
        int count = ColumnCount(table);
        ArgumentOutOfRangeException.ThrowIfNegative(column);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(column, count);
        width = width.Trim();
        // A width must be one token. Inner whitespace is refused rather than written into the
        // attribute.
        if (width.Any(char.IsWhiteSpace))
            throw new ArgumentException("Type one width, such as 30mm, 2fr or auto.", nameof(width));
        List<string> widths = Tracks(table.GetAttribute("columns")).ToList();
        while (widths.Count < count) widths.Add("1fr");
        widths[column] = width.Length == 0 ? "1fr" : width;
        EditResult? result = SetColumnWidths(PositionOf(table), widths,
            "Set the width of column " + (column + 1).ToString(CultureInfo.InvariantCulture));
        if (result is null) return null;
        return result with { Selection = PositionOf(table) };
    }

    /// <summary>
    /// Adds a column after the last one and fills its header and first-row cells, as one step.
    /// </summary>
    public EditResult? AddColumn(SourcePosition position, string header, string value)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(value);
        AxtElement table = TableOf(position) ?? throw new InvalidOperationException("Select a table or a cell of it.");
        int last = ColumnCount(table) - 1;
        TableGrid grid = GridOf(table);
        (AxtElement? head, AxtElement? row) = ColumnRows(table);
        // The new column goes next to the last column's first-row cell, else its header cell, else
        // the first cell of any row that covers it, such as one spanning into it.
        AxtElement neighbour = ColumnCell(grid, row, last)
            ?? ColumnCell(grid, head, last)
            ?? grid.Rows.Select((_, r) => grid.Owner(r, last)).FirstOrDefault(c => c is not null)
            ?? throw new InvalidOperationException("The table has no cell to add a column next to.");
        if (InsertColumn(PositionOf(neighbour), true) is null) return null;
        int steps = 1;
        int added = last + 1;
        // Inserting a column changes the cells, so the grid is rebuilt before looking up the new
        // column's cells.
        grid = GridOf(table);
        foreach ((AxtElement? target, string text) in new[] { (head, header), (row, value) })
        {
            if (text.Length == 0) continue;
            AxtElement? cell = ColumnCell(grid, target, added);
            // SetText returns null when the text is unchanged, and then no entry was pushed, so
            // the step is not counted.
            if (cell is not null && HoldsOnlyText(cell) && SetText(PositionOf(cell), text) is not null)
                steps++;
        }
        // InsertColumn and each counted SetText leave one undo entry apiece, so steps - 1 joins
        // merge them into one. For example, a column with a header and a value is 3 entries and 2
        // joins.
        for (; steps > 1; steps--)
            JoinLastSteps("Add a column");
        RelabelLastStep("Add a column", PositionOf(table));
        return new EditResult("Add a column", PositionOf(table));
    }

    /// <summary>
    /// Removes one column, cells and width; a table keeps at least one column.
    /// </summary>
    public EditResult? RemoveColumn(SourcePosition position, int column)
    {
        AxtElement table = TableOf(position) ?? throw new InvalidOperationException("Select a table or a cell of it.");
        int count = ColumnCount(table);
        // The one-column rule is checked before the index, so a one-column table gets this message
        // whatever index is passed.
        if (count <= 1)
            throw new InvalidOperationException("A table keeps at least one column. Delete the table instead.");
        ArgumentOutOfRangeException.ThrowIfNegative(column);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(column, count);
        TableGrid grid = GridOf(table);
        AxtElement? cell = grid.Rows.Select((_, r) => grid.Owner(r, column)).FirstOrDefault(c => c is not null);
        string label = "Remove column " + (column + 1).ToString(CultureInfo.InvariantCulture);
        // When no row has a cell in the column, only the width list changes. The index is clamped
        // to the list's last entry when fewer widths are listed than columns.
        if (cell is null)
        {
            List<string> widths = Tracks(table.GetAttribute("columns")).ToList();
            widths.RemoveAt(Math.Min(column, widths.Count - 1));
            return SetColumnWidths(PositionOf(table), widths, label);
        }
        if (DeleteColumn(PositionOf(cell)) is null) return null;
        RelabelLastStep(label, PositionOf(table));
        return new EditResult(label, PositionOf(table));
    }

    /// <summary>
    /// The header row and the first body row of a table, a repeated row taking precedence.
    /// </summary>
    private static (AxtElement? Head, AxtElement? Row) ColumnRows(AxtElement table)
    {
        AxtElement? head = Rows(table).FirstOrDefault(r => r.LocalName == "head");
        // A row repeated inside <for> is preferred over a row written directly in the table.
        AxtElement? row = table.Elements("for").SelectMany(f => f.Elements("row")).FirstOrDefault()
            ?? Rows(table).FirstOrDefault(r => r.LocalName == "row");
        return (head, row);
    }

    /// <summary>
    /// The cell of a row that starts in a column, or null when the row has none starting there.
    /// </summary>
    private static AxtElement? ColumnCell(TableGrid grid, AxtElement? row, int column)
    {
        if (row is null) return null;
        int index = grid.Rows.FindIndex(r => ReferenceEquals(r, row));
        if (index < 0) return null;
        AxtElement? cell = grid.Owner(index, column);
        // Only a cell that is a direct child of this row and is recorded as starting in this
        // column is returned. A cell spanning into the column from an earlier column or from a row
        // above gives null.
        return cell is not null && ReferenceEquals(cell.Parent, row) && grid.Cells[cell].Item2 == column
            ? cell
            : null;
    }

    private void RelabelLastStep(string label, SourcePosition selection)
    {
        // This does nothing when there is no step to relabel.
        if (undo.Count > 0)
            undo[^1] = undo[^1] with { Label = label, SelectionAfter = selection };
    }
}
