/*
 * Turns one RDL report definition into template markup, an AxtOut tree written out as XML text,
 * plus JSON sample data whose shape matches every path the markup reads. Run first reads the data
 * sets, parameters and embedded images, because the layout steps look fields, parameter names and
 * image URIs up in those tables. It then lays out the page header, the footer and the body, each
 * report item going through Block. While expressions are translated, they record what the sample
 * data must hold: collections with their group keys and sums, matrices, charts, totals and
 * unconverted expressions. SampleData therefore runs last. A subreport is converted by a nested
 * instance that shares one RdlShared for the chain, the nesting level and the finished fragments.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace Garrarix.Pdf.Templates.Conversion;

using PageSizes = Garrarix.Pdf.Layout.PageSizes;
using XElement = System.Xml.Linq.XElement;

/// <summary>The conversion of one SSRS report <b>definition</b> (RDL) into a template and its sample data. Expressions
/// become template expressions where they can; a subreport is fetched through
/// <see cref="RdlConversionOptions.Subreports"/>, converted into a fragment of its own and <c>&lt;include&gt;</c>d.
/// RDL 2005 tables (<c>Table</c>, <c>Matrix</c>, <c>List</c>) are not read: open the report in a current Report
/// Builder and save it again.</summary>
internal sealed class RdlConversion {
    private const string TemplateNamespace = "urn:garrarix:pdf:template:1";
    /// <summary>
    /// Also the slack when the body height is compared with the printable page height, and when two
    /// items in one band are checked for overlap.
    /// </summary>
    private const double Epsilon = 0.5; // PostScript points; less than this and two items share a position
    private readonly XDocument _document;
    private readonly RdlConversionOptions _options;
    private readonly XNamespace _ns;
    /// <summary>
    /// Every approximation or omission, with the element's local name, the nearest Name attribute
    /// and the source line; Run hands them out sorted by line.
    /// </summary>
    private readonly List<RdlConversionNote> _notes = new();
    /// <summary>
    /// Keyed by the RDL name without regard to case; each value's Key is the Identifier form that
    /// becomes the JSON property and the template path.
    /// </summary>
    private readonly Dictionary<string, RdlDataSet> _dataSets = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<RdlParameter> _parameters = new();
    /// <summary>
    /// Image name to a complete data URI, filled before layout so Image can resolve an embedded
    /// source by name alone.
    /// </summary>
    private readonly Dictionary<string, string> _embeddedImages = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The JSON arrays of detail or grouped records, created on first use by Collection and keyed
    /// by identifier; SampleData writes one property for each.
    /// </summary>
    private readonly Dictionary<string, RdlCollection> _collections = new(StringComparer.Ordinal);
    /// <summary>
    /// Sorted, so the keys of the "unconverted" object come out in a stable order; each key maps to
    /// the original expression text.
    /// </summary>
    private readonly SortedDictionary<string, string> _unconverted = new(StringComparer.Ordinal);
    /// <summary>
    /// Sums that sit outside any group or running scope; each becomes a property of the "totals"
    /// object, and SampleData adds a note for each.
    /// </summary>
    private readonly SortedDictionary<string, (RdlDataSet DataSet, string Field)> _totals = new(StringComparer.Ordinal);
    private readonly List<RdlMatrix> _matrices = new();
    private readonly List<RdlChart> _charts = new();
    /// <summary>
    /// Chart keys already taken. Together with the next field it makes them unique: a second chart
    /// named "sales" gets "sales2", a third "sales3".
    /// </summary>
    private readonly HashSet<string> _chartKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// The next suffix to try for each base name, so a later duplicate starts counting there
    /// instead of at 2 again.
    /// </summary>
    private readonly Dictionary<string, int> _chartKeySuffixes = new(StringComparer.Ordinal);
    /// <summary>
    /// Subreport sample data that has no row of its own to live in; it is written as top-level
    /// properties next to the collections.
    /// </summary>
    private readonly SortedDictionary<string, JsonElement> _subreportData = new(StringComparer.Ordinal);
    /// <summary>
    /// XML comments waiting to be written. Unconverted expressions add to it, and Flush empties it
    /// into the next container, just before the element that uses the expression.
    /// </summary>
    private readonly List<string> _comments = new();
    private readonly HashSet<string> _sumNotes = new();
    /// <summary>
    /// One object passed to every nested subreport conversion, so the converted fragments, the
    /// chain of open subreports and the nesting level are seen by all of them.
    /// </summary>
    private readonly RdlShared _shared;
    private readonly string _prefix; // "" for a report; "data." for a subreport (its own data is sub-named)
    /// <summary>
    /// Null for a top report. Expr uses this to choose between the path parameters.X and a bare
    /// variable, and SampleData uses it to leave out the "parameters" object.
    /// </summary>
    private readonly Dictionary<string, string>? _parameterVariables; // of the subreport's own parameters
    private int _tables;

    /// <summary>The longest chain of subreports the converter follows.</summary>
    internal const int MaxSubreportDepth = 8;

    /// <summary>
    /// A top report starts with fresh shared state, so its nesting is counted from the level
    /// RdlShared starts with.
    /// </summary>
    public RdlConversion(XDocument document, RdlConversionOptions options)
        : this(document, options, new RdlShared(), subreport: false) { }

    /// <summary>
    /// Checks the root and the nesting before anything else, so Run and RunSubreport can assume a
    /// valid RDL root and a bounded depth.
    /// </summary>
    private RdlConversion(XDocument document, RdlConversionOptions options, RdlShared shared, bool subreport) {
        _document = document;
        _options = options;
        _shared = shared;
        _prefix = subreport ? "data." : "";
        _parameterVariables = subreport ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : null;
        // Only the end of the namespace is checked, so each RDL schema version is accepted. The
        // namespace is kept in _ns and every element lookup below goes through it.
        if (document.Root is not { Name.LocalName: "Report", Name.NamespaceName: var ns }
            || !ns.EndsWith("reportdefinition", StringComparison.OrdinalIgnoreCase))
            throw new FormatException("The file is not an SSRS report definition: the root must be <Report> in a reportdefinition namespace (RDL 2008, 2010 or 2016).");
        _ns = ns;
        // A subreport starts counting at the level its parent reached, so the limit holds across
        // the whole chain of reports and not just within each one.
        CheckNesting(document.Root, shared.Level);
    }

    /// <summary>The most group levels a matrix hierarchy takes, and the most sample records each level of a nested
    /// matrix gets.</summary>
    internal const int MaxMatrixLevels = 2;
    internal const int MaxNestedSampleRecords = 4;

    /// <summary>
    /// Walks the tree with an explicit stack rather than recursion, so an absurdly deep file cannot
    /// overflow the call stack here. Each ReportItems, CellContents or TablixMembers element adds
    /// one to the depth its children inherit. The recursive layout methods further on rely on this
    /// bound. Example: starting at 10, an item reached through 55 such wrappers is at 65, and a
    /// FormatException names its line when line info was kept.
    /// </summary>
    private static void CheckNesting(XElement root, int start) {
        var stack = new Stack<(XElement Element, int Depth)>();
        stack.Push((root, start));
        while (stack.Count > 0) {
            var (element, depth) = stack.Pop();
            if (element.Name.LocalName is "ReportItems" or "CellContents" or "TablixMembers") {
                depth++;
                if (depth > 64)
                    throw new FormatException($"Report items, table cells or group members are nested more than {64} levels deep{(((IXmlLineInfo)element).HasLineInfo() ? $" (line {((IXmlLineInfo)element).LineNumber})" : null)}.");
            }
            foreach (var child in element.Elements())
                stack.Push((child, depth));
        }
    }

    /// <summary>How deep a report item is inside other report items and table cells — the measure the conversion's
    /// own layout and expression walks run on.</summary>
    private static int ItemLevel(XElement item) => item.Ancestors().Count(e => e.Name.LocalName is "ReportItems" or "CellContents" or "TablixMembers");

    /// <summary>
    /// The order matters: the tables filled by the three Read calls are consulted by every layout
    /// step, and SampleData must come after layout, because layout decides which collections,
    /// matrices, charts and totals exist.
    /// </summary>
    public RdlConversionResult Run() {
        var report = _document.Root!;
        ReadDataSets(report);
        ReadParameters(report);
        ReadEmbeddedImages(report);
        NoteUnsupportedReportParts(report);
        var sections = report.Element(_ns + "ReportSections")?.Elements(_ns + "ReportSection").ToList() ?? new();
        // With no ReportSections element, the Report element itself is searched for Body, Page and
        // Width.
        var section = sections.FirstOrDefault() ?? report; // RDL 2005 has no ReportSections
        if (sections.Count > 1)
            Note(RdlConversionNoteKind.NotConverted, sections[1], $"The report has {sections.Count} report sections; only the first is converted.");
        var page = section.Element(_ns + "Page") ?? section;

        // Each page measure comes from the Page element, then from the report root, and without
        // either falls back to 612 × 792 points and zero margins.
        double pageWidth = Size(page, "PageWidth") ?? Size(report, "PageWidth") ?? 612, // US Letter
            pageHeight = Size(page, "PageHeight") ?? Size(report, "PageHeight") ?? 792,
            top = Size(page, "TopMargin") ?? Size(report, "TopMargin") ?? 0,
            right = Size(page, "RightMargin") ?? Size(report, "RightMargin") ?? 0,
            bottom = Size(page, "BottomMargin") ?? Size(report, "BottomMargin") ?? 0,
            left = Size(page, "LeftMargin") ?? Size(report, "LeftMargin") ?? 0;
        var document = new AxtOut("document").Attr("xmlns", TemplateNamespace);
        var language = _options.Language ?? FixedText(report.Element(_ns + "Language"));
        if (!string.IsNullOrEmpty(language)) document.Attr("lang", language);
        // PageSizeText can snap pageWidth and pageHeight to a named size through ref, so the
        // content width computed next comes from the snapped page.
        var master = document.Add(new AxtOut("master")).Attr("size", PageSizeText(ref pageWidth, ref pageHeight))
            .Attr("margin", $"{Pt(top)} {Pt(right)} {Pt(bottom)} {Pt(left)}");
        // The printable width. Flow uses it for its full-width test and for the trailing empty
        // column of each grid.
        var width = pageWidth - left - right;
        // A scope with no loop variable or collection, so fields in headers, footers and loose
        // body items resolve to the first record of the only data set.
        var noVariable = new RdlScope(null, null, null, false);
        if ((page.Element(_ns + "PageHeader") ?? report.Element(_ns + "PageHeader")) is { } pageHeader)
            HeaderOrFooter(master.Add(new AxtOut("header")), pageHeader, width, noVariable);
        if ((page.Element(_ns + "PageFooter") ?? report.Element(_ns + "PageFooter")) is { } pageFooter)
            HeaderOrFooter(master.Add(new AxtOut("footer")), pageFooter, width, noVariable);

        var flow = new AxtOut("flow");
        if (section.Element(_ns + "Body") is { } body) {
            var items = Items(body);
            double height = Size(body, "Height") ?? 0;
            var layout = _options.Layout;
            // Auto picks fixed placement only when the body fits one printable page and holds no
            // table. Example: page 792 with 36pt margins top and bottom leaves 720, so a body of
            // 720.4 still counts as fitting because of the 0.5 slack.
            if (layout == RdlLayoutMode.Auto)
                layout = height <= pageHeight - top - bottom + Epsilon
                    && !body.Descendants().Any(e => e.Name.LocalName is "Tablix" or "Table" or "Matrix" or "List")
                    ? RdlLayoutMode.Fixed : RdlLayoutMode.Flow;
            if (layout == RdlLayoutMode.Fixed)
                Fixed(flow, items, 0, 0, noVariable);
            else
                Flow(flow, items, width, noVariable);
        }
        // A 1pt space keeps the flow element from being written empty when the body produced
        // nothing.
        if (flow.IsEmpty) flow.Add(new AxtOut("space")).Attr("height", "1pt");
        // The subreports go in first, where the template engine reads includes (<include> belongs at the top).
        var position = 0;
        // The fragments include those of subreports nested inside subreports, since RdlShared is
        // shared. Each include goes in at the next position, so they keep their order and all come
        // before master and flow.
        foreach (var src in _shared.Fragments.Keys)
            document.Insert(position++, new AxtOut("include")).Attr("src", src);
        document.Add(flow);

        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
        sb.Append("<!-- Converted from an SSRS report definition. The data shape is in the sample data; see the conversion report for what was approximated or left out. -->\n");
        // The writer starts at indentation level 0 and appends after the two header lines.
        document.Write(sb, 0);
        // Runs after layout: layout registered every collection, matrix, chart, total and
        // unconverted expression that the JSON must contain.
        var sample = SampleData();
        return new RdlConversionResult(sb.ToString(), sample, [.. _notes.OrderBy(n => n.Line)], _shared.Fragments);
    }

    // --- Report parts ---------------------------------------------------------------------------

    private void ReadDataSets(XElement report) {
        // A data set without a Name is keyed "DataSet"; a second set with the same name, in any
        // case, replaces the first.
        foreach (var dataSet in report.Element(_ns + "DataSets")?.Elements(_ns + "DataSet") ?? Enumerable.Empty<XElement>()) {
            var name = (string?)dataSet.Attribute("Name") ?? "DataSet";
            var fields = new List<RdlField>();
            foreach (var field in dataSet.Element(_ns + "Fields")?.Elements(_ns + "Field") ?? Enumerable.Empty<XElement>()) {
                var fieldName = (string?)field.Attribute("Name");
                if (fieldName == null) continue;
                // TypeName is matched by local name alone, whatever namespace it is written in;
                // without one the field counts as a string.
                var type = field.Elements().FirstOrDefault(e => e.Name.LocalName == "TypeName")?.Value.Trim() ?? "System.String";
                if (field.Element(_ns + "Value") is { } value)
                    Note(RdlConversionNoteKind.Approximated, field, $"The calculated field '{fieldName}' ({value.Value.Trim()}) is a plain data field in the template: compute it in your data.");
                fields.Add(new RdlField(fieldName, type));
            }
            // The key is the Identifier of the name, which later becomes both the JSON property
            // and the path the template loops over.
            _dataSets[name] = new RdlDataSet(Identifier(name), name, fields);
            if (dataSet.Element(_ns + "Query") is { } query)
                Note(RdlConversionNoteKind.NotConverted, query, $"The query of the data set '{name}' is not converted: the template binds the data you pass in, as the array '{Identifier(name)}'.");
            if (dataSet.Element(_ns + "Filters") is { } filters)
                Note(RdlConversionNoteKind.NotConverted, filters, $"The filters of the data set '{name}' are not converted: filter the data before you render.");
        }
        foreach (var dataSource in report.Element(_ns + "DataSources")?.Elements(_ns + "DataSource") ?? Enumerable.Empty<XElement>())
            Note(RdlConversionNoteKind.NotConverted, dataSource, $"The data source '{(string?)dataSource.Attribute("Name")}' is not converted: you supply the data.");
    }

    private void ReadParameters(XElement report) {
        foreach (var parameter in report.Element(_ns + "ReportParameters")?.Elements(_ns + "ReportParameter") ?? Enumerable.Empty<XElement>()) {
            var name = (string?)parameter.Attribute("Name");
            if (name == null) continue;
            var type = parameter.Element(_ns + "DataType")?.Value.Trim() ?? "String";
            var first = parameter.Element(_ns + "DefaultValue")?.Element(_ns + "Values")?.Elements(_ns + "Value").FirstOrDefault();
            var value = first?.Value.Trim();
            // Only a literal first default is kept. An expression default or an empty one gives
            // null, and ParameterValue then falls back to a value of the parameter's type.
            _parameters.Add(new RdlParameter(name, type, value is { Length: > 0 } && !value.StartsWith('=') ? value : null));
        }
    }

    private void ReadEmbeddedImages(XElement report) {
        foreach (var image in report.Element(_ns + "EmbeddedImages")?.Elements(_ns + "EmbeddedImage") ?? Enumerable.Empty<XElement>()) {
            var name = (string?)image.Attribute("Name");
            var mime = image.Element(_ns + "MIMEType")?.Value.Trim() ?? "image/png";
            var data = image.Element(_ns + "ImageData")?.Value;
            // Whitespace is stripped from the base64 text so the URI is one unbroken token; an
            // image missing its name or its data is skipped.
            if (name != null && data != null) _embeddedImages[name] = $"data:{mime};base64,{string.Concat(data.Where(c => !char.IsWhiteSpace(c)))}";
        }
    }

    private void NoteUnsupportedReportParts(XElement report) {
        if (report.Element(_ns + "Code") is { } code)
            Note(RdlConversionNoteKind.NotConverted, code, "Custom code (VB) is not converted. Expressions that call Code.… become placeholders: compute the values in your data.");
        // Each child of CodeModules gets its own note, quoting the module's text.
        foreach (var module in report.Element(_ns + "CodeModules")?.Elements() ?? Enumerable.Empty<XElement>())
            Note(RdlConversionNoteKind.NotConverted, module, $"The code module '{module.Value.Trim()}' is not converted.");
        // Scans every descendant of the report, so each occurrence gets its own note with its own
        // line.
        foreach (var element in report.Descendants()) {
            switch (element.Name.LocalName) {
                case "UserSort":
                    Note(RdlConversionNoteKind.NotConverted, element, "Interactive sort is not converted: a PDF has a fixed order. Sort the data.");
                    break;
                case "ToggleItem":
                    Note(RdlConversionNoteKind.NotConverted, element, "Drilldown (a toggle) is not converted: every row shows.");
                    break;
                case "DocumentMapLabel":
                    Note(RdlConversionNoteKind.Approximated, element, "The document map is not converted. Use headings (<heading>) to get bookmarks.");
                    break;
                case "SortExpressions":
                    Note(RdlConversionNoteKind.NotConverted, element, "Sort expressions are not converted: sort the data before you render.");
                    break;
                // Filters directly under a DataSet were already noted in ReadDataSets, so only the
                // other Filters are noted here.
                case "Filters" when element.Parent?.Name.LocalName != "DataSet":
                    Note(RdlConversionNoteKind.NotConverted, element, "Filters are not converted: filter the data before you render.");
                    break;
                // A literal Hidden value is left alone; only an expression is reported as
                // conditional visibility.
                case "Hidden" when element.Value.TrimStart().StartsWith('='):
                    Note(RdlConversionNoteKind.Approximated, element, $"Conditional visibility ({element.Value.Trim()}) is not converted: the item always shows. Wrap it in <if test=\"…\"> when you need it.");
                    break;
            }
        }
    }

    // --- Page parts and report items -------------------------------------------------------------

    private void HeaderOrFooter(AxtOut target, XElement part, double width, RdlScope scope) {
        // Only the literal "false", in any case, triggers the note; the part is written for every
        // page regardless.
        if (part.Element(_ns + "PrintOnFirstPage") is { } first && string.Equals(first.Value.Trim(), "false", StringComparison.OrdinalIgnoreCase))
            Note(RdlConversionNoteKind.NotConverted, part, $"The {part.Name.LocalName} shows on the first page too: AXT has no rule to hide it there. Use a second <{(part.Name.LocalName == "PageHeader" ? "header" : "footer")} page=\"first\"> to give the first page its own.");
        if (part.Element(_ns + "PrintOnLastPage") is { } last && string.Equals(last.Value.Trim(), "false", StringComparison.OrdinalIgnoreCase))
            Note(RdlConversionNoteKind.Approximated, part, $"The {part.Name.LocalName} shows on the last page too: AXT has no rule to hide it there.");
        Flow(target, Items(part), width, scope);
        // A header or footer with no items keeps its declared height as space, or 1pt without one.
        if (target.IsEmpty) target.Add(new AxtOut("space")).Attr("height", Pt(Size(part, "Height") ?? 1));
    }

    /// <summary>
    /// An item's box in points, built from its Top, Left, Width and Height; a missing size counts
    /// as 0.
    /// </summary>
    private sealed record RdlItem(XElement Element, double Top, double Left, double Width, double Height) {
        public double Bottom => Top + Height;
        public double Right => Left + Width;
        public string Name => (string?)Element.Attribute("Name") ?? Element.Name.LocalName;
    }

    private List<RdlItem> Items(XElement container) {
        var items = new List<RdlItem>();
        if (container.Element(_ns + "ReportItems") is { } parent)
            foreach (var element in parent.Elements())
                items.Add(new RdlItem(element, Size(element, "Top") ?? 0, Size(element, "Left") ?? 0, Size(element, "Width") ?? 0, Size(element, "Height") ?? 0));
        // Sorted top first, then left. Flow depends on this order to gather bands from consecutive
        // items.
        return items.OrderBy(i => i.Top).ThenBy(i => i.Left).ToList();
    }

    /// <summary>Lays the items out by their position, row by row: items in the same band — even a touch apart —
    /// sit side by side, the rest come in order down the page. Tablixes that grow sideways are the exception and
    /// take the report's width.</summary>
    private void Flow(AxtOut target, List<RdlItem> items, double width, RdlScope scope) {
        // cursor is the bottom of the last band, used to turn the vertical distance to the next
        // band into explicit space.
        double cursor = 0;
        for (var i = 0; i < items.Count;) {
            var row = new List<RdlItem> { items[i] };
            var bottom = items[i].Bottom;
            // A band keeps growing while the next item starts above its current bottom, less the
            // slack. Example: A at top 0 with height 20 and B at top 10 with height 30 form one
            // band ending at 40; C at top 45 starts a new band, and its 5pt gap becomes a space.
            for (i++; i < items.Count && items[i].Top < bottom - Epsilon; i++) {
                row.Add(items[i]);
                bottom = Math.Max(bottom, items[i].Bottom);
            }
            var gap = row[0].Top - cursor;
            // Gaps of 2pt or less are dropped rather than written as space.
            if (gap > 2) target.Add(new AxtOut("space")).Attr("height", Pt(gap));
            cursor = bottom;
            // Within a band items are reordered by left edge, since the band was gathered in top
            // order.
            row.Sort((a, b) => a.Left.CompareTo(b.Left));
            // One item at the left edge that grows sideways keeps the report's width (a long table the table
            // shares out, a full-width band); otherwise the row becomes a grid with the items where they were.
            if (row.Count == 1 && row[0].Left < 1 && (row[0].Width >= width * 0.9 || GrowsSideways(row[0].Element)))
                Block(target, row[0], scope);
            else {
                // Overlap is judged from the items in their left order; the grid still places them
                // side by side.
                for (var r = 1; r < row.Count; r++)
                    if (row[r].Left < row[r - 1].Right - Epsilon)
                        Note(RdlConversionNoteKind.Approximated, row[r].Element, $"'{row[r].Name}' overlaps '{row[r - 1].Name}'; in the flowing layout it sits beside it.");
                var grid = target.Add(new AxtOut("grid"));
                var tracks = new List<string>();
                double previousRight = 0;
                foreach (var item in row) {
                    // A horizontal gap wider than 1pt becomes an empty column of its own, so the
                    // next item keeps its distance from the left.
                    var gapWidth = item.Left - previousRight;
                    if (gapWidth > 1) { tracks.Add(Share(gapWidth)); grid.Add(new AxtOut("cell")); }
                    // At least 1pt, so a zero-width item still gets a positive share.
                    tracks.Add(Share(Math.Max(item.Width, 1)));
                    var cell = grid.Add(new AxtOut("cell"));
                    Block(cell, item, scope);
                    // The running right edge never moves back, so an item hidden under a wider one
                    // does not cause a negative gap for the next.
                    previousRight = Math.Max(previousRight, item.Left + item.Width);
                }
                // The rest of the width is an empty column, so the items keep their shares of the page. Its share is
                // rounded down, so the shares never add up to more than the page and no item gets less than its width.
                if (width - previousRight > 1) { tracks.Add(Share(Math.Floor((width - previousRight) * 100) / 100)); grid.Add(new AxtOut("cell")); }
                grid.Attr("columns", string.Join(' ', tracks));
            }
        }
    }

    /// <summary>
    /// True only for a Tablix whose column hierarchy has a Group element anywhere below it.
    /// </summary>
    private bool GrowsSideways(XElement element) =>
        element.Name.LocalName == "Tablix" && element.Element(_ns + "TablixColumnHierarchy") is { } hierarchy
        && hierarchy.Descendants(_ns + "Group").Any();

    /// <summary>The fixed layout: every item at its own position, as given.</summary>
    private void Fixed(AxtOut target, List<RdlItem> items, double dx, double dy, RdlScope scope) {
        // dx and dy add up the offsets of the rectangles around an item, so nested items are
        // placed at page positions.
        foreach (var item in items) {
            var x = dx + item.Left;
            var y = dy + item.Top;
            // A rectangle in fixed mode is a frame: its border and fill are drawn where it is, and the items
            // inside it are placed inside.
            if (item.Element.Name.LocalName == "Rectangle" && item.Element.Element(_ns + "ReportItems") is not null) {
                // The frame is written only when it draws something; its children are placed into
                // the same target, not inside the frame, using the rectangle's offsets.
                var frame = new AxtOut("box").Attr("height", Pt(item.Height));
                Fill(frame, item.Element);
                if (frame.Get("fill") is not null || frame.Get("stroke") is not null)
                    target.Add(new AxtOut("place")).Attr("x", Pt(x)).Attr("y", Pt(y)).Attr("width", Pt(item.Width)).Add(frame);
                Fixed(target, Items(item.Element), x, y, scope);
                continue;
            }
            // At least 1pt wide, for the same reason as the grid shares.
            var placed = new AxtOut("place").Attr("x", Pt(x)).Attr("y", Pt(y)).Attr("width", Pt(Math.Max(item.Width, 1)));
            Block(placed, item, scope);
            // An item that produced nothing, such as one that only added a note, leaves no empty
            // place behind.
            if (!placed.IsEmpty) target.Add(placed);
        }
    }

    /// <summary>One report item as a block: the width of its band (the page's width for a table), its height unless
    /// the item grows with its data.</summary>
    private void Block(AxtOut target, RdlItem item, RdlScope scope) {
        var element = item.Element;
        switch (element.Name.LocalName) {
            case "Textbox":
                Textbox(target, element, scope, item.Height);
                break;
            case "Rectangle":
                Rectangle(target, element, item, scope);
                break;
            case "Line":
                Line(target, element, item);
                break;
            case "Image":
                Image(target, element, item, scope);
                break;
            case "List":
            // A List, Table or Matrix also goes to Tablix, which writes a placeholder for anything
            // that is not a Tablix element.
            case "Table" or "Tablix" or "Matrix":
                Tablix(target, element, scope);
                break;
            case "Subreport":
                Subreport(target, element, item, scope);
                break;
            case "Chart":
                Chart(target, element, item, scope);
                break;
            case "DataBar" or "Sparkline" or "Indicator" or "Map" or "GaugePanel" or "CustomReportItem":
                Placeholder(target, element, $"A {element.Name.LocalName} is not converted.");
                break;
            default:
                // An unknown item is only noted; nothing is written for it.
                Note(RdlConversionNoteKind.NotConverted, element, $"The report item <{element.Name.LocalName}> is not converted.");
                break;
        }
    }

    /// <summary>
    /// A grey bordered box naming the item's element and Name. Literal keeps braces in the name
    /// from being read as an expression.
    /// </summary>
    private void Placeholder(AxtOut target, XElement element, string message) {
        Note(RdlConversionNoteKind.NotConverted, element, message);
        target.Add(new AxtOut("box")).Attr("stroke", "#999999").Attr("padding", "4pt")
            .Add(new AxtOut("text")).Attr("color", "#666666").Text(Literal($"[{element.Name.LocalName} {(string?)element.Attribute("Name")}]"));
    }

    /// <summary>
    /// Children are laid out within the rectangle's own width. An empty rectangle with no fill or
    /// border becomes plain space when taller than 1pt; one with decoration keeps its height so it
    /// still draws.
    /// </summary>
    private void Rectangle(AxtOut target, XElement element, RdlItem item, RdlScope scope) {
        var box = new AxtOut("box");
        Fill(box, element);
        Flow(box, Items(element), item.Width, scope);
        if (box.IsEmpty) {
            if (box.Get("fill") is null && box.Get("stroke") is null) {
                if (item.Height > 1) target.Add(new AxtOut("space")).Attr("height", Pt(item.Height));
                return;
            }
            box.Attr("height", Pt(item.Height));
        }
        target.Add(box);
    }

    /// <summary>
    /// Always drawn as a filled box whose height is the border width, in the border colour or
    /// black.
    /// </summary>
    private void Line(AxtOut target, XElement element, RdlItem item) {
        var border = element.Element(_ns + "Style")?.Element(_ns + "Border");
        var color = Color(border?.Element(_ns + "Color")) ?? "#000000";
        var weight = Size(border, "Width") ?? 1;
        // Any height over half a point counts as a sloped or vertical line.
        if (Math.Abs(item.Height) > .5)
            Note(RdlConversionNoteKind.Approximated, element, "A line that is not horizontal is drawn as a horizontal rule.");
        target.Add(new AxtOut("box")).Attr("height", Pt(weight)).Attr("fill", color);
    }

    private void Image(AxtOut target, XElement element, RdlItem item, RdlScope scope) {
        // Without a Source element the image is treated as external.
        var source = element.Element(_ns + "Source")?.Value.Trim() ?? "External";
        var value = element.Element(_ns + "Value")?.Value.Trim() ?? "";
        string? uri;
        switch (source) {
            // Embedded images reach the renderer as data URIs, external ones by their name; an expression is a
            // source from the data.
            case "Embedded" when !value.StartsWith('=') && _embeddedImages.TryGetValue(value, out var embedded):
                uri = embedded;
                break;
            case "External" when !value.StartsWith('='):
                uri = Literal(value);
                Note(RdlConversionNoteKind.Approximated, element, $"The external image '{value}' is read through the resolver or the file provider of the template engine: put the file where it can find it.");
                break;
            // Any of the three sources written as an expression becomes a template expression
            // through Text, which may itself become an unconverted placeholder.
            case "Embedded" or "External" or "Database" when value.StartsWith('='):
                uri = Text(element, value, scope);
                Note(RdlConversionNoteKind.Approximated, element, "The image source comes from the data: render with Template.RenderAsync to fetch it, or give a data URI (data:image/png;base64,…) in the data.");
                break;
            default:
                Placeholder(target, element, $"The image '{value}' was not found.");
                return;
        }
        var image = target.Add(new AxtOut("image")).Attr("src", uri);
        // Sizes of 0 or less are left off, so the renderer uses the image's own size.
        if (item.Width > 0) image.Attr("width", Pt(item.Width));
        if (item.Height > 0) image.Attr("height", Pt(item.Height));
        // The tooltip becomes the alt text only when it is a literal; otherwise the alt text is
        // empty.
        image.Attr("alt", element.Element(_ns + "ToolTip")?.Value.Trim() is { Length: > 0 } tip && !tip.StartsWith('=') ? tip : "");
        if (element.Element(_ns + "Sizing")?.Value.Trim() is "Clip" or "FitProportional" or "Fit")
            Note(RdlConversionNoteKind.Approximated, element, "The image is scaled to its box; Sizing is not converted.");
    }

    /// <summary>
    /// Without line information the line is 0, so such notes sort first in Run's output.
    /// </summary>
    private void Note(RdlConversionNoteKind kind, XElement element, string message) =>
        _notes.Add(new RdlConversionNote(kind, element.Name.LocalName, element.AncestorsAndSelf().Select(e => (string?)e.Attribute("Name")).FirstOrDefault(n => n is not null),
            ((IXmlLineInfo)element).HasLineInfo() ? ((IXmlLineInfo)element).LineNumber : 0, message));

    /// <summary>
    /// Null for a missing or blank element and for an expression: the converter only carries over
    /// fixed values.
    /// </summary>
    private static string? FixedText(XElement? element) => element?.Value.Trim() is { Length: > 0 } text && !text.StartsWith('=') ? text : null;

    /// <summary>
    /// The value of a named child element, in points, or null when it is missing, blank or cannot
    /// be parsed.
    /// </summary>
    internal double? Size(XElement? parent, string name) => parent?.Element(_ns + name)?.Value.Trim() is { Length: > 0 } text ? ParseSize(text) : null;

    /// <summary>
    /// Splits off the trailing letters as the unit. Example: "2.5cm" gives 2.5 × 72 / 2.54 ≈ 70.87
    /// points, a bare "10" is 10 points, and an unknown unit such as "em" gives null, so callers
    /// use their default.
    /// </summary>
    internal static double? ParseSize(string text) {
        var i = text.Length;
        while (i > 0 && char.IsLetter(text[i - 1])) i--;
        if (!double.TryParse(text.AsSpan(0, i), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return null;
        return text[i..].ToLowerInvariant() switch {
            "in" => number * 72,
            "cm" => number * 72 / 2.54,
            "mm" => number * 72 / 25.4,
            "pt" or "" => number,
            "pc" => number * 12,
            "px" => number * 0.75, // 96 pixels an inch
            _ => null,
        };
    }

    /// <summary>
    /// Rounds to two decimals and drops trailing zeros: 70.866 becomes "70.87pt" and 12.0 becomes
    /// "12pt".
    /// </summary>
    internal static string Pt(double points) => Math.Round(points, 2).ToString("0.##", CultureInfo.InvariantCulture) + "pt";
    /// <summary>
    /// Never below 0.01, so a track always keeps a positive share.
    /// </summary>
    private static string Share(double points) => Math.Round(Math.Max(points, 0.01), 2).ToString("0.##", CultureInfo.InvariantCulture) + "fr";

    private static string PageSizeText(ref double width, ref double height) {
        // The first match in this order wins, and for each size the portrait check comes before
        // the landscape one.
        foreach (var (name, size) in new[] { ("A4", PageSizes.A4), ("A5", PageSizes.A5), ("A3", PageSizes.A3), ("Letter", PageSizes.Letter), ("Legal", PageSizes.Legal) }) {
            double w = size.Width, h = size.Height;
            // Matches within 1.5pt in both orientations: 842 × 595 gives "A4 landscape", and the size
            // becomes the named one, so the layout is measured from the page it is written on. A size
            // that matches nothing is written as "500pt 700pt".
            if (Math.Abs(width - w) < 1.5 && Math.Abs(height - h) < 1.5) { (width, height) = (w, h); return name; }
            if (Math.Abs(width - h) < 1.5 && Math.Abs(height - w) < 1.5) { (width, height) = (h, w); return name + " landscape"; }
        }
        return Pt(width) + " " + Pt(height);
    }

    /// <summary>
    /// Every character that is not an ASCII letter, digit or underscore becomes an underscore, a
    /// leading non-letter gets an "x" in front, and the first letter is lower-cased. Example:
    /// "Sales Data" gives "sales_Data", "1st" gives "x1st", and an empty name gives "x".
    /// </summary>
    internal static string Identifier(string name) {
        var sb = new StringBuilder();
        foreach (var c in name)
            sb.Append(char.IsAsciiLetterOrDigit(c) || c == '_' ? c : '_');
        if (sb.Length == 0 || !char.IsAsciiLetter(sb[0])) sb.Insert(0, 'x');
        sb[0] = char.ToLowerInvariant(sb[0]);
        return sb.ToString();
    }

    /// <summary>
    /// Doubling the braces makes the template engine show them as text instead of reading an
    /// expression.
    /// </summary>
    private static string Literal(string text) => text.Replace("{", "{{").Replace("}", "}}");

    // --- Charts --------------------------------------------------------------------------------

    /// <summary>A chart with one category group on a field, series of a field or their sum (or one series group
    /// on a field), and one chart type: drawn as a vector chart from the data in the template. Data bars, sparkline,
    /// indicators, maps, gauges, and the other chart shapes are a placeholder.</summary>
    private void Chart(AxtOut target, XElement chart, RdlItem item, RdlScope scope) {
        // ChartShape either rejects the chart with a sentence that goes into the placeholder's
        // message, or fills in the data set, the category, the series and the chart kind.
        var problem = ChartShape(chart, scope, out var data, out var category, out var series, out var seriesGroup, out var kind);
        if (problem is not null) {
            Placeholder(target, chart, $"The chart is not converted: {problem} Only a chart with one category group on a field, static series of a field or its sum (or one series group on a field), and one chart type (column, bar, line, area, pie or doughnut) is converted. Add a <chart> element with the series of your data.");
            return;
        }
        var baseName = Identifier(item.Name);
        var naming = baseName;
        // The key names the chart's entry in the "charts" sample object; duplicates get numbered
        // suffixes.
        if (!_chartKeys.Add(naming)) {
            var suffix = _chartKeySuffixes.GetValueOrDefault(baseName, 2);
            while (!_chartKeys.Add(naming = baseName + suffix.ToString(CultureInfo.InvariantCulture))) suffix++;
            _chartKeySuffixes[baseName] = suffix + 1;
        }
        _charts.Add(new RdlChart(naming, data!, category!, series!, seriesGroup));
        // Inside a subreport the path starts with "data.", where the fragment receives its own
        // sample data.
        var path = $"{_prefix}charts.{naming}";
        var target_ = new AxtOut("chart").Attr("kind", kind).Attr("labels", "{" + path + ".labels}").Attr("series", "{" + path + ".series}");
        if (chart.Element(_ns + "ChartTitles")?.Elements(_ns + "ChartTitle").FirstOrDefault()?.Element(_ns + "Caption") is { } caption && caption.Value.Trim().Length > 0)
            target_.Attr("title", Text(caption, caption.Value.Trim(), scope));
        // The first Format under the value axes is used only when it is a literal.
        if (chart.Descendants(_ns + "ChartValueAxes").Descendants(_ns + "Format").FirstOrDefault() is { } format && FixedText(format) is { } fixedFormat)
            target_.Attr("format", fixedFormat);
        if (chart.Element(_ns + "ChartLegends")?.Elements(_ns + "ChartLegend").FirstOrDefault() is { } legend) {
            // A hidden legend writes no legend attribute; positions starting with Top or Bottom
            // map to top or bottom, and every other position to right.
            if (!string.Equals(legend.Element(_ns + "Hidden")?.Value.Trim(), "true", StringComparison.OrdinalIgnoreCase)) {
                var position = legend.Element(_ns + "Position")?.Value.Trim() ?? "RightTop";
                target_.Attr("legend", position.StartsWith("Top", StringComparison.OrdinalIgnoreCase) ? "top"
                    : position.StartsWith("Bottom", StringComparison.OrdinalIgnoreCase) ? "bottom" : "right");
                if (position.StartsWith("Left", StringComparison.OrdinalIgnoreCase))
                    Note(RdlConversionNoteKind.Approximated, legend, "A legend on the left is drawn on the right: <chart> puts the legend at the top, at the bottom or on the right.");
            }
        }
        if (item.Height > 0) target_.Attr("height", Pt(item.Height));
        // Comments from the title expression are written ahead of the chart element.
        Flush(target);
        target.Add(target_);
    }

    /// <summary>
    /// Returns null when the chart can be drawn from sample data, otherwise a sentence that ends
    /// the placeholder's message.
    /// </summary>
    private string? ChartShape(XElement chart, RdlScope scope, out RdlDataSet? dataSet, out RdlField? category,
        out List<(string Name, RdlField Value)> series, out RdlField? seriesGroup, out string kind) {
        dataSet = null; category = null; series = new(); seriesGroup = null; kind = "";
        var name = chart.Element(_ns + "DataSetName")?.Value.Trim();
        // The chart's own DataSetName wins; otherwise it uses the scope's data set, or the only
        // data set of the report.
        dataSet = name is not null && _dataSets.TryGetValue(name, out var selected) ? selected : Data(scope);
        if (dataSet is null) return "it has no data set the converter can find.";
        var members = chart.Element(_ns + "ChartCategoryHierarchy")?.Element(_ns + "ChartMembers")?.Elements(_ns + "ChartMember").ToList() ?? new();
        // Exactly one top category member, with no members below it, grouped on one field of the
        // data set.
        if (members.Count != 1 || members[0].Element(_ns + "ChartMembers") != null || GroupField(members[0], dataSet) is not { } group)
            return "it does not have exactly one category group on a field.";
        var seriesMembers = chart.Element(_ns + "ChartSeriesHierarchy")?.Element(_ns + "ChartMembers")?.Elements(_ns + "ChartMember").ToList() ?? new();
        // Once any series member has a group or nested members, the hierarchy must be that single
        // grouped member, which turns the one series into one series per group value.
        if (seriesMembers.Any(m => m.Element(_ns + "Group") is not null || m.Element(_ns + "ChartMembers") is not null)) {
            if (seriesMembers.Count != 1 || seriesMembers[0].Element(_ns + "ChartMembers") != null
                || GroupField(seriesMembers[0], dataSet) is not { } byGroup)
                return "it has a series group that is not one group on a field, or a series group beside other series.";
            seriesGroup = byGroup;
        }
        var seriesList = chart.Element(_ns + "ChartData")?.Element(_ns + "ChartSeriesCollection")?.Elements(_ns + "ChartSeries").ToList() ?? new();
        // Static series members must match the series one for one, so a member's label can name
        // the series at the same index.
        if (seriesList.Count == 0 || (seriesMembers.Count > 0 && seriesMembers.Count != seriesList.Count))
            return "its series do not match its series members.";
        string? chartKind = null;
        // Every series must map to the same chart kind; a missing Type or Subtype counts as Column
        // or Plain.
        for (var i = 0; i < seriesList.Count; i++) {
            var serie = seriesList[i];
            var type = serie.Element(_ns + "Type")?.Value.Trim() ?? "Column";
            var subtype = serie.Element(_ns + "Subtype")?.Value.Trim() ?? "Plain";
            var shape = ChartKind(type, subtype);
            if (shape is null) return $"the chart type {type} ({subtype}) has no <chart> kind.";
            if (chartKind != null && chartKind != shape) return "its series have different chart types.";
            chartKind = shape;
            // The values come from the Y expression of each series' first data point, which must
            // be a field or Sum of a field.
            var expression = serie.Element(_ns + "ChartDataPoints")?.Element(_ns + "ChartDataPoint")?.Element(_ns + "ChartDataPointValues")?.Element(_ns + "Y")?.Value.Trim();
            var parsed = expression is { Length: > 1 } && expression.StartsWith('=') ? RdlExpressionParser.Parse(expression[1..]) : null;
            var numberName = parsed is RdlExpr.Field single ? single.Name
                : parsed is RdlExpr.Call { Function: var agg, Arguments: [RdlExpr.Field { Name: var total }] } && agg.Equals("Sum", StringComparison.OrdinalIgnoreCase) ? total : null;
            if (numberName is null || dataSet.Field(numberName) is not { IsNumber: true } number)
                return $"the values of the series '{(string?)serie.Attribute("Name")}' are not a number field or its sum.";
            // A static member's literal Label names the series; otherwise the series' Name, and
            // finally the field's name.
            var title = i < seriesMembers.Count && seriesGroup is null ? FixedText(seriesMembers[i].Element(_ns + "Label")) : null;
            series.Add((title ?? (string?)serie.Attribute("Name") ?? number.Name, number));
        }
        category = group;
        kind = chartKind!;
        return null;
    }

    /// <summary>
    /// Matched in upper case, so RDL chart types are recognised in any case; any other pair has no
    /// kind and rejects the chart.
    /// </summary>
    private static string? ChartKind(string type, string subtype) => (type.ToUpperInvariant(), subtype.ToUpperInvariant()) switch {
        ("COLUMN", "PLAIN") => "column", ("COLUMN", "STACKED") => "stacked-column", ("COLUMN", "PERCENTSTACKED") => "percent-column",
        ("BAR", "PLAIN") => "bar", ("BAR", "STACKED") => "stacked-bar", ("BAR", "PERCENTSTACKED") => "percent-bar",
        ("LINE", "PLAIN") => "line", ("LINE", "SMOOTH") => "spline", ("LINE", "STEPPED") => "step-line",
        ("AREA", "PLAIN") => "area", ("AREA", "STACKED") => "stacked-area", ("AREA", "PERCENTSTACKED") => "percent-area",
        ("SHAPE", "PIE") => "pie", ("SHAPE", "DOUGHNUT") => "donut",
        _ => null,
    };

    /// <summary>
    /// Exactly one group expression, its leading "=" dropped, that parses as a bare field of the
    /// data set; anything else gives null.
    /// </summary>
    private RdlField? GroupField(XElement member, RdlDataSet dataSet) {
        var expressions = member.Element(_ns + "Group")?.Element(_ns + "GroupExpressions")?.Elements(_ns + "GroupExpression").ToList() ?? new();
        return expressions is [{ Value: { } key }] && RdlExpressionParser.Parse(key.Trim().TrimStart('=')) is RdlExpr.Field field ? dataSet.Field(field.Name) : null;
    }

    /// <summary>
    /// Labels take the category field's values for indexes 1 to count. With a series group, each
    /// group value is one series whose values use their own block of indexes: with count 3, group 2
    /// reads indexes 4, 5 and 6, which is 4, 5, 6 for a whole-number field or 50, 62.5, 75
    /// otherwise. Static series all read indexes 1 to count.
    /// </summary>
    private static void ChartSample(Utf8JsonWriter json, RdlChart chart, int count) {
        json.WriteStartObject();
        json.WriteStartArray("labels");
        for (var i = 1; i <= count; i++) FieldValue(json, chart.Category, i);
        json.WriteEndArray();
        json.WriteStartArray("series");
        if (chart.SeriesGroup is { } byGroup) {
            var value = chart.Series[0].Value;
            for (var group = 1; group <= count; group++) {
                json.WriteStartObject();
                json.WriteString("name", FieldText(byGroup, group));
                json.WriteStartArray("values");
                for (var i = 1; i <= count; i++) json.WriteNumberValue(NumberSample(value, (group - 1) * count + i));
                json.WriteEndArray();
                json.WriteEndObject();
            }
        } else {
            foreach (var (name, value) in chart.Series) {
                json.WriteStartObject();
                json.WriteString("name", name);
                json.WriteStartArray("values");
                for (var i = 1; i <= count; i++) json.WriteNumberValue(NumberSample(value, i));
                json.WriteEndArray();
                json.WriteEndObject();
            }
        }
        json.WriteEndArray();
        json.WriteEndObject();
    }

    // --- Matrices ------------------------------------------------------------------------

    /// <summary>How many rows or columns one sample has at each level of the group tree: fewer when a hierarchy has
    /// more than one group level, so the nested samples stay small.</summary>
    private int MatrixSampleCount(RdlMatrix matrix) =>
        matrix.ColumnKeys.Count <= 1 && matrix.RowKeys.Count <= 1 ? _options.SampleRecords : Math.Min(_options.SampleRecords, MaxNestedSampleRecords);

    /// <summary>Converts a table whose column tree has groups: the leaves keep their columns (the columns of the
    /// report definition widths), the body rows come from the data, grouped by the row groups, and the aggregates of
    /// a cell become the totals of its group. Returns false — and the converter takes the static columns of the
    /// source — when the matrix is more than one group on a field: more than one row group or two levels of a group,
    /// or an expression that is not a field.</summary>
    private bool Matrix(AxtOut target, XElement tablix, RdlDataSet dataSet, List<double> widths, List<XElement> rows, RdlScope scope) {
        // Both hierarchies become trees of RdlAxisMember; either one being null means it is
        // outside the supported shape.
        var columnRoot = tablix.Element(_ns + "TablixColumnHierarchy")?.Element(_ns + "TablixMembers")?.Elements(_ns + "TablixMember").ToList() ?? new();
        var columnTree = AxisMembers(columnRoot, dataSet, 0, 0);
        var rowRoot = tablix.Element(_ns + "TablixRowHierarchy")?.Element(_ns + "TablixMembers")?.Elements(_ns + "TablixMember").ToList() ?? new();
        var rowTree = AxisMembers(rowRoot, dataSet, 0, 0);
        // The column tree needs exactly one grouped top member, and the leaf counts must match the
        // body's TablixColumns and TablixRows, so that cells can later be taken one after another
        // by leaf.
        if (columnTree is null || rowTree is null || columnTree.Count(m => m.Key is not null) != 1
            || columnTree.Sum(m => m.Leaves) != widths.Count || rowTree.Sum(m => m.Leaves) != rows.Count)
            return false;
        // The names cross over: rowHeaders is the number of heading rows above the body, which the
        // column tree's depth gives, and columnHeaders the number of heading columns on the left,
        // from the row tree.
        var rowHeaders = HeaderLevels(columnTree);
        var columnHeaders = HeaderLevels(rowTree);
        if (rowHeaders < 0 || columnHeaders < 0) return false;
        // The matrix's key must not collide with a collection, another matrix, a data set, or a name the sample
        // data uses itself.
        var key = Identifier((string?)tablix.Attribute("Name") ?? "Matrix");
        while (_collections.ContainsKey(key) || _matrices.Any(m => m.Key == key) || _dataSets.Values.Any(d => d.Key == key)
            || key is "parameters" or "charts" or "totals" or "unconverted")
            key += "Matrix";
        var levels = GroupLevels(columnTree);
        var matrix = new RdlMatrix(key, dataSet, levels, GroupLevels(rowTree));
        // Passing the number of column levels makes the deepest column group's cell variable
        // "cell"; the row groups are passed 0, so their cell variables keep their own names.
        Variables(columnTree, matrix.ColumnKeys, "Column", levels);
        Variables(rowTree, matrix.RowKeys, "Group", 0);
        var firstColumn = columnTree.First(m => m.Key is not null);
        // When the column group has nested members, the body's column count depends on the sample
        // and is written into the data as columnCount.
        if (firstColumn.Children.Count > 0) {
            // The columns are the group's values, so the body's columns follow the data.
            var count = MatrixSampleCount(matrix);
            // Example: 4 samples and one nested column group give 4 × 4 = 16 columns; a static
            // column beside that nested group makes it 4 × (4 + 1) = 20.
            matrix.ColumnCount = count * PerGroup(firstColumn, count);
        }
        var path = $"{_prefix}{key}";
        var collection = new RdlCollection(key, dataSet);
        var build = new RdlMatrixBuild(matrix, path, collection, scope, rows, columnTree, columnHeaders, rowHeaders);
        var columns = new List<string>();
        // The heading columns on the left take the size of their level's headers, or 72pt when
        // none is given.
        for (var i = 0; i < columnHeaders; i++) columns.Add(Pt(HeaderSize(rowTree, i) ?? 72));
        var position = 0;
        foreach (var member in columnTree) {
            // A static column keeps its width. A single-level column group repeats once per entry
            // of the path's columns array, and a nested one repeats columnCount times; both counts
            // are read from the data when the template renders.
            columns.Add(member.Key is null ? Pt(widths[position]) : member.Children.Count == 0 ? $"repeat({{({path}.columns | count)}}, 1fr)" : $"repeat({{{path}.columnCount}}, 1fr)");
            position += member.Leaves;
        }
        var table = new AxtOut("table").Attr("columns", string.Join(' ', columns));
        TableLines(table, rows);
        _tables++;
        // Marks the corner slots that a corner cell above or to the left already spans; the second
        // size is at least 1 so the array is never empty.
        var covered = new bool[rowHeaders, Math.Max(columnHeaders, 1)];
        // One head row for each heading level: the corner cells first, then the column headings of
        // that level.
        for (var level = 0; level < rowHeaders; level++) {
            var head = table.Add(new AxtOut("head"));
            if (columnHeaders > 0) Corner(head, tablix, level, covered, build);
            HeadCells(head, columnTree, level, path, null, -1, build);
        }
        var bodyRow = 0;
        BodyRows(table, rowTree, null, new List<(RdlAxisMember Member, bool Repeat)>(), ref bodyRow, build);
        // Registered after the body is built, because MatrixField and Sum add key and sum fields
        // to the matrix as cells are translated, and SampleData writes what they added.
        _matrices.Add(matrix);
        Flush(target);
        target.Add(table);
        return true;
    }

    /// <summary>Builds the tree of a hierarchy's members, or null when it has more than one group among siblings,
    /// more than <see cref="MaxMatrixLevels"/> group levels, a group that is not on one field, or a static member
    /// with nested members.</summary>
    private List<RdlAxisMember>? AxisMembers(List<XElement> members, RdlDataSet dataSet, int depth, int level) {
        // depth counts every nesting level, static members included, while level counts only group
        // levels; MatrixField and the sample data work in group levels.
        var result = new List<RdlAxisMember>();
        var groups = 0;
        foreach (var member in members) {
            var nested = member.Element(_ns + "TablixMembers")?.Elements(_ns + "TablixMember").ToList() ?? new();
            if (member.Element(_ns + "Group") is null) {
                if (nested.Count > 0) return null;
                result.Add(new RdlAxisMember(member, null, depth, level, new()));
                continue;
            }
            // A second grouped sibling, or a group below MaxMatrixLevels others, rejects the whole
            // tree.
            if (++groups > 1 || level >= MaxMatrixLevels) return null;
            if (GroupField(member, dataSet) is not { } field) return null;
            var children = new List<RdlAxisMember>();
            if (nested.Count > 0) {
                var below = AxisMembers(nested, dataSet, depth + 1, level + 1);
                if (below is null) return null;
                children = below;
            }
            result.Add(new RdlAxisMember(member, field, depth, level, children));
        }
        return result;
    }

    /// <summary>The number of header rows a column tree heads — 0 without headings. Some members with headings and
    /// some without makes no sense, and the converter takes the static columns then.</summary>
    private int HeaderLevels(List<RdlAxisMember> tree) {
        // Members are counted in pre-order; every member must have a TablixHeader, or none may.
        var flat = Flatten(tree).ToList();
        var headed = flat.Count(m => m.Element.Element(_ns + "TablixHeader") is not null);
        if (headed == 0) return 0;
        if (headed != flat.Count) return -1;
        return TreeDepth(tree);
    }

    /// <summary>
    /// Pre-order: each member comes before its descendants.
    /// </summary>
    private static IEnumerable<RdlAxisMember> Flatten(List<RdlAxisMember> members) =>
        members.SelectMany(m => Flatten(m.Children).Prepend(m));

    /// <summary>
    /// Example: a group with a nested group below it gives 2; a tree without groups gives 0.
    /// </summary>
    private static int GroupLevels(List<RdlAxisMember> tree) => Flatten(tree).Where(m => m.Key is not null).Select(m => m.Level + 1).DefaultIfEmpty(0).Max();

    /// <summary>Names the loop variables of the group members and records each group's key field at its level.</summary>
    private static void Variables(List<RdlAxisMember> tree, List<SortedSet<string>> keys, string suffix, int columnLevels) {
        // Only grouped members get variables. The Group element must exist here, since only
        // grouped members carry a key.
        foreach (var member in Flatten(tree).Where(m => m.Key is not null)) {
            var name = Identifier((string?)member.Element.Elements().First(e => e.Name.LocalName == "Group").Attribute("Name") ?? suffix);
            // Example: a column group named "Year" gets the loop variable "yearColumn", and as a
            // row group "yearGroup".
            member.Variable = name + suffix;
            member.CellVariable = member.Level == columnLevels - 1 ? "cell" : name + "Cell";
            // Records the group field as a key of its level, so every sample entry at that level
            // carries it.
            keys[member.Level].Add(member.Key!.Name);
        }
    }

    /// <summary>How many sample rows or columns one member grows into: its own sample count times what its nested
    /// variables expand to below it (summed over their children). A fixed member is 1; the converter does not grow a
    /// sample around a fixed member.</summary>
    private static int PerGroup(RdlAxisMember member, int count) =>
        member.Children.Count > 0 ? member.Children.Sum(c => c.Key is null ? 1 : count * PerGroup(c, count)) : 1;

    /// <summary>The span of a member's heading: the sum of what its children expand to, or null when it spans
    /// one.</summary>
    private static string? SpanOf(RdlAxisMember member, string variable, string list) {
        // A leaf heading spans one column or row, which is written as no span attribute at all.
        if (member.Children.Count == 0) return null;
        var spans = new List<string>();
        var fixedSpan = 0;
        foreach (var child in member.Children) {
            if (child.Key is null) fixedSpan++;
            else {
                // Example: for variable "yearColumn", list "columns" and children of one leaf
                // group and one static member, the span is {(yearColumn.columns | count) + 1},
                // counted from the data at render time.
                string span = $"({variable}.{list} | count)";
                // A variable of its own below another one expands that one's own sample counts.
                spans.Add(child.Children.Count > 1 ? $"({span} * {child.Children.Count.ToString(CultureInfo.InvariantCulture)})" : span);
            }
        }
        // Only static children: their count when there is more than one, otherwise no span.
        if (spans.Count == 0) return fixedSpan > 1 ? fixedSpan.ToString(CultureInfo.InvariantCulture) : null;
        if (fixedSpan > 0) spans.Add(fixedSpan.ToString(CultureInfo.InvariantCulture));
        return "{" + string.Join(" + ", spans) + "}";
    }

    /// <summary>The size of the headings of one level, if they have one (they often have no size of their own and
    /// share the size of the table's columns).</summary>
    private double? HeaderSize(List<RdlAxisMember> tree, int level) => Flatten(tree).Where(m => m.Depth == level).Select(m => Size(m.Element.Element(_ns + "TablixHeader"), "Size")).FirstOrDefault(s => s is not null);

    /// <summary>One row of the corner cells of the table-corner area: each cell of it spans the headings it covers
    /// (ColSpan) and the rows below it (RowSpan), as the source lays it out.</summary>
    private void Corner(AxtOut head, XElement tablix, int level, bool[,] covered, RdlMatrixBuild build) {
        // Corner rows past the ones the definition writes give empty cells.
        var corner = tablix.Element(_ns + "TablixCorner")?.Element(_ns + "TablixCornerRows")?.Elements(_ns + "TablixCornerRow").ToList() ?? new();
        var cells = level < corner.Count ? corner[level].Elements(_ns + "TablixCornerCell").ToList() : new List<XElement>();
        for (var column = 0; column < build.RowHeaders; column++) {
            if (covered[level, column]) continue; // spanned by the cell above or left
            var contents = column < cells.Count ? cells[column].Element(_ns + "CellContents") : null;
            // ColSpan is clamped so a cell stays inside the corner's width, RowSpan so it stays
            // inside its height; a missing or unreadable value counts as 1.
            var span = Math.Clamp(Whole(contents?.Element(_ns + "ColSpan")), 1, build.RowHeaders - column);
            var cellRows = Math.Clamp(Whole(contents?.Element(_ns + "RowSpan")), 1, build.ColumnHeaders - level);
            // Every slot the cell covers is marked, so later levels and columns skip it. Example:
            // ColSpan 2 and RowSpan 2 at the first slot of a 2 × 2 corner mark all four, and the
            // next level writes no corner cell.
            for (var r = level; r < level + cellRows; r++)
                for (var c = column; c < column + span; c++) covered[r, c] = true;
            // Corner cells have no row or column variable; fields in them resolve against the
            // matrix path itself.
            MatrixCell(head, contents, build.At(null, -1, null, -1, build.Path, false), span, cellRows);
        }
    }

    /// <summary>One row of the column headings, loops of each member's own group; a member whose headings are
    /// static becomes a static cell under each of its variable members.</summary>
    private void HeadCells(AxtOut parent, List<RdlAxisMember> members, int level, string owner, string? column, int columnLevel, RdlMatrixBuild build) {
        foreach (var member in members) {
            var contents = member.Element.Element(_ns + "TablixHeader")?.Element(_ns + "CellContents");
            if (member.Key is null) {
                // A static heading is written only at its own depth; as a leaf it spans all
                // remaining heading rows down to the body.
                if (member.Depth == level)
                    MatrixCell(parent, contents, build.At(null, -1, column, columnLevel, column ?? build.Path, false), 1, member.Children.Count == 0 ? build.ColumnHeaders - level : 1);
                continue;
            }
            // Deeper members are handled by the recursion of the loop that owns them, once their
            // own level comes up.
            if (member.Depth > level) continue;
            if (!(member.Depth == level || Flatten(member.Children).Any(m => m.Depth == level))) continue;
            var variable = member.Variable!;
            // Each heading level loops over the owner's columns array: the matrix path at the top,
            // the parent column variable below it.
            var heading = parent.Add(new AxtOut("for")).Attr("each", variable + " in " + owner + ".columns");
            if (member.Depth == level) {
                MatrixCell(heading, contents, build.At(null, -1, variable, member.Level, variable, false), 1, member.Children.Count == 0 ? build.ColumnHeaders - level : 1)
                    .Attr("span", SpanOf(member, variable, "columns"));
                continue;
            }
            // Nested headings loop over the parent variable's own columns, which MatrixSample
            // writes inside each column entry.
            HeadCells(heading, member.Children, level, variable, variable, member.Level, build);
        }
    }

    /// <summary>The body rows: a loop for each row group member, one row for each static one.</summary>
    private void BodyRows(AxtOut parent, List<RdlAxisMember> members, RdlAxisMember? row, List<(RdlAxisMember Member, bool Repeat)> outer, ref int rowIndex, RdlMatrixBuild build) {
        for (var i = 0; i < members.Count; i++) {
            var member = members[i];
            // The headings of the groups above go on the rows of the first member only.
            var outerNow = outer.Select(o => (o.Member, o.Repeat && i == 0)).ToList();
            if (member.Key is null)
                BodyRow(parent, member, row, outerNow, ref rowIndex, build);
            else {
                // A top row group loops over the matrix's rows, a nested one over the rows of the
                // group above.
                var body = parent.Add(new AxtOut("for")).Attr("each", member.Variable + " in " + (row?.Variable ?? build.Path) + ".rows");
                if (member.Children.Count == 0)
                    BodyRow(body, member, member, outerNow, ref rowIndex, build);
                else
                    BodyRows(body, member.Children, member, [.. outerNow, (member, true)], ref rowIndex, build);
            }
        }
    }

    /// <summary>One body row: the headings repeated from the groups above, the row's own groups (static groups
    /// occupy their whole column span), and the columns of its own sample.</summary>
    private void BodyRow(AxtOut parent, RdlAxisMember member, RdlAxisMember? row, List<(RdlAxisMember Member, bool Repeat)> outer, ref int rowIndex, RdlMatrixBuild build) {
        var result = new AxtOut("row");
        if (build.RowHeaders > 0) {
            // Above the row's own headings: the headings of the groups above, on the first row of the group below.
            for (var o = 0; o < outer.Count; o++) {
                var (ancestor, repeat) = outer[o];
                if (!repeat) continue;
                // Inside a loop below the ancestor, the ancestor's heading is wrapped in
                // loop.first, so it appears once with a row span covering the rows its group
                // expands to.
                var holder = o < outer.Count - 1 || member.Key is not null ? result.Add(new AxtOut("if")).Attr("test", "loop.first") : result;
                MatrixCell(holder, ancestor.Element.Element(_ns + "TablixHeader")?.Element(_ns + "CellContents"), build.At(ancestor.Variable, ancestor.Level, null, -1, ancestor.Variable!, false), 1, 1)
                    .Attr("row-span", SpanOf(ancestor, ancestor.Variable!, "rows"));
            }
            // The member's own heading spans the heading columns left over after its depth.
            MatrixCell(result, member.Element.Element(_ns + "TablixHeader")?.Element(_ns + "CellContents"), build.At(row?.Variable, row?.Level ?? -1, null, -1, row?.Variable ?? build.Path, false), build.RowHeaders - member.Depth, 1);
        }
        // rowIndex walks the TablixRows in document order; leaf rows appear in the same order, as
        // the earlier leaf-count check makes sure.
        var cells = rowIndex < build.Rows.Count ? build.Rows[rowIndex].Element(_ns + "TablixCells")?.Elements(_ns + "TablixCell").ToList() ?? new() : new List<XElement>();
        rowIndex++;
        var leaf = 0;
        // leaf walks the row's TablixCells in the same order as the column tree's leaves.
        BodyCells(result, build.ColumnTree, row, null, cells, ref leaf, build);
        parent.Add(result);
    }

    private void BodyCells(AxtOut parent, List<RdlAxisMember> members, RdlAxisMember? row, (string Variable, int Level)? column, List<XElement> cells, ref int leaf, RdlMatrixBuild build) {
        var rowVariable = row?.Variable;
        var rowLevel = row?.Level ?? -1;
        foreach (var member in members) {
            if (member.Key is null) {
                var contents = leaf < cells.Count ? cells[leaf].Element(_ns + "CellContents") : null;
                leaf++;
                // A static cell resolves fields against the innermost variable present, falling
                // back to the matrix path.
                var owner = column?.Variable ?? rowVariable ?? build.Path;
                MatrixCell(parent, contents, build.At(rowVariable, rowLevel, column?.Variable, column?.Level ?? -1, owner, rowVariable is not null && column is not null), 1, 1);
                continue;
            }
            // Within a row loop the column loop goes over that row's cells, whose entries
            // MatrixSample writes per row; outside one it goes over the matrix's columns.
            var name = rowVariable is null ? member.Variable! : member.CellVariable!;
            var owner_ = column?.Variable ?? rowVariable ?? build.Path;
            var list = rowVariable is null ? ".columns" : ".cells";
            var each = parent.Add(new AxtOut("for")).Attr("each", name + " in " + owner_ + list);
            if (member.Children.Count == 0) {
                var contents = leaf < cells.Count ? cells[leaf].Element(_ns + "CellContents") : null;
                leaf++;
                // Example: inside row loop "regionGroup", the leaf column group with cell variable
                // "cell" becomes a loop over cell in regionGroup.cells, and the cell's fields
                // resolve against "cell".
                MatrixCell(each, contents, build.At(rowVariable, rowLevel, name, member.Level, name, rowVariable is not null), 1, 1);
                continue;
            }
            // A nested column group loops inside its parent's loop, with the parent's variable as
            // the owner of its list.
            BodyCells(each, member.Children, row, (name, member.Level), cells, ref leaf, build);
        }
    }

    /// <summary>A matrix cell: its spans and its contents (a textbox, else the report item as a block).</summary>
    private AxtOut MatrixCell(AxtOut parent, XElement? contents, RdlScope scope, int span, int rowSpan) {
        var cell = parent.Add(new AxtOut("cell"));
        if (span > 1) cell.Attr("span", span.ToString(CultureInfo.InvariantCulture));
        if (rowSpan > 1) cell.Attr("row-span", rowSpan.ToString(CultureInfo.InvariantCulture));
        if (contents is null) return cell;
        // Corner cells are left out of this note, since Corner already applies their ColSpan.
        if (contents.Parent?.Name.LocalName != "TablixCornerCell" && span <= 1 && contents.Element(_ns + "ColSpan") is { Value: var span_ } span__ && span_.Trim() != "1")
            Note(RdlConversionNoteKind.Approximated, span__, "A cell of a matrix that spans columns is converted as a cell of one column.");
        // The content is the first child that is not a span; a textbox becomes cell text, anything
        // else a block.
        var item = contents.Elements().FirstOrDefault(e => e.Name.LocalName is not ("ColSpan" or "RowSpan"));
        if (item is null) return cell;
        if (item.Name.LocalName == "Textbox") Cell(cell, item, scope);
        else Block(cell, new RdlItem(item, 0, 0, Size(item, "Width") ?? 0, Size(item, "Height") ?? 0), scope);
        return cell;
    }

    /// <summary>How a field written in a matrix cell refers to the variables of the cell: a column key through the
    /// column variable, else through the row variable (or, outside the body cells, the column variable), adding the
    /// field to that level's keys for the sample.</summary>
    private static string MatrixField(string name, RdlMatrixScope scope) {
        // The field must exist in the matrix's data set; any NotSupportedException thrown here
        // makes Text write the expression as unconverted.
        var matrix = scope.Matrix;
        var def = matrix.DataSet.Field(name)?.Name
            ?? throw new NotSupportedException($"The field '{name}' is not a field of the data set.");
        // Checks the levels from the top down to the scope's level, since the keys of enclosing
        // groups can be read at deeper levels too.
        bool Has(List<SortedSet<string>> levels, int level, string field) {
            for (var l = 0; l <= level && l < levels.Count; l++)
                if (levels[l].Contains(field)) return true;
            return false;
        }
        // A field that is a column key at or above the column level reads from the column
        // variable.
        if (scope.Column is { } column && Has(matrix.ColumnKeys, scope.ColumnLevel, def))
            return $"{column}{Member(def)}";
        // In a body cell only a row key qualifies; in a row heading any field qualifies and
        // becomes a key of that row level, so the sample rows carry it.
        if (scope.Row is { } row && (!scope.Cell || Has(matrix.RowKeys, scope.RowLevel, def))) {
            if (!Has(matrix.RowKeys, scope.RowLevel, def)) matrix.RowKeys[scope.RowLevel].Add(def);
            return $"{row}{Member(def)}";
        }
        // Outside body cells, with no row variable, the field becomes a key of the column level.
        if (scope.Column is { } fallback && !scope.Cell) {
            if (!Has(matrix.ColumnKeys, scope.ColumnLevel, def)) matrix.ColumnKeys[scope.ColumnLevel].Add(def);
            return $"{fallback}{Member(def)}";
        }
        throw new NotSupportedException($"The field '{name}' is not a field of the groups of the matrix.");
    }

    private void MatrixSample(Utf8JsonWriter json, RdlMatrix matrix) {
        // Example: 4 samples, one row level and one column level give 4 leaf columns, and the body
        // cells are numbered (row − 1) × 4 + column.
        var count = MatrixSampleCount(matrix);
        var rowLevels = matrix.RowKeys.Count;
        var columnLevels = matrix.ColumnKeys.Count;
        var columnLeaves = Power(count, columnLevels);
        json.WriteStartObject();
        if (matrix.ColumnCount is { } columnCount) json.WriteNumber("columnCount", columnCount);
        // A prefix of 1-based positions becomes a 0-based leaf position. Example: count 4 and
        // prefix [2, 3] give (2 − 1) × 4 + (3 − 1) = 6.
        int Index(List<int> prefix) => prefix.Aggregate(0, (found, index) => found * count + index - 1);
        // The aggregates of the header rows and the rows of a leaf column are summed over the leaves of the columns
        // they cover.
        double Aggregate(string field, List<int> rowPrefix, List<int> columnPrefix) {
            (int First, int Length) Range(List<int> prefix, int levels) {
                // A prefix covers count to the power of the levels below it; an empty prefix
                // covers every leaf.
                var span = Power(count, levels - prefix.Count);
                return (Index(prefix) * span + 1, span);
            }
            var (firstRow, rows) = Range(rowPrefix, rowLevels);
            var (firstColumn, columns) = Range(columnPrefix, columnLevels);
            double total = 0;
            // Example: count 4, row prefix [2], empty column prefix: row 2 across columns 1 to 4
            // reads indexes 5 to 8, which sum to 26 for a whole-number field.
            for (var row = firstRow; row < firstRow + rows; row++)
                for (var column = firstColumn; column < firstColumn + columns; column++)
                    total += NumberSample(matrix.DataSet.Field(field), (row - 1) * columnLeaves + column);
            return total;
        }
        // The group keys a level has (more than one group on a field and a static group add keys of their own),
        // filled from the sample row each variable of a level is at.
        void Keys(List<SortedSet<string>> levels, List<int> prefix)
        {
            // A field that is a key at two levels is written once, at the higher level.
            var written = new HashSet<string>(StringComparer.Ordinal);
            for (var level = 0; level < prefix.Count; level++)
                foreach (var field in levels[level])
                    if (written.Add(field))
                    {
                        json.WritePropertyName(field);
                        // A key's sample value is the 1-based position of the prefix up to that
                        // level, so every entry sharing that prefix shows the same key.
                        FieldValue(json, matrix.DataSet.Field(field), Index(prefix.Slice(0, level + 1)) + 1);
                    }
        }
        void Sums(List<int> rowPrefix, List<int> columnPrefix)
        {
            foreach (var field in matrix.SumFields)
                json.WriteNumber(Identifier(field) + "Sum", Aggregate(field, rowPrefix, columnPrefix));
        }
        void Columns(string name, List<int> rowPrefix, List<int> columnPrefix)
        {
            json.WriteStartArray(name);
            for (var i = 1; i <= count; i++)
            {
                var path = columnPrefix.Concat(new[] { i }).ToList();
                json.WriteStartObject();
                Keys(matrix.ColumnKeys, path);
                Sums(rowPrefix, path);
                // Entries of inner column levels are nested in their parent entry under the same
                // array name, which the nested heading loops read.
                if (path.Count < columnLevels) Columns(name, rowPrefix, path);
                json.WriteEndObject();
            }
            json.WriteEndArray();
        }
        void Rows(List<int> rowPrefix)
        {
            json.WriteStartArray("rows");
            for (var i = 1; i <= count; i++)
            {
                var path = rowPrefix.Concat(new[] { i }).ToList();
                json.WriteStartObject();
                Keys(matrix.RowKeys, path);
                Sums(path, []);
                // Each row carries a "cells" array shaped like the columns array, summed over that
                // row only.
                Columns("cells", path, []);
                if (path.Count < rowLevels) Rows(path);
                json.WriteEndObject();
            }
            json.WriteEndArray();
        }
        // Top-level columns, then rows, then the grand sums over every cell.
        Columns("columns", [], []);
        if (rowLevels > 0) Rows([]);
        Sums([], []);
        json.WriteEndObject();
    }

    // --- Subreports -----------------------------------------------------------------------------

    /// <summary>A subreport: the converter finds its report definition in <see cref="RdlConversionOptions.Subreports"/>,
    /// converts it once into a fragment, and places the fragment's element here with the parameter values and the
    /// subreport's sample data. A subreport that is not found, contains itself, nests deeper than
    /// <see cref="MaxSubreportDepth"/>, or cannot be read becomes a placeholder.</summary>
    private void Subreport(AxtOut target, XElement element, RdlItem item, RdlScope scope) {
        // The definition is looked up by the ReportName text, which may be a path.
        var subreport = element.Element(_ns + "ReportName")?.Value.Trim() ?? "";
        if (FindSubreport(subreport) is not { } found) {
            Placeholder(target, element, $"The subreport '{subreport}' is not converted: pass its report definition in RdlConversionOptions.Subreports (--subreports on the command line), or convert it on its own and add it with <include src=\"…\">.");
            return;
        }
        // A subreport is converted once per key; later occurrences reuse the fragment with their
        // own parameter values.
        if (!_shared.Converted.TryGetValue(found.Key, out var converted)) {
            // The chain holds the subreports being converted right now, so a report that includes
            // itself, directly or not, stops here.
            if (_shared.Chain.Contains(found.Key)) {
                Placeholder(target, element, $"The subreport '{subreport}' contains itself, so it is not converted again.");
                return;
            }
            if (_shared.Chain.Count >= MaxSubreportDepth) {
                Placeholder(target, element, $"Subreports are nested more than {MaxSubreportDepth} levels deep; '{subreport}' is not converted.");
                return;
            }
            var levels = _shared.Level;
            // The shared level is raised before the nested constructor checks the nesting, so the
            // whole chain stays under one depth limit; it is restored on every exit path.
            _shared.Level = levels + ItemLevel(element); // the subreport's own nesting counts against the limit
            RdlConversion nested;
            // Loading or checking the definition can throw a FormatException; the subreport then
            // becomes a placeholder instead of failing the whole conversion.
            try { nested = new RdlConversion(RdlConverter.Load(found.Document), _options, _shared, subreport: true); }
            catch (FormatException failure) { _shared.Level = levels; Placeholder(target, element, $"The subreport '{subreport}' could not be read: {failure.Message}"); return; }
            _shared.Chain.Add(found.Key);
            // The finally block pops the chain and restores the level even when the conversion
            // throws, so sibling subreports see the correct state.
            try { converted = nested.RunSubreport(found.Key, item.Width); }
            finally { _shared.Chain.Remove(found.Key); _shared.Level = levels; }
            _shared.Converted[found.Key] = converted;
            _shared.Fragments[converted.File] = converted.Fragment;
            // The notes of the subreport are the report's notes too, with where they are written.
            foreach (var note in nested._notes.OrderBy(n => n.Line))
                Note(note.Kind, element, $"In the subreport '{subreport}' ({note.Element}{(note.Name is null ? "" : " " + note.Name)}, line {note.Line}): {note.Message}");
        }
        // The element is named after the fragment's component, so the included define is used in
        // place.
        var target_ = new AxtOut(converted.Component);
        var arguments = element.Element(_ns + "Parameters")?.Elements(_ns + "Parameter").ToList() ?? new();
        // Arguments are matched to the subreport's parameters by name, ignoring case; a parameter
        // with no argument gets no attribute.
        foreach (var (name, variable) in converted.Parameters) {
            var value = arguments.FirstOrDefault(a => string.Equals((string?)a.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase))?.Element(_ns + "Value");
            if (value is not null) target_.Attr(variable, Text(value, value.Value.Trim(), scope));
        }
        if (converted.Data is { } data) {
            var path = Identifier(item.Name);
            // Inside detail rows, the data is copied into every detail record of the collection
            // and bound through the row variable.
            if (scope.Details && scope.Variable is not null && scope.Collection is { } collection) {
                collection.Nested[path] = data;
                target_.Attr("data", "{" + scope.Variable + Member(path) + "}");
            } else if (scope.Variable is not null && scope.Group is { } group && scope.Matrix is null) {
                group.Nested[path] = data;
                target_.Attr("data", "{" + scope.Variable + Member(path) + "}");
            } else {
                // Anywhere else, every instance reads one top-level copy; a note is added when
                // that happens inside a loop or a matrix.
                if (scope.Variable is not null || scope.Matrix is not null)
                    Note(RdlConversionNoteKind.Approximated, element, $"The subreport is in a matrix or in a row that has no data of its own, so every row shows the same data, {_prefix}{path}. Give each row its own data and bind data=\"{{…}}\" to it.");
                _subreportData[path] = data;
                target_.Attr("data", "{" + _prefix + path + "}");
            }
        }
        Flush(target);
        target.Add(target_);
    }

    /// <summary>Finds the definition of a subreport. <see cref="RdlConversionOptions.Subreports"/> maps either the
    /// report's name as the source writes it or its file, to the file path or the report definition XML.</summary>
    private (string Key, string Document)? FindSubreport(string reportName) {
        // Example: "/Reports/Sales Detail.rdl" gives "Sales Detail"; trailing slashes are trimmed
        // first, and the extension is matched without regard to case.
        string LastSegment(string name) { var s = name.TrimEnd('/', '\\'); var i = s.LastIndexOfAny(new[] { '/', '\\' }); var file = i < 0 ? s : s[(i + 1)..]; return file.EndsWith(".rdl", StringComparison.OrdinalIgnoreCase) ? file[..^4] : file; }
        if (_options.Subreports is not { Count: > 0 } subreports || reportName.Length == 0) return null;
        // The key is the last segment of the requested name, so "/A/Detail" and "Detail" refer to
        // one conversion.
        var key = LastSegment(reportName);
        // An entry for the exact name wins over one that only shares the last segment.
        foreach (var (name, value) in subreports)
            if (string.Equals(name, reportName, StringComparison.OrdinalIgnoreCase)) return (key, value);
        foreach (var (name, value) in subreports)
            if (string.Equals(LastSegment(name), key, StringComparison.OrdinalIgnoreCase)) return (key, value);
        return null;
    }

    /// <summary>Converts the report definition of a subreport: its fragment, its parameters, its data declarations,
    /// and the sample data of its data sets (not of its parameters: those bind the definition).</summary>
    private RdlSubreport RunSubreport(string name, double width) {
        var report = _document.Root!;
        ReadDataSets(report);
        ReadParameters(report);
        // Example: a parameter "Data" becomes "data", which is taken by the fragment's data
        // parameter, so it becomes "dataParam"; repeated names get more "Param" endings.
        foreach (var parameter in _parameters) {
            var variable = Identifier(parameter.Name);
            while (variable == "data" || _parameterVariables!.ContainsValue(variable)) variable += "Param";
            _parameterVariables![parameter.Name] = variable;
        }
        ReadEmbeddedImages(report);
        NoteUnsupportedReportParts(report);
        var sections = report.Element(_ns + "ReportSections")?.Elements(_ns + "ReportSection").ToList() ?? new();
        var section = sections.FirstOrDefault() ?? report;
        var component = ReportFileName(name);
        var fragment = new AxtOut("define").Attr("name", "subreport-" + component);
        if (section.Element(_ns + "Body") is { } body)
            Flow(fragment, Items(body), width > 0 ? width : Size(section, "Width") ?? Size(report, "Width") ?? 468,
                new RdlScope(null, null, null, false));
        // Comments still pending go into the fragment, not into whatever the parent flushes next.
        Flush(fragment);
        var sample = SampleData();
        JsonElement? data = null;
        // Data is passed on only when the JSON object has properties; Clone keeps the element
        // valid after the document is disposed.
        using (var json = JsonDocument.Parse(sample))
            if (json.RootElement.EnumerateObject().Any()) data = json.RootElement.Clone();
        var parameters = _parameters.Select(p => (p.Name, _parameterVariables![p.Name])).ToList();
        var parameterList = parameters.Select(p => p.Item2).ToList();
        // "data" comes last in params, after the parameters in declaration order.
        if (data is not null) parameterList.Add("data");
        if (parameterList.Count > 0) fragment.Attr("params", string.Join(", ", parameterList));
        if (fragment.IsEmpty) fragment.Add(new AxtOut("space")).Attr("height", "1pt");
        var document = new AxtOut("fragment").Attr("xmlns", TemplateNamespace);
        document.Add(fragment);
        var xml = new StringBuilder();
        xml.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
        xml.Append(CultureInfo.InvariantCulture, $"<!-- Converted from the SSRS subreport {name}. Include it at the top of the document and use <subreport-{component}> where the subreport goes. -->\n");
        document.Write(xml, 0);
        // The component is "subreport-" plus the file name, and the fragment file is that name
        // with ".axt".
        return new RdlSubreport("subreport-" + component, component + ".axt", xml.ToString(), parameters, data);
    }

    /// <summary>The name of the file a subreport is written to, by its report name: the letters and digits
    /// lower-cased, with a hyphen where a lower-case letter meets an upper-case one and in place of other
    /// characters.</summary>
    internal static string ReportFileName(string name) {
        var words = new StringBuilder();
        for (var i = 0; i < name.Length; i++) {
            var c = name[i];
            if (char.IsAsciiLetterOrDigit(c)) {
                // A hyphen goes in where a lower-case letter meets an upper-case one. Example:
                // "OrderID" gives "order-id", and "Sales Detail v2" gives "sales-detail-v2".
                if (char.IsAsciiLetterUpper(c) && i > 0 && char.IsAsciiLetterLower(name[i - 1]) && words.Length > 0 && words[^1] != '-') words.Append('-');
                words.Append(char.ToLowerInvariant(c));
            } else if (words.Length > 0 && words[^1] != '-') words.Append('-');
        }
        var file = words.ToString().Trim('-');
        // A name with no ASCII letters or digits becomes "subreport".
        return file.Length == 0 ? "subreport" : file;
    }

    // --- Tables --------------------------------------------------------------------------------

    /// <summary>A table. The grouped members of the row hierarchy become loops over the data (a group on fields
    /// loops over the groups, a group without expressions over the detail rows); the members before them are head
    /// rows, those after them foot rows, whose sums and counts are running totals. A table with column groups is
    /// converted as a matrix when it can be.</summary>
    private void Tablix(AxtOut target, XElement tablix, RdlScope scope) {
        if (tablix.Name.LocalName != "Tablix") {
            Placeholder(target, tablix, $"<{tablix.Name.LocalName}> is RDL 2005, which the converter does not read: open the report in a current Report Builder and save it again, then convert it.");
            return;
        }
        // A column without a Width is 72pt wide.
        var columns = tablix.Element(_ns + "TablixBody")?.Element(_ns + "TablixColumns")?.Elements(_ns + "TablixColumn").Select(c => Size(c, "Width") ?? 72).ToList() ?? new List<double>();
        var rows = tablix.Element(_ns + "TablixBody")?.Element(_ns + "TablixRows")?.Elements(_ns + "TablixRow").ToList() ?? new();
        // Without columns or rows the table is noted and nothing is written.
        if (columns.Count == 0 || rows.Count == 0) {
            Note(RdlConversionNoteKind.NotConverted, tablix, "The table has no columns or rows.");
            return;
        }
        var setName = tablix.Element(_ns + "DataSetName")?.Value.Trim();
        var dataSet = setName is not null && _dataSets.TryGetValue(setName, out var set) ? set : Data(scope);
        // Column groups make a matrix; when it cannot be converted the columns stay static.
        if (tablix.Element(_ns + "TablixColumnHierarchy")?.Descendants(_ns + "Group").Any() == true) {
            if (dataSet is not null && Matrix(target, tablix, dataSet, columns, rows, scope)) return;
            Note(RdlConversionNoteKind.NotConverted, tablix, "Column groups (a matrix) are converted when the matrix has one column group on a field and at most one row group on a field, each with at most one nested group on a field, and static rows or columns (such as totals and subtotals) beside them; this one has more, so the columns of the report definition are static columns of the table.");
        }
        var rootMembers = tablix.Element(_ns + "TablixRowHierarchy")?.Element(_ns + "TablixMembers")?.Elements(_ns + "TablixMember").ToList() ?? new();

        var table = new AxtOut("table").Attr("columns", string.Join(' ', columns.Select(Pt)));
        TableLines(table, rows);
        // Grouped rows need a data set to loop over; the table built so far is dropped for the
        // placeholder.
        if (rootMembers.Any(m => m.DescendantsAndSelf(_ns + "Group").Any()) && dataSet is null) {
            Placeholder(target, tablix, "The table has no data set the converter can find.");
            return;
        }
        var groupedMember = rootMembers.SelectMany(m => m.DescendantsAndSelf(_ns + "Group")).FirstOrDefault(g => g.Element(_ns + "GroupExpressions") is not null);
        // Example: data set key "sales" with group "Region" gives the collection "salesByRegion";
        // a table with no group expressions loops over "sales" itself.
        var collection = dataSet is null ? null : Collection(groupedMember is null ? dataSet.Key : dataSet.Key + "By" + Capitalized(Identifier((string?)groupedMember.Attribute("Name") ?? "Group")), dataSet);

        // Root members that hold a Group at any depth; members before the first are head rows,
        // later ungrouped ones foot rows, and with no group at all every row is a plain row.
        var groupedIndexes = rootMembers.Select((m, i) => (m, i)).Where(x => x.m.DescendantsAndSelf(_ns + "Group").Any()).Select(x => x.i).ToList();
        var firstGroup = groupedIndexes.Count == 0 ? int.MaxValue : groupedIndexes[0];
        var lastGroup = groupedIndexes.Count == 0 ? int.MaxValue : groupedIndexes[^1];
        var totals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Member replaces this with the detail loop's variable, so the running totals read the
        // detail records.
        var accumulator = "row"; // the detail rows' variable, which the running totals read
        var rowIndex = 0;
        // Without a row hierarchy, one empty member per row makes every row static.
        if (rootMembers.Count == 0) rootMembers = rows.Select(_ => new XElement(_ns + "TablixMember")).ToList();
        _tables++;
        for (var i = 0; i < rootMembers.Count; i++) {
            // collection cannot be null here: a table with groups and no data set has already
            // returned with a placeholder.
            if (i >= firstGroup && i <= lastGroup && groupedIndexes.Contains(i))
                Member(table, rootMembers[i], new RdlScope(null, collection, null, false, scope) { ItemsPath = _prefix + collection!.Key }, rows, ref rowIndex, 0, ref accumulator);
            else {
                var kind = i < firstGroup ? groupedIndexes.Count == 0 ? "row" : "head" : "foot";
                // A foot row gets the totals dictionary, so its Sum and Count become running
                // totals; head rows and plain rows keep the caller's scope with this table's
                // collection.
                var outer = kind == "foot" && collection is not null ? new RdlScope(null, collection, null, false, scope, totals) : scope with { Collection = collection ?? scope.Collection };
                StaticMember(table, rootMembers[i], kind, outer, rows, ref rowIndex);
            }
        }
        // Example: Sum(Fields!Amount.Value) in a foot records Amount as "amount", which gives a
        // running element named amount with the value row.amount and a cell showing
        // running.sum('amount').
        var position = 0;
        foreach (var (field, variable) in totals)
            table.Insert(position++, new AxtOut("running")).Attr("name", variable).Attr("value", accumulator + Member(field));
        Flush(target);
        target.Add(table);
    }

    /// <summary>A member that is not converted as a group: its whole child structure follows. A leaf owns one row;
    /// a leaf with nested members (a header or a footer with a single row) forwards to them.</summary>
    private void StaticMember(AxtOut parent, XElement member, string kind, RdlScope scope, List<XElement> rows, ref int rowIndex) {
        var nested = member.Element(_ns + "TablixMembers")?.Elements(_ns + "TablixMember").ToList();
        // Nested members pass down the same kind; each leaf takes the next row, and members beyond
        // the last row write nothing.
        if (nested is { Count: > 0 }) foreach (var child in nested) StaticMember(parent, child, kind, scope, rows, ref rowIndex);
        else if (rowIndex < rows.Count) Row(parent, kind, rows[rowIndex++], scope);
    }

    /// <summary>A member of the row hierarchy: a group on fields loops over the groups, a group without expressions
    /// loops over the detail rows (their variable goes to <paramref name="detailVariable"/>), and a leaf writes the
    /// next table row.</summary>
    private void Member(AxtOut parent, XElement member, RdlScope scope, List<XElement> rows, ref int rowIndex, int level, ref string detailVariable) {
        // Each leaf takes the next TablixRow, so rows are consumed in the order the hierarchy
        // lists its leaves.
        var group = member.Element(_ns + "Group");
        var nested = member.Element(_ns + "TablixMembers")?.Elements(_ns + "TablixMember").ToList() ?? new();
        RdlCollection collection;
        RdlScope next;
        if (group is null) {
            if (nested.Count == 0) {
                if (rowIndex < rows.Count) Row(parent, "row", rows[rowIndex++], scope);
                return;
            }
            foreach (var child in nested) Member(parent, child, scope, rows, ref rowIndex, level, ref detailVariable);
            return;
        }
        collection = scope.Collection!;
        if (group.Element(_ns + "GroupExpressions") is null) {
            // Example: the top detail loop uses "row", while one inside a single group level uses
            // "row1".
            detailVariable = level == 0 ? "row" : "row" + level.ToString(CultureInfo.InvariantCulture);
            parent = parent.Add(new AxtOut("for")).Attr("each", detailVariable + " in " + scope.ItemsPath);
            next = new RdlScope(detailVariable, collection, null, true, scope);
        } else {
            var groupName = (string?)group.Attribute("Name") ?? "Group";
            var grouping = new RdlGroupLevel(groupName);
            // A group member at a level that already exists merges its keys into that level
            // instead of adding one.
            if (collection.Levels.Count <= level) collection.Levels.Add(grouping);
            else grouping = collection.Levels[level];
            foreach (var expression in group.Element(_ns + "GroupExpressions")!.Elements(_ns + "GroupExpression")) {
                if (RdlExpressionParser.Parse(expression.Value.Trim().TrimStart('=')) is RdlExpr.Field inner && collection.DataSet.Field(inner.Name) is { } column)
                    grouping.KeyFields.Add(column.Name);
                else
                    Note(RdlConversionNoteKind.Approximated, expression, $"The group expression {expression.Value.Trim()} is not a field: group your data by it, and give each group the fields its rows show.");
            }
            // Example: group "Region" loops as "regionGroup" over the items path, and its children
            // read regionGroup.items, the array Records writes under each group.
            var variable = Identifier(groupName) + "Group";
            parent = parent.Add(new AxtOut("for")).Attr("each", variable + " in " + scope.ItemsPath);
            next = new RdlScope(variable, collection, grouping, false, scope) { ItemsPath = variable + ".items" };
            level++;
        }
        if (nested.Count == 0) {
            if (rowIndex < rows.Count) Row(parent, "row", rows[rowIndex++], next);
            return;
        }
        foreach (var child in nested) Member(parent, child, next, rows, ref rowIndex, level, ref detailVariable);
    }

    /// <summary>One table row: a <c>row</c>, a <c>head</c> or a <c>foot</c>, each cell one block — a textbox, or a
    /// nested block of more than one item (a rectangle, a nested tablix, an image, a chart).</summary>
    private void Row(AxtOut parent, string kind, XElement row, RdlScope scope) {
        var result = new AxtOut(kind);
        foreach (var cell in row.Element(_ns + "TablixCells")?.Elements(_ns + "TablixCell") ?? Enumerable.Empty<XElement>()) {
            if (cell.Element(_ns + "CellContents") is not { } contents) continue;
            var out_ = result.Add(new AxtOut("cell"));
            // Only a whole ColSpan above 1 becomes a span attribute.
            if (contents.Element(_ns + "ColSpan") is { Value: var span } && int.TryParse(span.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var columns) && columns > 1)
                out_.Attr("span", columns.ToString(CultureInfo.InvariantCulture));
            if (contents.Element(_ns + "RowSpan") is { } rowSpan && rowSpan.Value.Trim() != "1")
                Note(RdlConversionNoteKind.Approximated, rowSpan, "A cell that spans rows is converted as a cell of one row.");
            // The content is the first child that is not a span; a textbox becomes cell text,
            // anything else a block.
            if (contents.Elements().FirstOrDefault(e => e.Name.LocalName is not "ColSpan" and not "RowSpan") is { } item) {
                if (item.Name.LocalName == "Textbox")
                    Cell(out_, item, scope);
                else
                    Block(out_, new RdlItem(item, 0, 0, Size(item, "Width") ?? 0, Size(item, "Height") ?? 0), scope);
            }
        }
        // Comments from the row's expressions go ahead of the row, since comments cannot go
        // between table cells.
        Flush(parent);
        parent.Add(result);
    }

    private void Cell(AxtOut cell, XElement textbox, RdlScope scope) {
        var style = ReadStyle(textbox.Element(_ns + "Style"));
        var paragraphs = Paragraphs(textbox, scope, style);
        // A cell carries one style, taken from the first paragraph, or the textbox style when
        // there is no paragraph.
        ApplyText(cell, paragraphs.Count > 0 ? paragraphs[0].Style : style, cell: true);
        cell.Attr("fill", Color(textbox.Element(_ns + "Style")?.Element(_ns + "BackgroundColor")));
        for (var i = 0; i < paragraphs.Count; i++) {
            if (i > 0) cell.Add(new AxtOut("br"));
            foreach (var part in paragraphs[i].Parts) Append(cell, part);
        }
    }

    /// <summary>The table's lines and cell padding, taken from the textboxes of its rows: a border on all sides
    /// gives lines around every cell, top or bottom borders give lines between the rows.</summary>
    private void TableLines(AxtOut table, List<XElement> rows) {
        // Only textboxes inside the table's rows are sampled.
        var styles = rows.SelectMany(r => r.Descendants(_ns + "Textbox")).Select(t => t.Element(_ns + "Style")).OfType<XElement>().ToList();
        // The first all-sides border with a literal style other than None decides the lines,
        // colour and width for the whole table.
        var border = styles.Select(s => s.Element(_ns + "Border")).FirstOrDefault(b => FixedText(b?.Element(_ns + "Style")) is { } style && style != "None");
        if (border is not null) {
            table.Attr("lines", "all");
            table.Attr("line-color", Color(border.Element(_ns + "Color")) ?? "#000000");
            table.Attr("line-width", Pt(Size(border, "Width") ?? 1));
        } else if (styles.Any(s => s.Elements().Any(e => e.Name.LocalName is "TopBorder" or "BottomBorder")
            && s.Descendants(_ns + "Style").Any(x => x.Value.Trim() is "Solid" or "Double" or "Dashed" or "Dotted")))
            table.Attr("lines", "rows");
        // Padding is set only when the first textbox style gives both PaddingLeft and PaddingTop.
        if (styles.FirstOrDefault() is { } first && Size(first, "PaddingLeft") is { } horizontal && Size(first, "PaddingTop") is { } vertical)
            table.Attr("padding", Pt(horizontal) + " " + Pt(vertical));
    }

    private static string Capitalized(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    // --- Boxes, lines, text --------------------------------------------------------------------

    /// <summary>The box that decorates another element: its fill, its border, and the space between the border and
    /// the element.</summary>
    private void Fill(AxtOut box, XElement item) {
        // Without a Style element the box gets nothing.
        var style = item.Element(_ns + "Style");
        if (style is null) return;
        box.Attr("fill", Color(style.Element(_ns + "BackgroundColor")));
        if (style.Element(_ns + "BackgroundImage") is { } background)
            Note(RdlConversionNoteKind.NotConverted, background, "Background images are not converted: put an <image> or a <background src> in its place.");
        if (style.Element(_ns + "Border") is { } border && FixedText(border.Element(_ns + "Style")) is { } borderStyle && borderStyle != "None") {
            var color = Color(border.Element(_ns + "Color")) ?? "#000000";
            var weight = Size(border, "Width") ?? 1;
            box.Attr("stroke", color);
            box.Attr("stroke-width", Pt(weight));
            // A border style other than solid goes into the style attribute as a CSS border.
            if (BorderStyle(borderStyle) is { } pattern)
                box.Attr("style", (box.Get("style")?.TrimEnd().TrimEnd(';') is { Length: > 0 } rest ? rest + "; " : "") + $"border: {Pt(weight)} {pattern} {color}");
            else if (borderStyle != "Solid")
                Note(RdlConversionNoteKind.Approximated, border, $"The border style '{borderStyle}' is drawn solid.");
        }
        if (style.Elements().Any(e => e.Name.LocalName is "TopBorder" or "BottomBorder" or "LeftBorder" or "RightBorder" && FixedText(e.Element(_ns + "Style")) is { } single && single != "None"))
            Note(RdlConversionNoteKind.Approximated, style, "Borders on single sides are not converted; only the border on all sides is.");
        // Only PaddingLeft is read, and only for a box element.
        if (Size(style, "PaddingLeft") is { } padding and > 0 && box.Name == "box") box.Attr("padding", Pt(padding));
    }

    private void Textbox(AxtOut target, XElement textbox, RdlScope scope, double height) {
        var style = ReadStyle(textbox.Element(_ns + "Style"));
        // Paragraphs runs before Flush, so comments from this textbox's expressions are written
        // just ahead of its text.
        var paragraphs = Paragraphs(textbox, scope, style);
        var canvas = target;
        var decorated = new AxtOut("box");
        Fill(decorated, textbox);
        // The decorating box is used only when it has a fill or a border; otherwise the text goes
        // straight into the target.
        if (decorated.Get("fill") is not null || decorated.Get("stroke") is not null) canvas = target.Add(decorated);
        Flush(target);
        if (paragraphs.All(p => p.Parts.Count == 0)) {
            // An empty textbox: keep its fill, otherwise keep its height as space.
            if (canvas == target) { if (height > 1) target.Add(new AxtOut("space")).Attr("height", Pt(height)); }
            else canvas.Attr("height", Pt(height));
            return;
        }
        foreach (var (parts, paragraphStyle) in paragraphs) {
            var out_ = canvas.Add(new AxtOut("text"));
            ApplyText(out_, paragraphStyle, cell: false);
            foreach (var part in parts) Append(out_, part);
        }
    }

    /// <summary>The paragraphs of a textbox, each with its style (the textbox's own style, then the paragraph's,
    /// then the run's): runs of one paragraph are bold or italic when every run says so.</summary>
    private List<(List<object> Parts, TextStyle Style)> Paragraphs(XElement textbox, RdlScope scope, TextStyle boxStyle) {
        var result = new List<(List<object>, TextStyle)>();
        var paragraphs = textbox.Element(_ns + "Paragraphs")?.Elements(_ns + "Paragraph").ToList();
        // Without a Paragraphs element the textbox's own Value is the text.
        if (paragraphs is null) {
            var expression = textbox.Element(_ns + "Value")?.Value ?? "";
            result.Add((Inline(textbox, expression, scope, boxStyle.Format).ToList(), boxStyle));
            return result;
        }
        foreach (var paragraph in paragraphs) {
            var paragraphStyle = ReadStyle(paragraph.Element(_ns + "Style")).Over(boxStyle);
            var runs = paragraph.Element(_ns + "TextRuns")?.Elements(_ns + "TextRun").ToList() ?? new();
            var styles = runs.Select(r => ReadStyle(r.Element(_ns + "Style")).Over(paragraphStyle)).ToList();
            // Properties shared by every run become the paragraph's; mixed bold, italic or colour
            // become null, and mixed sizes take the largest. The format stays with each run.
            var style = styles.Count > 0 ? styles[0] with {
                Bold = styles.All(s => s.Bold == styles[0].Bold) ? styles[0].Bold : null,
                Italic = styles.All(s => s.Italic == styles[0].Italic) ? styles[0].Italic : null,
                Size = styles.All(s => s.Size == styles[0].Size) ? styles[0].Size : styles.Max(s => s.Size),
                Color = styles.All(s => s.Color == styles[0].Color) ? styles[0].Color : null,
                Format = null,
            } : paragraphStyle;
            var parts = new List<object>();
            for (var i = 0; i < runs.Count; i++) {
                var expression = runs[i].Element(_ns + "Value")?.Value ?? "";
                var inline = Inline(runs[i], expression, scope, styles[i].Format).ToList();
                // Example: runs [bold, plain] give a paragraph that is not bold, so the first run
                // is wrapped in strong and the second stays plain.
                if (styles[i].Bold == true && style.Bold != true) {
                    var strong = new AxtOut("strong");
                    inline.ForEach(p => Append(strong, p));
                    inline = strong.IsEmpty ? [] : [strong];
                }
                if (styles[i].Italic == true && style.Italic != true) {
                    var em = new AxtOut("em");
                    inline.ForEach(p => Append(em, p));
                    inline = em.IsEmpty ? [] : [em];
                }
                parts.AddRange(inline);
            }
            result.Add((parts, style));
        }
        return result;
    }

    /// <summary>An expression or a literal as inline parts: text, and a <c>&lt;br/&gt;</c> for a line feed.</summary>
    private List<object> Inline(XElement element, string value, RdlScope scope, string? format = null) {
        var result = new List<object>();
        var text = Text(element, value, scope, format);
        // CRLF is treated as one line break; an empty line adds only its br.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++) {
            if (i > 0) result.Add(new AxtOut("br"));
            if (lines[i].Length > 0) result.Add(lines[i]);
        }
        return result;
    }

    private static void Append(AxtOut target, object part) {
        if (part is AxtOut node) target.Add(node);
        else target.Text((string)part);
    }

    /// <summary>Writes a text style as attributes: size, bold, colour and alignment as their own attributes, italic
    /// too outside a cell; the font, underline and a cell's italic go into the style attribute.</summary>
    private static void ApplyText(AxtOut target, TextStyle style, bool cell) {
        if (style.Size is { } size) target.Attr("size", Pt(size));
        if (style.Bold == true) target.Attr("bold", "true");
        var css = new List<string>();
        if (style.Italic == true) {
            // Inside a cell italic goes into the CSS style; elsewhere it has its own attribute.
            if (cell) css.Add("font-style: italic");
            else target.Attr("italic", "true");
        }
        target.Attr("color", style.Color);
        target.Attr("align", style.Align);
        if (style.Font is { } font) css.Add("font-family: " + FontFamily(font));
        if (style.Underline) css.Add("text-decoration: underline");
        if (css.Count > 0) target.Attr("style", string.Join("; ", css));
    }

    /// <summary>The standard PDF font family closest to a font: Courier for monospaced fonts, Times for serif fonts,
    /// else Helvetica.</summary>
    private static string FontFamily(string font) {
        var name = font.ToLowerInvariant();
        if (name.Contains("courier") || name.Contains("consol") || name.Contains("mono")) return "Courier";
        if (name.Contains("times") || name.Contains("georgia") || name.Contains("garamond")
            || (name.Contains("serif") && !name.Contains("sans"))) return "Times";
        return "Helvetica";
    }

    /// <summary>The text properties of a style the converter carries over: size, bold, italic, colour, alignment,
    /// font, underline and format.</summary>
    private sealed record TextStyle(double? Size, bool? Bold, bool? Italic, string? Color, string? Align, string? Font, bool Underline, string? Format)
    {
        public static readonly TextStyle None = new(null, null, null, null, null, null, false, null);
        /// <summary>
        /// The own value wins wherever it is set; underline is on when either style has it.
        /// </summary>
        public TextStyle Over(TextStyle under) => new(Size ?? under.Size, Bold ?? under.Bold, Italic ?? under.Italic,
            Color ?? under.Color, Align ?? under.Align, Font ?? under.Font, Underline || under.Underline, Format ?? under.Format);
    }

    private TextStyle ReadStyle(XElement? style) {
        if (style is null) return TextStyle.None;
        var weight = FixedText(style.Element(_ns + "FontWeight"));
        var fontStyle = FixedText(style.Element(_ns + "FontStyle"));
        var align = FixedText(style.Element(_ns + "TextAlign"))?.ToLowerInvariant();
        return new TextStyle(
            Size(style, "FontSize"),
            weight is null ? null : weight is "Bold" or "Bolder" or "SemiBold" or "ExtraBold" or "Heavy" or "Medium" && weight != "Medium",
            fontStyle is null ? (bool?)null : fontStyle == "Italic",
            Color(style.Element(_ns + "Color")),
            align is "left" or "center" or "right" ? align : align is "general" ? null : align is null ? null : "left",
            FixedText(style.Element(_ns + "FontFamily")),
            FixedText(style.Element(_ns + "TextDecoration")) == "Underline",
            FixedText(style.Element(_ns + "Format")));
    }

    /// <summary>The named colours the converter knows, as hexadecimal.</summary>
    private static readonly Dictionary<string, string> NamedColors = new(StringComparer.OrdinalIgnoreCase) {
        ["Black"] = "#000000", ["White"] = "#ffffff", ["Gray"] = "#808080", ["Grey"] = "#808080", ["DimGray"] = "#696969",
        ["DarkGray"] = "#a9a9a9", ["Silver"] = "#c0c0c0", ["LightGrey"] = "#d3d3d3", ["LightGray"] = "#d3d3d3", ["Gainsboro"] = "#dcdcdc",
        ["WhiteSmoke"] = "#f5f5f5", ["Red"] = "#ff0000", ["DarkRed"] = "#8b0000", ["Maroon"] = "#800000", ["Firebrick"] = "#b22222",
        ["Orange"] = "#ffa500", ["DarkOrange"] = "#ff8c00", ["Yellow"] = "#ffff00", ["Gold"] = "#ffd700", ["Green"] = "#008000",
        ["DarkGreen"] = "#006400", ["LightGreen"] = "#90ee90", ["ForestGreen"] = "#228b22", ["SeaGreen"] = "#2e8b57", ["Blue"] = "#0000ff",
        ["Navy"] = "#000080", ["DarkBlue"] = "#00008b", ["MidnightBlue"] = "#191970", ["RoyalBlue"] = "#4169e1", ["SteelBlue"] = "#4682b4",
        ["LightSteelBlue"] = "#b0c4de", ["LightBlue"] = "#add8e6", ["CornflowerBlue"] = "#6495ed", ["SlateGray"] = "#708090",
        ["LightSlateGray"] = "#778899", ["AliceBlue"] = "#f0f8ff", ["Purple"] = "#800080", ["Teal"] = "#008080", ["Brown"] = "#a52a2a",
        ["Beige"] = "#f5f5dc", ["Linen"] = "#faf0e6", ["Ivory"] = "#fffff0", ["Khaki"] = "#f0e68c", ["Tan"] = "#d2b48c",
    };

    private string? Color(XElement? element) {
        if (element?.Value.Trim() is not { Length: > 0 } text) return null;
        if (text.StartsWith('=')) { Note(RdlConversionNoteKind.Approximated, element!, $"The colour expression {text} is not converted; the colour is left out."); return null; }
        // Six digits are lower-cased; with eight the two digits after "#" are dropped, as in
        // "#80FF0000" becoming "#ff0000"; any other length is left out without a note.
        if (text.StartsWith('#')) return text.Length switch { 7 => text.ToLowerInvariant(), 9 => "#" + text[3..].ToLowerInvariant(), _ => null };
        // Transparent and "No Color" mean no colour, without a note.
        if (string.Equals(text, "Transparent", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "No Color", StringComparison.OrdinalIgnoreCase)) return null;
        if (NamedColors.TryGetValue(text, out var named)) return named;
        Note(RdlConversionNoteKind.Approximated, element!, $"The colour '{text}' is not a colour the converter knows; it is left out.");
        return null;
    }

    /// <summary>The CSS border style for an SSRS border style other than solid or none.</summary>
    private static string? BorderStyle(string style) => style switch { "Dotted" => "dotted", "Dashed" => "dashed", "Double" => "double", "Groove" => "groove", "Ridge" => "ridge", "Inset" or "WindowInset" => "inset", "Outset" => "outset", _ => null };

    private void Flush(AxtOut target) {
        // Each pending comment is written into this container, then the list is cleared so it is
        // written only once.
        foreach (var comment in _comments) target.Comment(comment);
        _comments.Clear();
    }

    // --- Expressions ---------------------------------------------------------------------------

    private string Text(XElement element, string value, RdlScope scope, string? format = null) {
        // A value without a leading "=" is literal text, with its braces escaped.
        if (!value.StartsWith('=')) return Literal(value);
        if (RdlExpressionParser.Parse(value[1..]) is { } expression) {
            // Any NotSupportedException from the translation means the expression is not
            // supported, and it falls through to the unconverted placeholder.
            try { return TextOf(expression, scope, format); }
            catch (NotSupportedException) { }
        }
        return Unconverted(element, value);
    }

    private string Unconverted(XElement element, string value) {
        var name = element.AncestorsAndSelf().Select(e => (string?)e.Attribute("Name")).FirstOrDefault(n => n is not null) ?? element.Name.LocalName;
        var key = Identifier(name);
        // The same expression at the same name reuses its key; a different one gets "_2", "_3" and
        // so on. Example: two different expressions in textbox "Total" give "total" and "total_2".
        for (var n = 2; _unconverted.TryGetValue(key, out var existing) && existing != value; n++)
            key = Identifier(name) + "_" + n.ToString(CultureInfo.InvariantCulture);
        _unconverted[key] = value;
        _comments.Add("RDL expression not converted: " + value);
        Note(RdlConversionNoteKind.NotConverted, element, $"The expression {value} is not converted. The template shows the data field unconverted.{key} in its place.");
        // The placeholder reads the original expression text from the sample data's unconverted
        // object.
        return "{" + _prefix + "unconverted." + key + "}";
    }

    /// <summary>
    /// Handles the forms that are text of their own, outside an expression. Example: ="Page " &amp;
    /// Globals!PageNumber &amp; " of " &amp; Globals!TotalPages gives Page {page.number} of
    /// {page.count}.
    /// </summary>
    private string TextOf(RdlExpr expr, RdlScope scope, string? format) {
        switch (expr) {
            case RdlExpr.Binary { Operator: "&" } concat:
                // Each side of a concatenation is text of its own; the format applies only to a
                // value that is not a concatenation.
                return TextOf(concat.Left, scope, null) + TextOf(concat.Right, scope, null);
            case RdlExpr.Literal { Value: string text }:
                return Literal(text);
            case RdlExpr.Literal { Value: null }:
                return "";
            case RdlExpr.Literal { Value: double number }:
                return number.ToString(CultureInfo.InvariantCulture);
            // In a foot row, Count becomes a running count keyed by the data set's first field,
            // which is recorded as a running total too.
            case RdlExpr.Call { Function: var aggregate } when scope.Running is not null && scope.Collection is { DataSet.Fields.Count: >= 1 } running && (aggregate.Equals("Count", StringComparison.OrdinalIgnoreCase) || aggregate.Equals("CountRows", StringComparison.OrdinalIgnoreCase)):
                return "{running.count('" + (scope.Running[running.DataSet.Fields[0].Name] = Identifier(running.DataSet.Fields[0].Name)) + "')}";
            case RdlExpr.Global global:
                return global.Name.ToUpperInvariant() switch {
                    "PAGENUMBER" or "OVERALLPAGENUMBER" => "{page.number}",
                    "TOTALPAGES" or "OVERALLTOTALPAGES" => "{page.count}",
                    "EXECUTIONTIME" when format is not null => "{doc.date:" + format + "}",
                    "EXECUTIONTIME" => "{doc.date}",
                    _ => throw new NotSupportedException(),
                };
            case RdlExpr.Call { Function: var called } call when (called.Equals("Now", StringComparison.OrdinalIgnoreCase) || called.Equals("Today", StringComparison.OrdinalIgnoreCase)) && call.Arguments.Count == 0:
                return format is null ? "{doc.date}" : "{doc.date:" + format + "}";
            // In a foot row, Sum of a number field becomes a running sum; its field goes into the
            // scope's running dictionary so Tablix declares it.
            case RdlExpr.Call { Function: var called } call when scope.Running is not null && called.Equals("Sum", StringComparison.OrdinalIgnoreCase) && call.Arguments is [RdlExpr.Field { Name: var summed }, ..] && scope.Collection?.DataSet.Field(summed) is { IsNumber: true } column:
                {
                    var total = Identifier(column.Name);
                    scope.Running[column.Name] = total;
                    return "{running.sum('" + total + "'" + (format is null ? "" : ", " + Quote(format)) + ")}";
                }
            case RdlExpr.Call { Function: var formatFunction, Arguments: [RdlExpr.Call { Function: var clockFunction, Arguments.Count: 0 }, var pattern] }
                when (clockFunction.Equals("Now", StringComparison.OrdinalIgnoreCase) || clockFunction.Equals("Today", StringComparison.OrdinalIgnoreCase))
                && (formatFunction.Equals("FormatDateTime", StringComparison.OrdinalIgnoreCase) || formatFunction.Equals("Format", StringComparison.OrdinalIgnoreCase)):
                return "{doc.date:" + DatePattern(pattern) + "}";
        }
        var expression = Expr(expr, scope);
        // Everything else is one expression in braces, piped through a date or number filter when
        // the textbox has a format.
        return "{" + (format is null ? expression : expression + " | " + FormatFilter(expr, scope, format)) + "}";
    }

    private string Expr(RdlExpr expr, RdlScope scope) {
        switch (expr) {
            case RdlExpr.Literal { Value: null }: return "null";
            case RdlExpr.Literal { Value: bool b }: return b ? "true" : "false";
            case RdlExpr.Literal { Value: double d }: return d.ToString("R", CultureInfo.InvariantCulture);
            case RdlExpr.Literal { Value: string s }: return Quote(s);
            case RdlExpr.Field f: return FieldPath(f.Name, scope);
            // A top report reads parameters.Name; a subreport reads its parameter's own variable.
            // Either way the declared spelling of the name is used.
            case RdlExpr.Parameter p: return _parameterVariables is null ? "parameters" + Member(Parameter(p.Name)) : _parameterVariables[Parameter(p.Name)];
        }
        return expr switch {
            RdlExpr.Binary b when b.Operator == "&" => $"('' + {Expr(b.Left, scope)} + {Expr(b.Right, scope)})",
            RdlExpr.Binary b => $"({Expr(b.Left, scope)} {ScriptOperator(b.Operator)} {Expr(b.Right, scope)})",
            RdlExpr.Unary u when u.Operator == "Not" => "!(" + Expr(u.Operand, scope) + ")",
            RdlExpr.Unary u => "(0 - " + Expr(u.Operand, scope) + ")",
            RdlExpr.Call c => CallExpr(c, scope),
            _ => throw new NotSupportedException(),
        };
    }

    private static string ScriptOperator(string op) => op switch {
        "=" => "==", "<>" => "!=", "And" => "&&", "Or" => "||", "Mod" => "%",
        _ => op,
    };

    private string CallExpr(RdlExpr.Call call, RdlScope scope) {
        var name = call.Function;
        // A qualified name is cut to its last part, so X.Trim is read as Trim; Code. calls keep
        // their full name and reach the throw.
        var index = name.LastIndexOf('.');
        if (index >= 0 && !name.StartsWith("Code.", StringComparison.OrdinalIgnoreCase))
            name = name[(index + 1)..];
        var args = call.Arguments;
        switch (name.ToUpperInvariant()) {
            case "IIF" when args.Count == 3:
                return $"({Expr(args[0], scope)} ? {Expr(args[1], scope)} : {Expr(args[2], scope)})";
            case "FORMAT" when args is [var formatValue, RdlExpr.Literal { Value: string pattern }]:
                return $"({Expr(formatValue, scope)} | {FormatFilter(formatValue, scope, pattern)})";
            case "FORMATNUMBER" when args.Count is 1 or 2:
                // FormatNumber and FormatCurrency default to 2 digits, FormatPercent to 0.
                return $"({Expr(args[0], scope)} | number:'N{Digits(args, 2)}')";
            case "FORMATCURRENCY" when args.Count is 1 or 2:
                return $"({Expr(args[0], scope)} | number:'C{Digits(args, 2)}')";
            case "FORMATPERCENT" when args.Count is 1 or 2:
                return $"({Expr(args[0], scope)} | percent:'P{Digits(args, 0)}')";
            case "FORMATDATETIME" when args.Count is 1 or 2:
                // Without a pattern the date is written with the general pattern "g".
                return $"({Expr(args[0], scope)} | date:'{(args.Count == 1 ? "g" : DatePattern(args[1]))}')";
            case "UCASE" or "TOUPPER" when args.Count == 1: return "(" + Expr(args[0], scope) + " | upper)";
            case "LCASE" or "TOLOWER" when args.Count == 1: return "(" + Expr(args[0], scope) + " | lower)";
            case "TRIM" when args.Count == 1: return "(" + Expr(args[0], scope) + " | trim)";
            case "CDATE" or "CBOOL" or "CSTR" or "CDEC" or "CDBL" or "CINT" or "CLNG" or "CSNG" or "TOSTRING" when args.Count == 1:
                return Expr(args[0], scope); // a conversion of a data field the template already knows as data
            case "SUM" when args is [RdlExpr.Field summed, ..]:
                // A sum is a subtotal of the scope's group, or a total of all rows.
                return Sum(summed.Name, scope);
            case "COUNT" or "COUNTROWS" when args.Count <= 2:
                return Count(scope);
            case "FIRST" when args is [RdlExpr.Field field, ..]:
                // Outside a loop, the first of a field is the field of the first record.
                return scope.Variable is null ? First(field.Name, scope) : FieldPath(field.Name, scope);
        }
        throw new NotSupportedException();
    }

    /// <summary>The date pattern of a FormatDateTime or Format argument: a literal pattern without a quote or a
    /// closing brace, or a DateFormat constant.</summary>
    private static string DatePattern(RdlExpr pattern) {
        string text;
        switch (pattern) {
            case RdlExpr.Literal { Value: string literal }:
                // A quote or closing brace would end the filter's literal or the expression early,
                // so such patterns are not converted.
                if (literal.Contains('\'') || literal.Contains('}')) throw new NotSupportedException();
                text = literal;
                break;
            case RdlExpr.Ident { Path: var path }:
                text = path[(path.LastIndexOf('.') + 1)..].ToUpperInvariant() switch {
                    "SHORTDATE" => "d", "LONGDATE" => "D", "SHORTTIME" => "t", "LONGTIME" => "T", "GENERALDATE" => "g", _ => throw new NotSupportedException(),
                };
                break;
            default: throw new NotSupportedException();
        }
        return text;
    }

    /// <summary>The number argument of a Format… function that fixes the digits, or the default when there is none.</summary>
    private static int Digits(IReadOnlyList<RdlExpr> args, int fallback)
    {
        if (args.Count < 2) return fallback;
        // Only a whole literal from 0 to 10 is accepted.
        if (args[1] is not RdlExpr.Literal { Value: double value } || value < 0 || value > 10 || value != Math.Floor(value)) throw new NotSupportedException();
        return (int)value;
    }

    private string FormatFilter(RdlExpr value, RdlScope scope, string format)
    {
        // A date field of the scope's data, or Now or Today, is always formatted as a date.
        bool date = value is RdlExpr.Field field && Data(scope)?.Field(field.Name) is { IsDate: true }
            || value is RdlExpr.Call { Function: var function } && (function.Equals("Now", StringComparison.OrdinalIgnoreCase) || function.Equals("Today", StringComparison.OrdinalIgnoreCase));
        // A one-letter standard format is a date format unless the value is a number field.
        if (!date)
            date = format.Length != 1 ? LooksLikeDatePattern(format)
                : "dDfFgGmMtTyYrRsuU".Contains(format[0]) && !(value is RdlExpr.Field single && Data(scope)?.Field(single.Name) is { IsNumber: true });
        return (date ? "date:" : "number:") + Quote(format);
    }

    /// <summary>A custom pattern with date or time letters and no digit placeholders.</summary>
    private static bool LooksLikeDatePattern(string format) => format.Any(c => c is 'H' or 'M' or 'd' or 'h' or 'm' or 's' or 'y')
        && !format.Any(c => c is '#' or '0');

    /// <summary>
    /// Single quotes are preferred; text holding one uses double quotes instead.
    /// </summary>
    private static string Quote(string text) => !text.Contains('\'') ? "'" + text + "'"
        : !text.Contains('"') ? "\"" + text + "\""
        : throw new NotSupportedException(); // both quote characters cannot be written as one literal

    /// <summary>A member access in the renderer's expression language: <c>.name</c> for an identifier, else an
    /// indexer with the name quoted.</summary>
    private static string Member(string name) =>
        name.Length > 0 && (char.IsAsciiLetter(name[0]) || name[0] == '_') && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')
            ? "." + name
            : "['" + name.Replace("'", "''") + "']";

    /// <summary>The declared name of a report parameter, whatever case the expression writes it in.</summary>
    private string Parameter(string name) =>
        _parameters.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Name ?? throw new NotSupportedException();

    /// <summary>The path of a report field: a matrix variable in a matrix, the first record outside a loop, else the
    /// loop variable (a field written in a group's rows becomes one of the group's keys).</summary>
    private string FieldPath(string name, RdlScope scope)
    {
        if (scope.Matrix is { } matrix) return MatrixField(name, matrix);
        if (scope.Variable is null) return First(name, scope);
        var field = scope.Collection!.DataSet.Field(name)?.Name ?? throw new NotSupportedException();
        // In a group's row (not its detail rows) the field becomes a key of that group level, so
        // every sample group carries it.
        if (!scope.Details && scope.Group is { } grouping) grouping.KeyFields.Add(field);
        return scope.Variable + Member(field);
    }

    /// <summary>The field of the first record of the scope's data set.</summary>
    private string First(string name, RdlScope scope)
    {
        if (scope.Matrix is { } matrix) return MatrixField(name, matrix);
        var data = Data(scope) ?? throw new NotSupportedException();
        var field = data.Field(name)?.Name ?? throw new NotSupportedException();
        // Using a field outside a loop makes sure the collection exists in the sample data with a
        // first record to read.
        var collection = Collection(data.Key, data);
        return _prefix + collection.Key + "[0]" + Member(field);
    }

    /// <summary>An aggregate over the rows of the scope's group, or over all rows when the scope has no group.</summary>
    private string Sum(string name, RdlScope scope)
    {
        var data = Data(scope) ?? throw new NotSupportedException();
        var field = data.Field(name) ?? throw new NotSupportedException();
        if (!field.IsNumber) throw new NotSupportedException();
        if (scope.Matrix is { } matrix)
        {
            // The matrix writes this sum at every level of its sample, so the same path is valid
            // in any cell.
            matrix.Matrix.SumFields.Add(field.Name);
            return matrix.SumPath + "." + Identifier(field.Name) + "Sum";
        }
        // A sum in a group's row is a subtotal of the group; elsewhere it is a total of all rows.
        if (scope.Variable is not null && !scope.Details && scope.Group is { } grouping)
        {
            // Records writes "<identifier>Sum" for each group, summed over exactly the detail
            // records below that group.
            grouping.SumFields.Add(field.Name);
            return scope.Variable + "." + Identifier(field.Name) + "Sum";
        }
        // Example: Sum of Amount outside any group gives totals.amountSum, whose sample value is
        // the sum over the first SampleRecords indexes.
        var total = Identifier(field.Name) + "Sum";
        _totals[total] = (data, field.Name);
        _sumNotes.Add(total);
        return _prefix + "totals." + total;
    }

    private string Count(RdlScope scope)
    {
        // Counts are not translated in a matrix; the expression becomes unconverted.
        if (scope.Matrix is not null) throw new NotSupportedException();
        // In a group's row, the count is the number of items in that group.
        if (scope.Variable is not null && !scope.Details && scope.ItemsPath is { } items) return "(" + items + " | count)";
        var data = Data(scope) ?? throw new NotSupportedException();
        var collection = Collection(data.Key, data);
        return "(" + _prefix + collection.Key + " | count)";
    }

    /// <summary>The data set the rows of the scope are bound to: its own group's, else the report's only one.</summary>
    private RdlDataSet? Data(RdlScope scope) => scope.Collection?.DataSet ?? (_dataSets.Count == 1 ? _dataSets.Values.First() : null);

    private RdlCollection Collection(string key, RdlDataSet dataSet)
    {
        // Created on first request and returned from then on, so every table and field path naming
        // a key shares one sample array.
        if (!_collections.TryGetValue(key, out var collection)) _collections[key] = collection = new RdlCollection(key, dataSet);
        return collection;
    }

    /// <summary>The number of levels of a member tree, counting from the top.</summary>
    internal static int TreeDepth(List<RdlAxisMember> members) =>
        members.Count == 0 ? 0 : members.Max(m => m.Children.Count == 0 ? m.Depth + 1 : TreeDepth(m.Children));

    /// <summary>The whole number an element holds, or 1.</summary>
    internal static int Whole(XElement? element) =>
        element is not null && int.TryParse(element.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 1;

    internal static int Power(int value, int exponent)
    {
        var result = 1;
        // Example: Power(4, 2) is 16, and any exponent of 0 gives 1.
        for (var i = 0; i < exponent; i++) result *= value;
        return result;
    }

    // --- Sample data ---------------------------------------------------------------------------

    /// <summary>The sample data the template renders with: the parameters, the collections of every data set, the
    /// matrices, the charts, the subreports' data, the totals and the unconverted expressions.</summary>
    private string SampleData() {
        // A data set that no table, matrix or chart used still gets its own array, so the sample
        // shows the shape of every data set.
        foreach (var dataSet in _dataSets.Values)
            if (!_collections.Values.Any(c => c.DataSet == dataSet) && !_matrices.Any(m => m.DataSet == dataSet) && !_charts.Any(c => c.DataSet == dataSet))
                Collection(dataSet.Key, dataSet);
        foreach (var (total, _) in _totals)
            Note(RdlConversionNoteKind.Approximated, _document.Root!, $"A total outside a table foot is the data field totals.{total}: compute it in your data.");
        using var stream = new MemoryStream();
        using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, NewLine = "\n" })) {
            json.WriteStartObject();
            // Each parameter's sample value comes from its default where one is usable, otherwise
            // from its type.
            if (_parameterVariables is null) { // a subreport takes its parameters as attributes, not from the data
                json.WriteStartObject("parameters");
                foreach (var parameter in _parameters) {
                    json.WritePropertyName(parameter.Name);
                    ParameterValue(json, parameter);
                }
                json.WriteEndObject();
            }
            foreach (var collection in _collections.Values) {
                json.WritePropertyName(collection.Key);
                // Each collection starts at group level 0 with seed 1 and no inherited keys.
                Records(json, collection, 0, 1, new());
            }
            foreach (var matrix in _matrices) {
                json.WritePropertyName(matrix.Key);
                MatrixSample(json, matrix);
            }
            if (_charts.Count > 0) {
                json.WriteStartObject("charts");
                foreach (var chart in _charts) {
                    json.WritePropertyName(chart.Key);
                    ChartSample(json, chart, _options.SampleRecords);
                }
                json.WriteEndObject();
            }
            foreach (var (name, data) in _subreportData) {
                json.WritePropertyName(name);
                data.WriteTo(json);
            }
            if (_totals.Count > 0) {
                json.WriteStartObject("totals");
                foreach (var (name, (dataSet, field)) in _totals)
                    json.WriteNumber(name, Enumerable.Range(1, _options.SampleRecords).Sum(i => NumberSample(dataSet.Field(field), i)));
                json.WriteEndObject();
            }
            if (_unconverted.Count > 0) {
                json.WriteStartObject("unconverted");
                foreach (var (key, expression) in _unconverted) json.WriteString(key, expression);
                json.WriteEndObject();
            }
            json.WriteEndObject();
        }
        // Line endings are normalised to "\n" and the text ends with a newline.
        return Encoding.UTF8.GetString(stream.ToArray()).Replace("\r\n", "\n") + "\n";
    }

    /// <summary>One level of a collection's sample records: a group level's keys, sums and nested data with its
    /// items below it, or the fields of the detail records (the group keys above them in <paramref name="keys"/>).
    /// <paramref name="seed"/> is the record above, which numbers the records of this level.</summary>
    private void Records(Utf8JsonWriter json, RdlCollection collection, int level, int seed, Dictionary<string, int> keys)
    {
        json.WriteStartArray();
        var count = _options.SampleRecords;
        for (var record = 1; record <= count; record++) {
            /// <summary>
            /// Example: with 3 samples, record 2 at the top level is index 2, and its items, seeded
            /// with 2, are indexes 4, 5 and 6.
            /// </summary>
            var index = (seed - 1) * count + record;
            json.WriteStartObject();
            if (level < collection.Levels.Count) {
                var grouping = collection.Levels[level];
                foreach (var name in grouping.KeyFields) {
                    json.WritePropertyName(name);
                    FieldValue(json, collection.DataSet.Field(name), index);
                }
                foreach (var name in grouping.SumFields) {
                    var field = collection.DataSet.Field(name);
                    // A group's sum covers the detail indexes below it: with one level and 3
                    // samples, group 2 sums indexes 4 to 6, which are exactly its items.
                    var span = (int)Math.Pow(count, collection.Levels.Count - level);
                    var first = (index - 1) * span + 1;
                    json.WriteNumber(Identifier(name) + "Sum", Enumerable.Range(first, span).Sum(i => NumberSample(field, i)));
                }
                foreach (var (name, value) in grouping.Nested) {
                    json.WritePropertyName(name);
                    value.WriteTo(json);
                }
                json.WritePropertyName("items");
                var below = new Dictionary<string, int>(keys, StringComparer.Ordinal);
                // Detail records below a group get the group's index for its key fields, so they
                // repeat the group's key values.
                foreach (var name in grouping.KeyFields) below[name] = index;
                Records(json, collection, level + 1, index, below);
            } else {
                foreach (var field in collection.DataSet.Fields) {
                    json.WritePropertyName(field.Name);
                    FieldValue(json, field, keys.TryGetValue(field.Name, out var value) ? value : index);
                }
                foreach (var (name, value) in collection.Nested) {
                    json.WritePropertyName(name);
                    value.WriteTo(json);
                }
            }
            json.WriteEndObject();
        }
        json.WriteEndArray();
    }

    internal static void FieldValue(Utf8JsonWriter json, RdlField field, int index)
    {
        // Numbers come from NumberSample, dates are a fixed start date plus index − 1 days,
        // booleans are true for odd indexes, and strings are the field name followed by the index.
        if (field.IsNumber) { json.WriteNumberValue(NumberSample(field, index)); return; }
        if (field.IsDate) { json.WriteStringValue(new DateOnly(2026, 1, 1).AddDays(index - 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); return; }
        if (field.IsBoolean) { json.WriteBooleanValue(index % 2 == 1); return; }
        json.WriteStringValue($"{field.Name} {index}");
    }

    /// <summary>A field's sample value as text, in the same shape the data carries.</summary>
    internal static string FieldText(RdlField field, int index) => field.IsNumber ? NumberSample(field, index).ToString(CultureInfo.InvariantCulture)
        : field.IsDate ? new DateOnly(2026, 1, 1).AddDays(index - 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        : field.IsBoolean ? index % 2 == 1 ? "true" : "false" : $"{field.Name} {index}";

    /// <summary>
    /// Example: index 3 gives 3 for a whole-number field and 37.5 for any other number field.
    /// </summary>
    internal static double NumberSample(RdlField field, int index) => field.IsWholeNumber ? index : index * 12.5;

    private static void ParameterValue(Utf8JsonWriter json, RdlParameter parameter)
    {
        switch (parameter.Type)
        {
            // An integer parameter without a readable default gets 1, a float 1.5, and a boolean
            // false.
            case "Integer": json.WriteNumberValue(long.TryParse(parameter.Default, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer) ? integer : 1L); break;
            case "Float": json.WriteNumberValue(double.TryParse(parameter.Default, NumberStyles.Float, CultureInfo.InvariantCulture, out var floating) ? floating : 1.5); break;
            case "Boolean": json.WriteBooleanValue(bool.TryParse(parameter.Default, out var boolean) && boolean); break;
            case "DateTime": json.WriteStringValue(parameter.Default ?? "2026-01-01"); break;
            // Other types use the literal default or, without one, the parameter's own name.
            default: json.WriteStringValue(parameter.Default ?? parameter.Name); break;
        }
    }
}
