namespace Garrarix.Pdf.Templates;

internal static partial class BuiltInElements
{
    private static List<TemplateElementDefinition> Build()
    {
        const Ctx B = Ctx.Blocks, I = Ctx.Inline, S = Ctx.Styles, M = Ctx.Master, L = Ctx.Layer, D = Ctx.Document,
            T = Ctx.Table, Row = Ctx.Row, C = Ctx.GridCells, Fl = Ctx.Flow, Gs = Ctx.GenderSwitch, Li = Ctx.ListItems,
            Nb = Ctx.Numbering, Bc = Ctx.Barcode, Sw = Ctx.Switch;
        var elements = new List<TemplateElementDefinition>();

        // Structure.
        elements.Add(E("document", "The root of a template: document information, styles, master pages, flows and pages.", ElementKind.Document, Ctx.Root, D,
            false, Fixed("model", TemplateAttributeKind.Name, "Name of the data model, for example Invoice. The data is also reachable as invoice (the name in camel case)."),
            Fixed("extends", TemplateAttributeKind.Name, "A base template to extend, read through the resolver or the file provider (a name that starts with ./ or ../ resolves against this template): this template fills its <slot> elements and may add styles, masters and components."),
            A("lang", TemplateAttributeKind.Text, "Document language (BCP 47); also the culture of number and date filters when Render is not given one."),
            A("title", TemplateAttributeKind.Text, "Document title. Takes fields, such as {doc.date:yyyy}.") with { Fields = true },
            A("author", TemplateAttributeKind.Text, "Document author."),
            A("subject", TemplateAttributeKind.Text, "Document subject."),
            A("keywords", TemplateAttributeKind.Text, "Document keywords."),
            A("creator", TemplateAttributeKind.Text, "The application that created the document."),
            A("printer", TemplateAttributeKind.Text, "The label printer of every barcode in the document: a resolution such as 203 dpi, 300 dpi or 600 dpi, a printer name that an element package registers, or none. Each bar and module is then a whole number of printer dots, with the bar width reduction of the printer, and a size rule of a barcode that the printer meets only with other dots is a warning (AXT0161) when the template loads. A page may name another printer; printer-resolution and bar-width-reduction on a barcode win, and a barcode with a printer-resolution of its own takes no bar width reduction from the printer. A module-width on a barcode is not moved into its size rule: it snaps to whole dots, and size-check reports a module outside the rule."),
            Fixed("bookmarks", TemplateAttributeKind.WholeNumber, "The deepest heading level that becomes a bookmark, 0 to 6; 0 for none.") with { Default = "6" },
            Fixed("bookmarks-panel", TemplateAttributeKind.Boolean, "Whether viewers open the bookmarks panel with the document.") with { Default = "false" },
            Choice("footnote-numbering", "Where footnote numbers start again: through the document, at every level-1 heading (chapter), or on every page.", AxtValues.FootnoteNumberingValues,
                v => AxtValues.FootnoteNumbering(v)) with { Default = "document", Bindable = false },
            Fixed("footnote-symbols", TemplateAttributeKind.Boolean, "Whether footnotes are marked with symbols (*, †, ‡, §, ¶, then **, ††, …) instead of numbers.") with { Default = "false" },
            Choice("endnotes", "Where endnotes are listed: only where an <endnotes> element stands (lists), or also at the end of every chapter, before each level-1 heading that follows one and at the end of the flow (chapter).", AxtValues.EndnotePlacementValues,
                v => AxtValues.EndnotePlacement(v)) with { Default = "lists", Bindable = false },
            Fixed("endnotes-title", TemplateAttributeKind.Text, "With endnotes=\"chapter\": the heading of each list, such as Notes; none by default."),
            Fixed("endnotes-level", TemplateAttributeKind.WholeNumber, "With endnotes=\"chapter\": the level of that heading, 1 to 6.") with { Default = "2" },
            Choice("word-breaks", "How lines of Thai, Lao, Khmer and Myanmar text break: by spelling rules (Thai between syllables; Lao, Khmer and Myanmar only at spaces), or between the words of the word lists of the Unicode ICU data, as d.WordBreaks(DictionaryWordBreaker.SoutheastAsian) does.", AxtValues.WordBreakValues,
                v => AxtValues.WordBreaks(v)) with { Default = "spelling", Bindable = false },
            Fixed("conformance", TemplateAttributeKind.Text, "Output targets: a PDF/A level such as PDF/A-3b, a PDF/UA part such as PDF/UA-1, PDF/X-4, or one of each kind separated by spaces, such as PDF/A-2a PDF/UA-1: saving converts the document to each and validates it."),
            Fixed("einvoice", TemplateAttributeKind.Text, "E-invoice profile such as zugferd:en16931, factur-x:basic or xrechnung, or the identifier of a registry profile with a PDF form such as extended-ctc-fr (TemplateOptions.EInvoiceProfiles), or data or auto to take the profile from the profile field of the invoice data (auto falls back to zugferd:en16931): saving attaches the invoice XML and makes the file PDF/A-3 (PDF/A-3b unless conformance names a level).")));
        elements.Add(E("fragment", "The root of a template that is only included into others with <include>.", ElementKind.Fragment, Ctx.Root, Ctx.Fragment, false));
        elements.Add(E("meta", "A metadata entry of the document of your own, such as a version: written to the document information, and shown with {metadata('name')}.", ElementKind.Meta, D, 0, false,
            A("name", TemplateAttributeKind.Text, "The entry, such as Version: printable ASCII without delimiters, and not Producer, CreationDate, ModDate or Trapped.") with { Required = true },
            A("content", TemplateAttributeKind.Text, "The value. Takes fields, such as {doc.words}.") with { Required = true, Fields = true }));
        elements.Add(E("layer", "Declares a named content layer that readers switch on and off in the layers panel of the viewer: whether it starts on, and the layer it sits inside. The layer attribute of elements, <place>, <connect> and <watermark> puts content on it. Without a declaration, a layer starts on at the top level.", ElementKind.Layer, D, 0, false,
            Fixed("name", TemplateAttributeKind.Text, "The name of the layer, as the layer attribute uses it.") with { Required = true },
            A("visible", TemplateAttributeKind.Boolean, "Whether the layer starts on.") with { Default = "true" },
            Fixed("parent", TemplateAttributeKind.Text, "The layer this one sits inside, in the layers panel and for switching: when the parent is off, this layer is hidden too.")));
        elements.Add(E("attachment", "Attaches a file to the document: listed in the attachments panel of the viewer, and associated with the document as PDF/A-3 requires, as d.Attach(…) does in C#. <attachment-link> in the text opens it. In a <master> it attaches the file to the document as well.", ElementKind.Attachment, D | M, 0, false,
            A("name", TemplateAttributeKind.Text, "The file name viewers show, such as audit.csv; unique among the attached files.") with { Required = true },
            A("src", TemplateAttributeKind.Resource, "The content: a path, a data URI such as data:text/csv;base64,…, or a URL when URL loading is on; read through the resolver or the file provider. Takes bindings, as the src of <image> does.") with { Required = true },
            A("media-type", TemplateAttributeKind.Text, "The MIME type, such as text/csv; else the type the source states, else a guess from the name."),
            Choice("relationship", "How the file relates to the document (/AFRelationship), which PDF/A-3 requires: source, data, alternative, supplement, encrypted-payload, form-data, schema or unspecified.", AxtValues.RelationshipValues,
                v => AxtValues.Relationship(v)) with { Default = "unspecified" },
            A("description", TemplateAttributeKind.Text, "The description viewers show next to the name (/Desc); PDF/UA requires one.")));

        // Styles.
        elements.Add(E("styles", "Style classes and numbering of the document.", ElementKind.Styles, D, S, false));
        elements.Add(E("style", "A CSS style sheet (a CSS subset) in the template; see the CSS page of the template docs.", ElementKind.Style, D, 0, true));
        elements.Add(E("link", "A CSS style sheet from the resolver or the file provider, such as a tenant theme: <link rel=\"stylesheet\" href=\"theme.acss\"/>.", ElementKind.Link, D, 0, false,
            Choice("rel", "The kind of link.", new[] { "stylesheet" }, v =>
                v.Trim() == "stylesheet" ? "stylesheet" : throw new FormatException("'" + v + "' is not allowed here; use stylesheet.")) with { Required = true, Bindable = false },
            Fixed("href", TemplateAttributeKind.Resource, "Address of the style sheet: a path, a data URI, or a URL when URL loading is on; read through the resolver or the file provider.") with { Required = true }));
        elements.Add(E("numbering", "The numbering of headings and captions: a format per heading level, appendix numbering and numbered captions.", ElementKind.Numbering, S, Nb, false,
            Fixed("separator", TemplateAttributeKind.Text, "What stands between a heading's number and its text; a space by default."),
            Choice("restart", "Whether every flow and page starts the heading and caption counters again.", AxtValues.RestartValues,
                v => v) with { Default = "none", Bindable = false }));
        elements.Add(E("level", "The numbering format of one heading level.", ElementKind.NumberingLevel, Nb, 0, false,
            Fixed("n", TemplateAttributeKind.WholeNumber, "The heading level, 1 to 6.") with { Required = true },
            Fixed("format", TemplateAttributeKind.Text, "The format: counters of the levels in braces, such as '{1}.{2}', '§ {1}' or 'Kapitel {1}'; {1:I}, {1:i}, {1:A}, {1:a} and {1:1} pick a style. Without one the level is not numbered.") with
            { Verbatim = true, Parser = v => AxtValues.NumberingFormat(v, 6) },
            Choice("style", "How the counter of this level is written wherever a format names it.", AxtValues.NumberStyleValues,
                v => AxtValues.NumberStyle(v)) with { Default = "decimal", Bindable = false }));
        elements.Add(E("appendix", "The numbering of level-1 headings after <appendix/> in a flow: the counter starts again in its own style.", ElementKind.NumberingAppendix, Nb, 0, false,
            Fixed("format", TemplateAttributeKind.Text, "The level-1 format in the appendix, such as 'Anhang {1}'.") with
            { Default = "{1}", Verbatim = true, Parser = v => AxtValues.NumberingFormat(v, 1) },
            Choice("style", "The style of the level-1 counter in the appendix.", AxtValues.NumberStyleValues,
                v => AxtValues.NumberStyle(v)) with { Default = "upper-alpha", Bindable = false }));
        elements.Add(E("caption", "How captions of one kind are labelled and counted.", ElementKind.NumberingCaption, Nb, 0, false,
            Choice("kind", "The kind of caption.", AxtValues.CaptionKindValues,
                v => AxtValues.CaptionKind(v)) with { Required = true, Bindable = false },
            Fixed("label", TemplateAttributeKind.Text, "The label before the number, such as 'Abb.'; by default the word for the kind in the document language."),
            Fixed("per-chapter", TemplateAttributeKind.Boolean, "Whether the number restarts with every level-1 heading and carries its number: 'Tabelle 2.4'.") with { Default = "false" },
            Fixed("separator", TemplateAttributeKind.Text, "What stands between the number and the caption text.") with { Default = ": " }));

        // Text styles.
        elements.Add(E("base", "Style of all text in the document.", ElementKind.Base, S, 0, false, StyleAttributes.ToArray()));
        var cls = new List<TemplateAttributeDefinition>
        {
            Fixed("name", TemplateAttributeKind.Name, "The class name.") with { Required = true },
            Fixed("based-on", TemplateAttributeKind.Name, "The class this class is based on: it takes every setting of the base that it does not set itself, and follows changes of the base. Chains work; a cycle is an error.")
        };
        cls.AddRange(StyleAttributes);
        elements.Add(E("class", "A style class, used with class=\"name\" on text, cells and boxes.", ElementKind.Class, S, 0, false, cls.ToArray()));

        // Pages.
        var master = new List<TemplateAttributeDefinition>
        {
            Fixed("name", TemplateAttributeKind.Name, "Name of the master; without one it is the default master."),
            Choice("letter", "Letter standard: sheet size and margins, the body below the address window on the first page, fold and punch marks and page numbers from page 2. Size and margin attributes override it.", AxtValues.LetterValues,
                v => AxtValues.Letter(v)) with
            {
                Bindable = false, Pattern = "[A-Za-z0-9][A-Za-z0-9._\\-]*",
                OptionsParser = (v, o) => AxtValues.Letter(v, o.LetterStandards)
            },
            Choice("marks", "With letter: the marks printed on the left sheet edge.", AxtValues.LetterMarksValues,
                v => AxtValues.LetterMarks(v)) with { Default = "all", Bindable = false },
            Choice("marks-on", "With letter: the pages the marks are printed on.", AxtValues.MarksOnValues,
                v => v) with { Default = "first", Bindable = false },
            Choice("omr", "With letter: OMR marks for folding and inserting machines on every page, the end-of-set mark on the last page of each flow or section; sixth-inch and eighth-inch are the distances between the marks.", AxtValues.OmrValues,
                v => AxtValues.Omr(v)) with { Default = "none", Bindable = false },
            Choice("omr-sequence", "With omr: the number of sequence marks, which count the sheets of each letter in binary.", AxtValues.OmrSequenceValues,
                v => AxtValues.OmrSequence(v)) with { Default = "0", Bindable = false },
            Choice("omr-parity", "With omr: a parity mark that makes the number of marks on each sheet even or odd.", AxtValues.OmrParityValues,
                v => AxtValues.OmrParity(v)) with { Default = "none", Bindable = false },
            Choice("omr-edge", "With omr: the sheet edge the marks are printed at.", AxtValues.OmrEdgeValues,
                v => AxtValues.OmrEdge(v)) with { Default = "left", Bindable = false },
            Fixed("omr-closing", TemplateAttributeKind.Boolean, "With omr: a closing mark ends the marks of every sheet.") with { Default = "false" },
            Fixed("omr-duplex", TemplateAttributeKind.Boolean, "With omr: the letters are printed on both sides, so only the front of each sheet carries marks.") with { Default = "false" },
            Fixed("omr-print-only", TemplateAttributeKind.Boolean, "With omr: the marks show only when printed, not on screen.") with { Default = "false" },
            Choice("inserter-code", "With letter: a DataMatrix per sheet for inserting machines with a camera, with the set number (each flow or section is one letter), the sheet number and the sheet count; square is 5 mm from the edge with 0.5 mm modules, rectangular is 8 mm from the edge with 0.4 mm modules. Both are 20 mm from the top.", AxtValues.InserterCodeValues,
                v => AxtValues.InserterCode(v)) with { Default = "none", Bindable = false },
            Choice("inserter-code-edge", "With inserter-code: the sheet edge the code is printed at.", AxtValues.OmrEdgeValues,
                v => AxtValues.OmrEdge(v)) with { Default = "left", Bindable = false },
            Fixed("inserter-job", TemplateAttributeKind.Text, "With inserter-code: 1 to 8 digits in front of every code that name the job, such as 17.") with { Parser = v => AxtValues.InserterJob(v) },
            Fixed("inserter-code-duplex", TemplateAttributeKind.Boolean, "With inserter-code: the letters are printed on both sides, so only the front of each sheet carries a code.") with { Default = "false" },
            Fixed("inserter-code-print-only", TemplateAttributeKind.Boolean, "With inserter-code: the code shows only when printed, not on screen.") with { Default = "false" },
            A("guides", TemplateAttributeKind.Boolean, "With letter: draw the letter zones, envelope windows and fold lines on screen only, as a design guide.") with { Default = "false" },
            A("page-numbers", TemplateAttributeKind.Boolean, "With letter: page numbers from page 2.") with { Default = "true" },
            A("size", TemplateAttributeKind.PageSize, "Page size.") with { Default = "A4" },
            A("background", TemplateAttributeKind.Color, "Background colour of every page of the master: the whole sheet, behind every layer, as on <page>."),
            Fixed("facing", TemplateAttributeKind.Boolean, "Facing pages: on even (left-hand) pages the left and right margins swap, so that the inside margin is at the spine.") with { Default = "false" },
            Fixed("baseline-grid", TemplateAttributeKind.Length, "The distance between the lines of a baseline grid that lines in the flow, in columns and in story frames snap to; 0 or none for no grid."),
            Fixed("show-grid", TemplateAttributeKind.Boolean, "With baseline-grid: draw the grid on screen only, as a design guide.") with { Default = "false" }
        };
        master.AddRange(FoldAttributes());
        master.AddRange(MarginAttributes());
        master.Add(A("first-size", TemplateAttributeKind.PageSize, "The size of the first page of each flow or section on the master, such as A4 landscape for a title page; the size of the other pages by default."));
        master.Add(A("first-margin", TemplateAttributeKind.Margin, "The margins of the first page of each flow or section on the master: one to four lengths in CSS order. Sides not given take the margins of the other pages. The header and footer of that page move with them."));
        master.Add(A("first-margin-top", TemplateAttributeKind.Length, "Top margin of the first page."));
        master.Add(A("first-margin-right", TemplateAttributeKind.Length, "Right margin of the first page."));
        master.Add(A("first-margin-bottom", TemplateAttributeKind.Length, "Bottom margin of the first page."));
        master.Add(A("first-margin-left", TemplateAttributeKind.Length, "Left margin of the first page."));
        elements.Add(E("master", "A master page: size, margins, header, footer and layers for the flows that use it.", ElementKind.Master, D, M, false, master.ToArray()));
        elements.Add(E("header", "Content at the top of every page of the master.", ElementKind.Header, M, B, true,
            Choice("page", "Which pages the header is for: all, first, odd, even, last (the last page of each flow or section) or not-last (every page but the last). A page shows the first-page header, else the last-page header, else the odd or even one.", AxtValues.HeaderPageValues,
                v => v) with { Default = "all", Bindable = false }));
        elements.Add(E("footer", "Content at the bottom of every page of the master.", ElementKind.Footer, M, B, true,
            Choice("page", "Which pages the footer is for: all, first, odd, even, last (the last page of each flow or section) or not-last (every page but the last). A page shows the first-page footer, else the last-page footer, else the odd or even one.", AxtValues.HeaderPageValues,
                v => v) with { Default = "all", Bindable = false }));
        elements.Add(E("region", "A named area of the sheet of every page of the master, such as a sidebar: a target for relative-to=\"zone:name\". It draws nothing and takes no room from the flow.", ElementKind.Region, M, 0, false,
            Fixed("name", TemplateAttributeKind.Name, "The name; place content next to it with relative-to=\"zone:name\".") with { Required = true },
            Fixed("x", TemplateAttributeKind.Length, "The distance from the left sheet edge.") with { Required = true },
            Fixed("y", TemplateAttributeKind.Length, "The distance from the top sheet edge.") with { Required = true },
            Fixed("width", TemplateAttributeKind.Length, "The width.") with { Required = true },
            Fixed("height", TemplateAttributeKind.Length, "The height.") with { Required = true },
            Choice("page", "Which pages of the master have the region.", AxtValues.RegionPageValues,
                v => AxtValues.RegionPage(v)) with { Default = "all", Bindable = false }));
        elements.Add(E("background", "Layer behind the content of every page: letterheads, watermarks. In a <master> it is behind every page of the master; directly in a <flow> behind every page of that flow, on top of the master's; in a fixed <page> behind that page. Its attributes paint the area first: a colour, a picture (src) or a pattern; then its layer items follow.", ElementKind.Background, M | B, L, false,
            A("color", TemplateAttributeKind.Color, "A colour that fills the area."),
            A("src", TemplateAttributeKind.Resource, "A picture over the area (PNG, JPEG, GIF, TIFF or WebP), or an SVG drawing as vector content, read through the resolver or the file provider like an image. Takes bindings, as the src of <image> does."),
            Choice("fit", "How the picture covers the area: cover, contain, stretch, tile or none.", AxtValues.FitValues,
                v => AxtValues.Fit(v)) with { Default = "cover" },
            Choice("align", "Where the picture sits when it does not fill the area.", AxtValues.AnchorValues,
                v => AxtValues.Anchor(v)) with { Default = "center" },
            A("dpi", TemplateAttributeKind.Number, "The resolution the natural size of the picture is measured in.") with { Default = "72" },
            Choice("pattern", "A pattern preset over the area: dots, lines, grid, hatch or guilloche.", AxtValues.PatternValues,
                v => AxtValues.Pattern(v)),
            A("pattern-size", TemplateAttributeKind.Length, "The tile size and spacing of the pattern.") with { Default = "8" },
            A("pattern-color", TemplateAttributeKind.Color, "The colour of the pattern; light grey by default."),
            A("pattern-background", TemplateAttributeKind.Color, "A colour that fills each tile of the pattern first."),
            A("line-width", TemplateAttributeKind.Length, "The width of the pattern's lines.") with { Default = "0.5" },
            Choice("area", "The area painted: sheet (the whole page), content (inside the margins), trim or bleed.", AxtValues.BackgroundAreaValues,
                v => AxtValues.BackgroundArea(v)) with { Default = "sheet" },
            A("bleed", TemplateAttributeKind.Length, "How far the area grows past its edges on every side, for print.") with { Default = "0" },
            A("opacity", TemplateAttributeKind.Number, "The opacity of the colour, picture and pattern, from 0 to 1.") with { Default = "1" }));
        elements.Add(E("foreground", "Layer above the content of every page: stamps, marks.", ElementKind.Foreground, Ctx.Master, Ctx.Layer, false));
        var watermark = new List<TemplateAttributeDefinition>
        {
            A("text", TemplateAttributeKind.Text, "The watermark text.") with { Required = true },
            A("size", TemplateAttributeKind.Length, "Font size.") with { Default = "96" },
            A("opacity", TemplateAttributeKind.Number, "Opacity from 0 to 1.") with { Default = "0.1" },
            A("rotate", TemplateAttributeKind.Number, "Rotation in degrees, counter-clockwise.") with { Default = "45" },
            A("color", TemplateAttributeKind.Color, "Text colour."),
            A("layer", TemplateAttributeKind.Text, "The named content layer the watermark is on, which readers switch on and off in the layers panel of the viewer.")
        };
        watermark.AddRange(LayerItemAttributes());
        elements.Add(E("watermark", "Large rotated text on a layer.", ElementKind.Watermark, L, 0, false, watermark.ToArray()));
        var place = new List<TemplateAttributeDefinition>();
        place.AddRange(PlaceAttributes());
        place.Add(Choice("area", "On a fixed page: body places the content from the top-left corner of the body area (below the header), as frames are, instead of the content area.", new[] { "body" }, v =>
            v.Trim() == "body" ? "body" : throw new FormatException("'" + v + "' is not an area; use body.")) with { Bindable = false });
        place.Add(Choice("zone", "A zone of a letter standard as standard:zone, such as din5008-b:information-block: the content starts at its top-left corner and is as wide as the zone. Replaces anchor, x, y and width.", AxtValues.ZoneValues,
            v => AxtValues.Zone(v)) with
        { Bindable = false, Pattern = "[A-Za-z0-9][A-Za-z0-9._\\-]*:[A-Za-z0-9][A-Za-z0-9._\\-]*",
            OptionsParser = (v, o) => AxtValues.Zone(v, o.LetterStandards) });
        place.Add(A("avoid", TemplateAttributeKind.Boolean, "Keep the text of the flow away from the placed content, on a layer or in the flow. In the flow the layout runs again until the placed content stays where it is."));
        place.Add(Choice("wrap", "With avoid, on a layer or in the flow without relative-to: how the text of the flow wraps around the content, as around a float: on the wider side, line by line (largest), only on the left, only on the right, on both sides, or above and below only (top-and-bottom). Without it, the text runs on the wider side.", AxtValues.TextWrapValues,
            v => AxtValues.TextWrap(v)) with { Bindable = false });
        place.Add(A("wrap-gap", TemplateAttributeKind.Length, "With avoid, in the flow: the distance between the text and the placed content; 4 by default."));
        place.Add(Choice("wrap-shape", "With wrap: the outline the text wraps along: the content's box, the ellipse inside it, or the polygon of wrap-outline.", AxtValues.FloatShapeValues,
            v => AxtValues.FloatShape(v)) with { Default = "rectangle", Bindable = false });
        place.Add(A("wrap-outline", TemplateAttributeKind.Text, "With wrap: the corners of a polygon outline as fractions of the content's box, separated by commas, such as '0 0, 1 0, 0.5 1'; 3 to 256 corners. Implies wrap-shape=\"polygon\".", AxtValues.Outline));
        place.Add(A("rotate", TemplateAttributeKind.Number, "On a layer, without zone or relative-to: the angle in degrees the content is turned by, counter-clockwise, such as 90 for text up the margin. The anchor or position applies to the box around the turned content."));
        place.Add(A("opacity", TemplateAttributeKind.Number, "Without relative-to (and on a layer without zone): the opacity of the whole placed content, from 0 to 1. It is drawn as one transparency group. Wins over the CSS opacity property.") with { Default = "1" });
        place.AddRange(LayerItemAttributes());
        place.AddRange(RelativeAttributes());
        elements.Add(E("place", "Content at a fixed position: on a layer, a fixed page, or the current page of a flow; or, with relative-to, next to another element.", ElementKind.Place, L | B, B, true, place.ToArray()));
        elements.Add(E("connect", "A connector line from one named element to another, with arrowheads.", ElementKind.Connect, L | B, 0, false,
            A("from", TemplateAttributeKind.Text, "The id of the element the connector starts at, or zone:name for a zone of the master.") with { Required = true },
            A("to", TemplateAttributeKind.Text, "The id of the element it ends at, or zone:name for a zone of the master.") with { Required = true },
            Point("from-anchor", "Where it leaves the first element; by default the edge that faces the other. A box anchor, a baseline (first-baseline 0.5) or fractions of the box (at(0.25 1))."),
            Point("to-anchor", "Where it reaches the second element; by default the edge that faces the other. A box anchor, a baseline or at(x y), as for from-anchor."),
            Choice("routing", "How the line runs.", AxtValues.RoutingValues,
                v => AxtValues.Routing(v)) with { Default = "straight" },
            Choice("arrow", "Which ends carry an arrowhead.", AxtValues.ArrowValues,
                v => AxtValues.Arrow(v)) with { Default = "end" },
            A("stroke", TemplateAttributeKind.Color, "Line colour."),
            A("stroke-width", TemplateAttributeKind.Length, "Line width.") with { Default = "0.75" },
            Choice("dash", "Dash pattern.", AxtValues.DashValues,
                v => AxtValues.Dash(v)) with { Default = "solid" },
            Choice("box", "Whether the anchors are measured on the outer boxes or the content.", AxtValues.BoxValues,
                v => AxtValues.Box(v)) with { Default = "border" },
            Choice("z-order", "Whether the line is drawn above or below the page content.", AxtValues.ZOrderValues,
                v => AxtValues.ZOrder(v)) with { Default = "front" },
            Choice("fragment", "For elements on several pages: a connector on the first, the last or every page both share.", AxtValues.FragmentValues,
                v => AxtValues.Fragment(v)) with { Default = "first" },
            A("layer", TemplateAttributeKind.Text, "The named content layer the connector is on, such as Wiring: readers switch it on and off in the layers panel of the viewer. Switched off, the connector does not show on screen or on paper."),
            Choice("artifact", "What the connector is marked as in a tagged document: a background, pagination or layout artifact, on a layer and in the flow alike. A connector is never part of the reading order; without artifact it is a plain artifact.", AxtValues.ConnectorArtifactValues,
                v => AxtValues.ConnectorArtifact(v))));
        var flow = new List<TemplateAttributeDefinition>
        {
            Fixed("master", TemplateAttributeKind.Name, "The master to use; the default master without one. With master-first, master-last, master-left or master-right, the master of the pages no other rule picks.")
        };
        flow.AddRange(MasterRuleAttributes("the flow"));
        flow.Add(A("spacing", TemplateAttributeKind.Length, "Space between the blocks of the flow."));
        flow.Add(SectionStart("the flow"));
        flow.AddRange(PageNumberingAttributes());
        elements.Add(E("flow", "Content that pages itself onto pages of a master.", ElementKind.Flow, D, B, true, flow.ToArray()));
        var merge = new List<TemplateAttributeDefinition>
        {
            Fixed("each", TemplateAttributeKind.Expression, "'item in list', for example 'r in records'. loop.index (from 0), loop.number (from 1), loop.count, loop.first and loop.last are set inside.") with { Required = true },
            Fixed("master", TemplateAttributeKind.Name, "The master to use; the default master without one. With master-first, master-last, master-left or master-right, the master of the pages no other rule picks.")
        };
        merge.AddRange(MasterRuleAttributes("each record"));
        merge.Add(A("spacing", TemplateAttributeKind.Length, "Space between the blocks of each record."));
        merge.Add(SectionStart("each record"));
        merge.AddRange(PageNumberingAttributes());
        elements.Add(E("merge", "Data merge: one flow per item of a list, so every record starts on a new page and {page.section-number} and {page.section-count} count its own pages.", ElementKind.Merge, D, B, true, merge.ToArray()));
        // Sheets of labels: one label per item, placed on the grid of a label format; as many sheets as the items need.
        elements.Add(E("label-sheet", "Sheets of labels: one label per item of a list, placed on the grid of a label format, as many sheets as the items need. The content is the content of one label, with the item variable and loop set. Sheets are fixed pages of the format's size, without margins, header or footer. Content taller than its label stops the layout, unless overflow says to clip or shrink it.", ElementKind.LabelSheet, D, B, true,
            Choice("format", "The label sheet, by maker and product code: avery-l7163 (A4, 2 × 7), avery-5160 (US Letter, 3 × 10), zweckform-3475 (A4, 3 × 8) and the others of LabelFormats, or the id of a sheet of TemplateOptions.LabelFormats.", AxtValues.LabelFormatValues,
                v => AxtValues.LabelFormat(v)) with
            { Required = true, Pattern = "[A-Za-z0-9][A-Za-z0-9._\\-]*",
                OptionsParser = (v, o) => AxtValues.LabelFormat(v, o.LabelFormats) },
            Fixed("each", TemplateAttributeKind.Expression, "'item in list', for example 'a in addresses': one label per item. loop.index (from 0), loop.number (from 1), loop.count, loop.first and loop.last are set inside.") with { Required = true },
            A("padding", TemplateAttributeKind.Length, "The space between the edge of a label and its content.") with { Default = "6pt" },
            A("skip", TemplateAttributeKind.WholeNumber, "The number of labels already used on the first sheet; they stay empty, row by row from the top left. From 0 to one less than the labels on a sheet.") with { Default = "0" },
            Choice("overflow", "What happens to content taller than its label: fail stops the layout and names the label, clip cuts it off at the padding, shrink-to-fit makes it smaller.", AxtValues.OverflowValues,
                v => AxtValues.Overflow(v)) with { Default = "fail" },
            A("outlines", TemplateAttributeKind.Boolean, "Whether to draw the outline of every label, for a test print on plain paper.") with { Default = "false" }));
        var page = new List<TemplateAttributeDefinition>
        {
            A("size", TemplateAttributeKind.PageSize, "Page size."),
            Fixed("master", TemplateAttributeKind.Name, "A master whose header, footer and layers the page uses."),
            A("printer", TemplateAttributeKind.Text, "The label printer of every barcode on the page, as printer on <document> names it; it wins over the printer of the document, and none turns it off for this page. A bound value that is empty leaves the page on the printer of the document.")
        };
        page.AddRange(FixedPageAttributes());
        page.AddRange(FoldAttributes());
        elements.Add(E("page", "A fixed page with placed content; any size per page.", ElementKind.Page, D, B, true, page.ToArray()));
        var spread = new List<TemplateAttributeDefinition>
        {
            A("size", TemplateAttributeKind.PageSize, "The size of one page; the spread is twice as wide. Without it, the size of the master, or A4."),
            Fixed("master", TemplateAttributeKind.Name, "A master whose size (of one page), header, footer and layers the spread uses."),
            Fixed("gutter", TemplateAttributeKind.Length, "How much of the spread at the spine shows on both pages, so nothing is lost in the binding.") with { Default = "0" }
        };
        spread.AddRange(FixedPageAttributes());
        elements.Add(E("spread", "Two facing pages laid out as one sheet twice as wide, such as a double-page picture in a picture book: the content runs across the spine, and the spread adds a left and a right page, each showing its half. Takes the same content as a fixed <page>.", ElementKind.Spread, D, B, true, spread.ToArray()));
        elements.Add(E("fold-panel", "The content of one panel of a folded fixed page (fold on the page or its master), from the top margin down.", ElementKind.Panel, B, B, true,
            Fixed("n", TemplateAttributeKind.WholeNumber, "The panel, from 1, counted from the left as the page is seen.") with { Required = true }));
        // Starts a new page from here with another master (and its margins and header and footer), or up to the
        // next right-hand (odd) or left-hand (even) page, with a blank page in between when one is needed.
        elements.Add(E("page-break", "Starts a new page, optionally with another master, or on a right-hand or left-hand page. A break at the top of a page that is still empty adds no page: it only switches the master. Use <blank-page> for a blank page on purpose.", ElementKind.PageBreak, B, 0, false,
            Fixed("master", TemplateAttributeKind.Name, "The master of the pages after the break."),
            Choice("to", "The page the content continues on: next (the default), right or odd (a right-hand, odd page), left or even (a left-hand, even page). With right or left, a blank page goes in when the next page is on the other side; page numbers and odd and even headers count it. Inside columns, a table or a story, right and left work like next.", AxtValues.SectionStartValues,
                v => AxtValues.SectionStart(v)) with { Default = "next", Bindable = false },
            Fixed("suppress-master-content", TemplateAttributeKind.Boolean, "With to=\"right\" or to=\"left\": whether a blank page that goes in leaves out the layers, header and footer of its master.") with { Default = "false" },
            Fixed("new-section", TemplateAttributeKind.Boolean, "Whether the page after the break starts a section of its own, as a section break of a word processor: it is a first page, with the first-page header, footer, size and margins of its master, and {page.section-number} and {page.section-count} count from it.") with { Default = "false" }));
        // Adds a blank page on purpose: one at the top of a page that is still empty is what a page break does not do.
        elements.Add(E("blank-page", "Adds a blank page on purpose, also at the top of a page that is still empty. Content after it continues on the next page, with the current master. A document may hold at most 10,000 blank pages.", ElementKind.BlankPage, B, 0, false,
            Fixed("master", TemplateAttributeKind.Name, "The master of the blank page; by default the current one. The blank page has the master's layers, header and footer."),
            Fixed("suppress-master-content", TemplateAttributeKind.Boolean, "Whether the blank page leaves out the layers, header and footer of its master, so it stays truly empty.") with { Default = "false" }));

        // Blocks.
        elements.Add(E("text", "A paragraph with inline content: text, bindings, <span>, <strong>, <em>, <br/>, and pictures (<image>, <svg>, <inline>) in the line.", ElementKind.Text, B, I, true, TextAttributes()));
        var heading = new List<TemplateAttributeDefinition>
        {
            A("level", TemplateAttributeKind.WholeNumber, "Level from 1 to 6.") with { Required = true }
        };
        heading.AddRange(HeadingAttributes());
        elements.Add(E("heading", "A heading of a given level.", ElementKind.Heading, B, Ctx.Inline, true, heading.ToArray()));
        elements.Add(E("appendix", "Starts the appendix: level-1 headings after it are numbered with the <appendix> format of the numbering, from A again.", ElementKind.Appendix, B, 0, false));
        elements.Add(E("caption", "A numbered caption after the figure or table it belongs to, in the style class caption: 'Abbildung 2.1: …'. Its text is plain: inline elements inside keep their text, not their style.", ElementKind.Caption, B, Ctx.Inline, true,
            Choice("kind", "The kind of caption, counted on its own.", AxtValues.CaptionKindValues,
                v => AxtValues.CaptionKind(v)) with { Required = true, Bindable = false },
            Classes(),
            Choice("align", "Alignment.", AxtValues.AlignValues,
                v => AxtValues.Align(v)),
            A("list", TemplateAttributeKind.Boolean, "Whether the caption is listed in <list-of>.") with { Default = "true" },
            A("list-title", TemplateAttributeKind.Text, "A shorter title for <list-of>.")));
        var toc = new List<TemplateAttributeDefinition>
        {
            Fixed("depth", TemplateAttributeKind.WholeNumber, "The deepest heading level listed, 1 to 6.") with { Default = "3" }
        };
        toc.AddRange(ListAttributes());
        toc.Add(Fixed("links", TemplateAttributeKind.Boolean, "Whether each entry is a link to its heading.") with { Default = "true" });
        toc.Add(Choice("scope", "Which headings are listed: the document's, or those of the chapter the table is in (a mini table of contents).", AxtValues.TocScopeValues,
            v => AxtValues.TocScope(v)) with { Default = "document", Bindable = false });
        elements.Add(E("toc", "A table of contents: numbered headings with hanging numbers, dot leaders and page labels, each a link to its heading.", ElementKind.Toc, B, 0, false, toc.ToArray()));
        var listOf = new List<TemplateAttributeDefinition>
        {
            Choice("kind", "The kind of caption listed.", AxtValues.ListKindValues,
                v => AxtValues.CaptionKind(v)) with { Required = true, Bindable = false }
        };
        listOf.AddRange(ListAttributes());
        listOf.Add(Fixed("links", TemplateAttributeKind.Boolean, "Whether each entry is a link to its caption.") with { Default = "true" });
        elements.Add(E("list-of", "A list of the captions of one kind: list of figures, tables, equations or listings.", ElementKind.ListOf, B, 0, false, listOf.ToArray()));
        elements.Add(E("index", "An alphabetical index of the terms marked with <index-term>, grouped by letter, with page ranges.", ElementKind.Index, B, 0, false, ListAttributes()));
        elements.Add(E("footnote", "A footnote: its number where it stands, the note at the bottom of the page the reference lands on, in the style class footnote. Its text is plain: inline elements inside keep their text, not their style.", ElementKind.Footnote, I, I, true));
        elements.Add(E("endnote", "An endnote: its number where it stands, in the style class endnote-ref; the note is listed by the next <endnotes>, in the style class endnote. Endnotes are numbered through the document, apart from footnotes. Its text is plain: inline elements inside keep their text, not their style.", ElementKind.Endnote, I, I, true));
        elements.Add(E("side-note", "A side note: a short note in the outside margin beside the line it stands in, in the style class side-note; it shows nothing in the text. Give the pages a margin of 25 mm or more. Its text is plain: inline elements inside keep their text, not their style.", ElementKind.SideNote, I, I, true));
        elements.Add(E("endnotes", "Lists the endnotes referenced with <endnote> since the previous <endnotes>, or since the start of the document: at the end of a chapter or of the document.", ElementKind.Endnotes, B, 0, false,
            A("title", TemplateAttributeKind.Text, "A heading above the notes, such as Notes; none by default, and none when there are no notes."),
            Fixed("level", TemplateAttributeKind.WholeNumber, "The level of the heading, 1 to 6.") with { Default = "2" }));
        elements.Add(E("index-term", "Marks a term for the <index>. With content, the content shows and the term is the content (or the term attribute); without, the place is marked and nothing shows.", ElementKind.IndexTerm, I, I, true,
            A("term", TemplateAttributeKind.Text, "The term as it is listed in the index; the content by default."),
            A("sub", TemplateAttributeKind.Text, "A sub-entry listed under the term.")));
        elements.Add(E("span", "Inline text with a style class or its own style.", ElementKind.Span, I, I, true,
            Classes(),
            A("color", TemplateAttributeKind.Color, "Text colour."),
            A("size", TemplateAttributeKind.Length, "Font size."),
            Choice("weight", "Font weight.", AxtValues.WeightValues,
                v => AxtValues.Weight(v)),
            A("bold", TemplateAttributeKind.Boolean, "Bold text."),
            A("italic", TemplateAttributeKind.Boolean, "Italic text."),
            A("underline", TemplateAttributeKind.Boolean, "Underlined text."),
            A("strike", TemplateAttributeKind.Boolean, "Struck-through text."),
            A("highlight", TemplateAttributeKind.Color, "A colour painted behind the text of the span, like a highlighter."),
            Fixed("font", TemplateAttributeKind.Text, "Font family."),
            A("lang", TemplateAttributeKind.Text, "The language of the span when it differs from its paragraph's (BCP 47): a Span with /Lang in a tagged document, so screen readers switch pronunciation.")));
        // A link inside text; to= names the id of an element of the same document (a heading, table or figure), href= a web
        // address or other URI. A tagged document writes it as a Link with its annotation and description.
        elements.Add(E("link", "A link inside text: to a web address or other URI (href) or to an element of the document (to, its id), in the style class link. A tagged document writes it as a Link element with its annotation and description. Not the stylesheet <link> of the document, which has rel and stands outside the flows.", ElementKind.InlineLink, I, I, true,
            Classes(),
            A("href", TemplateAttributeKind.Text, "The address, such as https://example.com or mailto:office@example.com.") with { Invariant = true },
            A("to", TemplateAttributeKind.Text, "The id of the element of the same document the link goes to, such as a heading or table."),
            A("description", TemplateAttributeKind.Text, "What the link does, for assistive technology (/Contents); the link text by default. Takes fields, such as {page-of('x')}.") with { Fields = true }));
        // Text that opens an attached file: its name is the name of an <attachment> in the document.
        elements.Add(E("attachment-link", "Text that opens a file attached with <attachment>, in the style class link: a file attachment annotation covers the text of each line, as Rich.AttachmentLink does in C#. A tagged document writes it as an Annot element with its annotation and description.", ElementKind.AttachmentLink, I, I, true,
            Classes(),
            A("name", TemplateAttributeKind.Text, "The name of the attached file, as the name of its <attachment>.") with { Required = true },
            A("description", TemplateAttributeKind.Text, "What the annotation does, for assistive technology (/Contents); the text by default.")));
        elements.Add(E("strong", "Strong (bold) inline text.", ElementKind.Strong, I, I, true, Classes()));
        elements.Add(E("em", "Emphasised (italic) inline text.", ElementKind.Em, I, I, true, Classes()));
        elements.Add(E("br", "A line break.", ElementKind.Br, I, 0, false));
        // A named position in a line of text (InlineMark): the target of relative-to and of connectors, and with key= and
        // value= the value recorded for the page it lands on, for {first-mark(key)} and {last-mark(key)}.
        elements.Add(E("mark", "A named position inside the text, of zero width: its id is a target of the relative-to attribute of <place> and of <connect>, at the point of the line where it stands. With key and value it records the value for the page it lands on, read back with {first-mark('key')} and {last-mark('key')}, such as the first and last headword of a dictionary page. It draws nothing; unlike the HTML element of the same name it does not highlight text. The name follows Rich.Mark in C#, where a mark is a position in the text, as in a bookmark.", ElementKind.InlineMark, I, 0, false,
            A("key", TemplateAttributeKind.Text, "The key a value is recorded under, such as entry; use it with value. Without it the mark is only a named position, and needs an id."),
            A("value", TemplateAttributeKind.Text, "With key: the text recorded, such as a dictionary headword.")));
        // A drawing in a line of text: it moves with its line and wraps with the word it touches.
        elements.Add(E("inline", "A small picture or SVG drawing inside a line of text, such as a symbol in the rules of a game, scaled to its box; it moves with its line and wraps with the word it touches. In a tagged document a picture with alt is a Figure inside the paragraph; without alt, or with an empty one, it is decoration (an artifact). Rich.Inline does the same in C#.", ElementKind.InlinePicture, I, 0, false,
            A("src", TemplateAttributeKind.Resource, "Resource address of the picture or SVG drawing: a path, a data URI such as data:image/svg+xml;base64,…, or a URL when URL loading is on. Takes bindings, as the src of <image> does.") with { Required = true },
            A("width", TemplateAttributeKind.Length, "Width; with only a height, the width follows the aspect ratio. With neither, the picture has its natural size."),
            A("height", TemplateAttributeKind.Length, "Height above the baseline; with only a width, the height follows the aspect ratio."),
            A("baseline-shift", TemplateAttributeKind.Length, "How far the bottom of the picture sits above the baseline, such as 1pt; a negative value, such as -1pt, lowers it below the baseline.") with { Default = "0" },
            A("alt", TemplateAttributeKind.Text, "Alternative text: what the picture shows, such as one mana, for assistive technology in a tagged document. Left out, empty or white space only, the picture is decoration (an artifact).")));
        // Tallies: <tally key value/> adds its value to the total of its key and shows nothing; {page-sum('key')},
        // {carried-sum('key')}, {running-sum('key')} and {sum('key')} show what they summed up.
        elements.Add(E("tally", "Adds an amount to a total under a key on the page the text lands on, and shows nothing: {page-sum('key')} shows the subtotal of the page, {carried-sum('key')} the total of the pages before, {running-sum('key')} the total up to the end of the page and {sum('key')} the total of the document.", ElementKind.Tally, I, 0, false,
            A("key", TemplateAttributeKind.Text, "The key, such as amount.") with { Required = true },
            A("value", TemplateAttributeKind.Number, "The amount, such as {line.amount}.") with { Required = true }));
        elements.Add(E("field", "A field by name: any built-in field written as inside braces, such as page.count, doc.words or sum('amount'), or a field registered in TemplateOptions.Fields. It also takes a reserve text, which the brace form does not, and the format as an attribute.", ElementKind.FieldElement, I, 0, false,
            Fixed("name", TemplateAttributeKind.Text, "The field, such as page.count, section.pages, doc.words, sum('amount') or ref('fig-1'), or the name of a registered field; a registered field wins over a built-in one of the same name.") with { Required = true, Verbatim = true },
            A("format", TemplateAttributeKind.Text, "A .NET format string for the value, such as N0, N2 or yyyy-MM-dd, in the render culture.") with { Invariant = true },
            A("reserve", TemplateAttributeKind.Text, "Text shown, and room taken, while the value is not known yet, such as 99 for a page count.")));
        elements.Add(E("space", "Vertical space.", ElementKind.Space, B, 0, false,
            A("height", TemplateAttributeKind.Length, "Height of the space.") with { Required = true }));
        elements.Add(E("box", "A box around content, with padding, fill, border and rounded corners.", ElementKind.Box, B, B, true,
            Classes(),
            R("padding", "Padding; em is of the box's font size, % of the width it has."),
            A("padding-top", TemplateAttributeKind.Length, "Padding above the content; it wins over padding there. em is of the box's font size, % of the width it has.", v => AxtValues.RelativeLength(v)),
            A("padding-right", TemplateAttributeKind.Length, "Padding right of the content; it wins over padding there.", v => AxtValues.RelativeLength(v)),
            A("padding-bottom", TemplateAttributeKind.Length, "Padding below the content; it wins over padding there.", v => AxtValues.RelativeLength(v)),
            A("padding-left", TemplateAttributeKind.Length, "Padding left of the content; it wins over padding there.", v => AxtValues.RelativeLength(v)),
            A("fill", TemplateAttributeKind.Color, "Background colour."),
            A("stroke", TemplateAttributeKind.Color, "Border colour."),
            A("stroke-width", TemplateAttributeKind.Length, "Border width."),
            A("radius", TemplateAttributeKind.Length, "Corner radius."),
            R("space-before", "Space above the box; em is of its font size, % of the width it has."),
            R("space-after", "Space below the box; em is of its font size, % of the width it has."),
            A("height", TemplateAttributeKind.Length, "The height of the box, padding and border included, such as 773pt for a page frame: the box is at least this tall, and content that needs more room makes it taller. Wins over the CSS height property."),
            A("min-height", TemplateAttributeKind.Length, "The smallest height of the box, padding and border included; the larger of height and min-height applies. Wins over the CSS min-height property."),
            Choice("split", "Whether a box that does not fit on the page breaks there: none moves it whole, closed repeats the border on each part, open leaves it open at the cut, without padding there.", AxtValues.BoxSplitValues,
                v => AxtValues.BoxSplit(v)) with { Default = "none" }));
        var list = new List<TemplateAttributeDefinition>
        {
            Choice("marker", "The bullet or number in front of each item.", AxtValues.ListMarkerValues,
                v => AxtValues.ListMarker(v)) with { Default = "disc" },
            A("start", TemplateAttributeKind.WholeNumber, "The number of the first item of a numbered list.") with { Default = "1" },
            A("indent", TemplateAttributeKind.Length, "The indent of the items; the markers stand in it.") with { Default = "18pt" }
        };
        list.AddRange(ListTextAttributes("every item with inline text"));
        elements.Add(E("list", "A bullet or numbered list: one <item> per entry, with its bullet or number in the indent beside the first line. In a tagged document the list is an L element, each item an LI with its marker as Lbl and its content as LBody, and the list has the /ListNumbering of its marker.", ElementKind.List, B, Li, false, list.ToArray()));
        elements.Add(E("item", "One entry of a <list>, or one step of <steps>: inline text, or block content such as paragraphs and nested lists.", ElementKind.ListItem, Ctx.ListItems, B, true, ListTextAttributes("this item, when it holds inline text; they win over those of the list")));
        // Steps: a list laid out as a procedure, one piece per step with its number in a round badge.
        elements.Add(E("steps", "Numbered steps, such as the instructions of a manual: one <item> per step, with its number in a round badge, its content in the style class step and, with a <step-picture> inside the item, a picture beside it. Each step is kept together.", ElementKind.Steps, B, Li, false,
            A("start", TemplateAttributeKind.WholeNumber, "The number of the first step.") with { Default = "1" },
            A("picture-width", TemplateAttributeKind.Length, "The width of the pictures beside the steps; a third of the width by default.")));
        elements.Add(E("step-picture", "The picture beside one step: directly inside an <item> of <steps>, such as an image or a drawing.", ElementKind.StepPicture, B, B, true));
        // A notice is a safety panel as in a manual: the level names the hazard and colours the signal word and its panel.
        elements.Add(E("notice", "A safety notice, as in a manual: a panel with the signal word in the safety colour of its level, and the message below it, in the style classes notice and notice-danger, notice-warning, notice-caution or notice-notice. A <notice-symbol> inside it stands beside the message.", ElementKind.Notice, B, B, true,
            Choice("level", "The hazard level: danger (white DANGER on red), warning (black WARNING on orange), caution (black CAUTION on yellow) or notice (white NOTICE on blue, about property damage, without the safety alert symbol).", AxtValues.NoticeLevelValues,
                v => AxtValues.NoticeLevel(v)) with { Required = true, Bindable = false },
            A("signal-word", TemplateAttributeKind.Text, "The word in the panel, such as WARNUNG in a German manual; the English word of the level by default.")));
        elements.Add(E("notice-symbol", "The symbol beside the message of a notice, such as a safety sign: directly inside a <notice>.", ElementKind.NoticeSymbol, B, B, true));
        elements.Add(E("keep-together", "Content that stays on one page; content taller than a page breaks.", ElementKind.KeepTogether, B, B, true));
        // Columns: content that runs down several columns side by side, falling to the next page when the page is full.
        // A <span-columns> inside runs across all the columns, as a headline does.
        elements.Add(E("columns", "Content that runs down several columns side by side and continues on the next page, as in a newspaper. <span-columns> inside runs across all columns.", ElementKind.MultiColumns, B, B, true,
            A("count", TemplateAttributeKind.WholeNumber, "The number of columns, 1 to 12.") with { Required = true },
            R("gap", "The space between two columns; em is of the font size, % of the width the columns have together.") with { Default = "12" },
            A("balance", TemplateAttributeKind.Boolean, "Whether the columns of the last page are made equally long; false fills them one after the other.") with { Default = "true" },
            A("rule", TemplateAttributeKind.Color, "The colour of a rule in the middle of the gap between columns that hold content; none by default."),
            A("rule-width", TemplateAttributeKind.Length, "The width of the rule.") with { Default = "0.5" },
            Choice("rule-style", "How the rule is drawn: solid, dashed, dotted, double, groove, ridge, inset or outset. Inset draws as ridge and outset as groove, as CSS draws column rules.", AxtValues.BorderStyleValues,
                v => AxtValues.BorderStyle(v)) with { Default = "solid" },
            A("vertical-justify", TemplateAttributeKind.Boolean, "Whether the lines of a column the content leaves for the next column are spread to fill the column's height.") with { Default = "false" }));
        elements.Add(E("span-columns", "Content across all columns of the <columns> it sits in, such as a headline or a wide picture.", ElementKind.SpanColumns, B, B, true));
        // A float: content at the left or right edge of the column (or on its own, centered) that the content after it
        // wraps around.
        elements.Add(E("float", "Content at the left or right edge, or in the middle, of the column; the content after it wraps around it.", ElementKind.Float, B, B, true,
            Choice("side", "Where the float sits: left or right, or center for text on both sides of it.", AxtValues.SideValues,
                v => AxtValues.Side(v)) with { Required = true, Bindable = false },
            A("width", TemplateAttributeKind.Length, "The width of the float.") with { Required = true },
            R("gap", "The space between the float and the text beside it; em is of the font size, % of the column width.") with { Default = "8" },
            Choice("shape", "The outline the text wraps along: the float's box, the ellipse inside it, or the polygon of outline.", AxtValues.FloatShapeValues,
                v => AxtValues.FloatShape(v)) with { Default = "rectangle", Bindable = false },
            A("outline", TemplateAttributeKind.Text, "A polygon the text wraps along, such as the outline of a cut-out picture: the corners as fractions of the float's box, separated by commas, such as '0 0, 1 0, 0.5 1'; 3 to 256 corners. Implies shape=\"polygon\".", AxtValues.Outline)));
        // A shape: text inside a named outline (an ellipse, a speech bubble, a polygon of corners given as
        // fractions of the box) or any outline as SVG path data stretched to the box.
        elements.Add(E("shape", "Text set inside a shape, such as a speech bubble on a picture: an ellipse, a speech bubble, a polygon, or any outline given as SVG path data. The lines follow the outline and the text sits in the middle; the shape moves as a whole.", ElementKind.Shape, B, B, true,
            Choice("kind", "The outline: ellipse, speech-bubble, or polygon with outline. Ignored when path is given.", AxtValues.ShapeKindValues,
                v => AxtValues.ShapeKind(v)) with { Default = "ellipse" },
            A("path", TemplateAttributeKind.Text, "An outline as SVG path data, such as 'M 0 0 L 100 0 L 50 80 Z', stretched to fill the shape's box; it wins over kind.", AxtValues.Path),
            A("width", TemplateAttributeKind.Length, "The width of the shape's box; at most the width of the column.") with { Required = true },
            A("height", TemplateAttributeKind.Length, "The height of the shape's box.") with { Required = true },
            A("fill", TemplateAttributeKind.Color, "The colour inside the shape; none by default."),
            A("stroke", TemplateAttributeKind.Color, "The colour of the outline; none by default."),
            A("stroke-width", TemplateAttributeKind.Length, "The width of the outline.") with { Default = "1" },
            R("padding", "The space kept between the outline and the text; em is of the font size, % of the column width.") with { Default = "4" },
            A("outline", TemplateAttributeKind.Text, "For kind=\"polygon\": the corners as fractions of the box, separated by commas, such as '0 0, 1 0, 0.5 1'; 3 to 256 corners.", AxtValues.Outline),
            A("tail", TemplateAttributeKind.Text, "For kind=\"speech-bubble\": where the tail points, as fractions of the box, such as '0.2 1.3' below the bottom-left; below the left part by default.", v => AxtValues.FractionPoint(v))));
        // A backdrop: content that stays readable over a picture it sits on; auto picks the box, the outline or the shadow
        // from the picture under it when the page is drawn.
        elements.Add(E("backdrop", "Content that stays readable over a picture: a soft box behind it, an outline around its letters or a shadow under them. auto chooses one from the picture under the content when the page is drawn.", ElementKind.Backdrop, B, B, true,
            Choice("kind", "The backdrop: auto, box, outline, shadow or none.", AxtValues.BackdropValues,
                v => AxtValues.Backdrop(v)) with { Default = "auto" },
            A("color", TemplateAttributeKind.Color, "The colour of the box, outline or shadow; by default black or white, whichever contrasts more with the text."),
            A("opacity", TemplateAttributeKind.Number, "How opaque the box and the shadow are, from 0 to 1; the outline is always opaque.") with { Default = "0.7" },
            R("padding", "The space between the edge of the area and the content, on every side; em is of the font size, % of the column width.") with { Default = "6" }));
        // A turned unit in the flow: the angle it is laid out at, and the layout width of the content.
        elements.Add(E("rotate", "Content turned by an angle in the flow: the box around the turned content takes the room.", ElementKind.Rotate, B, B, true,
            A("degrees", TemplateAttributeKind.Number, "The angle in degrees, counter-clockwise.") with { Required = true },
            A("width", TemplateAttributeKind.Length, "The width the content is laid out at before it is turned; by default as wide as it needs.")));
        elements.Add(E("first-fit", "Content laid out once for each value from 'from' to 'to' in steps of 'step', with the value in the variable that 'var' names; the layout keeps the first that fits the height, or the last when none fits. Use it for text at the largest size that fits a box: from=\"10pt\" to=\"7pt\" step=\"0.5pt\" with size=\"{size}\" inside. The choices cannot hold headings, captions, notes, index terms, marks or tallies. FirstFit does the same in C#.", ElementKind.FirstFit, B, B, true,
            A("height", TemplateAttributeKind.Length, "The height the content must fit. The element is as tall, or as tall as the last choice when that is taller.") with { Required = true },
            A("from", TemplateAttributeKind.Length, "The first value, such as the largest text size. A bare number is points.") with { Required = true },
            A("to", TemplateAttributeKind.Length, "The last value, such as the smallest text size. A bare number is points.") with { Required = true },
            A("step", TemplateAttributeKind.Length, "The distance between two values; positive. From 'from' to 'to' there are at most 256 values.") with { Required = true },
            Fixed("var", TemplateAttributeKind.Name, "The name of the variable that holds the value, in points, inside the content.") with { Default = "size" },
            Choice("valign", "Where a choice that is shorter than the height sits in it.", AxtValues.VerticalValues,
                v => AxtValues.Vertical(v)) with { Default = "top" }));
        // A drop cap is the opening letter of a paragraph set into the page: large, set over several lines beside
        // the text, and the text flowed around it.
        elements.Add(E("drop-cap", "A paragraph that starts with a large initial letter set down into the first lines, in the style class drop-cap. Its text is plain: inline elements inside keep their text, not their style.", ElementKind.DropCap, B, Ctx.Inline, true,
            A("lines", TemplateAttributeKind.WholeNumber, "How many lines the initial letter reaches down.") with { Default = "3" },
            Choice("align", "Paragraph alignment.", AxtValues.AlignValues,
                v => AxtValues.Align(v)),
            Classes(),
            Fixed("cap-class", TemplateAttributeKind.Text, "Style classes of the initial letter, on top of drop-cap.")));
        // A story is article content described once: fed to frames that place it on the body area of fixed pages, it carries
        // over from a full frame to the next, over as many pages as the frames need.
        elements.Add(E("story", "An article that runs through the frames that fixed pages add with <frame>, in the order the frames are added, like linked text frames in a magazine.", ElementKind.Story, D, B, true,
            Fixed("name", TemplateAttributeKind.Name, "The name the frames refer to.") with { Required = true },
            Fixed("continued-on", TemplateAttributeKind.Text, "The line at the bottom of a frame when the story continues on another page; {page} stands for the page label. Empty for none.") with { Default = "Continued on page {page}" },
            Fixed("continued-from", TemplateAttributeKind.Text, "The line at the top of a frame that continues the story from another page; {page} stands for the page label. Empty for none.") with { Default = "Continued from page {page}" },
            Choice("overflow", "What happens to text that does not fit in the last frame: fail stops, clip leaves it out.", AxtValues.StoryOverflowValues,
                v => AxtValues.Overflow(v)) with { Default = "fail", Bindable = false },
            Fixed("vertical-justify", TemplateAttributeKind.Boolean, "Whether the lines of a full frame column are spread to fill its height.") with { Default = "false" }));
        // A frame: a rectangle on a fixed page in which a <story> runs, measured from the top-left corner of the body area;
        // with panel, the frame fills one panel of a folded page instead, and x, y, width and height are replaced by panel.
        elements.Add(E("frame", "A frame on a fixed page that a <story> runs through, measured from the top-left of the body area (below the header); or, with panel, one panel of a folded page.", ElementKind.Frame, B, 0, false,
            Fixed("story", TemplateAttributeKind.Name, "The name of the story.") with { Required = true },
            A("x", TemplateAttributeKind.Length, "The distance from the left of the body area; % is of the body width, em of the base font size.") with { Default = "0", Parser = v => AxtValues.RelativeLength(v) },
            A("y", TemplateAttributeKind.Length, "The distance from the top of the body area; % is of the body height, em of the base font size.") with { Default = "0", Parser = v => AxtValues.RelativeLength(v) },
            A("width", TemplateAttributeKind.Length, "The width of the frame, such as 50%; required without panel.") with { Parser = v => AxtValues.RelativeLength(v) },
            A("height", TemplateAttributeKind.Length, "The height of the frame; without it, the frame reaches down to the bottom of the body area.") with { Parser = v => AxtValues.RelativeLength(v) },
            Fixed("panel", TemplateAttributeKind.WholeNumber, "On a folded page: the panel the frame fills, from 1, counted from the left as the page is seen; inside its fold margin, between the top and bottom margins. Replaces x, y, width and height."),
            A("columns", TemplateAttributeKind.WholeNumber, "The number of columns in the frame, 1 to 12.") with { Default = "1" },
            R("gap", "The space between the columns; % is of the frame's width, em of the base font size.") with { Default = "12" }));
        // Page marks: a bleed and printer's marks, on a master (every page that uses it) or on a fixed page.
        elements.Add(E("boxes", "The page boxes of print production, on a master or a fixed page: a bleed beyond the trim box, and printer's marks outside it.", ElementKind.Boxes, M | B, 0, false,
            Fixed("bleed", TemplateAttributeKind.Length, "How far backgrounds and pictures may run past the trim; it grows the bleed box.") with { Default = "0" },
            Fixed("crop-marks", TemplateAttributeKind.Boolean, "Crop marks at the corners of the trim box.") with { Default = "false" },
            Fixed("registration-marks", TemplateAttributeKind.Boolean, "Registration marks in the middle of each side.") with { Default = "false" },
            Fixed("color-bars", TemplateAttributeKind.Boolean, "A bar of colour patches.") with { Default = "false" },
            Fixed("slug", TemplateAttributeKind.Text, "A line of text outside the trim, such as the job name.")));
        elements.Add(E("table", "A table with CSS-like column tracks, a repeating head, rows and a foot.", ElementKind.Table, B, T, false,
            A("class", TemplateAttributeKind.Classes, "Style classes, separated by spaces; every cell takes them before its own, so their text settings reach all cells."),
            A("columns", TemplateAttributeKind.Tracks, "Column tracks, for example '12mm 4fr 1fr 1fr'."),
            A("zebra", TemplateAttributeKind.Color, "Fill of every second body row."),
            Choice("lines", "Rules to draw; several separated by spaces.", AxtValues.LinesValues, v => AxtValues.Lines(v)) with { Multiple = true },
            Choice("head-lines", "Rules of the head rows, winning over lines; several separated by spaces.", AxtValues.LinesValues, v => AxtValues.Lines(v)) with { Multiple = true },
            Choice("body-lines", "Rules of the body rows, winning over lines; several separated by spaces.", AxtValues.LinesValues, v => AxtValues.Lines(v)) with { Multiple = true },
            Choice("foot-lines", "Rules of the foot rows, winning over lines; several separated by spaces.", AxtValues.LinesValues, v => AxtValues.Lines(v)) with { Multiple = true },
            A("line-color", TemplateAttributeKind.Color, "Colour of the rules."),
            A("line-width", TemplateAttributeKind.Length, "Width of the rules."),
            A("padding", TemplateAttributeKind.Text, "Cell padding: one length, or horizontal and vertical; em is of the font size, % of the width the table has.", v => AxtValues.RelativePair(v)),
            A("gap", TemplateAttributeKind.Text, "Gap between columns and rows: one length, or column and row; em is of the font size, % of the width the table has.", v => AxtValues.RelativePair(v)),
            A("repeat-head", TemplateAttributeKind.Boolean, "Repeat the head rows on every page.") with { Default = "true" },
            A("keep-rows-together", TemplateAttributeKind.Boolean, "Never split a row across pages."),
            A("row-headers", TemplateAttributeKind.WholeNumber, "How many columns, from the left, head their rows; in a tagged document their body and foot cells are TH with row scope.") with { Default = "0" },
            R("space-before", "Space above the table; em is of the font size, % of the width it has."),
            R("space-after", "Space below the table; em is of the font size, % of the width it has.")));
        elements.Add(E("head", "A head row; repeats on every page.", ElementKind.Head, T, Row, false,
            A("min-height", TemplateAttributeKind.Length, "The least height of the row, padding included; taller content still grows it. em is of the table's font size; a percentage is refused.", v => AxtValues.MinHeight(v))));
        elements.Add(E("row", "A body row of a table.", ElementKind.TableRow, T, Row, false,
            A("keep-together", TemplateAttributeKind.Boolean, "Never split this row across pages."),
            A("keep-with-next", TemplateAttributeKind.Boolean, "Move this row to the next page together with the body row after it."),
            A("fill", TemplateAttributeKind.Color, "Fill of the row."),
            A("min-height", TemplateAttributeKind.Length, "The least height of the row, padding included; taller content still grows it. em is of the table's font size; a percentage is refused.", v => AxtValues.MinHeight(v))));
        elements.Add(E("foot", "A foot row, after the last body row.", ElementKind.Foot, T, Row, false,
            A("min-height", TemplateAttributeKind.Length, "The least height of the row, padding included; taller content still grows it. em is of the table's font size; a percentage is refused.", v => AxtValues.MinHeight(v))));
        // Running values of a table. A <running> declares a named value of the table: the numbers of one column, or a
        // value per row; any cell shows it with {running.sum('hours')} or {running.count('name')}.
        elements.Add(E("running", "Names a running value of the table: the numbers of one column, or a value per body row, added up row by row. Show it in a cell with {running.sum('name')} or {running.count('name')}: in a body row up to and with that row, in <carried-forward> up to the end of the page, in <brought-forward> over the pages before, in <foot> over all rows.", ElementKind.Running, T, 0, false,
            Fixed("name", TemplateAttributeKind.Name, "The name of the value, unique within the table, such as hours.") with { Required = true },
            Fixed("column", TemplateAttributeKind.WholeNumber, "The column whose cell text is read as a number, counted from 1. Use column or value."),
            Fixed("culture", TemplateAttributeKind.Text, "With column: the culture the numbers in the column are written in, such as de-DE; the invariant culture by default."),
            Fixed("value", TemplateAttributeKind.Expression, "An expression worked out for every body row in the scope of that row, such as 'b.hours' inside a <for> over 'b in bookings'. A row whose value is empty or no number adds nothing. Use column or value.")));
        // The subtotal of the pages up to each table break, at the bottom of a page.
        elements.Add(E("carried-forward", "A row placed at the bottom of every page the table continues after: the carried-forward subtotal. The table keeps room for it on every page. It draws with the rules of the foot.", ElementKind.CarriedForward, T, Row, false,
            A("min-height", TemplateAttributeKind.Length, "The least height of the row, padding included; taller content still grows it. em is of the table's font size; a percentage is refused.", v => AxtValues.MinHeight(v))));
        elements.Add(E("brought-forward", "A row placed below the repeated head on every page the table continues on: the subtotal of the pages before. It draws with the rules of the head.", ElementKind.BroughtForward, T, Row, false,
            A("min-height", TemplateAttributeKind.Length, "The least height of the row, padding included; taller content still grows it. em is of the table's font size; a percentage is refused.", v => AxtValues.MinHeight(v))));
        elements.Add(E("cell", "A table cell: inline text, or block content.", ElementKind.Cell, Row, B, true,
            Classes(),
            A("span", TemplateAttributeKind.WholeNumber, "Number of columns the cell spans.") with { Default = "1" },
            A("row-span", TemplateAttributeKind.WholeNumber, "Number of rows the cell spans.") with { Default = "1" },
            Choice("align", "Text alignment.", AxtValues.AlignValues,
                v => AxtValues.Align(v)),
            Choice("vertical", "Vertical alignment.", AxtValues.VerticalValues,
                v => AxtValues.Vertical(v)),
            Choice("weight", "Font weight.", AxtValues.WeightValues,
                v => AxtValues.Weight(v)),
            A("bold", TemplateAttributeKind.Boolean, "Bold text."),
            A("size", TemplateAttributeKind.Length, "Font size."),
            A("color", TemplateAttributeKind.Color, "Text colour."),
            A("fill", TemplateAttributeKind.Color, "Background colour."),
            Choice("border", "Rules on the edges of the cell, winning over the table's rules there; several separated by spaces.", AxtValues.BorderValues,
                v => AxtValues.Borders(v)) with { Multiple = true },
            A("max-lines", TemplateAttributeKind.WholeNumber, "The most lines the text of the cell takes; longer text is cut and the last line kept ends with an ellipsis."),
            A("min-height", TemplateAttributeKind.Length, "The least height of the cell, padding included; taller content still grows its row. It wins over the min-height of the classes and CSS. em is of the cell's font size; a percentage is refused.", v => AxtValues.MinHeight(v))));
        elements.Add(E("grid", "A grid of cells on CSS-like column tracks, placed row by row.", ElementKind.Grid, B,
            C, false,
            A("class", TemplateAttributeKind.Classes, "Style classes, separated by spaces; every cell takes them before its own, so their text settings reach all cells."),
            A("columns", TemplateAttributeKind.Tracks, "Column tracks, for example '1fr 1fr 1fr'. Without it, the CSS grid-template-columns of the grid, or one column."),
            R("column-gap", "Gap between columns; em is of the font size, % of the width the grid has."),
            R("row-gap", "Gap between rows; em is of the font size, % of the width the grid has.")));
        elements.Add(E("cell", "A grid cell: inline text, or block content.", ElementKind.GridCell, C, B, true,
            Classes(),
            A("span", TemplateAttributeKind.WholeNumber, "Number of columns the cell spans.") with { Default = "1" },
            A("row-span", TemplateAttributeKind.WholeNumber, "Number of rows the cell spans.") with { Default = "1" },
            Choice("vertical", "Vertical alignment.", AxtValues.VerticalValues,
                v => AxtValues.Vertical(v)),
            A("fill", TemplateAttributeKind.Color, "Background colour."),
            A("min-height", TemplateAttributeKind.Length, "The least height of the cell; taller content still grows its row. It wins over the min-height of the classes and CSS. em is of the cell's font size; a percentage is refused.", v => AxtValues.MinHeight(v))));
        elements.Add(E("row", "Outside a table: block content side by side, one track per child.", ElementKind.Columns, B, B, true,
            A("class", TemplateAttributeKind.Classes, "Style classes, separated by spaces; every child takes them, so their text settings reach all of it."),
            A("tracks", TemplateAttributeKind.Tracks, "Column tracks, one per child, for example '1fr 70mm'. Without it, the CSS grid-template-columns of the row, or an equal share (1fr) for every child."),
            R("gap", "Gap between the columns; em is of the font size, % of the width the row has.")));
        var image = new List<TemplateAttributeDefinition>
        {
            A("src", TemplateAttributeKind.Resource, "Resource address: a path, a data URI such as data:image/png;base64,…, or a URL when URL loading is on; read through the resolver or the file provider. Takes bindings, such as {tenant.logo}: Template.RenderAsync fetches each value through the resolver, Template.Render takes data URIs only.") with { Required = true },
            A("width", TemplateAttributeKind.Length, "Width; with only a height, the width follows the aspect ratio."),
            A("height", TemplateAttributeKind.Length, "Height; with only a width, the height follows the aspect ratio."),
            A("opacity", TemplateAttributeKind.Number, "Opacity from 0 (invisible) to 1 (opaque), such as 0.1 for a faint logo behind the page content. Wins over the CSS opacity property.") with { Default = "1" }
        };
        image.AddRange(PictureFitAttributes());
        image.Add(A("alt", TemplateAttributeKind.Text, "Alternative text: what the image shows, for assistive technology in a tagged document. An empty or white-space-only value marks the image as decoration (an artifact)."));
        elements.Add(E("image", "A raster image (PNG, JPEG, GIF, TIFF, WebP) from the resolver.", ElementKind.Image, B, 0, false, image.ToArray()));
        var svg = new List<TemplateAttributeDefinition>
        {
            A("src", TemplateAttributeKind.Resource, "Resource address of the SVG file: a path, a data URI such as data:image/svg+xml;base64,…, or a URL when URL loading is on. Takes bindings, as the src of <image> does.") with { Required = true },
            A("width", TemplateAttributeKind.Length, "Width; with only a height, the width follows the aspect ratio."),
            A("height", TemplateAttributeKind.Length, "Height; with only a width, the height follows the aspect ratio."),
            Choice("align", "Where the drawing sits in the column.", AxtValues.AlignValues,
                v => AxtValues.Align(v)),
            A("alt", TemplateAttributeKind.Text, "Alternative text, as on <image>; an empty value marks the drawing as decoration.")
        };
        svg.AddRange(PictureFitAttributes());
        elements.Add(E("svg", "An SVG drawing from the resolver, drawn as vector graphics. <image> with an SVG source does the same.", ElementKind.Svg, B, 0, false, svg.ToArray()));
        elements.Add(E("image", "A picture inside a line of text, such as a signature: it sits on the baseline, moves with its line and wraps with the word it touches; the line grows to fit a tall picture. valign moves it. In a tagged document a picture with alt is a Figure inside the paragraph; without alt it is decoration.", ElementKind.InlinePicture, I, 0, false, InlinePictureAttributes("picture")));
        elements.Add(E("svg", "An SVG drawing inside a line of text: it sits on the baseline, moves with its line and wraps with the word it touches; the line grows to fit a tall drawing. valign moves it. In a tagged document a drawing with alt is a Figure inside the paragraph; without alt it is decoration.", ElementKind.InlinePicture, I, 0, false, InlinePictureAttributes("drawing")));
        elements.Add(E("qr-code", "A QR code: of a text (kind text), an EPC payment code, also called GiroCode (kind epc), or the QR code of a Swiss QR-bill (kind swiss). <qr-bill> draws the whole payment part of a Swiss QR-bill.", ElementKind.QrCode, B, 0, false,
            Choice("kind", "What the code holds.", AxtValues.QrKindValues,
                v => v.Trim()) with { Default = "text", Bindable = false },
            A("data", TemplateAttributeKind.Text, "kind text: the text the code holds, such as a URL."),
            A("name", TemplateAttributeKind.Text, "kind epc: the name of the beneficiary."),
            A("iban", TemplateAttributeKind.Text, "kind epc: the IBAN of the beneficiary; kind swiss: the IBAN or QR-IBAN of the creditor (also account)."),
            A("account", TemplateAttributeKind.Text, "kind swiss: the IBAN or QR-IBAN of the creditor."),
            A("bic", TemplateAttributeKind.Text, "kind epc: the BIC of the beneficiary's bank."),
            A("amount", TemplateAttributeKind.Text, "The amount: a number, or a binding to one; left out, the payer fills it in.") with { Invariant = true },
            A("currency", TemplateAttributeKind.Text, "kind swiss: CHF or EUR; CHF by default."),
            A("remittance", TemplateAttributeKind.Text, "kind epc: unstructured remittance information, such as the invoice number."),
            A("reference", TemplateAttributeKind.Text, "kind epc: a structured creditor reference (RF…); kind swiss: a 27-digit QR reference or a creditor reference."),
            A("message", TemplateAttributeKind.Text, "kind swiss: an unstructured message."),
            A("creditor", TemplateAttributeKind.Text, "kind swiss: the creditor, an object with name, street, houseNumber, postcode, town and country (a two-letter code; required, there is no default)."),
            A("debtor", TemplateAttributeKind.Text, "kind swiss: the debtor, an object like the creditor."),
            A("size", TemplateAttributeKind.Length, "The size of the symbol, quiet zone included; a size from the module count by default."),
            Choice("error-correction", "kind text: how much of the code can be restored.", AxtValues.QrErrorCorrectionValues,
                v => AxtValues.QrErrorCorrection(v)) with { Default = "medium" },
            A("caption", TemplateAttributeKind.Text, "A caption below the symbol."),
            Choice("align", "Where the symbol sits in the column.", AxtValues.AlignValues,
                v => AxtValues.Align(v)),
            A("color", TemplateAttributeKind.Color, "The colour of the dark modules.")));
        // A Swiss QR-bill is a finished graphic: the payment part, at the bottom of an invoice.
        elements.Add(E("qr-bill", "The payment part with receipt of a Swiss QR-bill, 210 × 105 mm, at the bottom of an invoice.", ElementKind.QrBill, B, 0, false,
            A("account", TemplateAttributeKind.Text, "The IBAN or QR-IBAN of the creditor.") with { Required = true },
            A("creditor", TemplateAttributeKind.Text, "The creditor: an object with name, street, houseNumber, postcode, town and country (a two-letter code; required, there is no default).") with { Required = true },
            A("debtor", TemplateAttributeKind.Text, "The debtor, an object like the creditor; left out, the payer fills it in."),
            A("amount", TemplateAttributeKind.Text, "The amount: a number, or a binding to one; left out, the payer fills it in.") with { Invariant = true },
            A("currency", TemplateAttributeKind.Text, "The currency: CHF or EUR; CHF by default."),
            A("reference", TemplateAttributeKind.Text, "A 27-digit QR reference (with a QR-IBAN) or a creditor reference RF…."),
            A("message", TemplateAttributeKind.Text, "An unstructured message, such as the invoice number."),
            Choice("language", "The language of the headings.", AxtValues.QrBillLanguageValues,
                v => AxtValues.QrBillLanguage(v)) with { Default = "en" },
            A("separators", TemplateAttributeKind.Boolean, "Whether lines with scissors mark where to cut.") with { Default = "true" }));
        elements.Add(E("barcode", "A barcode. Linear: Code 128 for text, EAN-13 or EAN-8 for article numbers, Code 39 for industrial labels, PZN for German pharmacy numbers, Interleaved 2 of 5 for digits, ITF-14 for the GTIN of trade units, Code 93 for dense ASCII text, Codabar for libraries and blood banks, MSI Plessey for shelf labels, GS1-128 for GS1 element strings such as the SSCC of a logistic label. Two-dimensional: GS1 DataMatrix, GS1 QR Code, a GS1 Digital Link URI in a QR code, DataMatrix, PDF417 and Aztec Code of a text, ISO/IEC 15434 messages and HIBC LIC data. Premium content profiles (licence key barcodes.premium): medicine-pack, the EU FMD / securPharm pack code of a medicine, and udi, the UDI of a medical device for GS1, HIBC or IFA; both draw a DataMatrix with their plain-text lines below. Premium symbologies (licence key barcodes.premium): the GS1 DataBar family (gs1-databar, gs1-databar-truncated, gs1-databar-stacked, gs1-databar-stacked-omni, gs1-databar-limited of a GTIN; gs1-databar-expanded and gs1-databar-expanded-stacked of an element string), pharmacode and pharmacode-two-track of a number, and the postal 4-state codes rm4scc (Royal Mail) and kix (PostNL). GS1 kinds take their element string from value or from one <ai> element per application identifier; iso15434 takes <di> and <ai> elements.", ElementKind.Barcode, B, Bc, false,
            Choice("kind", "The symbology.", AxtValues.BarcodeKindValues,
                v => v.Trim()) with { Default = "code128" },
            A("value", TemplateAttributeKind.Text, "The text or the digits; EAN-13, EAN-8, PZN and ITF-14 add the check digit when it is left out. A Codabar value may start and end with its start and stop characters (A to D), such as A40156B; A and B by default. A GS1 value (gs1-128, gs1-datamatrix, gs1-qr, gs1-digital-link) is the element string with each AI in parentheses, such as (00)395123451234567895, or a Digital Link URI; every AI is checked against the GS1 table. Instead of a GS1 value, write one <ai> element per AI. hibc: the whole HIBC LIC data with its check character, or labeler and product instead."),
            A("check", TemplateAttributeKind.Boolean, "Code 39: add the mod-43 check character; Interleaved 2 of 5: add the mod-10 check digit; Codabar: add the mod-16 check character. Code 93 always has its two check characters.") with { Default = "false" },
            Choice("check-digits", "MSI Plessey: the check digits to add.", AxtValues.MsiCheckValues,
                v => AxtValues.MsiCheck(v)) with { Default = "mod10" },
            A("full-ascii", TemplateAttributeKind.Boolean, "Code 39: encode all of ASCII with shift pairs; the scanner must read full ASCII.") with { Default = "false" },
            Choice("bearers", "Interleaved 2 of 5 and ITF-14: bearer bars around the symbol; ITF-14 has a frame by default.", AxtValues.BearerValues,
                v => AxtValues.Bearers(v)),
            A("height", TemplateAttributeKind.Length, "Linear kinds: the height of the bars; for GS1-128 31.75 mm, the minimum of the GS1 logistics table, else 15 % of the symbol width and at least 6.35 mm by default."),
            A("module-width", TemplateAttributeKind.Length, "The width of the narrowest bar or of one module (the X-dimension). Linear kinds: for GS1-128 0.495 mm, the target of the GS1 logistics table, else 0.33 mm by default, and narrower when the column is too narrow. DataMatrix, QR and Aztec kinds: the size follows from the module count. PDF417: 0.33 mm by default."),
            A("size", TemplateAttributeKind.Length, "DataMatrix, QR and Aztec kinds: the width of the symbol with its quiet zone; 15 mm for DataMatrix, 30 mm for QR Code and 20 mm for Aztec Code (with a margin of one module) by default."),
            A("show-text", TemplateAttributeKind.Boolean, "Whether the text is written below the symbol: by default below linear kinds and the profile kinds medicine-pack and udi, and below two-dimensional kinds only when set to true (GS1 data as the element string with its AIs in parentheses). medicine-pack writes one line each for product code, batch, expiry date and serial number, after the labels of the label attributes.") with { Default = "true" },
            Choice("align", "Where the barcode sits in the column.", AxtValues.AlignValues,
                v => AxtValues.Align(v)),
            A("color", TemplateAttributeKind.Color, "The colour of the bars or the dark modules."),
            Choice("dimensions", "The GS1 symbol specification table the size follows: retail-pos (EAN-13 or UPC-A on consumer items), retail-pos-ean8, retail-distribution (EAN-13 on outer packaging), distribution-itf14, logistics (GS1-128; the default for GS1-128), healthcare or direct-part-marking (DataMatrix kinds) or none. For linear kinds the target X-dimension and the minimum height become the defaults, and a size outside the table is reported. For DataMatrix kinds the target X-dimension and the quiet zone of the table set the size.", AxtValues.BarcodeDimensionsValues,
                v => AxtValues.BarcodeDimensions(v) is null ? "none" : v.Trim()),
            A("printer-resolution", TemplateAttributeKind.WholeNumber, "The resolution of the printer in dots per inch, such as 203 or 300 for a thermal printer: each module is then a whole number of printer dots. Wins over the printer of the page or the document. Without dimensions, QR, Aztec and DataMatrix kinds shrink their size to whole dots."),
            A("bar-width-reduction", TemplateAttributeKind.Length, "Linear kinds: how much narrower each bar is drawn, to make up for ink or toner that spreads (print gain); in whole dots with a printer-resolution. The bar width reduction of the printer of the page or the document when the barcode also takes its resolution, else 0, when left out."),
            Choice("size-check", "Linear kinds, and DataMatrix kinds with dimensions: what happens when the size is outside the dimensions: a warning in the diagnostics, an error, or nothing.", AxtValues.BarcodeSizeCheckValues,
                v => AxtValues.BarcodeSizeCheck(v)) with { Default = "warn" },
            A("max-data-characters", TemplateAttributeKind.WholeNumber, "gs1-128: the most data characters per symbol, 1 to 48: the element string is spread over as few symbols as hold it, one below the other. Data too long for one symbol is spread at 48 characters without it."),
            A("last-symbol", TemplateAttributeKind.Text, "gs1-128: the AIs, separated by spaces, that go in a symbol of their own below the others, such as 00 for the SSCC of a logistic label. The rules between the AIs are still checked over all symbols, so (37) finds the (00) it needs."),
            A("symbol-gap", TemplateAttributeKind.Length, "gs1-128: the space between the symbols of a spread element string; 3 mm by default."),
            A("segments-per-row", TemplateAttributeKind.WholeNumber, "gs1-databar-expanded-stacked: the segments in each row, an even number from 2 to 20.") with { Default = "4" },
            Choice("symbol", "iso15434: datamatrix (the default), pdf417 or qr. hibc: code128 (the default), code39, datamatrix or qr.", AxtValues.BarcodeSymbolValues,
                v => AxtValues.BarcodeSymbol(v)),
            Choice("shape", "DataMatrix kinds: square (the default), rectangle, or any for the symbol with the fewest modules.", AxtValues.DataMatrixShapeValues,
                v => AxtValues.DataMatrixShape(v)) with { Default = "square" },
            A("dmre", TemplateAttributeKind.Boolean, "DataMatrix kinds: whether the rectangular extension (DMRE, ISO/IEC 21471) may be chosen; older readers do not read it.") with { Default = "false" },
            Choice("error-correction", "QR kinds: how much of the code can be restored.", AxtValues.QrErrorCorrectionValues,
                v => AxtValues.QrErrorCorrection(v)) with { Default = "medium" },
            A("error-correction-level", TemplateAttributeKind.WholeNumber, "pdf417: the error correction level, 0 to 8; by default the level that ISO/IEC 15438 recommends for the data length."),
            A("columns", TemplateAttributeKind.WholeNumber, "pdf417: the number of data columns, 1 to 30; by default chosen for a symbol three times as wide as high."),
            A("compact", TemplateAttributeKind.Boolean, "pdf417: compact PDF417, without the right row indicator, for small labels. aztec: true for a compact symbol (1 to 4 layers), false for a full-range symbol; left out, the smallest symbol of both.") with { Default = "false" },
            A("error-correction-percent", TemplateAttributeKind.WholeNumber, "aztec: the least share of the codewords for error correction, 5 to 95 percent, plus three codewords; 23 by default, as ISO/IEC 24778 recommends."),
            A("layers", TemplateAttributeKind.WholeNumber, "aztec: a fixed number of layers, 1 to 4 for a compact symbol, else 1 to 32; by default as few as hold the data."),
            A("domain", TemplateAttributeKind.Text, "gs1-digital-link: the domain of the URI, such as https://id.example.com; https://id.gs1.org by default."),
            A("labeler", TemplateAttributeKind.Text, "hibc: the labeler identification code, four characters with a letter first."),
            A("product", TemplateAttributeKind.Text, "hibc: the product or catalogue number, 1 to 18 letters or digits."),
            A("unit", TemplateAttributeKind.WholeNumber, "hibc: the unit of measure, 0 to 9 (0 for the unit of use).") with { Default = "0" },
            A("lot", TemplateAttributeKind.Text, "hibc: the lot or batch number of the secondary data. medicine-pack: the batch (required). udi: the lot or batch.") with { Invariant = true },
            A("serial", TemplateAttributeKind.Text, "hibc: the serial number of the secondary data; not together with a lot or a quantity. medicine-pack: the serial number of the pack (required). udi: the serial number.") with { Invariant = true },
            A("expiry", TemplateAttributeKind.Text, "hibc, medicine-pack (required) and udi: the expiry date: a date, or an ISO date text such as 2027-03-31.") with { Invariant = true },
            Choice("expiry-format", "hibc: the format the expiry date is written in.", AxtValues.HibcDateFormatValues,
                v => AxtValues.HibcDateFormat(v)) with { Default = "YYMMDD" },
            A("quantity", TemplateAttributeKind.WholeNumber, "hibc: the quantity of the secondary data, 0 to 99 999."),
            A("product-code", TemplateAttributeKind.Text, "medicine-pack: the product code: an IFA PPN of twelve characters (11 first), which goes in ISO/IEC 15434 format 06, or a GTIN or NTIN of 14 digits, which goes in GS1 DataMatrix.") with { Invariant = true },
            A("expiry-day-unknown", TemplateAttributeKind.Boolean, "medicine-pack: only the month of the expiry date is known; the day is written as 00.") with { Default = "false" },
            Choice("agency", "udi: the issuing agency of the UDI: gs1 (a GTIN in GS1 DataMatrix), hibc (HIBC LIC data) or ifa (a PPN in ISO/IEC 15434 format 06).", AxtValues.UdiAgencyValues,
                v => AxtValues.UdiAgency(v)) with { Default = "gs1" },
            A("device-identifier", TemplateAttributeKind.Text, "udi: the device identifier (UDI-DI): a GTIN of 14 digits (gs1); the labeler code, the product number and the unit of measure, such as A123BJC5D6E71 (hibc); or a PPN (ifa).") with { Invariant = true },
            A("manufacture-date", TemplateAttributeKind.Text, "udi: the date of manufacture: a date, or an ISO date text such as 2025-01-02.") with { Invariant = true },
            A("product-code-label", TemplateAttributeKind.Text, "medicine-pack: the label of the product code line, such as a translated word; PC by default."),
            A("lot-label", TemplateAttributeKind.Text, "medicine-pack: the label of the batch line, such as Ch.-B. in German; Lot by default."),
            A("expiry-label", TemplateAttributeKind.Text, "medicine-pack: the label of the expiry date line, such as Verw. bis in German; EXP by default."),
            A("serial-label", TemplateAttributeKind.Text, "medicine-pack: the label of the serial number line; SN by default.")));
        elements.Add(E("ai", "One element of the GS1 element string of a <barcode>: the application identifier and its value, such as <ai code=\"00\" value=\"{sscc}\"/>. The value is checked against the GS1 table, and an error names the AI and the binding the value came from.", ElementKind.BarcodeAi, Ctx.Barcode, 0, false,
            A("code", TemplateAttributeKind.Text, "The application identifier, such as 00, 01, 10 or 3103.") with { Required = true },
            A("value", TemplateAttributeKind.Text, "The value, such as a binding to a record field; numbers are written without grouping, with a period.") with { Required = true, Invariant = true }));
        elements.Add(E("di", "One ASC MH10 data identifier element of the ISO/IEC 15434 message of a <barcode kind=\"iso15434\">, such as <di code=\"25S\" value=\"{serial}\"/>.", ElementKind.BarcodeDi, Ctx.Barcode, 0, false,
            A("code", TemplateAttributeKind.Text, "The data identifier, such as P, 1P, S, 25S or 2L.") with { Required = true },
            A("value", TemplateAttributeKind.Text, "The value, such as a binding to a record field; numbers are written without grouping, with a period.") with { Required = true, Invariant = true }));
        // Fields of a fillable form (AcroForm): each moves with the layout, and its widget annotation covers the field
        // where it is drawn.
        elements.Add(E("text-field", "A fillable text field (AcroForm). It moves with the layout: inside a transformed element its widget covers the transformed field. The value is set in the text style around it.", ElementKind.TextField, B, 0, false,
            A("name", TemplateAttributeKind.Text, "The fully qualified field name; periods make parent fields, as in applicant.name. Fields with one name share one value.") with { Required = true },
            A("width", TemplateAttributeKind.Length, "The width; the column width by default."),
            A("height", TemplateAttributeKind.Length, "The height; one line of the font size (three when multiline) by default."),
            A("value", TemplateAttributeKind.Text, "The value the field starts with."),
            A("tooltip", TemplateAttributeKind.Text, "What the field is for, shown as a tooltip and read by screen readers; the name by default."),
            A("multiline", TemplateAttributeKind.Boolean, "Whether the field takes several lines.") with { Default = "false" },
            A("max-length", TemplateAttributeKind.WholeNumber, "The most characters the field takes; no limit by default."),
            A("required", TemplateAttributeKind.Boolean, "Whether the field must be filled before the form is submitted.") with { Default = "false" },
            A("read-only", TemplateAttributeKind.Boolean, "Whether the user cannot change the value.") with { Default = "false" },
            A("font-size", TemplateAttributeKind.Length, "The font size of the value; the size of the text around the field by default.")));
        elements.Add(E("check-box", "A fillable check box (AcroForm). It moves with the layout: inside a transformed element its widget covers the transformed box.", ElementKind.CheckBox, B, 0, false,
            A("name", TemplateAttributeKind.Text, "The fully qualified field name; periods make parent fields.") with { Required = true },
            A("size", TemplateAttributeKind.Length, "The side of the box.") with { Default = "12" },
            A("checked", TemplateAttributeKind.Boolean, "Whether the box starts checked.") with { Default = "false" },
            A("tooltip", TemplateAttributeKind.Text, "What the box is for, shown as a tooltip and read by screen readers; the name by default."),
            A("export-value", TemplateAttributeKind.Text, "The value of the checked box, the name of its on state.") with { Default = "Yes" },
            A("required", TemplateAttributeKind.Boolean, "Whether the box must be checked before the form is submitted.") with { Default = "false" },
            A("read-only", TemplateAttributeKind.Boolean, "Whether the user cannot change the box.") with { Default = "false" }));
        elements.Add(E("combo-box", "A fillable combo box (AcroForm): a drop-down list of options. It moves with the layout like a text field.", ElementKind.ComboBox, B, 0, false,
            A("name", TemplateAttributeKind.Text, "The fully qualified field name; periods make parent fields.") with { Required = true },
            A("options", TemplateAttributeKind.Text, "The options: a binding to a list of texts or of objects with value and text, or texts separated by |, such as S|M|L.") with { Required = true },
            A("value", TemplateAttributeKind.Text, "The export value the field starts with; nothing selected by default.") with { Invariant = true },
            A("editable", TemplateAttributeKind.Boolean, "Whether the user may type a value that is not an option.") with { Default = "false" },
            A("width", TemplateAttributeKind.Length, "The width; the column width by default."),
            A("height", TemplateAttributeKind.Length, "The height; one line of the font size by default."),
            A("tooltip", TemplateAttributeKind.Text, "What the field is for, shown as a tooltip and read by screen readers; the name by default."),
            A("required", TemplateAttributeKind.Boolean, "Whether the field must have a value before the form is submitted.") with { Default = "false" },
            A("read-only", TemplateAttributeKind.Boolean, "Whether the user cannot change the value.") with { Default = "false" },
            A("font-size", TemplateAttributeKind.Length, "The font size of the value; the size of the text around the field by default.")));
        elements.Add(E("list-box", "A fillable list box (AcroForm): a list that shows several options at once. It moves with the layout like a text field.", ElementKind.ListBox, B, 0, false,
            A("name", TemplateAttributeKind.Text, "The fully qualified field name; periods make parent fields.") with { Required = true },
            A("options", TemplateAttributeKind.Text, "The options: a binding to a list of texts or of objects with value and text, or texts separated by |, such as S|M|L.") with { Required = true },
            A("selected", TemplateAttributeKind.Text, "The export values selected at the start: a binding to a list of texts, or texts separated by |.") with { Invariant = true },
            A("multi-select", TemplateAttributeKind.Boolean, "Whether the user may select several options.") with { Default = "false" },
            A("width", TemplateAttributeKind.Length, "The width; the column width by default."),
            A("height", TemplateAttributeKind.Length, "The height; up to four options of the font size by default."),
            A("tooltip", TemplateAttributeKind.Text, "What the field is for, shown as a tooltip and read by screen readers; the name by default."),
            A("required", TemplateAttributeKind.Boolean, "Whether an option must be selected before the form is submitted.") with { Default = "false" },
            A("read-only", TemplateAttributeKind.Boolean, "Whether the user cannot change the selection.") with { Default = "false" },
            A("font-size", TemplateAttributeKind.Length, "The font size of the options; the size of the text around the field by default.")));
        elements.Add(E("radio-button", "One button of a fillable radio group (AcroForm). Every radio button with the same name is one field; place each where it belongs, such as in a table cell beside its label.", ElementKind.RadioButton, B, 0, false,
            A("name", TemplateAttributeKind.Text, "The fully qualified name of the group; periods make parent fields.") with { Required = true },
            A("option", TemplateAttributeKind.Text, "The export value of this button, the name of its on state.") with { Required = true, Invariant = true },
            A("selected", TemplateAttributeKind.Boolean, "Whether this button starts on; one button of a group at most.") with { Default = "false" },
            A("size", TemplateAttributeKind.Length, "The diameter of the button.") with { Default = "12" },
            A("tooltip", TemplateAttributeKind.Text, "What the group is for, shown as a tooltip and read by screen readers; the name by default."),
            A("required", TemplateAttributeKind.Boolean, "Whether an option must be chosen before the form is submitted.") with { Default = "false" },
            A("read-only", TemplateAttributeKind.Boolean, "Whether the user cannot change the choice.") with { Default = "false" }));
        elements.Add(E("radio-buttons", "A fillable radio group (AcroForm) as a list: one row per option, with its button and its text.", ElementKind.RadioButtons, B, 0, false,
            A("name", TemplateAttributeKind.Text, "The fully qualified name of the group; periods make parent fields.") with { Required = true },
            A("options", TemplateAttributeKind.Text, "The options: a binding to a list of texts or of objects with value and text, or texts separated by |, such as post|mail.") with { Required = true },
            A("selected", TemplateAttributeKind.Text, "The export value of the option that starts on; none by default.") with { Invariant = true },
            A("size", TemplateAttributeKind.Length, "The diameter of the buttons.") with { Default = "12" },
            A("tooltip", TemplateAttributeKind.Text, "What the group is for, shown as a tooltip and read by screen readers; the name by default."),
            A("required", TemplateAttributeKind.Boolean, "Whether an option must be chosen before the form is submitted.") with { Default = "false" },
            A("read-only", TemplateAttributeKind.Boolean, "Whether the user cannot change the choice.") with { Default = "false" }));
        elements.Add(E("push-button", "A push button (AcroForm) that opens an address, sends the form data or resets the form. Give one of href, submit-to and reset.", ElementKind.PushButton, B, 0, false,
            A("name", TemplateAttributeKind.Text, "The fully qualified field name; periods make parent fields.") with { Required = true },
            A("caption", TemplateAttributeKind.Text, "The text on the button.") with { Required = true },
            A("href", TemplateAttributeKind.Text, "An http, https, mailto, ftp or tel address the button opens."),
            A("submit-to", TemplateAttributeKind.Text, "An http, https or mailto address the button sends the form data to."),
            Choice("submit-format", "The data format of submit-to.", new[] { "fdf", "xfdf", "html" },
                v => v.Trim()) with { Default = "fdf" },
            A("reset", TemplateAttributeKind.Boolean, "Whether the button resets the form to its default values.") with { Default = "false" },
            A("width", TemplateAttributeKind.Length, "The width; the caption with a margin by default."),
            A("height", TemplateAttributeKind.Length, "The height; one line of the font size with an inset by default."),
            A("tooltip", TemplateAttributeKind.Text, "What the button does, shown as a tooltip and read by screen readers; the caption by default."),
            A("font-size", TemplateAttributeKind.Length, "The font size of the caption; the size of the text around the button by default.")));
        elements.Add(E("signature-field", "An empty signature field (AcroForm), to be signed later. It shows a frame where the signature goes.", ElementKind.SignatureField, B, 0, false,
            A("name", TemplateAttributeKind.Text, "The fully qualified field name; periods make parent fields.") with { Required = true },
            A("width", TemplateAttributeKind.Length, "The width; the column width by default."),
            A("height", TemplateAttributeKind.Length, "The height.") with { Default = "40" },
            A("tooltip", TemplateAttributeKind.Text, "Who signs, or what for, shown as a tooltip and read by screen readers; the name by default.")));
        elements.Add(E("chart", "A vector chart from a list of category labels and a list of series ({ name, values }), or from nested nodes (sunburst, treemap) or flows (sankey).", ElementKind.Chart, B, 0, false,
            A("kind", TemplateAttributeKind.Text, "The chart kind, such as column, bar (horizontal), line, area, pie, donut, stacked-column, radar, range, candlestick, gantt, box-plot, sunburst, treemap, sankey or kpi; see ChartKind.ByName for every name.") with { Required = true },
            A("labels", TemplateAttributeKind.Text, "The category labels: a binding to a list of texts. Required unless nodes or links are given."),
            A("series", TemplateAttributeKind.Text, "The series: a binding to a list of objects with name and values, and optionally x, sizes, low, high, open, errorPlus and errorMinus lists (x, low and high also take yyyy-MM-dd dates). For a box plot, boxes holds one entry per category: an object with min, q1, median, q3 and max, or a list of raw values; values then default to the medians. Required unless nodes or links are given."),
            A("nodes", TemplateAttributeKind.Text, "The nested data of a sunburst or treemap: a binding to a list of objects with name and either value or children (objects of the same shape)."),
            A("links", TemplateAttributeKind.Text, "The flows of a sankey diagram: a binding to a list of objects with from, to and value; the nodes are the names they connect."),
            A("title", TemplateAttributeKind.Text, "The title above the chart."),
            A("format", TemplateAttributeKind.Text, "The number format of the value axis, such as N0."),
            A("value-title", TemplateAttributeKind.Text, "The title along the value axis."),
            A("category-title", TemplateAttributeKind.Text, "The title along the category axis, or the x axis of a scatter chart."),
            A("min", TemplateAttributeKind.Number, "The lower end of the value axis; by default from the data."),
            A("max", TemplateAttributeKind.Number, "The upper end of the value axis; by default from the data."),
            A("data-labels", TemplateAttributeKind.Boolean, "Whether values are written next to bars, points and slices.") with { Default = "false" },
            Choice("legend", "Where the legend goes; none by default.", AxtValues.LegendValues,
                v => v.Trim()),
            A("legend-more", TemplateAttributeKind.Text, "The last entry of a right legend that has no room for all entries, with # where the number left out goes, such as '+# weitere'. By default in the language of the template (lang or the render culture): English, German, French, Spanish, Portuguese, Italian or Dutch."),
            A("theme", TemplateAttributeKind.Text, "The chart theme: a built-in one (light, dark, print, grayscale, high-contrast, color-blind-safe) or one a <chart-theme name> defines. By default the theme of the <chart-theme> around the chart, else the document's. CSS chart rules lay over it."),
            A("height", TemplateAttributeKind.Length, "The height of the chart.") with { Default = "120" },
            A("class", TemplateAttributeKind.Classes, "Classes for CSS chart rules, such as chart.wide { --palette: #0a6 #e67e22; }; they set chart theme properties, not text styles.")));
        elements.Add(E("chart-theme", "A chart theme. Directly in <document>: without a name, the theme of every chart in the document; with a name, a theme <chart theme> and <chart-theme base> refer to. Its text is the theme as JSON or YAML, with the keys of a chart theme file. In a flow: the charts inside it take the theme, which comes from base and src only; name and text are for the form directly in <document>.", ElementKind.ChartTheme, D | B, B, false,
            Fixed("name", TemplateAttributeKind.Text, "Directly in <document>: the name charts refer to with theme=\"name\". Without one, the theme is the document's."),
            Fixed("base", TemplateAttributeKind.Text, "The theme to start from: a built-in one or one an earlier <chart-theme name> defines; a base key in the text wins."),
            Fixed("src", TemplateAttributeKind.Text, "A theme file (JSON, or YAML when it does not start with '{'), fetched through the resolver; the text inside the element lays over it.")));
        elements.Add(E("markdown", "Markdown laid out as headings, paragraphs, lists, quotes, code and tables: from the text attribute, such as a binding to a product description, or from the element's text, which keeps its line breaks.", ElementKind.Markdown, B, 0, true,
            A("text", TemplateAttributeKind.Text, "The Markdown source; wins over the element's text.")));
        elements.Add(E("address-window", "Sender line and recipient address. With a letter standard (the standard attribute, or the letter of the master the flow or page uses, or the master a page-break before it switches to) they are placed in the window zones of the first page of the flow and the type steps down when the address does not fit, in the base font of the style sheet; a character that font cannot show is an error, and so is a window that lands on a later page of the flow (use a flow or merge per letter). Without one, a thin block in the flow, with the sender line 3 pt above the recipient. Both draw the sender line the same way: its parts joined with ' · ', in sender-size, and underlined when sender-underline is true.", ElementKind.AddressWindow, B, 0, false,
            A("sender", TemplateAttributeKind.Text, "Sender: a text with line breaks, a list of lines or an address object; shown on one small line."),
            A("sender-size", TemplateAttributeKind.Length, "Font size of the sender line, with or without a letter standard. With one, the line may step down to 6 pt (or to this size when it is smaller) to fit its zone.") with { Default = "7" },
            A("sender-underline", TemplateAttributeKind.Boolean, "Whether the sender line is underlined, with or without a letter standard.") with { Default = "false" },
            A("recipient", TemplateAttributeKind.Text, "Recipient: a text with line breaks, a list of lines or an address object.") with { Required = true },
            A("remarks", TemplateAttributeKind.Text, "Endorsements and remarks such as 'Einschreiben', written from the bottom of the remark zone up: a text with line breaks or a list of lines."),
            Choice("standard", "The letter standard whose window zones the address goes in; by default the letter of the master the flow or page uses.", AxtValues.LetterValues,
                v => AxtValues.Letter(v)) with
            { Pattern = "[A-Za-z0-9][A-Za-z0-9._\\-]*", Bindable = false,
                OptionsParser = (v, o) => AxtValues.Letter(v, o.LetterStandards) },
            A("width", TemplateAttributeKind.Length, "Width of the block in the flow; without a letter standard only."),
            A("keep-flow-clear", TemplateAttributeKind.Boolean, "With a letter standard: the text of the flow keeps clear of the window zone on its page, instead of running under it.") with { Default = "false" }));
        // Data merge: repeats its content for every item of a list.
        elements.Add(E("for", "Repeats its content for every item of a list.", ElementKind.For, Fl, 0, true,
            Fixed("each", TemplateAttributeKind.Expression, "'item in list', for example 'line in invoice.lines'. loop.index (from 0), loop.number (from 1), loop.count, loop.first and loop.last are set inside.") with { Required = true }));
        elements.Add(E("if", "Content shown only when the test is true; an <else> right after it is shown otherwise.", ElementKind.If, Fl, 0, true,
            Fixed("test", TemplateAttributeKind.Expression, "The condition, for example 'invoice.totals.discount > 0'.") with { Required = true }));
        elements.Add(E("else-if", "Content shown when the <if> and every <else-if> before it are false and its own test is true.", ElementKind.ElseIf, Fl, 0, true,
            Fixed("test", TemplateAttributeKind.Expression, "The condition, for example 'invoice.totals.discount > 100'.") with { Required = true }));
        elements.Add(E("else", "Content shown when the <if> (and every <else-if>) right before it is false.", ElementKind.Else, Fl, 0, true));
        elements.Add(E("switch", "Shows the first <case> whose value equals the switch value, or the <default>.", ElementKind.Switch, Fl, Sw, false,
            Fixed("value", TemplateAttributeKind.Expression, "The value to compare.") with { Required = true }));
        elements.Add(E("case", "Content for one value of a <switch>.", ElementKind.Case, Sw, 0, true,
            Fixed("when", TemplateAttributeKind.Expression, "The value, for example 'paid' in quotes: when=\"'paid'\".") with { Required = true }));
        elements.Add(E("default", "Content when no <case> matches.", ElementKind.Default, Sw, 0, true));
        // A gender switch picks content by the gender a person states (any word of the person preset); unknown and
        // diverse genders go to the otherwise, and the gender is never inferred from a name.
        elements.Add(E("gender-switch", "Shows the content for the gender a person states in the data: the <when> for female or male, else the <otherwise>, which is required. The gender is read by the rules of the person preset (values such as w, Frau, Ms, Herr, divers) and is never inferred from a name; unknown and diverse genders get the <otherwise>.", ElementKind.GenderSwitch, Fl, Gs, false,
            Fixed("value", TemplateAttributeKind.Expression, "The person: a record with a gender field (gender, anrede, salutation and the other usual names), or the gender text itself, such as record.gender. The record of a data merge (record) when left out.")));
        elements.Add(E("when", "Content for one stated gender of a <gender-switch>.", ElementKind.When, Gs, 0, true,
            Choice("gender", "The gender: female or male. Each one at most once.", AxtValues.GenderValues,
                v => AxtValues.Gender(v)) with { Required = true, Bindable = false }));
        elements.Add(E("otherwise", "Content of a <gender-switch> for every record without a <when> of its gender: unknown, diverse, or a gender without its own <when>. Required, and the last branch.", ElementKind.Otherwise, Gs, 0, true));
        // Template reuse: <include> reads another template (a fragment or a whole document) through the resolver or
        // the file provider, with its styles, masters and components. <slot> is the place content goes in a base
        // template and the name of the content in a <define>.
        elements.Add(E("include", "Inserts another template, whose root is <fragment>, read through the resolver or the file provider.", ElementKind.Include, Fl, 0, false,
            Fixed("src", TemplateAttributeKind.Resource, "The template: a name or path (one that starts with ./ or ../ resolves against this template), a data URI, or a URL when URL loading is on.") with { Required = true }));
        elements.Add(E("slot", "A named place for content. In a base template, or in the body of a <define>, it marks where the extending template or the component's user puts content, and holds the default content. Inside an element that extends a base, uses a component or a container, it fills the slot of that name.", ElementKind.Slot, Fl, 0, true,
            Fixed("name", TemplateAttributeKind.Name, "The slot name; without one it is the default slot, which takes all content outside named slots.")));
        elements.Add(E("define", "A component written in AXT: wherever the template uses an element with the component's name, its content is inserted, with the params as variables and the element's content in its <slot> elements.", ElementKind.Define, D, 0, true,
            Fixed("name", TemplateAttributeKind.Name, "The component name, used as the element name.") with { Required = true },
            Fixed("params", TemplateAttributeKind.Text, "The parameters, separated by commas: params=\"label, amount\". Each becomes an attribute of the component and a variable inside it.")));

        // Headings h1 to h6: a heading of a fixed level.
        for (int level = 1; level <= 6; level++)
        {
            elements.Add(E("h" + level, $"A level-{level} heading.", ElementKind.Heading, B, Ctx.Inline, true, HeadingAttributes()));
        }
        return elements;
    }
}
