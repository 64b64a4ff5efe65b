using System.Text;
using System.Xml;

namespace Garrarix.Pdf.Document;

/// <summary>
/// A parsed XMP metadata packet, read for the questions conformance checks and conversions ask: the value
/// of a property, the properties a packet holds, and the extension schemas that describe them.
/// </summary>
/// <remarks>
/// A property is either an attribute of an <c>rdf:Description</c> (a simple value) or a child element of
/// one (a simple value, a structure, or an <c>rdf:Alt</c>, <c>rdf:Seq</c> or <c>rdf:Bag</c> array).
/// DTDs are refused and nothing outside the packet is resolved.
/// </remarks>
internal sealed class XmpPacket
{
    private const string RdfNamespace = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private const string ExtensionNamespace = "http://www.aiim.org/pdfa/ns/extension/";
    private const string SchemaNamespace = "http://www.aiim.org/pdfa/ns/schema#";
    private const string PropertyNamespace = "http://www.aiim.org/pdfa/ns/property#";
    private const string AdobePdfNamespace = "http://ns.adobe.com/pdf/1.3/";

    /// <summary>The namespaces of the schemas XMP predefines, which need no extension schema in PDF/A.</summary>
    public static IReadOnlySet<string> PredefinedNamespaces { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "http://purl.org/dc/elements/1.1/",
        "http://ns.adobe.com/xap/1.0/",
        "http://ns.adobe.com/xap/1.0/rights/",
        "http://ns.adobe.com/xap/1.0/mm/",
        "http://ns.adobe.com/xap/1.0/bj/",
        "http://ns.adobe.com/xap/1.0/t/pg/",
        "http://ns.adobe.com/xmp/1.0/DynamicMedia/",
        AdobePdfNamespace,
        "http://ns.adobe.com/photoshop/1.0/",
        "http://ns.adobe.com/camera-raw-settings/1.0/",
        "http://ns.adobe.com/exif/1.0/",
        "http://ns.adobe.com/exif/1.0/aux/",
        "http://ns.adobe.com/tiff/1.0/",
        "http://www.aiim.org/pdfa/ns/id/",
        ExtensionNamespace,
        SchemaNamespace,
        PropertyNamespace,
        "http://www.aiim.org/pdfa/ns/type#",
        "http://www.aiim.org/pdfa/ns/field#",
        "http://ns.adobe.com/xap/1.0/sType/ResourceRef#",
        "http://ns.adobe.com/xap/1.0/sType/ResourceEvent#",
        "http://ns.adobe.com/xap/1.0/sType/Version#",
        "http://ns.adobe.com/xap/1.0/sType/Job#",
        "http://ns.adobe.com/xap/1.0/sType/Dimensions#",
        "http://ns.adobe.com/xap/1.0/sType/Font#",
        "http://ns.adobe.com/xap/1.0/g/",
        "http://ns.adobe.com/xap/1.0/g/img/",
    };

    /// <summary>The properties of the predefined Adobe PDF schema.</summary>
    private static readonly HashSet<string> AdobePdfProperties = new(StringComparer.Ordinal) { "Keywords", "PDFVersion", "Producer", "Trapped" };

    private readonly XmlDocument _document;
    private readonly List<XmlElement> _descriptions;

    private XmpPacket(XmlDocument document, List<XmlElement> descriptions, bool headerHasBytes, bool headerHasEncoding)
    {
        _document = document;
        _descriptions = descriptions;
        HeaderHasBytes = headerHasBytes;
        HeaderHasEncoding = headerHasEncoding;
    }

    /// <summary>Whether the <c>xpacket begin</c> instruction carries the deprecated <c>bytes</c> attribute.</summary>
    public bool HeaderHasBytes { get; }

    /// <summary>Whether the <c>xpacket begin</c> instruction carries the deprecated <c>encoding</c> attribute.</summary>
    public bool HeaderHasEncoding { get; }

