using System.Text;
using System.Xml;

namespace Garrarix.Pdf.Document;

/// <summary>
/// Writes a new XMP metadata packet: properties, properties carried over from another packet, and the
/// PDF/A extension schemas that describe properties outside the predefined schemas.
/// </summary>
/// <remarks>
/// Every property lands in one <c>rdf:Description</c>; a property added or carried twice is written once,
/// the first time. The packet is UTF-8 without a byte order mark and ends writable, with padding.
/// </remarks>
internal sealed class XmpWriter
{
    private const string RdfNamespace = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private const string ExtensionNamespace = "http://www.aiim.org/pdfa/ns/extension/";
    private const string SchemaNamespace = "http://www.aiim.org/pdfa/ns/schema#";
    private const string PropertyNamespace = "http://www.aiim.org/pdfa/ns/property#";

    /// <summary>The form a property value is written in.</summary>
    public enum XmpKind
    {
        /// <summary>A plain text value.</summary>
        Simple,

        /// <summary>A language alternative whose single item carries the <c>x-default</c> language.</summary>
        LangAlt,

        /// <summary>An ordered array of one item.</summary>
        Seq,

        /// <summary>An unordered array of one item.</summary>
        Bag
    }

    private readonly XmlDocument _document = new() { XmlResolver = null };
    private readonly XmlElement _description;
    private readonly HashSet<(string Namespace, string Name)> _written = [];
    private XmlElement? _schemas;

    public XmpWriter()
    {
        var meta = _document.CreateElement("x", "xmpmeta", "adobe:ns:meta/");
        _document.AppendChild(meta);
        var rdf = _document.CreateElement("rdf", "RDF", RdfNamespace);
        meta.AppendChild(rdf);
        _description = _document.CreateElement("rdf", "Description", RdfNamespace);
        _description.SetAttribute("about", RdfNamespace, string.Empty);
        rdf.AppendChild(_description);
    }

    /// <summary>A value with the characters XML forbids removed.</summary>
    public static string Sanitize(string value) => XmpEditor.Sanitize(value);

    /// <summary>Adds a property; a property already written is left as it is.</summary>
    public void Add(string ns, string prefix, string name, string value, XmpKind kind)
    {
        if (!_written.Add((ns, name)))
            return;

        var property = _document.CreateElement(prefix, name, ns);
        if (kind is XmpKind.Simple)
        {
            property.InnerText = Sanitize(value);
        }
        else
        {
            var array = _document.CreateElement("rdf", kind switch { XmpKind.LangAlt => "Alt", XmpKind.Seq => "Seq", _ => "Bag" }, RdfNamespace);
            var item = _document.CreateElement("rdf", "li", RdfNamespace);
            if (kind is XmpKind.LangAlt)
                item.SetAttribute("xml:lang", "x-default");
            item.InnerText = Sanitize(value);
            array.AppendChild(item);
            property.AppendChild(array);
        }

        _description.AppendChild(property);
    }

    /// <summary>Carries a property element of another packet over whole; a property already written is left as it is.</summary>
    public void Carry(XmlElement property)
    {
        if (_written.Add((property.NamespaceURI, property.LocalName)))
            _description.AppendChild(_document.ImportNode(property, true));
    }

    /// <summary>
    /// Describes the properties of a namespace in a PDF/A extension schema, each of the value type named at
    /// its place in <paramref name="valueTypes"/>, or Text.
    /// </summary>
    public void AddExtensionSchema(string ns, string prefix, IEnumerable<string> names, IReadOnlyList<string>? valueTypes = null)
    {
        var schema = Structure();
        Field(schema, "pdfaSchema", SchemaNamespace, "schema", "Properties of the " + prefix + " namespace");
        Field(schema, "pdfaSchema", SchemaNamespace, "namespaceURI", ns);
        Field(schema, "pdfaSchema", SchemaNamespace, "prefix", prefix);
        var property = _document.CreateElement("pdfaSchema", "property", SchemaNamespace);
        var seq = _document.CreateElement("rdf", "Seq", RdfNamespace);
        int index = 0;
        foreach (string name in names)
        {
            var item = Structure();
            Field(item, "pdfaProperty", PropertyNamespace, "name", name);
            Field(item, "pdfaProperty", PropertyNamespace, "valueType", valueTypes is not null && index < valueTypes.Count ? valueTypes[index] : "Text");
            Field(item, "pdfaProperty", PropertyNamespace, "category", "external");
            Field(item, "pdfaProperty", PropertyNamespace, "description", name);
            seq.AppendChild(item);
            index++;
        }

        property.AppendChild(seq);
        schema.AppendChild(property);
        Schemas().AppendChild(schema);
    }

    /// <summary>Keeps an extension schema of another packet, as one item of the schemas this packet writes.</summary>
    public void KeepExtensionSchema(XmlElement schema) => Schemas().AppendChild(_document.ImportNode(schema, true));

    /// <summary>The packet, as UTF-8.</summary>
    public byte[] ToArray()
    {
        var text = new StringBuilder();
        text.Append("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n");
        var settings = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true, Encoding = new UTF8Encoding(false) };
        using (var writer = XmlWriter.Create(text, settings))
            _document.DocumentElement!.WriteTo(writer);
        text.Append('\n').Append(' ', XmpEditor.DefaultPadding).Append("\n<?xpacket end=\"w\"?>");
        return new UTF8Encoding(false).GetBytes(text.ToString());
    }

    private XmlElement Schemas()
    {
        if (_schemas is null)
        {
            var container = _document.CreateElement("pdfaExtension", "schemas", ExtensionNamespace);
            _schemas = _document.CreateElement("rdf", "Bag", RdfNamespace);
            container.AppendChild(_schemas);
            _written.Add((ExtensionNamespace, "schemas"));
            _description.AppendChild(container);
        }

        return _schemas;
    }

    private XmlElement Structure()
    {
        var item = _document.CreateElement("rdf", "li", RdfNamespace);
        item.SetAttribute("parseType", RdfNamespace, "Resource");
        return item;
    }

    private void Field(XmlElement parent, string prefix, string ns, string name, string value)
    {
        var field = _document.CreateElement(prefix, name, ns);
        field.InnerText = value;
        parent.AppendChild(field);
    }
}
