using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// The two documents of a template are one document in two grammars. This is the bridge that
/// lets either rewrite the other, <c>from-axt</c> and <c>to-axt</c>.
/// <para>
/// The JSON form of a template is an object with one property, the root element, whose value is
/// an object. The property's name is the element's name; its value is an object holding the
/// element's attributes and its content. <c>$content</c> is reserved and is never an attribute;
/// attributes are every other property. A <c>$schema</c> property beside the root element is
/// ignored. Content is an array of items, each an element, which is an object of one property,
/// the element's name, or text, which is a string; the items keep their order.
/// </para>
/// </summary>
public static class TemplateJson
{
    /// <summary>
    /// The property under which an element's content is written in the JSON form; no element
    /// may have an attribute of this name.
    /// </summary>
    private const string ContentKey = "$content";

    /// <summary>
    /// Writes a template document as JSON: the root element with its attributes and content,
    /// nothing else, so that <c>from-axt</c> then <c>to-axt</c> reproduces the document
    /// element for element and attribute for attribute.
    /// </summary>
    /// <param name="axt">Template document source (XML).</param>
    /// <returns>One element, indented, ending with a newline.</returns>
    public static string FromAxt(string axt)
    {
        ArgumentNullException.ThrowIfNull(axt);
        var node = ReadXml(axt);
        using var stream = new MemoryStream();
        using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, NewLine = "\n", Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            WriteJson(json, node);
        }
        // Disposing the writer at the end of the block above flushes it; reading the stream before
        // that would miss buffered output. The writer does not end with a newline, so one is
        // added.
        return Encoding.UTF8.GetString(stream.ToArray()) + "\n";
    }

    /// <summary>
    /// Rebuilds the document from the JSON form. On the root, after its own attributes, the
    /// template namespace is declared, and the <c>t:</c> namespace where an attribute uses that
    /// prefix, unless the document declares them itself.
    /// </summary>
    /// <param name="json">Template document source (JSON).</param>
    /// <returns>The same document, as XML.</returns>
    /// <exception cref="FormatException">
    /// The text is not JSON, the root is not one element, or an element is written with a name
    /// that is not a name, or a value that is text where structure is meant.
    /// </exception>
    public static string ToAxt(string json) => ToAxt(json, null);

    /// <summary>
    /// Rebuilds the document and, at the same time, maps each place of the rebuilt text back to
    /// the place it came from in the JSON, so that a position in the rebuilt text names the
    /// point in the source the user wrote.
    /// </summary>
    internal static string ToAxt(string json, TemplateJsonMap? map)
    {
        ArgumentNullException.ThrowIfNull(json);
        JsonDocument doc;
        try
        {
            // A leading byte order mark is not JSON whitespace and would fail the parse. Keep
            // these options in step with the reader in TemplateJsonMap.Offsets, which walks the
            // same text to find paths.
            doc = JsonDocument.Parse(json.AsMemory().TrimStart('\uFEFF'),
                new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip, MaxDepth = 256 });
        }
        catch (JsonException exception)
        {
            // Every way the source can be wrong surfaces as FormatException, the one type ToAxt
            // documents.
            throw new FormatException("The template is not valid JSON: " + exception.Message, exception);
        }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new FormatException("The JSON form of a template is an object with one property, the root element: { \"document\": { … } }.");
            }
            var xml = new StringBuilder(json.Length);
            try
            {
                // "$schema" is skipped only beside the root element; inside an element it is an
                // ordinary attribute.
                var elements = root.EnumerateObject().Where(p => p.Name != "$schema").ToList();
                if (elements.Count != 1)
                {
                    throw new FormatException($"The JSON form of a template has exactly one root element, such as \"document\"; found {elements.Count}.");
                }
                // Paths here ("$.document", "$.document.$content[0]", …) must be spelled exactly
                // as TemplateJsonMap.Offsets builds them. Otherwise a lookup misses and the XML
                // position comes back unchanged.
                WriteXml(xml, elements[0].Name, elements[0].Value, "$." + elements[0].Name, true, map);
            }
            catch (InvalidOperationException exception)
            {
                // A lone UTF-16 surrogate escape is valid JSON but not valid text; reading the
                // string, not parsing the document, is what fails on it.
                throw new FormatException("The template has a string that is not valid text, such as a lone surrogate escape: " + exception.Message, exception);
            }
            var result = xml.ToString();
            map?.SetXml(result);
            return result;
        }
    }

    /// <summary>
    /// True when the source is the JSON form of a template (an object), as opposed to its XML
    /// form, without parsing the whole text first; the one test that decides which to read.
    /// </summary>
    internal static bool LooksLikeJson(string source)
    {
        foreach (char c in source)
        {
            // The first character that is neither whitespace nor a byte order mark decides; empty
            // or blank text counts as XML.
            if (c != '\uFEFF' && !char.IsWhiteSpace(c)) return c == '{';
        }
        return false;
    }

    /// <summary>
    /// The document, read as elements with their attributes and children, whitespace included.
    /// </summary>
    private static Node ReadXml(string axt)
    {
        // A DOCTYPE makes the read fail instead of expanding entities or fetching anything.
        // Comments and processing instructions are dropped, so they never reach the JSON form.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreComments = true, IgnoreProcessingInstructions = true };
        try
        {
            using var text = new StringReader(axt);
            using var reader = XmlReader.Create(text, settings);
            var stack = new Stack<Node>();
            Node? root = null;
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        // Namespace declarations come through as ordinary attributes (xmlns,
                        // xmlns:t). The JSON keeps them, and ToAxt then adds no declaration of its
                        // own.
                        var node = new Node(reader.Name);
                        if (reader.MoveToFirstAttribute())
                        {
                            do { node.Attributes.Add((reader.Name, reader.Value)); } while (reader.MoveToNextAttribute());
                            // This returns to the element so that IsEmptyElement below reads the
                            // element, not its last attribute.
                            reader.MoveToElement();
                        }
                        if (stack.Count == 0) root = node;
                        else stack.Peek().Children.Add(node);
                        // A self-closing element has no EndElement, so pushing it would leave the
                        // stack one level too deep.
                        if (!reader.IsEmptyElement) stack.Push(node);
                        break;
                    case XmlNodeType.EndElement:
                        stack.Pop();
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                        // Whitespace before or after the root element has no parent and is
                        // dropped.
                        if (stack.Count > 0) stack.Peek().Children.Add(reader.Value);
                        break;
                }
            }
            return root ?? throw new FormatException("The template has no root element.");
        }
        catch (Exception exception) when (MalformedXml.Is(exception))
        {
            throw new FormatException("The template is not well-formed XML: " + exception.Message, exception);
        }
    }

    private static void WriteJson(Utf8JsonWriter json, Node node)
    {
        json.WriteStartObject();
        // An element is an object of one property, its name, which holds the attributes and
        // content; the two closing calls below end both objects.
        json.WriteStartObject(node.Name);
        foreach (var (name, value) in node.Attributes) json.WriteString(name, value);
        // Whitespace-only text that holds a line break is indentation: it is dropped, or kept as
        // one space where the element also holds text that is not whitespace.
        var hasText = node.Children.Any(c => c is string s && !string.IsNullOrWhiteSpace(s));
        var content = new List<object>();
        foreach (var child in node.Children)
        {
            if (child is not string text) content.Add(child);
            else if (!string.IsNullOrWhiteSpace(text) || !text.Contains('\n', StringComparison.Ordinal)) Append(content, text);
            else if (hasText) Append(content, " ");
        }
        if (content.Count > 0)
        {
            json.WriteStartArray(ContentKey);
            foreach (object child in content)
            {
                if (child is string text) json.WriteStringValue(text);
                else WriteJson(json, (Node)child);
            }
            json.WriteEndArray();
        }
        json.WriteEndObject();
        json.WriteEndObject();
    }

    /// <summary>Adds <paramref name="text"/> as one text item, merging it with a text item directly before it.</summary>
    private static void Append(List<object> content, string text)
    {
        // Without merging, adjacent text and CDATA nodes, or a kept space next to text, would
        // become separate strings in the array.
        if (content.Count > 0 && content[content.Count - 1] is string previous) content[content.Count - 1] = previous + text;
        else content.Add(text);
    }

    private static void WriteXml(StringBuilder xml, string name, JsonElement body, string path, bool isRoot, TemplateJsonMap? map)
    {
        CheckName(name, path);
        if (body.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException($"{path}: an element is an object with its attributes and \"{ContentKey}\", not {Describe(body)}.");
        }
        // Each mark uses xml.Length as the text grows, so marks are added in ascending order; the
        // binary search in TemplateJsonMap.ToJson relies on that.
        map?.Mark(xml.Length, path);
        xml.Append('<').Append(name);
        var attributes = new HashSet<string>(StringComparer.Ordinal);
        var declaresI18n = false;
        JsonElement? content = null;
        foreach (var property in body.EnumerateObject())
        {
            // If "$content" appears more than once, the last one is used.
            if (property.Name == ContentKey)
            {
                content = property.Value;
                continue;
            }
            CheckName(property.Name, path);
            attributes.Add(property.Name);
            declaresI18n |= property.Name.StartsWith("t:", StringComparison.Ordinal);
            // The extra one puts the mark on the attribute's name, past the space written before
            // it.
            map?.Mark(xml.Length + 1, path + "." + property.Name);
            xml.Append(' ').Append(property.Name).Append("=\"");
            // Numbers and Booleans keep their source spelling: 1.50 stays "1.50", not "1.5".
            Escape(xml, Scalar(property.Value, path + "." + property.Name), true);
            xml.Append('"');
        }
        if (isRoot)
        {
            // A prefix the document declares itself is its own; otherwise the elements' default
            // namespace and, where it is used, the i18n prefix are declared here.
            if (!attributes.Contains("xmlns") && !name.Contains(':', StringComparison.Ordinal)) xml.Append(" xmlns=\"").Append("urn:garrarix:pdf:template:1").Append('"');
            if (!attributes.Contains("xmlns:t") && (declaresI18n || UsesI18n(content))) xml.Append(" xmlns:t=\"").Append("urn:garrarix:pdf:i18n").Append('"');
        }
        // A missing or empty content array gives a self-closing tag. Null content is not an array
        // and fails below.
        if (content is not { } c || (c.ValueKind == JsonValueKind.Array && c.GetArrayLength() == 0))
        {
            xml.Append("/>");
            return;
        }
        if (c.ValueKind != JsonValueKind.Array)
        {
            throw new FormatException($"{path}.{ContentKey}: the content is an array of elements and text, not {Describe(c)}.");
        }
        xml.Append('>');
        var index = 0;
        foreach (var child in c.EnumerateArray())
        {
            var itemPath = $"{path}.{ContentKey}[{index++}]";
            switch (child.ValueKind)
            {
                case JsonValueKind.String:
                    map?.Mark(xml.Length, itemPath);
                    Escape(xml, child.GetString()!, false);
                    break;
                case JsonValueKind.Object:
                    var element = child.EnumerateObject().ToList();
                    if (element.Count != 1)
                    {
                        throw new FormatException($"{itemPath}: a child element is an object with exactly one property, the element name; found {element.Count}.");
                    }
                    WriteXml(xml, element[0].Name, element[0].Value, itemPath + "." + element[0].Name, false, map);
                    break;
                default:
                    throw new FormatException($"{itemPath}: content items are elements (objects) or text (strings), not {Describe(child)}.");
            }
        }
        // The end tag maps back to the element's own path, so an error there points at the
        // element's name in the JSON.
        map?.Mark(xml.Length, path);
        xml.Append("</").Append(name).Append('>');
    }

    /// <summary>True when any attribute of a descendant element is in the <c>t:</c> namespace.</summary>
    private static bool UsesI18n(JsonElement? content)
    {
        // Recursion depth follows the JSON nesting, which the parse limits to 256.
        if (content is not { ValueKind: JsonValueKind.Array } array) return false;
        foreach (var child in array.EnumerateArray())
        {
            if (child.ValueKind is not JsonValueKind.Object) continue;
            foreach (var element in child.EnumerateObject())
            {
                if (element.Value.ValueKind is not JsonValueKind.Object) continue;
                foreach (var property in element.Value.EnumerateObject())
                {
                    // The root's own attributes are not checked here; WriteXml covers them with
                    // declaresI18n.
                    if (property.Name.StartsWith("t:", StringComparison.Ordinal)
                        || (property.Name == ContentKey && UsesI18n(property.Value))) return true;
                }
            }
        }
        return false;
    }

    /// <summary>Returns an attribute's text: a string as it is, a number or Boolean as written.</summary>
    private static string Scalar(JsonElement value, string path) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString()!,
        JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
        _ => throw new FormatException($"{path}: an attribute value is a string, not {Describe(value)}."),
    };

    /// <summary>The XML rules for element and attribute names.</summary>
    private static void CheckName(string name, string path)
    {
        // VerifyName admits colons, so prefixed names such as t:text pass.
        try { XmlConvert.VerifyName(name); }
        catch (XmlException) { throw new FormatException(path + ": '" + name + "' is not an element or attribute name."); }
    }

    private static string Describe(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => "an object",
        JsonValueKind.Array => "an array",
        JsonValueKind.String => "a string",
        JsonValueKind.Number => "a number",
        JsonValueKind.Null => "null",
        _ => "a Boolean",
    };

    private static void Escape(StringBuilder xml, string text, bool attribute)
    {
        foreach (var ch in text)
        {
            switch (ch)
            {
                case '&': xml.Append("&amp;"); break;
                case '<': xml.Append("&lt;"); break;
                // Escaping '>' as well means a "]]>" in text never appears literally.
                case '>': xml.Append("&gt;"); break;
                case '"' when attribute: xml.Append("&quot;"); break;
                // In an attribute, a literal line break or tab would be read back as a space, so
                // both are written as character references.
                case '\n' when attribute: xml.Append("&#xA;"); break;
                // A literal carriage return would be read back as a line feed, in text and in
                // attributes alike.
                case '\r': xml.Append("&#xD;"); break;
                case '\t' when attribute: xml.Append("&#x9;"); break;
                default: xml.Append(ch); break;
            }
        }
    }

    private sealed class Node(string name)
    {
        public string Name { get; } = name;
        public List<(string Name, string Value)> Attributes { get; } = [];
        /// <summary>
        /// Each child is either a string of text or a Node.
        /// </summary>
        public List<object> Children { get; } = [];
    }
}
