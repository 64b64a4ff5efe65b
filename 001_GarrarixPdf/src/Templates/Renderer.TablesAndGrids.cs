using Garrarix.Pdf.Content;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;
using Garrarix.Pdf.Text;



namespace Garrarix.Pdf.Templates;

/// <summary>
/// Walks a checked <see cref="CompiledTemplate"/> and calls the flow-layout API.
/// </summary>
internal sealed partial class Renderer
{
    /// <summary>
    /// The running amounts a document carries (<c>amount</c> children with a <c>value</c>, in
    /// document order), mapped by name. Non-numeric values map to <c>null</c>.
    /// </summary>
    /// <param name="valued">The valued amounts (name + its <c>value</c> expression).</param>
    /// <param name="scope">The render scope the expressions evaluate against.</param>
    private static Dictionary<string, decimal?> RunningAmounts(
        List<(string Name, Expr Value)> valued, Scope scope)
    {
        // Names are matched case-sensitively.
        Dictionary<string, decimal?> result = new(valued.Count, StringComparer.Ordinal);
        foreach ((string name, Expr value) in valued)
        {
            object? raw = value.Eval(scope);
            // A value that is already a decimal is taken as is, so it keeps its exact digits. Only
            // when that fails is a double tried. Non-numeric values map to null. If two amounts
            // share a name, the later one wins.
            result[name] = TemplateValues.TryDecimal(raw, out decimal d)
                ? d
                : TemplateValues.TryNumber(raw, out double n) && double.IsFinite(n) && Math.Abs(n) < 7.9E28
                    ? (decimal)n
                    : null;
        }
        return result;
    }

    /// <summary>Applies the row <c>height:</c> as a row MINIMUM (row heights are content-driven - the
    /// cells expand the row when their content is taller).</summary>
    /// <param name="r">The open row.</param>
    /// <param name="row">The table row element.</param>
    /// <param name="s">The render scope.</param>
    private void RowMinHeight(IRow r, CElement row, Scope s, CssFrame? frame)
    {
        if (MinHeightOf(row, s, frame) is Length minH)
        {
            r.MinHeight(minH);
        }
    }

    /// <summary>The element's resolved <c>min-height:</c> - value, else class/style block.</summary>
    private Length? MinHeightOf(CElement e, Scope s, CssFrame? frame) => RelativeLength(e, "min-height", s)
        ?? (frame != null && ReferenceEquals(frame.Element, e) && frame.MinHeight is double mh
            ? Garrarix.Pdf.Layout.Length.FromPoints(mh) : (Length?)null);

    /// <summary>Renders a table row's cells, handling repeats expansion for each item, records the row
    /// in the source map and returns the row builder.</summary>
    /// <param name="r">The row builder.</param>
    /// <param name="row">The table row element.</param>
    /// <param name="scope">The render scope.</param>
    private IRow RowCells(IRow r, CElement row, Scope scope, PdfColor? rowFill, string? tableClasses)
    {
        Cells(r, row.Children, scope, rowFill, tableClasses);
        if (_state.SourceMap is { } map && r is RowBuilder rb)
        {
            // The row is referenced after Cells has run, so the recorded range covers the row's
            // cells.
            rb.RefRow(out ElementRef rowRef);
            MapBox(map, row, rowRef);
        }

        return r;
    }

    /// <summary>Records <paramref name="e"/> and its compile-time producers against the drawn
    /// <paramref name="box"/> at the current source-map depth.</summary>
    private void MapBox(TemplateSourceMap map, CElement e, ElementRef box)
    {
        map.Add(e.Pos, e.Definition.Name, box, _mapDepth);
        // Each compile-time producer is mapped to the same box at the same depth as the element
        // itself.
        foreach ((SourcePos pos, string field) in _template.Producers(e))
        {
            map.Add(pos, field, box, _mapDepth);
        }
    }