    /// <summary>Parses a packet; null when it is not well-formed XML with an <c>rdf:RDF</c> element.</summary>
    public static XmpPacket? TryParse(byte[]? data)
    {
        if (data is null || data.Length == 0)
            return null;
        try
        {
            var document = new XmlDocument { XmlResolver = null, PreserveWhitespace = false };
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = XmpEditor.MaxCharacters,
            };
            using (var reader = XmlReader.Create(new MemoryStream(data), settings))
                document.Load(reader);

            bool bytes = false, encoding = false;
            foreach (XmlNode node in document.ChildNodes)
                if (node is XmlProcessingInstruction { Name: "xpacket" } instruction && instruction.Data.Contains("begin", StringComparison.Ordinal))
                {
                    bytes = HasPseudoAttribute(instruction.Data, "bytes");
                    encoding = HasPseudoAttribute(instruction.Data, "encoding");
                }

            var rdf = document.GetElementsByTagName("RDF", RdfNamespace);
            if (rdf.Count == 0)
                return null;
            var descriptions = new List<XmlElement>();
            foreach (XmlNode child in rdf[0]!.ChildNodes)
                if (child is XmlElement { LocalName: "Description", NamespaceURI: RdfNamespace } description)
                    descriptions.Add(description);
            return new XmpPacket(document, descriptions, bytes, encoding);
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException or DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>Whether a property of the predefined schemas is one XMP defines.</summary>
    public static bool IsPredefinedProperty(string ns, string name) =>
        ns == AdobePdfNamespace ? AdobePdfProperties.Contains(name) : PredefinedNamespaces.Contains(ns);

    /// <summary>
    /// A property's text: a simple value, or the <c>x-default</c> (else the first) item of an array;
    /// null when the packet does not hold it.
    /// </summary>
    public string? Get(string ns, string name)
    {
        foreach (XmlElement description in _descriptions)
        {
            if (description.GetAttributeNode(name, ns) is { } attribute)
                return attribute.Value;
            foreach (XmlElement property in Children(description))
                if (property.NamespaceURI == ns && property.LocalName == name)
                {
                    if (Container(property) is not { } array)
                        return property.GetAttributeNode("resource", RdfNamespace)?.Value ?? property.InnerText;
                    var items = Children(array).ToList();
                    return (items.FirstOrDefault(li => li.GetAttribute("xml:lang") == "x-default") ?? items.FirstOrDefault())?.InnerText;
                }
        }

        return null;
    }

    /// <summary>The items of an array property; a simple value is one item, and an absent property none.</summary>
    public IReadOnlyList<string> GetItems(string ns, string name)
    {
        foreach (XmlElement description in _descriptions)
        {
            if (description.GetAttributeNode(name, ns) is { } attribute)
                return [attribute.Value];
            foreach (XmlElement property in Children(description))
                if (property.NamespaceURI == ns && property.LocalName == name)
                    return Container(property) is { } array ? Children(array).Select(li => li.InnerText).ToList() : [property.InnerText];
        }

        return [];
    }

    /// <summary>The prefix a property is written with; null when the packet does not hold it.</summary>
    public string? PrefixOf(string ns, string name)
    {
        foreach (XmlElement description in _descriptions)
        {
            if (description.GetAttributeNode(name, ns) is { } attribute)
                return attribute.Prefix;
            foreach (XmlElement property in Children(description))
                if (property.NamespaceURI == ns && property.LocalName == name)
                    return property.Prefix;
        }

        return null;
    }

    /// <summary>Every top-level property, as its namespace and name, in document order.</summary>
    public IReadOnlyList<(string Namespace, string Name)> Properties() =>
        [.. AttributeProperties().Select(p => (p.Namespace, p.Name)), .. PropertyElements().Select(e => (e.NamespaceURI, e.LocalName))];

    /// <summary>The properties written as attributes of a description, with their prefixes and values.</summary>
    public IReadOnlyList<(string Namespace, string Prefix, string Name, string Value)> AttributeProperties()
    {
        var result = new List<(string, string, string, string)>();
        foreach (XmlElement description in _descriptions)
            foreach (XmlAttribute attribute in description.Attributes)
                if (attribute.NamespaceURI is not (RdfNamespace or "http://www.w3.org/2000/xmlns/" or "http://www.w3.org/XML/1998/namespace" or ""))
                    result.Add((attribute.NamespaceURI, attribute.Prefix, attribute.LocalName, attribute.Value));
        return result;
    }

    /// <summary>The properties written as child elements of a description.</summary>
    public IReadOnlyList<XmlElement> PropertyElements() => [.. _descriptions.SelectMany(Children)];

    /// <summary>The schemas of the PDF/A extension schema container, each with the namespace it describes.</summary>
    public IReadOnlyList<(string? Namespace, XmlElement Schema)> ExtensionSchemaItems()
    {
        var result = new List<(string?, XmlElement)>();
        foreach (XmlElement schemas in PropertyElements().Where(e => e.NamespaceURI == ExtensionNamespace && e.LocalName == "schemas"))
            if (Container(schemas) is { } bag)
                foreach (XmlElement schema in Children(bag))
                    result.Add((Field(schema, SchemaNamespace, "namespaceURI")?.Trim(), schema));
        return result;
    }

    /// <summary>The namespaces the extension schemas describe.</summary>
    public HashSet<string> ExtensionNamespaces() =>
        ExtensionSchemaItems().Where(item => item.Namespace is not null).Select(item => item.Namespace!).ToHashSet(StringComparer.Ordinal);

    /// <summary>The property names the extension schemas describe for one namespace.</summary>
    public HashSet<string> ExtensionPropertyNames(string ns)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (schemaNamespace, schema) in ExtensionSchemaItems())
        {
            if (schemaNamespace != ns)
                continue;
            foreach (XmlElement property in Children(schema).Where(e => e.NamespaceURI == SchemaNamespace && e.LocalName == "property"))
                if (Container(property) is { } seq)
                    foreach (XmlElement item in Children(seq))
                        if (Field(item, PropertyNamespace, "name")?.Trim() is { Length: > 0 } name)
                            names.Add(name);
        }

        return names;
    }

    /// <summary>The whole packet as XML text.</summary>
    public override string ToString() => _document.OuterXml;

    private static IEnumerable<XmlElement> Children(XmlElement element) => element.ChildNodes.OfType<XmlElement>();

    /// <summary>The rdf:Alt, rdf:Seq or rdf:Bag a property holds, or its rdf:Description for a structure.</summary>
    private static XmlElement? Container(XmlElement property) =>
        Children(property).FirstOrDefault(e => e.NamespaceURI == RdfNamespace && e.LocalName is "Alt" or "Seq" or "Bag");

    /// <summary>A field of a structure, written as an attribute, a child element, or inside an rdf:Description.</summary>
    private static string? Field(XmlElement structure, string ns, string name)
    {
        if (structure.GetAttributeNode(name, ns) is { } attribute)
            return attribute.Value;
        foreach (XmlElement child in Children(structure))
        {
            if (child.NamespaceURI == ns && child.LocalName == name)
                return child.InnerText;
            if (child.NamespaceURI == RdfNamespace && child.LocalName == "Description" && Field(child, ns, name) is { } nested)
                return nested;
        }

        return null;
    }

    private static bool HasPseudoAttribute(string data, string name) =>
        System.Text.RegularExpressions.Regex.IsMatch(data, $@"(^|\s){name}\s*=");
}
