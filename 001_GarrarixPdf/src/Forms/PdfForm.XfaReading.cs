using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;

using Garrarix.Pdf.Document;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Forms;

/// <summary>Access to a document&apos;s AcroForm fields.</summary>
public sealed partial class PdfForm
{
    /// <summary>Whether the names of <paramref name="path"/> occur in <paramref name="names"/>, in order.</summary>
    static bool IsSubsequence(string[] path, string[] names)
    {
        // Matching is greedy and in order, not necessarily adjacent: ["a","c"] matches
        // ["a","b","c"], ["c","a"] does not. An empty path always matches.
        int matched = 0;
        foreach (string name in names)
        {
            if (matched < path.Length && name == path[matched])
            {
                matched++;
            }
        }
        return matched == path.Length;
    }

    /// <summary>A name part without its <c>[n]</c> index.</summary>
    static string StripIndex(string part)
    {
        int open = part.IndexOf('[', StringComparison.Ordinal);
        // A part that begins with '[' is kept whole; "row[2]" gives "row".
        return open > 0 ? part[..open] : part;
    }

    /// <summary>
    /// Reads the <c>data</c> element of a datasets packet into a tree; null when the
    /// packet has none or is not well-formed.
    /// </summary>
    static XfaDataNode ReadXfaData(byte[] packet, bool attributes = true)
    {
        try
        {
            using MemoryStream stream = new(packet);
            using XmlReader reader = XmlReader.Create(stream, XfaReaderSettings());
            while (reader.Read())
            {
                // Any namespace URI beginning with XfaDataNamespace matches; only the first such
                // data element is read.
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "data" && reader.NamespaceURI.StartsWith(XfaDataNamespace, StringComparison.Ordinal))
                {
                    // The root has no name and no parent, so it never appears in Path, IndexedPath
                    // or Names().
                    XfaDataNode root = new(string.Empty, null, 0);
                    if (!reader.IsEmptyElement)
                    {
                        int nodes = 0;
                        // The list only tells each level whether a subtree yielded a value; it is
                        // dropped afterwards.
                        ReadXfaChildren(reader, root, 0, [], ref nodes, attributes);
                    }
                    // An empty data element yields an empty root, not null.
                    return root;
                }
            }
        }
        catch (Exception ex) when (MalformedXml.Is(ex))
        {
            // Malformed data yields no data tree.
        }
        return null!;
    }

    /// <summary>
    /// Reads the element named by its grammar: a data element is either a named group
    /// holding element children, or a named value holding its text; a child that is
    /// neither extends the text, as mixed content does.
    /// </summary>
    static string ReadXfaChildren(XmlReader reader, XfaDataNode node, int depth, List<XfaDataNode> values, ref int nodes, bool attributes)
    {
        Dictionary<string, int> counts = new(StringComparer.Ordinal);
        StringBuilder own = new();

        while (reader.Read())
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.EndElement:
                    return own.ToString();
                case XmlNodeType.Text:
                case XmlNodeType.SignificantWhitespace:
                case XmlNodeType.CDATA:
                    own.Append(reader.Value);
                    continue;
                case XmlNodeType.Element:
                    break;
                default:
                    continue;
            }

            // Any namespace URI containing "xhtml" counts. Such an element becomes text of the
            // enclosing element, never a node, and does not count against the cap.
            if (reader.NamespaceURI.Contains("xhtml", StringComparison.Ordinal))
            {
                /*
                 * The XHTML Rich Text Values module is read as text: paragraphs
                 * separate lines, and the mark-up of inline elements is not part of
                 * the value.
                 */
                ReadRichText(reader, own);
                // Disposing the subtree reader leaves the reader on the rich element's end tag, so
                // the next Read continues after it.
                continue;
            }

            // The cap counts elements and attributes together across the whole tree, as nodes is
            // shared by reference. Past it, elements are still consumed so the reader stays in
            // step, but they add no node.
            if (nodes >= MaxXfaDataNodes)
            {
                // A data set of unbounded count costs nothing beyond being read.
                if (!reader.IsEmptyElement)
                {
                    Skip(reader);
                }
                continue;
            }
            nodes++;

            string name = reader.LocalName;
            // Indexes run per name under one parent: <a/><b/><a/> gives a[0], b[0], a[1].
            int index = counts.GetValueOrDefault(name);
            counts[name] = index + 1;
            XfaDataNode child = new(name, node, index);
            node.AddChild(child);
            // Attributes are read while the reader is on the element. ReadXfaAttributes moves back
            // to it, so IsEmptyElement below refers to the element and not to an attribute.
            string dataNode = ReadXfaAttributes(reader, child, ref nodes, attributes);
            child.IsGroup = dataNode == "dataGroup";

            if (reader.IsEmptyElement)
            {
                continue;
            }
            // The child stays in the tree, with no value and no children.
            if (depth >= 64)
            {
                // A nesting depth no form has. Skipped, as MaxXfaDataNodes caps size.
                Skip(reader);
                continue;
            }

            if (dataNode == "dataValue")
            {
                // A value's content is the whole text of its subtree.
                string content = ReadXfaText(reader);
                // Empty or white-space-only content leaves Value null, so Values() never returns
                // the element.
                if (content.Length > 0)
                {
                    child.Value = content;
                    values.Add(child);
                }
                continue;
            }

            int before = values.Count;
            string mixed = ReadXfaChildren(reader, child, depth + 1, values, ref nodes, attributes);
            // The values list is shared down the whole subtree, so an unchanged count means no
            // descendant became a value. Only then does the element's own direct text make it a
            // value, untrimmed; plain <name>John</name> takes this path, while white space between
            // child elements adds nothing.
            if (values.Count == before && mixed.Length > 0 && !child.IsGroup)
            {
                // Neither grouping, nor value: mixed content is a text value.
                child.Value = mixed;
                values.Add(child);
            }
        }
        return own.ToString();
    }

    /// <summary>
    /// Reads an element's attributes into child nodes, returning the value of its
    /// <c>dataNode</c> attribute from the XFA data namespace.
    /// </summary>
    static string? ReadXfaAttributes(XmlReader reader, XfaDataNode element, ref int nodes, bool attributes)
    {
        string? dataNode = null;
        if (!reader.HasAttributes)
        {
            return dataNode;
        }

        Dictionary<string, int>? counts = null;
        while (reader.MoveToNextAttribute())
        {
            string name = reader.NamespaceURI;
            // The data namespace is checked first, so dataNode is read even when attributes are
            // not loaded.
            if (name.StartsWith(XfaDataNamespace, StringComparison.Ordinal))
            {
                if (reader.LocalName == "dataNode")
                {
                    dataNode = reader.Value;
                }
                continue;
            }
            // Namespace declarations, and the xml: and XML Schema-instance attributes,
            // carry no data.
            if (!attributes
                || name == "http://www.w3.org/2000/xmlns/"
                || name == "http://www.w3.org/XML/1998/namespace"
                || name == "http://www.w3.org/2001/XMLSchema-instance"
                || reader.Prefix == "xmlns"
                || reader.LocalName == "xmlns"
                || nodes >= MaxXfaDataNodes)
            {
                continue;
            }
            nodes++;
            string named = reader.LocalName;
            counts ??= new Dictionary<string, int>(StringComparer.Ordinal);
            // Attribute indexes are kept apart from element indexes, so an attribute and a
            // sub-element of one name can both have index 0.
            int index = counts.GetValueOrDefault(named);
            counts[named] = index + 1;
            element.AddChild(new XfaDataNode(named, element, index) { Value = reader.Value, IsAttribute = true });
        }
        // Returns the reader from its last attribute to the element, which IsEmptyElement and the
        // next Read depend on.
        reader.MoveToElement();
        return dataNode;
    }

    /// <summary>An element's whole text content, comments and tags aside, without trailing white space.</summary>
    static string ReadXfaText(XmlReader reader)
    {
        StringBuilder text = new();
        using XmlReader sub = reader.ReadSubtree();
        while (sub.Read())
        {
            switch (sub.NodeType)
            {
                case XmlNodeType.Text:
                case XmlNodeType.SignificantWhitespace:
                case XmlNodeType.CDATA:
                    text.Append(sub.Value);
                    break;
                // White-space-only text between elements becomes one space, and only after some
                // text: <v>a<b/>, a line break and indent, then <c>d</c></v> reads "a d".
                case XmlNodeType.Whitespace when text.Length > 0 && !char.IsWhiteSpace(text[^1]):
                    text.Append(' ');
                    break;
            }
        }
        // Only the end is trimmed; leading spaces inside a text node stay.
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// Appends the text of an XHTML rich-text element: each paragraph ends a line, and
    /// trailing line breaks are dropped.
    /// </summary>
    static void ReadRichText(XmlReader reader, StringBuilder text)
    {
        int own = text.Length;
        using XmlReader sub = reader.ReadSubtree();
        while (sub.Read())
        {
            switch (sub.NodeType)
            {
                case XmlNodeType.Text:
                case XmlNodeType.CDATA:
                    text.Append(sub.Value);
                    break;
                case XmlNodeType.EndElement when sub.LocalName == "p":
                    text.Append('\n');
                    break;
            }
        }
        // Only line breaks appended by this call are removed. Example: <p>x</p><p>y</p> appends
        // "x\ny"; white space between paragraphs is not read as text.
        while (text.Length > own && text[^1] == '\n')
        {
            text.Length--;
        }
    }

    /// <summary>
    /// Whether data attributes are imported: they are, unless the config packet&apos;s
    /// <c>data/attributes</c> element says <c>ignore</c>.
    /// </summary>
    bool XfaLoadsAttributes()
    {
        byte[] packet = XfaPacket("config");
        // A missing config packet, a missing element, or any text but exactly "ignore" after
        // trimming means attributes are loaded.
        return packet is null || !string.Equals(ReadXfaConfigAttributes(packet), "ignore", StringComparison.Ordinal);
    }

    /// <summary>
    /// The trimmed text of the <c>attributes</c> element under the <c>data</c> child of
    /// the config packet&apos;s <c>config</c> element; null when there is none.
    /// </summary>
    static string ReadXfaConfigAttributes(byte[] packet)
    {
        try
        {
            using MemoryStream stream = new(packet);
            using XmlReader reader = XmlReader.Create(stream, XfaReaderSettings());
            int config = -1;
            int data = -1;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    // An end tag reports the depth of its start tag. Leaving data resets it, so a
                    // later data child of config can still be entered; leaving config ends the
                    // search.
                    if (reader.Depth == data)
                    {
                        data = -1;
                        continue;
                    }
                    if (reader.Depth != config)
                    {
                        continue;
                    }
                    return null!;
                }
                if (reader.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                // Only the first config element in the xci namespace is examined.
                if (config < 0)
                {
                    if (reader.LocalName == "config" && reader.NamespaceURI.Contains("xfa.org/schema/xci", StringComparison.Ordinal))
                    {
                        if (reader.IsEmptyElement)
                        {
                            return null!;
                        }
                        config = reader.Depth;
                    }
                }
                else if (data < 0 && reader.Depth == config + 1 && reader.LocalName == "data" && !reader.IsEmptyElement)
                {
                    data = reader.Depth;
                }
                else if (data >= 0 && reader.Depth == data + 1 && reader.LocalName == "attributes")
                {
                    return reader.IsEmptyElement ? null! : reader.ReadElementContentAsString().Trim();
                }
            }
        }
        catch (Exception ex) when (MalformedXml.Is(ex))
        {
            // A malformed config sets nothing.
        }
        return null!;
    }

    /// <summary>
    /// Extracts a packet of the XFA entry by its name; a single stream is the whole package.
    /// </summary>
    byte[] XfaPacket(string name)
    {
        try
        {
            PdfObject value = AcroForm?.Get(FormNames.XFA);
            // A single stream is the whole package and is returned for every name; each reader
            // then finds its own element inside it by name and namespace.
            if (value is PdfStream stream)
            {
                return stream.ReadDecoded();
            }
            if (value is not PdfArray array)
            {
                return null!;
            }
            // Entries come in name and stream pairs. A trailing unpaired entry is ignored, and a
            // matching name whose value is not a stream lets the search go on to later pairs.
            for (int i = 0; i + 1 < array.Count; i += 2)
            {
                if (FormCos.Text(array[i]) != name)
                {
                    continue;
                }
                if (array[i + 1].Resolve() is PdfStream part)
                {
                    return part.ReadDecoded();
                }
            }
        }
        catch (Exception ex) when (ex is PdfParseException or InvalidDataException or NotSupportedException)
        {
            // A package that does not decode names no packet.
        }
        return null!;
    }

    /// <summary>
    /// Imports the data set the document supplies for an XFA form: first the values the
    /// template binds, then the rest by name.
    /// </summary>
    PdfFormFillResult TakeXfaValues()
    {
        List<string> filled = [];
        List<string> unknown = [];
        // Data instances the binder could not place.
        List<string> dropped = [];
        PdfFormFillResult result = new(filled, unknown) { UnplacedInstances = dropped };
        // Assigned before any work, so an early return still leaves a result; the lists are filled
        // in place afterwards, and LastXfaImport sees them grow.
        LastXfaImport = result;

        byte[] packet = XfaPacket("datasets");
        if (packet is null)
        {
            return result;
        }
        XfaDataNode data = ReadXfaData(packet, XfaLoadsAttributes());
        if (data is null)
        {
            return result;
        }

        IReadOnlyList<PdfFormField> fields = Fields;
        int dropping = 0;
        XfaBinder binder = null!;
        byte[]? template = XfaPacket("template");
        if (template is not null)
        {
            XfaTemplateNode form = ReadXfaTemplate(template, XfaFragmentResolver);
            if (form is not null)
            {
                // Without a readable template there is no binder, and every value goes to name
                // matching.
                binder = new(data, fields, 10_000_000);
                binder.Bind(form);
                // Budget can end below zero, so it is clamped first; the amount spent then lies
                // between 0 and 10_000_000, and it stays zero when no template binds. Match
                // receives it by reference below.
                dropping = 10_000_000 - Math.Max(0, binder.Budget);
                dropped.AddRange(binder.Unplaced.Select(group => group.IndexedPath));
            }
        }

        // Fields the template does not claim are matched by name.
        Dictionary<(string Name, int Index), List<(PdfFormField Field, string[] Parts)>> fallback = [];
        foreach (PdfFormField field in fields)
        {
            // Without a binder the null-conditional yields false, so every field is a candidate.
            if (binder?.Claimed.Contains(field) is true)
            {
                continue;
            }
            // Key example: "form1.row[2].name" keys as ("name", 0), "form1.items.item[3]" as
            // ("item", 3). Fields sharing a key stay in Fields order.
            string[] parts = [.. field.FullName.Split('.').Select(StripIndex)];
            (string, int) key = (
                parts[^1],
                PartIndex(field.FullName[(field.FullName.LastIndexOf('.') + 1)..]));
            if (!fallback.TryGetValue(key, out List<(PdfFormField, string[])>? candidates))
            {
                fallback[key] = candidates = [];
            }
            candidates.Add((field, parts));
        }

        // Set only while values are written, and cleared in finally even if a setter throws
        // something other than ArgumentException.
        _importingXfa = true;
        try
        {
            if (binder is not null)
            {
                // Bound values go first. The leftover values below cannot reach a field the binder
                // claimed, since those were kept out of fallback.
                foreach ((PdfFormField field, XfaDataNode value, bool @global) in binder.Bound)
                {
                    Take(field, value.Value, value.Path, @global, filled, unknown);
                }
            }

            // A value the binder has used is not matched by name again.
            foreach (XfaDataNode group in data.Values())
            {
                if (binder?.Used.Contains(group) is true)
                {
                    continue;
                }
                // The names carry no indexes; the node's own place among same-named siblings is
                // passed separately.
                PdfFormField field = Match(group.Names(), group.Index, fallback, ref dropping);
                if (field is null)
                {
                    unknown.Add(group.Path);
                }
                else
                {
                    Take(field, group.Value, group.Path, false, filled, unknown);
                }
            }
        }
        finally
        {
            _importingXfa = false;
        }
        return result;
    }

    /// <summary>
    /// Sets one imported value. A globally bound value that names no state of a check box
    /// or radio button clears the button.
    /// </summary>
    static void Take(PdfFormField field, string text, string path, bool @global, List<string> filled, List<string> unknown)
    {
        // Signature and unknown fields never take data; the value is listed under unknown.
        if (field.Kind is PdfFieldKind.Signature or PdfFieldKind.Unknown)
        {
            unknown.Add(path);
            return;
        }
        // Cleared only when it holds a value, so an already clear button is not reported as
        // filled; either way the value is not listed as refused.
        if (@global && field is (PdfCheckBoxField or PdfRadioButtonField) && ButtonStates.ExactStateOf(field, text) is null)
        {
            if (field.GetValues().Count > 0)
            {
                field.SetValues([]);
                filled.Add(field.FullName);
            }
            return;
        }
        // An unchanged value is not counted as filled.
        if (IsAlreadySet(field, text))
        {
            return;
        }
        try
        {
            field.SetValue(text);
            // A field set by more than one value is listed once per setting.
            filled.Add(field.FullName);
        }
        catch (ArgumentException)
        {
            // `unknown` counts declined values; it is not the data set's group count.
            unknown.Add(path);
        }
    }

    /// <param name="fragments">Resolves a cross-file <c>use</c> or <c>usehref</c>: the path to
    /// the fragment holding the named prototype, or null when there is none. Without a
    /// resolver, a reference into a file that has no prototypes in this one names none.</param>
    /// <summary>
    /// Reads an XFA form packet into the tree the binder walks: the template's root
    /// subform under a node that keeps its prototypes, every prototype by its
    /// <c>id</c>, and each prototype's referrers.
    /// </summary>
    static XfaTemplateNode ReadXfaTemplate(byte[] packet, Func<string, byte[]>? fragments = null)
    {
        XfaFragmentFiles files = new(fragments);
        // Fragment files are read through ReadTemplateTree with this same XfaFragmentFiles, so its
        // cache and file limit span the whole form.
        XfaProtos protos = ReadTemplateTree(packet, files);
        if (protos is null)
        {
            return null!;
        }
        // Forward references are legal at any depth, so the root's prototypes are
        // applied once every element is in place.
        protos.Apply(protos.Root);
        return protos.Root;
    }

    static XfaProtos ReadTemplateTree(byte[] packet, XfaFragmentFiles files)
    {
        try
        {
            using MemoryStream stream = new(packet);
            using XmlReader reader = XmlReader.Create(stream, XfaReaderSettings());
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "template" || !reader.NamespaceURI.StartsWith(XfaTemplateNamespace, StringComparison.Ordinal))
                {
                    continue;
                }
                XfaProtos protos = new(files);
                XfaTemplateNode root = new("template", null) { Owner = protos };
                protos.Root = root;
                if (!reader.IsEmptyElement)
                {
                    ReadTemplateChildren(reader, root, 0, protos);
                }
                return protos;
            }
        }
        catch (Exception ex) when (MalformedXml.Is(ex))
        {
            // A malformed packet names no form.
        }
        return null!;
    }

    static void ReadTemplateChildren(XmlReader reader, XfaTemplateNode node, int depth, XfaProtos protos)
    {
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.EndElement)
            {
                return;
            }
            if (reader.NodeType != XmlNodeType.Element)
            {
                continue;
            }
            // Cases ending in continue have already read through their end tag. Those ending in
            // break, and every other element, go to Skip, so the children of bind, occur and
            // unrecognized elements are never read, and containers nested inside them are not
            // found.
            switch (reader.LocalName)
            {
                // At depth 64 and beyond these fall through to Skip, which drops the whole
                // subtree.
                case "subform" or "subformSet" or "area" or "field" or "exclGroup" when depth < 64:
                {
                    string name = reader.GetAttribute("name");
                    // An empty name is stored as null, the same as no name.
                    XfaTemplateNode child = new(reader.LocalName, (name?.Length ?? 0) > 0 ? name : null)
                    {
                        Use = Use(reader),
                        // A subtree inside a prototype is part of the prototype itself:
                        // it is instantiated through references and never on its own.
                        Parent = node.IsProto ? node.Parent : node,
                        Owner = protos
                    };
                    protos.Add(reader.GetAttribute("id"), child);
                    if (node.IsProto)
                    {
                        // Inside a proto wrapper the child is a prototype of the enclosing node,
                        // so it joins that node's ProtoChildren, not its Children.
                        node.Parent?.ProtoChildren.Add(child);
                    }
                    else
                    {
                        node.Children.Add(child);
                    }
                    if (!reader.IsEmptyElement)
                    {
                        ReadTemplateChildren(reader, child, depth + 1, protos);
                    }
                    continue;
                }
                case "proto" when depth < 64 && !reader.IsEmptyElement:
                {
                    // The children of a proto element are prototypes of the node around it.
                    XfaTemplateNode wrapper = new("proto", null) { IsProto = true, Parent = node.IsProto ? node.Parent : node, Owner = protos };
                    // The wrapper joins no list; its children reach the enclosing node only
                    // through its Parent.
                    ReadTemplateChildren(reader, wrapper, depth + 1, protos);
                    continue;
                }
                case "bind":
                {
                    XfaBind bind = new(reader.GetAttribute("match"), reader.GetAttribute("ref"), Use(reader));
                    protos.AddBind(reader.GetAttribute("id"), bind);
                    // A bind directly under a proto element is only registered by id; a bind
                    // inside a subform within a proto still sets that subform's Bind.
                    if (node.Kind != "proto")
                    {
                        node.Bind = bind;
                    }
                    break;
                }
                case "occur":
                {
                    // max allows a sign, so "-1" parses; min and initial do not, so a signed value
                    // leaves them unset. HasOccur follows max alone.
                    if (int.TryParse(reader.GetAttribute("max"), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int max))
                    {
                        node.OccurMax = max;
                        node.HasOccur = true;
                    }
                    if (int.TryParse(reader.GetAttribute("min"), NumberStyles.None, CultureInfo.InvariantCulture, out int min))
                    {
                        node.OwnOccurMin = min;
                    }
                    if (int.TryParse(reader.GetAttribute("initial"), NumberStyles.None, CultureInfo.InvariantCulture, out int initial))
                    {
                        node.OwnOccurInitial = initial;
                    }
                    break;
                }
            }
            // A nesting deep enough to exhaust the stack is never a real form, and a
            // skipped element draws nothing.
            Skip(reader);
        }
    }

    /// <summary>The element's inter-form target: the <c>use</c> attribute, else the URL in <c>usehref</c>.</summary>
    static string Use(XmlReader reader)
    {
        string use = reader.GetAttribute("use");
        if ((use?.Length ?? 0) > 0)
        {
            // Example: use="#p1" stays "#p1"; use="$template.a" becomes "som:$template.a".
            return use[0] == '#' ? use : "som:" + use;
        }
        string reference = reader.GetAttribute("usehref");
        if ((reference?.Length ?? 0) == 0)
        {
            return null;
        }
        // The file is everything before the fragment separator; with no separator,
        // the whole reference is the file. An empty or "." file is the current document.
        int hash = reference.IndexOf('#', StringComparison.Ordinal);
        // Examples: "lib.xdp#p1" and "lib.xdp" become "file:lib.xdp#p1" and "file:lib.xdp"; ".#p1"
        // and "#p1" become "#p1"; "#som($template.a)" becomes "som:$template.a". The file test
        // trims white space, but the whole reference is kept.
        if (hash < 0 || reference.AsSpan(0, hash).Trim() is not ({ Length: 0 } or ['.']))
        {
            return "file:" + reference;
        }
        string fragment = reference[(hash + 1)..].Trim();
        return fragment.StartsWith("som(", StringComparison.Ordinal) && fragment.EndsWith(')')
            ? "som:" + fragment[4..^1]
            : "#" + fragment;
    }

    /// <summary>Reads up to and including the current element's end tag, without its contents.</summary>
    static void Skip(XmlReader reader)
    {
        using XmlReader subtree = reader.ReadSubtree();
        while (subtree.Read()) { }
    }

    /// <summary>
    /// A DOCTYPE makes reading fail, and with no resolver no external resource is fetched. Fragment
    /// conformance lets a packet hold several top-level elements or stray text.
    /// </summary>
    static XmlReaderSettings XfaReaderSettings() => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        // The form engine reads no comments or processing instructions, and they are
        // not part of a node or a subform name here.
        IgnoreComments = true,
        IgnoreProcessingInstructions = true,
        MaxCharactersInDocument = MaxXfdfCharacters,
        ConformanceLevel = ConformanceLevel.Fragment
    };

    /// <summary>
    /// The dotted-name key a node is bound under, with an index on every part. The
    /// <paramref name="loose"/> form leaves out parts whose name begins with <c>#</c>.
    /// </summary>
    static string NameKey(IEnumerable<string> parts, bool loose)
    {
        // Example: ["form1", "#subform", "name[2]"] gives "form1[0].#subform[0].name[2]", and
        // loosely "form1[0].name[2]".
        return string.Join('.', parts
            .Select(p => (Name: StripIndex(p), Index: PartIndex(p)))
            .Where(p => !loose || !p.Name.StartsWith('#'))
            .Select(p => FormattableString.Invariant($"{p.Name}[{p.Index}]")));
    }

    /// <summary>
    /// A part's explicit <c>name[n]</c> index, or zero for an ordinary one.
    /// </summary>
    static int PartIndex(string part)
    {
        int open = part.IndexOf('[', StringComparison.Ordinal);
        // "a[3]" gives 3; "a[-1]", "a[x]", "a[3" and "[3]" give 0.
        return open > 0
            && part.EndsWith(']')
            && int.TryParse(part.AsSpan(open + 1, part.Length - open - 2), NumberStyles.None, CultureInfo.InvariantCulture, out int index)
                ? index
                : 0;
    }

    /// <summary>
    /// The additional-action keys of field scripts, with their triggers: keystroke,
    /// format, validate, then calculate.
    /// </summary>
    static readonly (PdfName Key, PdfFieldScriptTrigger Trigger)[] ScriptTriggers =
    [
        (FormNames.K, PdfFieldScriptTrigger.Keystroke),
        (PdfName.F, PdfFieldScriptTrigger.Format),
        (FormNames.V, PdfFieldScriptTrigger.Validate),
        (FormNames.C, PdfFieldScriptTrigger.Calculate)
    ];

    /// <summary>
    /// Holds one form per document without keeping the document alive.
    /// </summary>
    static readonly ConditionalWeakTable<PdfDocument, PdfForm> Forms = new();

    /// <summary>One node of a JSON value tree: a leaf value, or named children in order.</summary>
    sealed class JsonNode
    {
        public object Value { get; init; }

        public bool IsLeaf { get; init; }

        public OrderedDictionary<string, JsonNode> Children { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>One parsed child node of an XFDF document; text accumulates across repeated blocks.</summary>
    sealed class XfdfNode
    {
        readonly List<XfdfNode> _children;

        public XfdfNode(string name = "")
        {
            _children = [];
            Name = name;
        }

        public string Name { get; }

        public IReadOnlyList<XfdfNode> Children => _children;

        /// <summary>The node's text collected across its blocks, in order.</summary>
        public IReadOnlyList<string> Values { get; set; }

        public XfdfNode Child(string part)
        {
            // Get-or-add by name: the first child with the name is returned, else a new one is
            // appended, so insertion order is kept.
            foreach (XfdfNode existing in _children)
            {
                if (existing.Name == part)
                {
                    return existing;
                }
            }
            XfdfNode created = new(part);
            _children.Add(created);
            return created;
        }
    }

    /// <summary>One element of a data packet, with its index among same-named siblings.</summary>
    sealed class XfaDataNode(string name, XfaDataNode? parent, int index)
    {
        /// <summary>
        /// No node is a child before one is added, so the empty answer is one shared
        /// list rather than a field every node carries for it.
        /// </summary>
        static readonly List<XfaDataNode> NoChildren = [];

        List<XfaDataNode>? _children;

        public string Name { get; } = name;

        public XfaDataNode? Parent { get; } = parent;

        /// <summary>The element's place among those of its name, from zero.</summary>
        public int Index { get; } = index;

        /// <summary>
        /// A node without children shares one empty list, so children are added only through
        /// AddChild.
        /// </summary>
        public List<XfaDataNode> Children => _children ?? NoChildren;

        /// <summary>The full text of a leaf element.</summary>
        public string? Value { get; set; }

        /// <summary>
        /// True for an attribute of its parent element, not a sub-element.
        /// </summary>
        public bool IsAttribute { get; init; }

        /// <summary>
        /// True when the element carries <c>dataNode="dataGroup"</c>, whatever its content:
        /// such an element occurs as a group, and is never a value.
        /// </summary>
        public bool IsGroup { get; set; }

        public bool HasElements => Children.Exists(c => !c.IsAttribute);

        public void AddChild(XfaDataNode child) => (_children ??= []).Add(child);

        /// <summary>The dotted names from the root down to this element.</summary>
        public string Path => string.Join('.', Names());

        /// <summary>
        /// The element's name with its repetition index on every step from the root down.
        /// </summary>
        public string IndexedPath
        {
            get
            {
                List<string> parts = [];
                XfaDataNode node = this;
                while (node.Parent is not null)
                {
                    parts.Add(FormattableString.Invariant($"{node.Name}[{node.Index}]"));
                    node = node.Parent;
                }
                parts.Reverse();
                return string.Join('.', parts);
            }
        }

        public string[] Names()
        {
            List<string> reversed = [];
            XfaDataNode node = this;
            while (node.Parent is not null)
            {
                reversed.Add(node.Name);
                node = node.Parent;
            }
            reversed.Reverse();
            return [.. reversed];
        }

        /// <summary>Every leaf of the subtree, in document order.</summary>
        public IEnumerable<XfaDataNode> Values()
        {
            Stack<XfaDataNode> stack = new();
            stack.Push(this);
            while (stack.Count > 0)
            {
                XfaDataNode node = stack.Pop();
                if (node.Value is not null && !node.IsAttribute)
                {
                    yield return node;
                }
                // Children are pushed in reverse so they pop in document order; attribute nodes
                // are walked but never returned.
                for (int i = node.Children.Count - 1; i >= 0; i--)
                {
                    stack.Push(node.Children[i]);
                }
            }
        }
    }

    /// <summary>
    /// The template fragment files a form refers to, each read once through the resolver.
    /// </summary>
    /// <remarks>
    /// A file is read only when a reference names it, and at most <c>MaxFiles</c> of them;
    /// a file that cannot be read stays recorded as naming nothing.
    /// </remarks>
    sealed class XfaFragmentFiles(Func<string, byte[]> resolver)
    {
        const int MaxFiles = 32;

        readonly Dictionary<string, XfaProtos> _files = new(StringComparer.Ordinal);

        public XfaProtos Get(string uri)
        {
            // Without a resolver no file is read and none is recorded.
            if (resolver is null)
            {
                return null!;
            }
            if (_files.TryGetValue(uri, out XfaProtos cached))
            {
                return cached;
            }
            // Cached files return before this test, so only new files are refused at the limit.
            if (_files.Count >= MaxFiles)
            {
                // A chain of files that refer onwards has reached the limit.
                return null!;
            }
            // Entered before the bytes are read: a file that refers back to the one
            // naming it finds the entry and reads no further, however indirectly.
            _files[uri] = null!;
            byte[] packet = resolver(uri);
            XfaProtos result = packet is null ? null! : ReadTemplateTree(packet, this);
            _files[uri] = result;
            return result;
        }
    }

    /// <summary>A template's <c>bind</c> element.</summary>
    /// <param name="Match">The bind's <c>match</c> attribute.</param>
    /// <param name="Ref">The reference into the data, as a SOM expression.</param>
    /// <param name="Use">The bind's <c>use</c> or <c>usehref</c> target, as <c>Use</c> reads it.</param>
    sealed partial record XfaBind(string? Match, string? Ref, string? Use);
}