    /// <summary>Runs the layer/def/slot walk with the source-map depth set for the walk's own vocabulary
    /// (<see cref="MapDepth.Document"/> for the authored pages/header/footer layers, <see cref="MapDepth.Orphan"/>
    /// for the orphan fallback). Restores the previous depth, so nested/repeated renders compose.</summary>
    private void OnMapLayer(MapDepth depth, Action render)
    {
        MapDepth saved = _mapDepth;
        _mapDepth = depth;
        try
        {
            // The depth is restored in finally, so an exception thrown from render cannot leave a
            // later walk recording at the wrong depth.
            render();
        }
        finally
        {
            _mapDepth = saved;
        }
    }

    /// <summary>Records a placed block's stream range at the current depth.</summary>
    private void MapPlaced(ILayer layer, CElement e)
    {
        // Only a concrete LayerBuilder can report its placed range, and RefPlaced may still report
        // none. In either case nothing is recorded.
        if (_state.SourceMap is { } map && layer is LayerBuilder lb && lb.RefPlaced(out ElementRef box))
        {
            MapBox(map, e, box);
        }
    }

    /// <summary>Records a table cell's stream range at the current depth.</summary>
    private void MapCell(IRow r, CElement cell)
    {
        if (_state.SourceMap is { } map && r is RowBuilder rb)
        {
            rb.RefCell(out ElementRef cellRef);
            MapBox(map, cell, cellRef);
        }
    }

    /// <summary>Records a grid cell's stream range at the current depth (cf. the row overload).</summary>
    private void MapCell(IGrid g, CElement cell)
    {
        if (_state.SourceMap is { } map && g is GridBuilder gb)
        {
            gb.RefCell(out ElementRef cellRef);
            MapBox(map, cell, cellRef);
        }
    }

    /// <summary>
    /// Emits every cell of an open row as a builder cell (covers the direct case and the
    /// <c>repeat</c> case, where the items are produced at render time), and returns the row builder.
    /// <paramref name="rowFill"/> is the row's own tint - a cell <c>fill</c> overrides it.
    /// </summary>
    /// <param name="r">The row builder.</param>
    /// <param name="nodes">The cell nodes.</param>
    /// <param name="scope">The render scope.</param>
    private IRow Cells(IRow r, IEnumerable<CNode> nodes, Scope scope, PdfColor? rowFill,
        string? tableClasses)
    {
        List<(CNode Node, Scope Scope)> siblings = [.. Expand(nodes, scope)];
        (int[] indexes, int count) = Siblings(siblings);
        for (int z = 0; z < siblings.Count; z++)
        {
            (CNode node, Scope s) = siblings[z];
            if (node is not CElement cell)
            {
                continue;
            }
            int index = indexes[z];

            Guard(cell, () => InCss(cell, s, index, count, () =>
            {
                int span = Int(cell, "span", s) ?? 1;
                int rowSpan = Int(cell, "row-span", s) ?? 1;
                if (_css?.Top?.Hidden == true)
                {
                    // A hidden cell still takes up its span and row span as an empty slot, so the
                    // cells after it keep their columns.
                    r.Empty(span, rowSpan);
                    return;
                }
                CellOf(r, cell, s, span, rowSpan, rowFill, tableClasses);
                MapCell(r, cell);
            }));
        }

        return r;
    }

    /// <summary>Emits one built cell of an open row.</summary>
    private void CellOf(IRow r, CElement cell, Scope s, int span, int rowSpan,
        PdfColor? rowFill, string? tableClasses)
    {
        Align? align = Value(cell, "align", s) as Align?;
        VerticalAlign? vertical = (Value(cell, "vertical", s) as VerticalAlign?)
            ?? _css?.Top?.AlignSelf;
        // The cell's own fill wins. The row tint is used only when the css frame declares no fill;
        // when the frame does declare one, no row tint is passed.
        PdfColor? fill = Color(cell, "fill", s) ?? (_css?.Top?.Fill is null ? rowFill : null);
        // The cell's classes extend the table's.
        string? classes = Join(tableClasses, Classes(cell, s));
        Borders? border = Value(cell, "border", s) as Borders?;

        // A block cell (div/list/...) holds a column of flow, not a single paragraph.
        if (cell.BlockContent)
        {
            r.Cell(c => Blocks(c, cell.Children, s, null),
                span, rowSpan, align, vertical, fill, classes, border);
            MapCell(r, cell);
            return;
        }

        List<Piece> content = Pieces(cell, s);

        // An empty, unstyled cell is a blank filler.
        if (content.Count == 0 && fill == null && classes == null && border == null
            && cell.I18nKey == null && cell["size"] == null)
        {
            r.Empty(span, rowSpan);
            MapCell(r, cell);
            return;
        }

        // bold comes from "bold", else from "weight" when that evaluates to a bool. Any other
        // weight value leaves it unset.
        r.Text(Build(content), span, rowSpan, align, vertical, Bool(cell, "bold", s)
            ?? (Value(cell, "weight", s) is bool wb ? wb : (bool?)null), Length(cell, "size", s), Color(cell, "color", s), fill,
            classes, Int(cell, "max-lines", s), border);
        MapCell(r, cell);
    }

