/*
 * Reads SVG text into a tree of drawing nodes, plus tables of gradients, patterns, masks, markers
 * and clip paths keyed by id. Parse reads the text under a character limit and loads the XML
 * without a DTD. Index then walks every element once, checking depth and count and mapping ids,
 * and the CSS of every style element is collected before any node is built, so references and
 * rules work whatever their position in the document. Children and Node then recurse through the
 * tree, computing each style with StyleOf and filling the resource tables as they meet resource
 * elements. Running totals kept on the instance make the parse throw SvgException once path
 * segments or decoded image pixels pass the options' limits.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Imaging.Codecs;

namespace Garrarix.Pdf.Svg;

/// <summary>
/// Reads an SVG document into the drawing tree: the elements that draw, with their styles
/// computed from presentation attributes, <c>style</c> sheets and <c>style</c> attributes, and
/// the elements others refer to by id: gradients, patterns, masks, markers, clip paths and
/// filters.
/// </summary>
internal sealed class SvgParser
{
    /// <summary>
    /// Maps each id to the first element carrying it; Index uses TryAdd, so a later duplicate id
    /// never replaces it, and url(#id) and href lookups resolve to the earliest element in document
    /// order.
    /// </summary>
    private readonly Dictionary<string, XElement> _ids = new(StringComparer.Ordinal);
    /// <summary>
    /// Order is the rule's position at insertion; StyleOf sorts by specificity and then by Order,
    /// so of two rules with equal specificity the later one is applied last and wins.
    /// </summary>
    private readonly List<(SvgSelector Selector, int Order, List<(string Name, string Value)> Declarations)> _rules = [];
    /// <summary>
    /// One selector context serves every match made while this document is parsed, built with the
    /// options' MaxCssMatchSteps.
    /// </summary>
    private readonly SvgSelectorContext _selectors;
    /// <summary>
    /// When set, the root starts from SvgStyle.Glyph instead of SvgStyle.Initial, and elements with
    /// ids of the form glyphN carry that number as GlyphId.
    /// </summary>
    private readonly bool _glyphs;
    /// <summary>
    /// Running totals for the whole document, each checked against an options limit: elements in
    /// Index, path segments in Count, decoded image pixels in Image.
    /// </summary>
    private int _elements;
    private long _pathSegments;
    private long _imagePixels;

    private SvgParser(SvgOptions options, bool glyphs)
    {
        Options = options;
        _glyphs = glyphs;
        _selectors = new SvgSelectorContext(options.MaxCssMatchSteps);
    }

    /// <summary>The limits the document is read under.</summary>
    public SvgOptions Options { get; }

    /// <summary>The gradients, by id.</summary>
    public Dictionary<string, SvgGradient> Gradients { get; } = new(StringComparer.Ordinal);

    /// <summary>The patterns, by id.</summary>
    public Dictionary<string, SvgResource> Patterns { get; } = new(StringComparer.Ordinal);

    /// <summary>The masks, by id.</summary>
    public Dictionary<string, SvgResource> Masks { get; } = new(StringComparer.Ordinal);

    /// <summary>The markers, by id.</summary>
    public Dictionary<string, SvgResource> Markers { get; } = new(StringComparer.Ordinal);

    /// <summary>The clip paths, by id.</summary>
    public Dictionary<string, SvgClipPath> ClipPaths { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Reads a document: its drawing tree, the parser holding what it refers to, its size in
    /// user units, its view box and its <c>preserveAspectRatio</c>.
    /// </summary>
    /// <exception cref="SvgException">The text is not an SVG document, or passes a limit of the options.</exception>
    public static (SvgGroup Root, SvgParser Parser, double Width, double Height,
        (double MinX, double MinY, double Width, double Height)? ViewBox, string Aspect)
        Parse(TextReader reader, SvgOptions options, bool glyphs)
    {
        // Validated before reading, so the buffer size below comes from a checked MaxCharacters.
        options.Validate();
        // One character more than the limit, capped at 1 << 20 (1,048,576); with MaxCharacters
        // 1000 the buffer holds 1001, so even a single read shows an over-long document.
        var buffer = new char[Math.Min(options.MaxCharacters + 1, 1 << 20)];
        var text = new System.Text.StringBuilder();
        int read;
        while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
        {
            text.Append(buffer, 0, read);
            // Checked after each append, so reading stops at most one buffer past the limit
            // instead of taking in the whole stream.
            if (text.Length > options.MaxCharacters)
            {
                throw new SvgException($"The SVG document is longer than {options.MaxCharacters} characters (SvgOptions.MaxCharacters).");
            }
        }
        XDocument document;
        try
        {
            // No DTD is read, so no entity can expand the document or reach outside it.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, MaxCharactersFromEntities = 0 };
            using var xml = XmlReader.Create(new StringReader(text.ToString()), settings);
            document = XDocument.Load(xml);
        }
        catch (XmlException e)
        {
            throw new SvgException("The SVG document is not well-formed XML: " + e.Message, e);
        }
        var root = document.Root;
        // Only the local name is compared, so an svg root in any namespace, or none, is accepted.
        if (root is null || root.Name.LocalName != "svg")
        {
            throw new SvgException("The document's root element is not <svg>.");
        }

        var parser = new SvgParser(options, glyphs);
        // Every id is mapped before any node is built, so a use, textPath or filter reference can
        // name an element that appears later in the document.
        parser.Index(root, 0);
        // Collects style elements anywhere in the document, those inside defs included, in
        // document order, so the rules exist before the first StyleOf call.
        foreach (var style in root.Descendants().Where(static e => e.Name.LocalName == "style"))
        {
            parser.AddRules(style.Value);
        }

        var viewBox = ViewBox((string?)root.Attribute("viewBox"));
        // Percentages resolve against 100 and ems against 16; a missing width falls back to the
        // view box width, else 300, and height to the view box height, else 150. With viewBox "0 0
        // 40 20" and no size, the document is 40 by 20.
        var width = SvgLength.Parse((string?)root.Attribute("width"), 16, 100, viewBox?.Width ?? 300);
        var height = SvgLength.Parse((string?)root.Attribute("height"), 16, 100, viewBox?.Height ?? 150);
        // Negated comparisons so that NaN fails as well as zero and negative sizes.
        if (!(width > 0) || !(height > 0))
        {
            throw new SvgException("The SVG document has no area: its width and height must be positive.");
        }
        var aspect = (string?)root.Attribute("preserveAspectRatio") ?? "xMidYMid meet";
        // The root's children resolve percentages against the view box size when there is one,
        // otherwise against the document width and height.
        var viewport = viewBox is { } box ? (box.Width, box.Height) : (width, height);

        var initial = glyphs ? SvgStyle.Glyph : SvgStyle.Initial;
        var rootStyle = parser.StyleOf(root, initial);
        var group = new SvgGroup { Style = rootStyle };
        parser.Children(root, group.Children, rootStyle, viewport, 0, 0);
        return (group, parser, width, height, viewBox, aspect);
    }

    /// <summary>The numbers of a <c>viewBox</c>, or <see langword="null"/> where it is absent or has no area.</summary>
    public static (double MinX, double MinY, double Width, double Height)? ViewBox(string? text)
    {
        // Needs exactly four numbers with positive width and height, all within SvgLength's range;
        // "0 0 0 10" or "0 0 10" gives null.
        var numbers = SvgLength.Numbers(text);
        return numbers.Length == 4 && numbers[2] > 0 && numbers[3] > 0 && numbers.All(SvgLength.InRange)
            ? (numbers[0], numbers[1], numbers[2], numbers[3])
            : null;
    }

    /// <summary>
    /// The matrix that fits a view box into a viewport of <paramref name="width"/> by
    /// <paramref name="height"/> as <paramref name="aspect"/>, a <c>preserveAspectRatio</c>
    /// value, says.
    /// </summary>
    public static PdfMatrix ViewBoxTransform((double MinX, double MinY, double Width, double Height) view,
        double width, double height, string aspect)
    {
        // Example: view box 0 0 100 50 into 200 by 200 with xMidYMid meet gives sx 2 and sy 4,
        // scale 2, extraX 0, extraY 200 - 50 * 2 = 100, so tx 0 and ty 50: the box is centred
        // vertically.
        var sx = width / view.Width;
        var sy = height / view.Height;
        var parts = aspect.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var align = parts.Length > 0 ? parts[0] : "xMidYMid";
        // A leading defer is skipped, so the next token is read as the alignment.
        if (align == "defer" && parts.Length > 1)
        {
            align = parts[1];
        }
        // With none, each axis keeps its own scale and there is no alignment offset.
        if (align == "none")
        {
            return PdfMatrix.Translation(-view.MinX, -view.MinY) * PdfMatrix.Scaling(sx, sy);
        }
        // slice takes the larger scale so the box covers the viewport and overflows it; meet takes
        // the smaller so all of it fits.
        var slice = parts.Contains("slice");
        var scale = slice ? Math.Max(sx, sy) : Math.Min(sx, sy);
        var extraX = width - view.Width * scale;
        var extraY = height - view.Height * scale;
        // Alignment is found by substring, so xMaxYMid gives tx = extraX and ty = extraY / 2; text
        // naming neither Mid nor Max on an axis aligns to its minimum (offset 0).
        var tx = align.Contains("xMid", StringComparison.Ordinal) ? extraX / 2 : align.Contains("xMax", StringComparison.Ordinal) ? extraX : 0;
        var ty = align.Contains("YMid", StringComparison.Ordinal) ? extraY / 2 : align.Contains("YMax", StringComparison.Ordinal) ? extraY : 0;
        return PdfMatrix.Translation(-view.MinX, -view.MinY) * PdfMatrix.Scaling(scale, scale) * PdfMatrix.Translation(tx, ty);
    }

    // ---- the index of ids, and style sheets ----

    private void Index(XElement element, int depth)
    {
        // The root is depth 0; depth is checked before the element is counted.
        if (depth > Options.MaxDepth)
        {
            throw new SvgException($"The SVG document nests deeper than {Options.MaxDepth} elements (SvgOptions.MaxDepth).");
        }
        // Every element is counted, whether it draws or not.
        if (++_elements > Options.MaxElements)
        {
            throw new SvgException($"The SVG document has more than {Options.MaxElements} elements (SvgOptions.MaxElements).");
        }
        if ((string?)element.Attribute("id") is { Length: > 0 } id)
        {
            _ids.TryAdd(id, element);
        }
        foreach (var child in element.Elements())
        {
            Index(child, depth + 1);
        }
    }

    /// <summary>
    /// Scans brace pairs: the text before each { is the selector list and the text up to the next }
    /// its declarations.
    /// </summary>
    private void AddRules(string css)
    {
        // Comments go first; then each rule is selectors and a block of declarations.
        var text = System.Text.RegularExpressions.Regex.Replace(css, @"/\*.*?\*/", " ", System.Text.RegularExpressions.RegexOptions.Singleline);
        var at = 0;
        while (at < text.Length)
        {
            var open = text.IndexOf('{', at);
            if (open < 0) break;
            var close = text.IndexOf('}', open);
            if (close < 0) break;
            var selectors = text[at..open].Trim();
            var declarations = Declarations(text[(open + 1)..close]);
            at = close + 1;
            // at has already moved past the block, so an at-rule's block is skipped as a whole.
            if (selectors.StartsWith('@')) continue;
            // Each comma-separated selector becomes its own rule sharing the same declaration
            // list; the limit is checked before each one, against the rules stored so far, and a
            // selector SvgSelector.Parse rejects adds nothing.
            foreach (var part in selectors.Split(','))
            {
                if (_rules.Count >= Options.MaxCssRules)
                {
                    throw new SvgException($"The SVG document's style sheets have more than {Options.MaxCssRules} rules (SvgOptions.MaxCssRules).");
                }
                if (SvgSelector.Parse(part.Trim()) is { } selector)
                {
                    _rules.Add((selector, _rules.Count, declarations));
                }
            }
        }
    }

    /// <summary>
    /// Splits on ';' and then at the first ':'; names are trimmed and lower-cased, values only
    /// trimmed. "Fill: Red; stroke" gives one pair, ("fill", "Red"); an entry with no colon or
    /// nothing before it is dropped.
    /// </summary>
    private static List<(string Name, string Value)> Declarations(string text)
    {
        var list = new List<(string, string)>();
        foreach (var declaration in text.Split(';'))
        {
            var colon = declaration.IndexOf(':');
            if (colon > 0)
            {
                list.Add((declaration[..colon].Trim().ToLowerInvariant(), declaration[(colon + 1)..].Trim()));
            }
        }
        return list;
    }

    /// <summary>
    /// The computed style of an element: what it inherits, then its presentation attributes, the
    /// style sheet rules that match it in order of specificity, and its <c>style</c> attribute.
    /// </summary>
    private SvgStyle StyleOf(XElement element, SvgStyle inherited)
    {
        // Later Apply calls override earlier ones, so precedence rises from inherited values
        // through presentation attributes and sheet rules to the style attribute.
        var style = inherited;
        foreach (var attribute in element.Attributes())
        {
            // Namespaced attributes such as xlink:href are skipped, as are the four listed names,
            // which are not style properties.
            if (attribute.Name.NamespaceName.Length == 0 && attribute.Name.LocalName is not ("style" or "transform" or "id" or "class"))
            {
                style = style.Apply(attribute.Name.LocalName, attribute.Value);
            }
        }
        if (_rules.Count > 0)
        {
            // Every rule is tested against every element whose style is computed; matching ones
            // apply in ascending specificity, then in sheet order.
            foreach (var rule in _rules.Where(rule => rule.Selector.Matches(element, _selectors))
                         .OrderBy(static rule => rule.Selector.Specificity).ThenBy(static rule => rule.Order))
            {
                foreach (var (name, value) in rule.Declarations)
                {
                    style = style.Apply(name, value);
                }
            }
        }
        if ((string?)element.Attribute("style") is { } inline)
        {
            foreach (var (name, value) in Declarations(inline))
            {
                style = style.Apply(name, value);
            }
        }
        return style;
    }

    // ---- the drawing tree ----

    private void Children(XElement parent, List<SvgNode> into, SvgStyle style, (double Width, double Height) viewport,
        int depth, int useDepth)
    {
        // Each child inherits from the parent's computed style through Inherit and is one level
        // deeper; children that yield no node are left out.
        foreach (var child in parent.Elements())
        {
            if (Node(child, style.Inherit(), viewport, depth + 1, useDepth) is { } node)
            {
                into.Add(node);
            }
        }
    }

    private SvgNode? Node(XElement element, SvgStyle inherited, (double Width, double Height) viewport, int depth, int useDepth)
    {
        var name = element.Name.LocalName;
        switch (name)
        {
            // Resource elements never draw where they stand: they are stored in the resource
            // tables, and null keeps them out of the tree.
            case "linearGradient" or "radialGradient":
                Gradient(element);
                return null;
            case "clipPath":
            case "mask":
            case "pattern":
            case "marker":
                // A resource is built with the style in effect where it is defined, not where it
                // is used.
                Resource(element, name, inherited, viewport, depth, useDepth);
                return null;
            case "defs" or "symbol":
                // Their children only draw where something refers to them, but the resources
                // among them are read now.
                foreach (var child in element.Elements())
                {
                    // Only resources and nested defs are read here; a resource inside a g within
                    // defs is not reached, and a symbol's drawn children are built only when a use
                    // names it.
                    if (child.Name.LocalName is "linearGradient" or "radialGradient" or "clipPath" or "mask" or "pattern" or "marker" or "defs")
                    {
                        Node(child, inherited, viewport, depth + 1, useDepth);
                    }
                }
                return null;
            // A filter element is read only when an element names it, through Filter and the id
            // map.
            case "style" or "title" or "desc" or "metadata" or "filter" or "script":
                return null;
        }

        // Style is computed only for elements that may draw; a hidden element is dropped with its
        // whole subtree.
        var style = StyleOf(element, inherited);
        if (style.Hidden)
        {
            return null;
        }
        var transform = SvgTransform.Parse((string?)element.Attribute("transform"));
        var clip = Reference(element, style, "clip-path");
        var mask = Reference(element, style, "mask");
        var filter = Filter(Reference(element, style, "filter"), style);
        // "glyph12" gives 12; NumberStyles.None allows digits only, so "glyph", "glyph-1" or
        // "glyphA" give null.
        int? glyph = _glyphs && (string?)element.Attribute("id") is { } id && id.StartsWith("glyph", StringComparison.Ordinal)
            && int.TryParse(id.AsSpan(5), NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : null;
        // Lengths resolve with this element's font size, percentages against the reference given,
        // and the fallback when the attribute is absent or unparsable.
        double L(string attribute, double reference, double fallback = 0) =>
            SvgLength.Parse((string?)element.Attribute(attribute), style.FontSize, reference, fallback);

        switch (name)
        {
            case "g" or "a" or "switch":
            {
                var group = new SvgGroup { Transform = transform, Style = style, ClipPath = clip, Mask = mask, Filter = filter, GlyphId = glyph };
                Children(element, group.Children, style, viewport, depth, useDepth);
                return group;
            }
            case "svg":
            {
                // A nested viewport: placed at x, y, clipped to its size, its view box fitted in.
                var x = L("x", viewport.Width);
                var y = L("y", viewport.Height);
                // Width and height default to the whole enclosing viewport.
                var width = L("width", viewport.Width, viewport.Width);
                var height = L("height", viewport.Height, viewport.Height);
                var view = ViewBox((string?)element.Attribute("viewBox"));
                var group = new SvgGroup
                {
                    Transform = PdfMatrix.Translation(x, y) * transform,
                    Style = style, ClipPath = clip, Mask = mask, Filter = filter, GlyphId = glyph,
                    Clip = (0, 0, width, height),
                };
                var inner = group;
                if (view is { } box)
                {
                    inner = new SvgGroup
                    {
                        Transform = ViewBoxTransform(box, width, height, (string?)element.Attribute("preserveAspectRatio") ?? "xMidYMid meet"),
                        Style = style,
                    };
                    group.Children.Add(inner);
                }
                // Children resolve percentages against the view box size if there is one, else
                // against the nested viewport.
                Children(element, inner.Children, style, view is { } v ? (v.Width, v.Height) : (width, height), depth, useDepth);
                return group;
            }
            case "use":
            {
                // A use draws nothing when the use nesting limit is reached, its href is not a
                // local #id that exists, or the target is the use itself or one of its ancestors;
                // other cycles end at MaxUseDepth.
                if (useDepth >= Options.MaxUseDepth || Href(element) is not { } target || !_ids.TryGetValue(target, out var referenced)
                    || referenced == element || referenced.AncestorsAndSelf().Contains(element))
                {
                    return null;
                }
                // The use's x and y become a translation combined with its own transform.
                var group = new SvgGroup
                {
                    Transform = PdfMatrix.Translation(L("x", viewport.Width), L("y", viewport.Height)) * transform,
                    Style = style, ClipPath = clip, Mask = mask, Filter = filter, GlyphId = glyph,
                };
                // A symbol is fitted into the use's width and height, each defaulting to the
                // enclosing viewport; without a view box the inner group adds no transform.
                if (referenced.Name.LocalName == "symbol")
                {
                    var view = ViewBox((string?)referenced.Attribute("viewBox"));
                    var width = L("width", viewport.Width, viewport.Width);
                    var height = L("height", viewport.Height, viewport.Height);
                    var inner = new SvgGroup
                    {
                        Transform = view is { } box ? ViewBoxTransform(box, width, height, (string?)referenced.Attribute("preserveAspectRatio") ?? "xMidYMid meet") : PdfMatrix.Identity,
                        Style = style,
                    };
                    // The symbol's children inherit from the symbol's own style, computed with the
                    // use's style as parent, and count one more use level.
                    Children(referenced, inner.Children, StyleOf(referenced, style.Inherit()), viewport, depth, useDepth + 1);
                    group.Children.Add(inner);
                }
                else if (Node(referenced, style.Inherit(), viewport, depth + 1, useDepth + 1) is { } node)
                {
                    group.Children.Add(node);
                }
                return group;
            }
            case "path":
            {
                var data = (string?)element.Attribute("d");
                // A missing, unparsable or empty d drops the element; MaxPathSegments limits this
                // path alone, Count the whole document.
                if (data is null || !SvgPath.TryParse(data, Options.MaxPathSegments, out var path) || path.IsEmpty)
                {
                    return null;
                }
                Count(path);
                return new SvgShape { Path = path, TakesMarkers = true, Transform = transform, Style = style, ClipPath = clip, Mask = mask, Filter = filter, GlyphId = glyph };
            }
            case "rect" or "circle" or "ellipse" or "line" or "polyline" or "polygon":
            {
                var path = new SvgPath();
                // Markers apply to line, polyline and polygon but not to rect, circle or ellipse.
                var markers = name is "line" or "polyline" or "polygon";
                switch (name)
                {
                    case "rect":
                    {
                        double x = L("x", viewport.Width), y = L("y", viewport.Height);
                        double w = L("width", viewport.Width), h = L("height", viewport.Height);
                        // A rect with zero, negative or NaN width or height draws nothing.
                        if (!(w > 0) || !(h > 0)) return null;
                        var rxText = (string?)element.Attribute("rx");
                        var ryText = (string?)element.Attribute("ry");
                        // With only rx="5" both radii are 5, with only ry="3" both are 3, with
                        // neither both are 0; an unparsable value falls back to -1 and clamps to
                        // 0, giving square corners.
                        double rx = L("rx", viewport.Width, -1), ry = L("ry", viewport.Height, -1);
                        if (rxText is null) rx = ryText is null ? 0 : ry;
                        if (ryText is null) ry = rx;
                        // Radii are capped at half the side: w = 10 and rx = 8 give rx = 5.
                        rx = Math.Clamp(rx, 0, w / 2);
                        ry = Math.Clamp(ry, 0, h / 2);
                        // Rounded corners need both radii; the outline starts after the top-left
                        // corner and runs clockwise with four edges and four quarter arcs.
                        if (rx > 0 && ry > 0)
                        {
                            path.MoveTo(x + rx, y);
                            path.LineTo(x + w - rx, y);
                            path.ArcTo(rx, ry, 0, false, true, x + w, y + ry);
                            path.LineTo(x + w, y + h - ry);
                            path.ArcTo(rx, ry, 0, false, true, x + w - rx, y + h);
                            path.LineTo(x + rx, y + h);
                            path.ArcTo(rx, ry, 0, false, true, x, y + h - ry);
                            path.LineTo(x, y + ry);
                            path.ArcTo(rx, ry, 0, false, true, x + rx, y);
                        }
                        else
                        {
                            path.MoveTo(x, y);
                            path.LineTo(x + w, y);
                            path.LineTo(x + w, y + h);
                            path.LineTo(x, y + h);
                        }
                        path.Close();
                        break;
                    }
                    case "circle" or "ellipse":
                    {
                        double cx = L("cx", viewport.Width), cy = L("cy", viewport.Height);
                        double rx, ry;
                        if (name == "circle")
                        {
                            // A percentage r is taken of sqrt((w² + h²) / 2); in a 300 by 150
                            // viewport that is sqrt(56250), about 237.2, so r="10%" is about 23.7.
                            rx = ry = L("r", Math.Sqrt((viewport.Width * viewport.Width + viewport.Height * viewport.Height) / 2));
                        }
                        else
                        {
                            rx = L("rx", viewport.Width);
                            ry = L("ry", viewport.Height);
                        }
                        if (!(rx > 0) || !(ry > 0)) return null;
                        // Four quarter arcs from the rightmost point through the bottom, left and
                        // top points back to the start.
                        path.MoveTo(cx + rx, cy);
                        path.ArcTo(rx, ry, 0, false, true, cx, cy + ry);
                        path.ArcTo(rx, ry, 0, false, true, cx - rx, cy);
                        path.ArcTo(rx, ry, 0, false, true, cx, cy - ry);
                        path.ArcTo(rx, ry, 0, false, true, cx + rx, cy);
                        path.Close();
                        break;
                    }
                    case "line":
                        // A line is left open and may have zero length.
                        path.MoveTo(L("x1", viewport.Width), L("y1", viewport.Height));
                        path.LineTo(L("x2", viewport.Width), L("y2", viewport.Height));
                        break;
                    default:
                    {
                        var points = SvgLength.Numbers((string?)element.Attribute("points"));
                        // Fewer than four numbers is a single point and draws nothing; the loop
                        // pairs the rest, so five numbers give two points and the odd one is
                        // ignored.
                        if (points.Length < 4) return null;
                        path.MoveTo(points[0], points[1]);
                        for (var i = 2; i + 1 < points.Length; i += 2) path.LineTo(points[i], points[i + 1]);
                        if (name == "polygon") path.Close();
                        break;
                    }
                }
                Count(path);
                return new SvgShape { Path = path, TakesMarkers = markers, Transform = transform, Style = style, ClipPath = clip, Mask = mask, Filter = filter, GlyphId = glyph };
            }
            case "text":
            {
                var text = new SvgText { Transform = transform, Style = style, ClipPath = clip, Mask = mask, Filter = filter, GlyphId = glyph };
                Runs(element, style, null, text.Runs, true, viewport);
                // A text element with no runs of visible characters gives no node.
                return text.Runs.Count > 0 ? text : null;
            }
            case "image":
            {
                // Only data URIs are decoded; width and height default to the image's own Width
                // and Height.
                if (Image(Href(element, raw: true)) is not { } image) return null;
                var width = L("width", viewport.Width, image.Width);
                var height = L("height", viewport.Height, image.Height);
                if (!(width > 0) || !(height > 0)) return null;
                return new SvgImage
                {
                    Image = image,
                    Viewport = (L("x", viewport.Width), L("y", viewport.Height), width, height),
                    Aspect = (string?)element.Attribute("preserveAspectRatio") ?? "xMidYMid meet",
                    Transform = transform, Style = style, ClipPath = clip, Mask = mask, Filter = filter, GlyphId = glyph,
                };
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// The runs of a text element: its character data and that of its <c>tspan</c> and
    /// <c>textPath</c> children, each with the style and position of the element around it.
    /// </summary>
    private void Runs(XElement element, SvgStyle style, SvgTextPath? path, List<SvgTextRun> runs, bool first,
        (double Width, double Height) viewport)
    {
        // Only the first number of each x, y, dx or dy list is used; "10 20 30" gives 10.
        double? x = First((string?)element.Attribute("x"), style, viewport.Width);
        double? y = First((string?)element.Attribute("y"), style, viewport.Height);
        double dx = First((string?)element.Attribute("dx"), style, viewport.Width) ?? 0;
        double dy = First((string?)element.Attribute("dy"), style, viewport.Height) ?? 0;
        // Only the first run of this element takes its x, y, dx and dy; runs after its first text
        // or child element get no position and zero shift.
        var positioned = false;
        foreach (var node in element.Nodes())
        {
            if (node is XText characters)
            {
                // Newlines are removed, tabs become spaces and runs of spaces become one: "a\n
                // b\tc" gives "a b c".
                var content = System.Text.RegularExpressions.Regex.Replace(characters.Value.Replace("\n", "").Replace("\t", " "), " +", " ");
                // Leading space is trimmed only while the whole text has no run yet.
                if (runs.Count == 0) content = content.TrimStart();
                if (content.Length == 0) continue;
                runs.Add(new SvgTextRun(content, positioned ? null : x, positioned ? null : y,
                    positioned ? 0 : dx, positioned ? 0 : dy, style, path));
                positioned = true;
            }
            else if (node is XElement child && child.Name.LocalName is "tspan" or "textPath" or "a")
            {
                var childStyle = StyleOf(child, style.Inherit());
                if (childStyle.Hidden) continue;
                var childPath = path;
                if (child.Name.LocalName == "textPath" && Href(child) is { } id && _ids.TryGetValue(id, out var target)
                    && (string?)target.Attribute("d") is { } data && SvgPath.TryParse(data, Options.MaxPathSegments, out var followed))
                {
                    // "25%" gives 0.25 with the percent flag set; any other value is a length with
                    // percentages against 100; a missing startOffset is 0.
                    var offset = (string?)child.Attribute("startOffset") ?? "0";
                    var percent = offset.TrimEnd().EndsWith('%');
                    var value = percent
                        ? (double.TryParse(offset.Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p / 100 : 0)
                        : SvgLength.Parse(offset, childStyle.FontSize, 100, 0);
                    childPath = new SvgTextPath(followed, value, percent);
                }
                // Runs below a textPath follow its path; other children keep the path of the
                // element around them.
                Runs(child, childStyle, childPath, runs, false, viewport);
                positioned = true;
            }
        }
        if (runs.Count > 0)
        {
            // The text ends without the space that white space collapsing leaves at its end.
            var last = runs[^1];
            // Only the outermost call, after every child has added its runs, trims the end; a run
            // left empty is removed.
            if (first && last.Text.EndsWith(' '))
            {
                runs[^1] = last with { Text = last.Text.TrimEnd() };
                if (runs[^1].Text.Length == 0) runs.RemoveAt(runs.Count - 1);
            }
        }
    }

    /// <summary>
    /// Returns null for a missing attribute or when the first entry is not a valid length.
    /// </summary>
    private static double? First(string? text, SvgStyle style, double reference)
    {
        if (text is null) return null;
        var first = text.Split([' ', ',', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return first is not null && SvgLength.TryParse(first, style.FontSize, reference, out var value) ? value : null;
    }

    // ---- resources ----

    private void Gradient(XElement element)
    {
        // A gradient without an id is ignored, and for a repeated id the first one read is kept.
        if ((string?)element.Attribute("id") is not { Length: > 0 } id || Gradients.ContainsKey(id))
        {
            return;
        }
        // The raw unnamespaced attributes are kept for later use, and Href records which gradient
        // this one refers to.
        var attributes = element.Attributes().Where(static a => a.Name.NamespaceName.Length == 0)
            .ToDictionary(static a => a.Name.LocalName, static a => a.Value, StringComparer.Ordinal);
        var stops = new List<SvgStop>();
        var previous = 0d;
        foreach (var stop in element.Elements().Where(static e => e.Name.LocalName == "stop"))
        {
            var declarations = Declarations((string?)stop.Attribute("style") ?? "");
            // A property in the stop's style attribute overrides the attribute of the same name,
            // and the last such declaration wins.
            string? Value(string name) => declarations.LastOrDefault(d => d.Name == name).Value ?? (string?)stop.Attribute(name);
            var offsetText = (string?)stop.Attribute("offset") ?? "0";
            // "50%" and "0.5" both give 0.5; unparsable text gives 0.
            var offset = offsetText.Trim().EndsWith('%')
                ? (double.TryParse(offsetText.Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p / 100 : 0)
                : (double.TryParse(offsetText, NumberStyles.Float, CultureInfo.InvariantCulture, out var o) ? o : 0);
            // Offsets never go back: one below the last is taken as the last.
            offset = Math.Max(previous, Math.Clamp(offset, 0, 1));
            // Offsets 0.6 then 0.4 leave the second stop at 0.6.
            previous = offset;
            var colour = Value("stop-color") ?? "black";
            // A missing or unparsable stop-opacity is 1; the result is multiplied by any alpha the
            // colour carries.
            var opacity = double.TryParse(Value("stop-opacity"), NumberStyles.Float, CultureInfo.InvariantCulture, out var a) ? Math.Clamp(a, 0, 1) : 1;
            // currentColor stops hold zeros and the TextColor flag for the text colour to replace;
            // a colour that does not parse drops the stop.
            if (colour.Trim().Equals("currentColor", StringComparison.OrdinalIgnoreCase))
            {
                stops.Add(new SvgStop(offset, 0, 0, 0, opacity) { TextColor = true });
            }
            else if (SvgPaint.TryParseColor(colour.Trim(), out var r, out var g, out var b, out var alpha))
            {
                stops.Add(new SvgStop(offset, r, g, b, opacity * alpha));
            }
        }
        Gradients[id] = new SvgGradient
        {
            Radial = element.Name.LocalName == "radialGradient",
            Attributes = attributes,
            Stops = stops,
            Href = Href(element),
        };
    }

    private void Resource(XElement element, string kind, SvgStyle inherited, (double Width, double Height) viewport, int depth, int useDepth)
    {
        // Without an id nothing is built, not even the children.
        if ((string?)element.Attribute("id") is not { Length: > 0 } id)
        {
            return;
        }
        var style = StyleOf(element, inherited);
        var children = new List<SvgNode>();
        // The children are built with the resource's own style and the viewport in effect where it
        // is defined.
        Children(element, children, style, viewport, depth, useDepth);
        if (kind == "clipPath")
        {
            // For a clip path, the transform and whether clipPathUnits is objectBoundingBox are
            // stored with the children; for a repeated id the first is kept.
            ClipPaths.TryAdd(id, new SvgClipPath(SvgTransform.Parse((string?)element.Attribute("transform")), children,
                (string?)element.Attribute("clipPathUnits") == "objectBoundingBox"));
            return;
        }
        var attributes = element.Attributes().Where(static a => a.Name.NamespaceName.Length == 0)
            .ToDictionary(static a => a.Name.LocalName, static a => a.Value, StringComparer.Ordinal);
        // Masks, patterns and markers keep their raw attributes, viewport and font size so lengths
        // can be resolved where they are used.
        var resource = new SvgResource(attributes, children, viewport, style.FontSize);
        (kind switch { "mask" => Masks, "pattern" => Patterns, _ => Markers }).TryAdd(id, resource);
    }

    /// <summary>The opacity and drop shadow of a filter; other primitives leave the element as it is.</summary>
    private SvgFilter? Filter(string? id, SvgStyle style)
    {
        // The id must name a filter element; anything else means no filter.
        if (id is null || !_ids.TryGetValue(id, out var element) || element.Name.LocalName != "filter")
        {
            return null;
        }
        var opacity = 1d;
        SvgShadow? shadow = null;
        foreach (var primitive in element.Elements())
        {
            switch (primitive.Name.LocalName)
            {
                case "feDropShadow":
                {
                    // A later feDropShadow replaces an earlier one.
                    var flood = (string?)primitive.Attribute("flood-color") ?? "black";
                    var floodOpacity = double.TryParse((string?)primitive.Attribute("flood-opacity"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var f) ? Math.Clamp(f, 0, 1) : 1;
                    PdfColor? colour = SvgPaint.TryParseColor(flood.Trim(), out var r, out var g, out var b, out var a)
                        ? DeviceRgb.Of(r, g, b) : null;
                    // dx and dy default to 2; a flood colour that does not parse leaves the colour
                    // null and the opacity unscaled by its alpha.
                    shadow = new SvgShadow(
                        SvgLength.Parse((string?)primitive.Attribute("dx"), style.FontSize, 100, 2),
                        SvgLength.Parse((string?)primitive.Attribute("dy"), style.FontSize, 100, 2),
                        colour, floodOpacity * (colour is null ? 1 : a));
                    break;
                }
                case "feComponentTransfer":
                {
                    // A linear alpha transfer with no intercept scales the opacity.
                    var alpha = primitive.Elements().FirstOrDefault(static e => e.Name.LocalName == "feFuncA");
                    if (alpha is not null && (string?)alpha.Attribute("type") == "linear"
                        && double.TryParse((string?)alpha.Attribute("slope"), NumberStyles.Float, CultureInfo.InvariantCulture, out var slope))
                    {
                        // The slope is clamped to 0 to 1 and each transfer multiplies, so two with
                        // slope 0.5 give 0.25; any intercept is not read.
                        opacity *= Math.Clamp(slope, 0, 1);
                    }
                    break;
                }
            }
        }
        // A filter with none of these primitives still returns opacity 1 and no shadow.
        return new SvgFilter(opacity, shadow);
    }

    /// <summary>The id an attribute or style property refers to with <c>url(#id)</c>.</summary>
    private static string? Reference(XElement element, SvgStyle style, string name)
    {
        // A declaration in the style attribute overrides the attribute, the last one winning;
        // style sheet rules are not consulted for references.
        var value = (string?)element.Attribute(name);
        if ((string?)element.Attribute("style") is { } inline)
        {
            foreach (var (property, declared) in Declarations(inline))
            {
                if (property == name) value = declared;
            }
        }
        return value is null ? null : SvgStyle.Reference(value);
    }

    /// <summary>The id an <c>href</c> (or <c>xlink:href</c>) names, or with <paramref name="raw"/> the value itself.</summary>
    private static string? Href(XElement element, bool raw = false)
    {
        // Matches on local name only, so href and xlink:href are both found, whichever comes
        // first.
        var value = element.Attributes().FirstOrDefault(static a => a.Name.LocalName == "href")?.Value.Trim();
        if (raw || value is null) return value;
        // Without raw, only a local #id is returned; any other reference gives null.
        return value.StartsWith('#') ? value[1..] : null;
    }

    /// <summary>An image a <c>data:</c> URI carries, decoded; other sources are not fetched.</summary>
    private PdfImageXObject? Image(string? href)
    {
        if (href is null || !href.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return null;
        var comma = href.IndexOf(',');
        // The header between "data:" and the comma must contain ;base64, so
        // "data:image/png;base64,..." is decoded and "data:image/svg+xml,..." gives null.
        if (comma < 0 || !href.AsSpan(5, comma - 5).Contains(";base64", StringComparison.OrdinalIgnoreCase)) return null;
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(href[(comma + 1)..].Trim());
        }
        catch (FormatException)
        {
            return null;
        }
        IImageCodec[] codecs = [JpegCodec.Instance, PngCodec.Instance, GifCodec.Instance, TiffCodec.Instance];
        // The first codec that claims the bytes decodes them, tried in the order JPEG, PNG, GIF,
        // TIFF.
        var codec = codecs.FirstOrDefault(c => c.CanDecode(bytes));
        if (codec is null) return null;
        try
        {
            var options = new ImageDecodeOptions { MaxPixels = Options.MaxImagePixels };
            // Only the first frame is used, and its size is added to the total before conversion.
            var frame = codec.Decode(bytes, options)[0];
            _imagePixels += (long)frame.Width * frame.Height;
            if (_imagePixels > Options.MaxTotalImagePixels)
            {
                // Thrown inside the try, but only InvalidDataException is caught, so this limit
                // ends the whole parse while undecodable data just drops the image.
                throw new SvgException($"The SVG document's images hold more than {Options.MaxTotalImagePixels} pixels (SvgOptions.MaxTotalImagePixels).");
            }
            return ImageConverter.Convert(frame, PdfImageOptions.Default);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    private void Count(SvgPath path)
    {
        // Counted on each build, so a path a use repeats adds its segments again.
        _pathSegments += path.Segments.Count;
        if (_pathSegments > Options.MaxTotalPathSegments)
        {
            throw new SvgException($"The SVG document's paths have more than {Options.MaxTotalPathSegments} segments (SvgOptions.MaxTotalPathSegments).");
        }
    }
}
