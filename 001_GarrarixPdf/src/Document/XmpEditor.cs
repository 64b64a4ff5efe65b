using System.Buffers;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Garrarix.Pdf.Document;

/// <summary>Edits the /Info-duplicating simple properties of the document XMP metadata.</summary>
/// <remarks>
/// The packet is rewritten selectively rather than round-tripped through an XML writer: the
/// <c>x:xmpmeta</c> wrapper with its foreign namespaces and the packet markup are reproduced
/// as they were, and only the properties being set or removed are touched. The whitespace
/// padding before the <c>xpacket end</c> instruction is kept; a writable packet whose
/// padding is shorter than <see cref="MinimumKeptPadding"/> gets a fresh block of
/// <see cref="DefaultPadding"/> characters.
/// </remarks>
internal sealed class XmpEditor
{
    public enum Kind
    {
        /// <summary>A plain text property.</summary>
        Simple,
        /// <summary>A language alternative: the new value becomes the single <c>rdf:li</c> of
        /// an <c>rdf:Alt</c>, carrying the <c>x-default</c> language.</summary>
        LangAlt,
        /// <summary>An ordered text array: the new value becomes the single <c>rdf:li</c>.</summary>
        Seq,
        /// <summary>A free-keyword array: the new value becomes the single <c>rdf:li</c>.</summary>
        Bag
    }

    internal const int MaxDepth = 128;
    internal const int MaxCharacters = 16_000_000;
    internal const int DefaultPadding = 2048;
    internal const int MinimumKeptPadding = 100;

    private readonly XDocument _document;
    private readonly XElement _rdf;
    private readonly string _padding;

    private XmpEditor(XDocument document, XElement rdf, string padding)
    {
        _document = document;
        _rdf = rdf;
        _padding = padding;
    }