    /// <summary>The cell box width the css frame's <c>width:</c> resolves to, or <c>null</c>.</summary>
    private Length? CellWidthOf(CElement cell)
    {
        CssFrame? frame = _css?.Top;
        // A width applies only while the top css frame belongs to this very cell; a frame from an
        // enclosing element is ignored.
        if (frame == null || !ReferenceEquals(frame.Element, cell))
        {
            return null;
        }
        if (frame.Width is double w)
        {
            return Garrarix.Pdf.Layout.Length.FromPoints(w);
        }
        // A point width wins over a percent. For example, WidthPercent 25 with no Width gives a
        // 25% length.
        return frame.WidthPercent is double p ? new Length(p, LengthUnit.Percent) : null;
    }

    /// <summary>The box content: inside a css grid frame the children fill a grid; otherwise the
    /// children flow, in columns when the frame asks for them.</summary>
    private void BoxContent(IContent c, CElement e, Scope s, CssFrame? frame)
    {
        if (frame?.Display == "grid")
        {
            // The box is a css grid: each child is a cell placed into the flow. The align-content
            // distribution uses the box's declared height.
            List<(CNode Node, Scope Scope)> children = [.. Expand(e.Children, s)];
            // Distributing rows only makes sense against a fixed box. It is done only when
            // align-content is something other than Start and the box has a positive declared
            // height.
            bool fills = frame.AlignContent is GridDistribution ac && ac != GridDistribution.Start
                && BoxHeight(e, s) is double h && h > 0;
            // With no declared columns the grid is a single 1fr column. Missing gaps become 0.
            c.ColumnsGrid(frame.GridColumns ?? "1fr",
                g =>
                {
                    Columns(g, children, frame, null);
                    GridContent(g, frame, null);
                    if (fills && g is GridBuilder gb)
                    {
                        gb.AlignContentInBox(frame.AlignContent!.Value);
                    }
                },
                (Length)frame.ColumnGap.GetValueOrDefault(), (Length)frame.RowGap.GetValueOrDefault());
            return;
        }
        InCssColumns(c, frame, inner => Blocks(inner, e.Children, s, null));
    }

    /// <summary>Applies a css grid's distribution declarations to its builder: the
    /// <c>justify-content</c> distribution, and the <c>align-content</c> one when a height is given.</summary>
    private static void GridContent(IGrid g, CssFrame? frame, double? height)
    {
        // Start is left out because it is not sent to the builder at all.
        if (frame?.JustifyContent is GridDistribution jc && jc != GridDistribution.Start)
        {
            g.JustifyContent(jc);
        }
        // align-content needs a positive height to distribute into. A missing or non-positive
        // height skips it, even when a distribution is declared.
        if (height is double h && h > 0)
        {
            g.AlignContent(frame?.AlignContent ?? GridDistribution.Start, h);
        }
    }

    /// <summary>A css grid box's declared height: the larger of <c>height</c> and <c>min-height</c>.</summary>
    private static double? GridHeight(CssFrame? frame) =>
        frame == null ? null :
        frame.Height == null ? frame.MinHeight :
        frame.MinHeight == null ? frame.Height : Math.Max(frame.Height.Value, frame.MinHeight.Value);

