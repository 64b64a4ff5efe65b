/*
 * Renders one template element by switching on its kind and calling the matching layout or form
 * API on the given content builder, or throwing for kinds that cannot appear at this point. Before
 * the switch it records how many nodes the builder holds, and every step after the switch uses
 * that count to tell whether the element added anything. Those later steps run in a fixed order:
 * margin handling, the CSS anchor name, the explicit id, the source-map box, then transform, link
 * and layer. Only nameable elements, plus lists, tables and images for the source map, go through
 * the id, mapping and transform steps.
 */
using Garrarix.Pdf;
using Garrarix.Pdf.Forms;
using Garrarix.Pdf.Charts;
using Garrarix.Pdf.Barcodes;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;
using Garrarix.Pdf.Security;
using Garrarix.Pdf.Svg;
using static Garrarix.Pdf.Layout.Engine.GridBuilder;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// Walks the <see cref="CElement"/> tree and calls the layout API for it.
/// </summary>
internal sealed partial class Renderer
{
    /// <summary>
    /// One element, block or inline.
    /// </summary>
    private void BlockCore(IContent c, CElement e, Scope s)
    {
        // The count is null when the builder is not a ContentBuilder; that disables margin
        // handling, empty-anchor padding and source mapping below, and lets the transform step run
        // unconditionally. For example, a builder holding 5 nodes gives start 5, and if it still
        // holds 5 after the switch the element emitted nothing.
        int? nodeStart = c is ContentBuilder cbIn ? cbIn.Nodes.Count : null;

        switch (e.Kind)
        {
            case ElementKind.Text:
                // A frame with an initial-letter value renders the text as a drop cap spanning
                // that many lines instead of a paragraph, and the break skips the indent and
                // language steps.
                if (FrameOf(e)?.InitialLetter is { } dropN)
                {
                    c.DropCap(PlainText(e, s), dropN, Value(e, "align", s) as Align?,
                        Classes(e, s));
                    break;
                }
                // Boldness takes the "bold" attribute first and falls back to "weight" only when
                // that resolves to a bool; otherwise it stays null.
                c.Text(Paragraph(e, s), RelativeLength(e, "size", s), Value(e, "align", s) as Align?,
                    Bool(e, "bold", s) ?? Value(e, "weight", s) as bool?, Bool(e, "italic", s),
                    Color(e, "color", s), Number(e, "line-height", s), RelativeLength(e, "space-before", s),
                    RelativeLength(e, "space-after", s), Classes(e, s), Int(e, "max-lines", s));
                // Indentation is applied after c.Text to the paragraph just added, and only on a
                // ContentBuilder; on other builders the text-indent attributes have no effect.
                var indent = RelativeLength(e, "text-indent", s);
                var indentFirst = Bool(e, "text-indent-first", s);
                if (indent != null || indentFirst != null)
                {
                    if (c is ContentBuilder cb)
                    {
                        cb.TextIndentOfLast(indent, indentFirst);
                    }
                }
                BlockLang(c, e, s);
                break;

            case ElementKind.Heading:
                int level = HeadingLevel(e, s);
                // An explicit "numbered" attribute wins; otherwise the heading is numbered unless
                // its frame has a Before whose None is true, so a missing frame means numbered.
                // Headings enter the table of contents unless toc is false.
                c.Heading(level, Paragraph(e, s), Value(e, "align", s) as Align?,
                    Color(e, "color", s), Classes(e, s),
                    numbered: Bool(e, "numbered", s) ?? FrameOf(e)?.Before?.None != true,
                    toc: Bool(e, "toc", s) ?? true, tocTitle: Str(e, "toc-title", s));
                BlockLang(c, e, s);
                break;
            case ElementKind.Appendix:
                c.Appendix();
                break;

            case ElementKind.Caption:
                // The kind must resolve to a CaptionKind, because the unboxing cast throws on null
                // or on another type; captions are anchored for lists of captions unless "list" is
                // false.
                c.Caption((CaptionKind)Value(e, "kind", s), PlainText(e, s), Value(e, "align", s) as Align?,
                    Classes(e, s), anchor: Bool(e, "list", s) ?? true, listTitle: Str(e, "list-title", s));
                break;

            case ElementKind.Toc:
                // Depth defaults to 3, and the leader comes from the attribute, then the frame's
                // After.Leader, then true; ListOf and Index below resolve the leader the same way.
                c.TableOfContents(Int(e, "depth", s) ?? 3,
                    title: Str(e, "title", s),
                    leader: Value(e, "leader", s) as bool? ?? FrameOf(e)?.After?.Leader ?? true,
                    links: Bool(e, "links", s) ?? true,
                    scope: Value(e, "scope", s) is TocScope scope ? scope : default);
                break;
            case ElementKind.ListOf:
                c.ListOf((CaptionKind)Value(e, "kind", s), title: Str(e, "title", s),
                    leader: Value(e, "leader", s) as bool? ?? FrameOf(e)?.After?.Leader ?? true,
                    links: Bool(e, "links", s) ?? true);
                break;
            case ElementKind.Index:
                c.Index(title: Str(e, "title", s),
                    leader: Value(e, "leader", s) as bool? ?? FrameOf(e)?.After?.Leader ?? true);
                break;

            case ElementKind.Space:
                // A missing height gives a zero-height space.
                c.Space(Length(e, "height", s) ?? 0);
                break;

            case ElementKind.Box:
                CssFrame? boxFrame = FrameOf(e);
                // An explicit split attribute wins over the CSS split; when neither is set, the
                // default BoxSplit is used.
                c.Box(inner => BoxContent(inner, e, s, boxFrame),
                    RelativeLength(e, "padding", s),
                    Color(e, "fill", s), Color(e, "stroke", s),
                    Length(e, "stroke-width", s), Length(e, "radius", s),
                    RelativeLength(e, "space-before", s), RelativeLength(e, "space-after", s),
                    Classes(e, s), Value(e, "split", s) is BoxSplit split ? split : CssBoxSplit(e).GetValueOrDefault());
                // The minimum height is applied through a separate call after the box has been
                // added.
                if (BoxHeight(e, s) is { } boxHeight)
                {
                    c.MinHeight(boxHeight);
                }
                break;

            case ElementKind.KeepTogether:
                c.KeepTogether(inner => Blocks(inner, e.Children, s));
                break;

            case ElementKind.List:
                // When a source map is being collected, the items are added inside one zero-width
                // Indent instead of directly to c, so the whole list goes through a single call on
                // c.
                if (_state.SourceMap != null)
                {
                    c.Indent(0, inner => ListItems(inner, e, s));
                }
                else
                {
                    ListItems(c, e, s);
                }
                break;

            case ElementKind.MultiColumns:
                // Defaults are one column, a 12-unit gap, balanced columns and a 0.5 rule width;
                // the rule style is set in a second call, and only when it is not the default.
                c.Columns(Int(e, "count", s) ?? 1, RelativeLength(e, "gap", s) ?? 12,
                    inner => Blocks(inner, e.Children, s),
                    balance: Bool(e, "balance", s) ?? true,
                    rule: Color(e, "rule", s), ruleWidth: Length(e, "rule-width", s) ?? 0.5,
                    verticalJustify: Bool(e, "vertical-justify", s) ?? false);
                if (Value(e, "rule-style", s) is BorderStyle ruleStyle && ruleStyle != default)
                {
                    c.ColumnRuleStyle(ruleStyle);
                }
                break;

            case ElementKind.SpanColumns:
                c.SpanColumns(inner => Blocks(inner, e.Children, s));
                break;

            case ElementKind.Float:
                Float(c, e, s);
                break;

            case ElementKind.Notice:
                Notice(c, e, s);
                break;

            case ElementKind.NoticeSymbol:
                // A notice symbol is consumed by its parent notice, so reaching it here means it
                // was placed elsewhere.
                throw new InvalidOperationException("<notice-symbol> belongs directly inside a <notice>.");

            case ElementKind.Steps:
                Steps(c, e, s);
                break;

            case ElementKind.StepPicture:
                throw new InvalidOperationException("<step-picture> belongs directly inside an <item> of <steps>.");

            case ElementKind.Endnotes:
                string? endnotesTitle = Str(e, "title", s);
                // An empty title is passed as null, the same as a missing one, and the heading
                // level defaults to 2.
                c.Endnotes(endnotesTitle is { Length: > 0 } title ? title : null, Int(e, "level", s) ?? 2);
                break;

            case ElementKind.Panel:
                Panel(c, e, s);
                break;

            case ElementKind.Rotate:
                c.Rotate(Number(e, "degrees", s) ?? 0, inner => Blocks(inner, e.Children, s),
                    Length(e, "width", s));
                break;

            case ElementKind.FirstFit:
                FirstFit(c, e, s);
                break;

            case ElementKind.Shape:
                Shape(c, e, s);
                break;

            case ElementKind.Background:
                throw new InvalidOperationException(
                    "<background> belongs in a <master>, directly in a <flow> or in a fixed <page>.");
            case ElementKind.Svg:
                SvgElement(c, e, s);
                break;
            case ElementKind.QrCode:
                QrCode(c, e, s);
                break;
            case ElementKind.QrBill:
                QrBillPart(c, e, s);
                break;
            case ElementKind.Barcode:
                BarcodeElement(c, e, s);
                break;
            case ElementKind.Chart:
                ChartElement(c, e, s);
                break;
            case ElementKind.ChartTheme:
                // With a chart theme the children render inside ChartContent.ChartTheme; without
                // one they render as plain blocks.
                if (e.ChartTheme is { } chartTheme)
                {
                    ChartContent.ChartTheme(c, chartTheme, inner => Blocks(inner, e.Children, s));
                }
                else
                {
                    Blocks(c, e.Children, s);
                }
                break;

            case ElementKind.Markdown:
                MarkdownElement(c, e, s);
                break;
            case ElementKind.TextField:
                TextFieldElement(c, e, s);
                break;
            case ElementKind.CheckBox:
                CheckBoxElement(c, e, s);
                break;
            case ElementKind.ComboBox:
                // Required supplies the name, and the given message is used when none is present;
                // the other form fields follow the same pattern.
                FormFieldContent.ComboBox(c, Required(e, "name", s, "a combo box needs a name"),
                    FieldOptions(e, s), Str(e, "value", s), Length(e, "width", s),
                    Length(e, "height", s), Bool(e, "editable", s) ?? false, Str(e, "tooltip", s),
                    Bool(e, "required", s) ?? false, Bool(e, "read-only", s) ?? false,
                    Length(e, "font-size", s));
                break;
            case ElementKind.ListBox:
                FormFieldContent.ListBox(c, Required(e, "name", s, "a list box needs a name"),
                    FieldOptions(e, s), FieldTexts(Value(e, "selected", s)),
                    Length(e, "width", s), Length(e, "height", s), Bool(e, "multi-select", s) ?? false,
                    Str(e, "tooltip", s), Bool(e, "required", s) ?? false,
                    Bool(e, "read-only", s) ?? false, Length(e, "font-size", s));
                break;
            case ElementKind.RadioButton:
                FormFieldContent.RadioButton(c, Required(e, "name", s, "a radio button needs a name"),
                    Required(e, "option", s, "a radio button needs an option"),
                    Length(e, "size", s) ?? 12, Bool(e, "selected", s) ?? false, Str(e, "tooltip", s),
                    Bool(e, "required", s) ?? false, Bool(e, "read-only", s) ?? false);
                break;
            case ElementKind.RadioButtons:
                FormFieldContent.RadioButtons(c, Required(e, "name", s, "radio buttons need a name"),
                    FieldOptions(e, s), Str(e, "selected", s), Length(e, "size", s) ?? 12,
                    Str(e, "tooltip", s), Bool(e, "required", s) ?? false,
                    Bool(e, "read-only", s) ?? false);
                break;
            case ElementKind.PushButton:
                PushButtonElement(c, e, s);
                break;
            case ElementKind.SignatureField:
                FormFieldContent.SignatureField(c, Required(e, "name", s, "a signature field needs a name"),
                    Length(e, "width", s), Length(e, "height", s) ?? 40, Str(e, "tooltip", s));
                break;

            case ElementKind.Backdrop:
                // A missing opacity defaults to 0.7.
                c.Backdrop(inner => Blocks(inner, e.Children, s),
                    Value(e, "kind", s) is TextBackdrop kind ? kind : default, Color(e, "color", s),
                    Number(e, "opacity", s) ?? 0.7, RelativeLength(e, "padding", s));
                break;

            case ElementKind.DropCap:
                // An explicit drop-cap element defaults to 3 lines, unlike the text case above,
                // which takes its line count from the frame.
                c.DropCap(PlainText(e, s), Int(e, "lines", s) ?? 3,
                    Value(e, "align", s) as Align?, Classes(e, s), Str(e, "cap-class", s));
                break;

            case ElementKind.Frame:
                // The reference check accepts only the fixed page itself, so nested builders
                // working on that page are rejected along with flows and boxes.
                if (c is not IPageBuilder framedPage || !ReferenceEquals(c, _fixedPage))
                {
                    throw new InvalidOperationException(
                        "<frame> belongs on a fixed <page>: flows, boxes and placed content have no frames.");
                }
                // Panel mode checks the raw attributes, so any presence of x, y, width or height
                // throws. For example, a panel frame that also carries width fails, naming
                // 'width'.
                if (Int(e, "panel", s) is { } panel)
                {
                    foreach (string stray in new[] { "x", "y", "width", "height" })
                    {
                        if (e.Attributes.ContainsKey(stray))
                        {
                            throw new InvalidOperationException(
                                $"<frame panel> fills the panel; '{stray}' does not apply. "
                                + $"Remove '{stray}', or panel.");
                        }
                    }
                    framedPage.Frame(Str(e, "story", s), panel, Int(e, "columns", s) ?? 1,
                        RelativeLength(e, "gap", s));
                }
                else
                {
                    // Outside panel mode width must be present, while x and y default to 0 and
                    // height may stay null.
                    if (e["width"] == null)
                    {
                        throw new InvalidOperationException(
                            "<frame> needs a width, or a panel of a folded page.");
                    }
                    framedPage.Frame(Str(e, "story", s),
                        (RelativeLength(e, "x", s) ?? 0f, RelativeLength(e, "y", s) ?? 0f),
                        RelativeLength(e, "width", s) ?? 0f, RelativeLength(e, "height", s),
                        Int(e, "columns", s) ?? 1, RelativeLength(e, "gap", s));
                }
                break;

            case ElementKind.Boxes:
                if (c is not IPageBuilder boxedPage || !ReferenceEquals(c, _fixedPage))
                {
                    throw new InvalidOperationException("<boxes> belongs on a <master> or a fixed <page>.");
                }
                // Boxes resolves the bleed, crop, registration, bars and slug values and passes
                // them on to the page through the callback.
                Boxes(e, s, (bleed, crop, registration, bars, slug) =>
                    boxedPage.Boxes(bleed, crop, registration, bars, slug));
                break;

            case ElementKind.Table:
                c.Table(t => Table(t, e, s),
                    RelativeLength(e, "space-before", s), RelativeLength(e, "space-after", s));
                break;

            case ElementKind.Grid:
                CssFrame? gridFrame = FrameOf(e);
                // With display block, the grid's cells are laid out as ordinary blocks instead of
                // building a grid.
                if (gridFrame?.Display == "block")
                {
                    GridCellsAsBlocks(c, e.Children, s);
                }
                else
                {
                    // The tracks come from the attribute, then the CSS grid columns, then a single
                    // "1fr"; gaps resolve in the same order and default to 0.
                    c.Grid(Str(e, "columns", s) ?? gridFrame?.GridColumns ?? "1fr",
                        g =>
                        {
                            if (g is GridBuilder gridBuilder)
                            {
                                gridBuilder.Classes = Classes(e, s);
                            }
                            GridCells(g, e.Children, s, gridFrame, Classes(e, s));
                            GridContent(g, gridFrame, GridHeight(gridFrame));
                        },
                        RelativeLength(e, "column-gap", s) ?? gridFrame?.ColumnGap ?? 0,
                        RelativeLength(e, "row-gap", s) ?? gridFrame?.RowGap ?? 0);
                }
                break;

            case ElementKind.Columns:
                CssFrame? rowFrame = FrameOf(e);
                if (rowFrame?.Display == "block")
                {
                    Blocks(c, e.Children, s);
                }
                else
                {
                    // The children are expanded once and reused for both the track count and the
                    // columns. Whitespace-only text is not counted: three elements separated by
                    // whitespace give "1fr 1fr 1fr", and no children give "1fr".
                    var children = Expand(e.Children, s).ToList();

                    string? tracks = Str(e, "tracks", s) ?? rowFrame?.GridColumns
                        ?? string.Join(' ', Enumerable.Repeat("1fr", Math.Max(1,
                            children.Count(n => n.Node is not CText { IsWhitespace: true }))));

                    ContentBuilder.ColumnsGrid(c, tracks,
                        g =>
                        { Columns(g, children, rowFrame, Classes(e, s));
                        GridContent(g, rowFrame, GridHeight(rowFrame)); },
                        RelativeLength(e, "gap", s) ?? rowFrame?.ColumnGap ?? 0);
                }
                break;

            case ElementKind.Place:
                Place(c, e, s);
                break;

            case ElementKind.PageBreak:
                PageBreak(c, e, s);
                break;

            case ElementKind.BlankPage:
                c.BlankPage(Str(e, "master", s), Bool(e, "suppress-master-content", s) ?? false);
                break;

            case ElementKind.Image:
                Image(c, e, s);
                break;

            case ElementKind.AddressWindow:
                AddressWindow(c, e, s);
                break;

            case ElementKind.Custom:
                // Named custom elements are added through a zero-width Indent instead of directly
                // to c.
                if (IsNamedCustom(e))
                {
                    c.Indent(0, inner => Custom(inner, e, s));
                }
                else
                {
                    Custom(c, e, s);
                }
                break;

            case ElementKind.Connect:
                // The connector is added first, then the artifact and the trimmed layer are
                // applied; a layer made only of whitespace is ignored.
                var connector = Connector(e, s);
                c.Connect(connector.From, connector.To, connector.FromAnchor,
                    connector.ToAnchor, connector.Style, connector.Arrow, connector.Path,
                    connector.FromBox, connector.ZOrder, connector.TargetFragment);
                if (Value(e, "artifact", s) is LayerArtifact artifact)
                {
                    c.Artifact(artifact);
                }
                if (Str(e, "layer", s) is { } connectLayer && connectLayer.Trim().Length > 0)
                {
                    c.Layer(connectLayer.Trim());
                }
                break;
        }

        // Margin handling runs only when nodes were counted and the element kind takes margins,
        // and it receives the start index of this element's nodes.
        if (nodeStart is { } start && BuiltInElements.TakesMargins(e.Kind))
        {
            if (c is ContentBuilder cb)
            {
                BlockBox(cb, start, e, s);
            }
        }

        // The CSS anchor applies only when the top CSS entry was produced by this very element, so
        // an ancestor's anchor name is not repeated on its descendants.
        if (BuiltInElements.IsNameable(e.Definition) && _css?.Top is { AnchorName: { } anchor, Element: var owner }
            && ReferenceEquals(owner, e))
        {
            // The cast holds because nodeStart is only set for a ContentBuilder.
            if (nodeStart is { } first && ((ContentBuilder)c).Nodes.Count == first)
            {
                c.Space(0); // give an otherwise empty anchor block a box of its own
            }
            c.Id(anchor);
        }

        // An explicit id is applied after the CSS anchor, so an element can receive both.
        if (BuiltInElements.IsNameable(e.Definition) && Str(e, "id", s) is { Length: > 0 } id)
        {
            if (nodeStart is { } first && ((ContentBuilder)c).Nodes.Count == first)
            {
                c.Space(0);
            }
            c.Id(id);
        }

        // Mapping needs a source map, a counted ContentBuilder and a mappable element, and it also
        // requires at least one node added by this element.
        if (_state.SourceMap is { } sourceMap
            && (BuiltInElements.IsNameable(e.Definition)
                || e.Kind is ElementKind.List or ElementKind.Table or ElementKind.Image)
            && nodeStart is { } mapStart
            && c is ContentBuilder sourceBuilder)
        {
            IReadOnlyList<Node> nodes = sourceBuilder.Nodes;
            if (nodes.Count > mapStart)
            {
                // A final RelativeNode whose spec is anything other than a RelativePlaceSpec gets
                // no reference and no map box.
                if (nodes[^1] is not RelativeNode { Spec: not RelativePlaceSpec })
                {
                    c.Ref(out ElementRef output);
                    MapBox(sourceMap, e, output);
                }
            }
        }

        // Transform, link and layer run only when the element added nodes or when nodes were not
        // counted at all, and they come after ids and mapping.
        if (BuiltInElements.IsNameable(e.Definition)
            && (nodeStart is not { } transformStart || ((ContentBuilder)c).Nodes.Count > transformStart))
        {
            ApplyTransform(c, e, s);
            ApplyLinkAndLayer(c, e, s);
        }
    }
}