    // DTDs are prohibited, external resolution is off, and the character and nesting limits
    // bound the expansion of whatever the input carries.
    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private static readonly XNamespace XmlNamespace = XNamespace.Xml;
    private static readonly XmlReaderSettings Settings = new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        MaxCharactersInDocument = MaxCharacters
    };

    /// <summary>Parses the packet, or returns null when it is not valid, safe XML.</summary>
    public static XmpEditor? TryParse(byte[] data)
    {
        // The input is read twice: once to check depth and size, then once to build the tree.
        // Empty input fails before either pass.
        if (data.Length == 0 || !IsWithinLimits(data)) return null;
        try
        {
            using var reader = XmlReader.Create(new MemoryStream(data), Settings);
            var document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
            var rdf = document.Descendants(Rdf + "RDF").FirstOrDefault();
            // A packet without rdf:RDF has nothing to edit and is rejected. The padding is taken
            // from the raw bytes before any editing.
            return rdf == null ? null : new XmpEditor(document, rdf, PaddingOf(data));
        }
        catch (Exception e) when (MalformedXml.Is(e)) { return null; }
    }

    /// <summary>The element structure of the packet stays within the traversal budget.</summary>
    internal static bool IsWithinLimits(byte[] data)
    {
        try
        {
            using var reader = XmlReader.Create(new MemoryStream(data), Settings);
            while (reader.Read())
                if (reader.Depth >= MaxDepth) return false;
            return true;
        }
        catch (Exception e) when (MalformedXml.Is(e)) { return false; }
    }

    /// <summary>The first description element carrying the property, as text.</summary>
    public string? Get(string ns, string name, bool join = false)
    {
        var qualified = XName.Get(name, ns);
        foreach (var description in Descriptions())
        {
            var attribute = description.Attribute(qualified);
            if (attribute != null) return attribute.Value;
            var element = description.Element(qualified);
            if (element == null) continue;
            var container = element.Elements().FirstOrDefault(e =>
                e.Name == Rdf + "Alt" || e.Name == Rdf + "Seq" || e.Name == Rdf + "Bag");
            // Without an rdf:Alt, rdf:Seq or rdf:Bag the value is the concatenated text of the
            // element and all its descendants.
            if (container == null) return element.Value;
            var items = container.Elements(Rdf + "li").ToList();
            // An empty container gives null rather than an empty string.
            if (join) return items.Count == 0 ? null : string.Join(", ", items.Select(i => i.Value));
            // The x-default item is preferred, and otherwise the first item is used. An empty
            // container gives null.
            return (items.FirstOrDefault(li => (string?)li.Attribute(XmlNamespace + "lang") == "x-default")
                ?? items.FirstOrDefault())?.Value;
        }
        return null;
    }

    /// <summary>Whether the property is present, as attribute or element (memberships count).</summary>
    public bool Has(string ns, string name)
    {
        var qualified = XName.Get(name, ns);
        return Descriptions().Any(d => d.Attribute(qualified) != null || d.Element(qualified) != null);
    }

    /// <summary>Sets the property, or removes it when <paramref name="value"/> is null.</summary>
    public void Set(string ns, string prefix, string name, string? value, Kind kind)
    {
        var qualified = XName.Get(name, ns);
        // Every stale occurrence goes, attribute or element, in any description; an element
        // loses the whitespace its indentation left behind.
        XElement? anchor = null;
        foreach (var description in Descriptions().ToList())
        {
            var attribute = description.Attribute(qualified);
            // The matches are listed before removal because removing siblings while a lazy
            // Elements() query runs can cut the enumeration short.
            var elements = description.Elements(qualified).ToList();
            if (attribute == null && elements.Count == 0) continue;
            // The first description that held the property receives the new value, so a replaced
            // property stays in its description. It is appended at the end, without indentation.
            anchor ??= description;
            attribute?.Remove();
            foreach (var stale in elements) RemoveWithIndent(stale);
        }
        // Removal returns here, so clearing a property never creates a description or a namespace
        // declaration.
        if (value == null) return;
        // A new property goes into a description declaring its namespace, an existing one,
        // or a fresh one addressed to the whole resource.
        anchor ??= Descriptions().FirstOrDefault(d => d.GetPrefixOfNamespace(ns) != null)
            ?? Descriptions().FirstOrDefault() ?? NewDescription();
        Declare(anchor, ns, prefix);
        XElement element = kind switch
        {
            Kind.LangAlt => new XElement(qualified, new XElement(Rdf + "Alt",
                new XElement(Rdf + "li", new XAttribute(XmlNamespace + "lang", "x-default"), value))),
            Kind.Seq => new XElement(qualified, new XElement(Rdf + "Seq", new XElement(Rdf + "li", value))),
            Kind.Bag => new XElement(qualified, new XElement(Rdf + "Bag", new XElement(Rdf + "li", value))),
            _ => new XElement(qualified, value)
        };
        anchor.Add(element);
    }

    /// <summary>The packet, reproducing the original markup with the padding kept or
    /// renewed (see the class note).</summary>
    public byte[] ToArray()
    {
        var text = new StringBuilder();
        // The output is UTF-8 without a byte order mark, so the declaration says so instead
        // of echoing whatever the input's header carried.
        if (_document.Declaration != null) text.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        var trailer = _document.Nodes().OfType<XProcessingInstruction>().LastOrDefault(IsTrailer);
        foreach (var node in _document.Nodes())
        {
            // The begin header is rewritten in place without its stale attributes. All other
            // instructions are written unchanged.
            if (node is XProcessingInstruction header && header.Target == "xpacket"
                && header.Data.Contains("begin", StringComparison.Ordinal))
            {
                text.Append("<?xpacket ").Append(WithoutStaleAttributes(header.Data)).Append("?>");
                continue;
            }
            // The whitespace directly before the trailer is the padding block: it is
            // replaced by the kept or renewed padding.
            if (trailer != null && node is XText &&
                node.IsBefore(trailer) &&
                node.NodesAfterSelf().TakeWhile(n => n != trailer).All(n => n is XText)) continue;
            // The packet counts as writable only when the trailer data holds a quoted w. Any other
            // packet keeps its old padding, even an empty one.
            if (node == trailer) text.Append(Padding(_padding, trailer.Data.Contains("\"w\"", StringComparison.Ordinal)
                || trailer.Data.Contains("'w'", StringComparison.Ordinal)));
            Write(text, node);
        }
        return new UTF8Encoding(false).GetBytes(text.ToString());
    }

    /// <summary>Value with the characters the XML character range forbids (control
    /// characters, lone surrogates, U+FFFE and U+FFFF) removed.</summary>
    public static string Sanitize(string value)
    {
        StringBuilder? clean = null;
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            // A well-formed surrogate pair is kept as a unit. A high or low surrogate without its
            // partner falls through and is dropped below.
            if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
            {
                clean?.Append(c).Append(value[i + 1]);
                i++;
                continue;
            }
            var forbidden = c < 0x20 && c is not '\t' and not '\n' and not '\r'
                || c is >= (char)0xD800 and <= (char)0xDFFF or (char)0xFFFE or (char)0xFFFF;
            if (forbidden) { clean ??= new StringBuilder(value.Length).Append(value, 0, i); continue; }
            clean?.Append(c);
        }
        return clean?.ToString() ?? value;
    }

    /// <summary>The processing instruction data without Adobe's serialization residue: the
    /// declaration's <c>encoding</c> and the <c>begin</c> header's <c>bytes</c> attribute,
    /// which described the byte order and length of the encoded document and go stale when
    /// a stream is edited.</summary>
    internal static string WithoutStaleAttributes(string data)
    {
        var output = new StringBuilder(data.Length);
        var i = 0;
        while (i < data.Length)
        {
            while (i < data.Length && char.IsWhiteSpace(data[i])) i++;
            var start = i;
            while (i < data.Length && data[i] != '=' && !char.IsWhiteSpace(data[i])) i++;
            var name = data[start..i];
            while (i < data.Length && char.IsWhiteSpace(data[i])) i++;
            if (i < data.Length && data[i] == '=')
            {
                i++;
                while (i < data.Length && char.IsWhiteSpace(data[i])) i++;
                if (i < data.Length && (data[i] == '"' || data[i] == '\''))
                {
                    var quote = data[i];
                    var end = data.IndexOf(quote, i + 1);
                    // An unclosed quote consumes the rest of the data. Every pass advances,
                    // because a name scan that stops at '=' is followed by consuming the '='.
                    i = end < 0 ? data.Length : end + 1;
                }
            }
            // Kept tokens are rejoined with single spaces. Example: version="1.0"
            // encoding="UTF-16" becomes version="1.0".
            if (name.Length > 0 && name is not ("bytes" or "encoding"))
            {
                if (output.Length > 0) output.Append(' ');
                output.Append(data, start, i - start);
            }
        }
        return output.ToString();
    }

    /// <summary>The padding block of the packet: the whitespace directly before the last
    /// <c>xpacket end</c> instruction in <paramref name="data"/>.</summary>
    internal static string PaddingOf(ReadOnlySpan<byte> data)
    {
        // The search is for the ASCII bytes of the trailer, so it finds nothing in an encoding
        // that is not ASCII-compatible, and the padding is then empty.
        var end = data.LastIndexOf("<?xpacket end"u8);
        if (end < 0) return string.Empty;
        var start = end;
        while (start > 0 && data[start - 1] is 0x9 or 0xA or 0xD or 0x20) start--;
        // The slice holds only tab, LF, CR and space bytes, so ASCII decoding reproduces them
        // exactly.
        return Encoding.ASCII.GetString(data.Slice(start, end - start));
    }

    /// <summary>The kept padding when it is at least <see cref="MinimumKeptPadding"/> long or
    /// the packet is read-only; a writable packet with shorter padding gets a fresh block of
    /// <see cref="DefaultPadding"/> characters.</summary>
    internal static string Padding(string old, bool writable) =>
        old.Length >= MinimumKeptPadding || !writable ? old
        : string.Create(DefaultPadding, 0, static (chars, _) =>
        {
            for (var i = 0; i < chars.Length; i++)
                chars[i] = i % MinimumKeptPadding == 0 || i == chars.Length - 1 ? '\n' : ' ';
        });

    private static bool IsTrailer(XProcessingInstruction instruction) =>
        instruction.Target == "xpacket" && instruction.Data.TrimStart().StartsWith("end", StringComparison.Ordinal);

    private static void RemoveWithIndent(XElement element)
    {
        // Only the single whitespace node directly before the element is removed. Indentation
        // after it is left alone.
        if (element.PreviousNode is XText whitespace && string.IsNullOrWhiteSpace(whitespace.Value))
            whitespace.Remove();
        element.Remove();
    }

    /// <summary>The <c>rdf:Description</c> elements of the RDF block.</summary>
    private IEnumerable<XElement> Descriptions() => _rdf.Elements(Rdf + "Description");

    private XElement NewDescription()
    {
        var description = new XElement(Rdf + "Description");
        // The description is attached before Declare runs, so Declare sees the rdf prefix already
        // in scope from the ancestors and adds no duplicate declaration.
        _rdf.Add(description);
        Declare(description, Rdf.NamespaceName, "rdf");
        // An empty rdf:about addresses the whole resource.
        description.Add(new XAttribute(Rdf + "about", string.Empty));
        return description;
    }

    private static void Declare(XElement element, string ns, string prefix)
    {
        // Any prefix already bound to the namespace is reused, and the requested prefix is then
        // ignored.
        if (element.GetPrefixOfNamespace(ns) != null) return;
        var chosen = prefix;
        var suffix = 1;
        // A prefix taken by another namespace gets a numeric suffix. Example: "dc", then "dc1",
        // then "dc2".
        while (element.GetNamespaceOfPrefix(chosen) != null)
            chosen = prefix + (suffix++).ToString(System.Globalization.CultureInfo.InvariantCulture);
        element.Add(new XAttribute(XNamespace.Xmlns + chosen, ns));
    }

    private static void Write(StringBuilder text, XNode node)
    {
        switch (node)
        {
            case XElement element:
                WriteElement(text, element);
                break;
            case XCData data:
                // The data is split wherever "]]>" occurs, so a terminator inside it cannot close
                // the section early.
                text.Append("<![CDATA[").Append(data.Value.Replace("]]>", "]]]]><![CDATA[>", StringComparison.Ordinal)).Append("]]>");
                break;
            case XText value:
                Escape(text, value.Value, false);
                break;
            case XComment comment:
                // The comment text is written unchanged.
                text.Append("<!--").Append(comment.Value).Append("-->");
                break;
            case XProcessingInstruction instruction:
                text.Append("<?").Append(instruction.Target);
                if (instruction.Data.Length > 0) text.Append(' ').Append(instruction.Data);
                text.Append("?>");
                break;
        }
    }

    private static void WriteElement(StringBuilder text, XElement element)
    {
        var name = QualifiedName(element, element.Name, out var declare);
        text.Append('<').Append(name);
        if (declare != null)
        {
            text.Append(" xmlns=\"");
            Escape(text, declare, true);
            text.Append('"');
        }
        foreach (var attribute in element.Attributes())
        {
            text.Append(' ');
            if (attribute.IsNamespaceDeclaration)
                text.Append(attribute.Name.Namespace == XNamespace.Xmlns
                    ? "xmlns:" + attribute.Name.LocalName : "xmlns");
            else if (attribute.Name.Namespace == XNamespace.None)
                text.Append(attribute.Name.LocalName);
            else if (attribute.Name.Namespace == XmlNamespace)
                text.Append("xml:").Append(attribute.Name.LocalName);
            else
                text.Append(element.GetPrefixOfNamespace(attribute.Name.Namespace))
                    .Append(':').Append(attribute.Name.LocalName);
            text.Append("=\"");
            Escape(text, attribute.Value, true);
            text.Append('"');
        }
        if (element.IsEmpty) { text.Append("/>"); return; }
        text.Append('>');
        foreach (var child in element.Nodes()) Write(text, child);
        text.Append("</").Append(name).Append('>');
    }

    /// <summary>The qualified name of an element, declaring its namespace on it when no
    /// in-scope prefix serializes it.</summary>
    private static string QualifiedName(XElement element, XName name, out string? declare)
    {
        declare = null;
        if (name.Namespace == XNamespace.None) return name.LocalName;
        var prefix = element.GetPrefixOfNamespace(name.Namespace);
        if (prefix != null) return prefix + ":" + name.LocalName;
        // An element without a usable prefix is written unprefixed. It declares its namespace as
        // the default on itself unless that is already the default in scope.
        if (element.GetDefaultNamespace() != name.Namespace) declare = name.NamespaceName;
        return name.LocalName;
    }

    private static void Escape(StringBuilder text, string value, bool attribute)
    {
        foreach (var c in value)
        {
            switch (c)
            {
                case '&': text.Append("&amp;"); break;
                case '<': text.Append("&lt;"); break;
                case '>': text.Append("&gt;"); break;
                case '"' when attribute: text.Append("&quot;"); break;
                case '\t' when attribute: text.Append("&#x9;"); break;
                case '\n' when attribute: text.Append("&#xA;"); break;
                // CR is escaped everywhere, and tab and LF are escaped inside attributes. This
                // stops line-ending and attribute-value normalization from changing them when the
                // packet is read again.
                case '\r': text.Append("&#xD;"); break;
                default: text.Append(c); break;
            }
        }
    }
}