    /// <summary>Renders css-grid box cells as plain blocks (no table framing) into the flow.</summary>
    private void GridCellsAsBlocks(IContent c, IEnumerable<CNode> nodes, Scope scope)
    {
        List<(CNode Node, Scope Scope)> siblings = [.. Expand(nodes, scope)];
        (int[] indexes, int count) = Siblings(siblings);
        for (int z = 0; z < siblings.Count; z++)
        {
            (CNode node, Scope s) = siblings[z];
            if (node is not CElement cell)
            {
                continue;
            }
            int index = indexes[z];

            Guard(cell, () => InCss(cell, s, index, count, () =>
            {
                // Here a hidden cell leaves nothing behind, not even a blank slot, because there
                // is no table column to keep aligned.
                if (_css?.Top?.Hidden == true)
                {
                    return;
                }
                if (cell.BlockContent)
                {
                    Blocks(c, cell.Children, s, null);
                    return;
                }
                List<Piece> content = Pieces(cell, s);
                // A text cell with no pieces emits nothing.
                if (content.Count > 0)
                {
                    c.Text(Build(content), null, null, null, null, null, null, null, null,
                        Classes(cell, s));
                }
            }));
        }
    }

    /// <summary>Emits one grid <c>cell</c> per expanded child (covers direct + repeat-in-grid).</summary>
    /// <param name="g">The open grid builder.</param>
    /// <param name="nodes">The cell nodes.</param>
    /// <param name="scope">The render scope.</param>
    private void GridCells(IGrid g, IEnumerable<CNode> nodes, Scope scope, CssFrame? grid, string? gridClasses)
    {
        List<(CNode Node, Scope Scope)> siblings = [.. Expand(nodes, scope)];
        (int[] indexes, int count) = Siblings(siblings);
        for (int z = 0; z < siblings.Count; z++)
        {
            (CNode node, Scope s) = siblings[z];
            if (node is not CElement cell)
            {
                continue;
            }
            int index = indexes[z];

            Guard(cell, () => InCss(cell, s, index, count, () =>
            {
                int span = Int(cell, "span", s) ?? 1;
                int rowSpan = Int(cell, "row-span", s) ?? 1;
                if (_css?.Top?.Hidden == true)
                {
                    // A hidden grid cell reserves its span as a blank so that later cells keep
                    // their positions.
                    g.Empty(span);
                    return;
                }

                // The cell aligns along the grid flow with an optional fill, like row cells.
                VerticalAlign? vertical = (Value(cell, "vertical", s) as VerticalAlign?)
                    ?? _css?.Top?.AlignSelf ?? grid?.AlignItems;
                PdfColor? fill = Color(cell, "fill", s);
                // The cell's classes extend the grid's justify class and classes.
                string? classes = Join(Join(JustifyClass(_css?.Top, grid), gridClasses), Classes(cell, s));

                // A block cell (div/list/...) lays its block children out through a nested builder;
                // an empty cell is a blank filler, still drawn for its fill; a text cell builds its runs.
                if (cell.BlockContent)
                {
                    g.Cell(c => Blocks(c, cell.Children, s, null), span, rowSpan, vertical, fill, classes);
                }
                else
                {
                    List<Piece> content = Pieces(cell, s);
                    if (content.Count == 0)
                    {
                        // An empty cell is still drawn for its fill; the cell adds no content.
                        g.Cell(_ => { }, span, rowSpan, vertical, fill, classes);
                    }
                    else
                    {
                        RichText text = Build(content);
                        g.Cell(c => c.Text(text), span, rowSpan, vertical, fill, classes);
                    }
                }
                // The minimum height and width are applied after g.Cell so that they target the
                // cell just added. Moving them above it would attach them to the previous cell.
                if (MinHeightOf(cell, s, _css?.Top) is Length minH)
                {
                    g.CellMinHeight(minH);
                }
                if (CellWidthOf(cell) is Length cw)
                {
                    g.CellWidth(cw);
                }

                // After the cell's built, including the empty-cell branch.
                MapCell(g, cell);
            }));
        }
    }


    /// <summary>Lays a list out as markerless blocks: each item is its marker inside an indented LABEL
    /// area, the item's content flowing from the label area's right edge - so a wrapped item line never
    /// runs under its own marker. The label is the bullet glyph or the numbered marker.</summary>
    /// <param name="c">The content builder to lay items into.</param>
    /// <param name="list">The list element.</param>
    /// <param name="scope">The render scope.</param>
    private void ListItems(IContent c, CElement list, Scope scope)
    {
        string bullet = Value(list, "marker", scope) as string ?? "disc";
        // Example: start 3 with upper-roman gives "III.", then "IV.".
        int number = Int(list, "start", scope) ?? 1;    // the next ordered marker
        double indent = Length(list, "indent", scope) ?? 18;

        // The "marker" value picks the number style and the numbering name.
        (NumberStyle? style, string numbering) = bullet switch
        {
            "decimal" => (NumberStyle.Arabic, "Decimal"),
            "lower-alpha" => (NumberStyle.LowerLetter, "LowerAlpha"),
            "upper-alpha" => (NumberStyle.UpperLetter, "UpperAlpha"),
            "lower-roman" => (NumberStyle.LowerRoman, "LowerRoman"),
            "upper-roman" => (NumberStyle.UpperRoman, "UpperRoman"),
            "dash" => ((NumberStyle?)null, "Unordered"),
            _ => ((NumberStyle?)null, "Disc"),
        };
        // This glyph is used only when no number style is chosen.
        string? unorderedGlyph = bullet == "dash" ? "–" : "•";

        List<(CNode Node, Scope Scope)> items = [.. Expand(list.Children, scope)];
        (int[] siblings, int count) = Siblings(items);
        bool first = true;
        for (int i = 0; i < items.Count; i++)
        {
            (CNode node, Scope s) = items[i];
            if (node is not CElement item || item.Kind != ElementKind.ListItem)
            {
                // Skipped children consume no number and do not clear the first flag.
                continue;                     // anything else skips - a list holds <item>s
            }
            // Ordered items consume the next number; unordered items take the glyph.
            string label = style is NumberStyle st ? st.Format(number++) + "." : unorderedGlyph;

            Guard(item, () => InCss(item, s, siblings[i], count, () =>
            {
                // Size/line-height/colour inherit: item's own declaration wins, else the LIST's, else the
                // default (null/unset) - so one declaration on the list restyles every item.
                double? size = Length(item, "size", s) ?? Length(list, "size", scope);
                double? lineHeight = Number(item, "line-height", s) ?? Number(list, "line-height", scope);
                PdfColor? color = Color(item, "color", s) ?? Color(list, "color", scope);
                // With no marker colour declared on the item or the list, the marker takes the
                // text colour.
                PdfColor? markerColor = Color(item, "marker-color", s) ?? Color(list, "marker-color", scope) ?? color;
                // The item's classes extend the list's.
                string? classes = Join(Classes(list, scope), Classes(item, s));
                c.ListItem(label, numbering, inner =>
                {
                    // A block <item> (div/table/...) holds a column of flow, not a paragraph's runs.
                    if (item.BlockContent)
                    {
                        Blocks(inner, item.Children, s, null);
                        return;
                    }
                    inner.Text(Build(Pieces(item, s)), size,
                        (Value(item, "align", s) ?? Value(list, "align", scope)) as Align?,
                        Bool(item, "bold", s) ?? Bool(list, "bold", scope),
                        Bool(item, "italic", s) ?? Bool(list, "italic", scope),
                        color: color,
                        lineHeight: lineHeight,
                        cls: classes);
                }, indent, size, lineHeight, markerColor, first, classes: classes);
            }));

            // After the item's content is built.
            if (_state.SourceMap is { } map && c is ContentBuilder)
            {
                // The reference is taken after ListItem returns, so it covers the item that was
                // just built. Only a concrete ContentBuilder is recorded.
                c.Ref(out ElementRef itemRef);
                MapBox(map, item, itemRef);
            }
            // first is true only for the first list item actually emitted.
            first = false;
        }
    }
}
