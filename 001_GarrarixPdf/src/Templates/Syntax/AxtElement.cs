using System.Text;

namespace Garrarix.Pdf.Templates.Syntax;

/// <summary>An element: a name, attributes, and the child nodes up to its close tag.</summary>
public sealed class AxtElement : AxtContainer
{
    /// <summary>
    /// Attributes are written in this order, so list order is document order.
    /// </summary>
    private readonly List<AxtAttribute> _attributes = new();
    /// <summary>
    /// Text written between the last attribute and "/&gt;" or "&gt;", such as the space in &lt;a
    /// /&gt;. InsertCore may clear it.
    /// </summary>
    private string _tagEnd;
    private bool _isEmpty;
    /// <summary>
    /// Text between the name of the end tag and its '&gt;'. Only the parser sets it, so built
    /// elements write &lt;/name&gt;.
    /// </summary>
    private string _endTagEnd = string.Empty;

    /// <summary>Creates an element that is not yet attached to a document.</summary>
    public AxtElement(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (!AxtEscaping.IsName(name))
            throw new ArgumentException($"'{name}' is not an XML name.", nameof(name));
        Name = name;
        // A new element writes as <name/> until its first child is inserted.
        _tagEnd = string.Empty;
        _isEmpty = true;
    }

    /// <summary>
    /// Parser path. The name is not checked again here.
    /// </summary>
    internal AxtElement(string name, string tagEnd, bool isEmpty)
    {
        Name = name;
        _tagEnd = tagEnd;
        _isEmpty = isEmpty;
    }

    /// <summary>The qualified name, for example <c>patient</c> or <c>xsl:sort</c>.</summary>
    public string Name { get; }

    /// <summary>The part of the name after the prefix. For example <c>sort</c> for <c>xsl:sort</c>.</summary>
    public string LocalName
    {
        get
        {
            // The name splits at the first colon only.
            int colon = Name.IndexOf(':');
            return colon < 0 ? Name : Name[(colon + 1)..];
        }
    }

    /// <summary>The part of the name before the colon, or an empty string.</summary>
    public string Prefix
    {
        get
        {
            int colon = Name.IndexOf(':');
            return colon < 0 ? string.Empty : Name[..colon];
        }
    }

    /// <summary>The namespace bound to the prefix, found on this element or an ancestor. Empty when unbound.</summary>
    public string NamespaceUri => LookupNamespace(Prefix) ?? string.Empty;

    /// <summary>The attributes in document order. Whitespace and quote style are preserved.</summary>
    public IReadOnlyList<AxtAttribute> Attributes => _attributes;

    /// <summary>Whether the element is self-closing, such as <c>&lt;field/&gt;</c>.</summary>
    public bool IsEmpty => _isEmpty;

    /// <summary>The source range of the element name, for diagnostics.</summary>
    public AxtSpan NameSpan
    {
        get
        {
            var layout = Layout();
            // Offsets are the ones WriteOpen recorded, taken after asking the document for its
            // layout.
            return layout.SpanOf(NameStart, NameStart + Name.Length);
        }
    }

    /// <summary>The source range of the start tag up to and including <c>&gt;</c>.</summary>
    public AxtSpan StartTagSpan
    {
        get
        {
            var layout = Layout();
            return layout.SpanOf(SpanStart, StartTagEnd);
        }
    }

    /// <summary>The source range of the children: empty for an empty element.</summary>
    public AxtSpan ContentSpan
    {
        get
        {
            var layout = Layout();
            // An empty element gives a zero-length range just after "/>".
            return layout.SpanOf(StartTagEnd, _isEmpty ? StartTagEnd : EndTagStart);
        }
    }

    /// <summary>The source range of the end tag, or null for an empty element.</summary>
    public AxtSpan? EndTagSpan
    {
        get
        {
            if (_isEmpty)
                return null;

            var layout = Layout();
            return layout.SpanOf(EndTagStart, SpanEnd);
        }
    }

    /// <summary>All text in the subtree, comments and processing instructions excluded.</summary>
    public string InnerText
    {
        get
        {
            var result = new StringBuilder();
            // An explicit stack keeps deep trees off the call stack. Each entry holds a container
            // and the index of its next child.
            var stack = new Stack<(AxtContainer Node, int Index)>();
            stack.Push((this, 0));
            while (stack.Count > 0)
            {
                var (node, index) = stack.Pop();
                if (index >= node.Nodes.Count)
                    continue;

                // The parent is pushed again before a child element, so the child's subtree is
                // read first and text keeps document order.
                stack.Push((node, index + 1));
                // Comments and processing instructions match no case, so they add nothing.
                switch (node.Nodes[index])
                {
                    case AxtText text:
                        result.Append(text.Value);
                        break;
                    case AxtCData data:
                        result.Append(data.Value);
                        break;
                    case AxtElement element:
                        stack.Push((element, 0));
                        break;
                }
            }

            return result.ToString();
        }
    }

    /// <summary>
    /// Offsets into the text of the last write. WriteOpen and WriteClose set them.
    /// </summary>
    internal int NameStart { get; set; }

    internal int StartTagEnd { get; set; }

    internal int EndTagStart { get; set; }

    /// <summary>Finds an attribute by its exact qualified name, or returns null.</summary>
    public AxtAttribute? Attribute(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        foreach (var attribute in _attributes)
        {
            // The comparison is exact and includes the prefix, so "xsl:sort" never matches "sort".
            if (attribute.Name == name)
                return attribute;
        }

        return null;
    }

    /// <summary>Returns an attribute's decoded value, or null when it is absent.</summary>
    public string? GetAttribute(string name) => Attribute(name)?.Value;

    /// <summary>
    /// Sets an attribute. An existing attribute keeps its position and whitespace; a new one is
    /// written with a space before its name.
    /// </summary>
    public AxtAttribute SetAttribute(string name, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        AxtEscaping.CheckCharacters(value, nameof(value));

        // An existing attribute is changed in place, so its quote character, position and
        // whitespace stay the same.
        var existing = Attribute(name);
        if (existing is not null)
        {
            existing.Value = value;
            return existing;
        }

        // A new attribute reuses the whitespace of the last one when it carries the line layout
        // of a multi-line tag. Otherwise it is written after a single space.
        string leading = _attributes.Count > 0 &&
            _attributes[^1].Leading.AsSpan().ContainsAny('\n', '\r')
            ? _attributes[^1].Leading
            : " ";

        var attribute = new AxtAttribute(name, value) { Leading = leading };
        attribute.Parent = this;
        _attributes.Add(attribute);
        Changed();
        return attribute;
    }

    /// <summary>Removes an attribute and its preceding whitespace, returning whether it existed.</summary>
    public bool RemoveAttribute(string name)
    {
        var attribute = Attribute(name);
        if (attribute is null)
            return false;

        // The leading whitespace belongs to the attribute, so it leaves with it.
        _attributes.Remove(attribute);
        attribute.Parent = null;
        Changed();
        return true;
    }

    /// <summary>
    /// Appends a child, matching the indentation of the element and any existing children. Text is
    /// appended as it is, without indentation.
    /// </summary>
    public void AppendChild(AxtNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        // Text bypasses the indentation logic entirely.
        if (node is AxtText)
        {
            Add(node);
            return;
        }

        // Checked up front because the paths below insert through AddAfterSelf or InsertCore.
        CheckInsert(Nodes.Count, node);

        var nodes = Nodes;
        // Trailing whitespace children are skipped to find the last content child.
        for (int i = nodes.Count - 1; i >= 0; i--)
        {
            if (nodes[i] is AxtText { IsWhitespace: true })
                continue;

            // An indented last child gets the new node placed directly after it, ahead of the
            // trailing whitespace.
            if (IndentBefore(i) is not null)
            {
                nodes[i].AddAfterSelf(node);
                return;
            }

            // The last child shares a line with something else, so the node is appended with no
            // layout.
            Add(node);
            return;
        }

        // Without content children, indent against this element's own line.
        var container = Parent;
        if (container is not null)
        {
            // This element's own indentation is the whitespace before it in its parent.
            int at = container.IndexOf(this);
            string? indent = container.IndentBefore(at);
            if (indent is not null)
            {
                // When there is no document, or the document gives no step, two spaces are used.
                string step = Document?.IndentStep ?? "  ";
                // An existing lone line break is kept after the new node instead of a fresh indent.
                var newline = nodes.Count == 1 ? nodes[0] as AxtText : null;
                var after = newline is { IsLineBreak: true } ? newline : null;
                if (nodes.Count == 0 || after is not null)
                {
                    // The element's indent plus one step goes before the node, and the element's
                    // indent goes after it so the end tag lines up with the start tag.
                    InsertCore(0, AxtText.Raw(indent + step));
                    InsertCore(1, node);
                    // An existing line break becomes the text after the node, and no second indent
                    // is added.
                    if (after is null)
                        InsertCore(2, AxtText.Raw(indent));
                    return;
                }
            }
        }

        // Reached when the children are only whitespace other than one line break, or no
        // indentation was found.
        Add(node);
    }

    /// <summary>
    /// Replaces the element's content with a single text node. The text is stored escaped, so it
    /// reads back exactly, including characters that are not allowed literally.
    /// </summary>
    public AxtText SetText(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        AxtEscaping.CheckCharacters(value, nameof(value));

        // Removing from the end avoids shifting indices. Each removed node is detached.
        while (Nodes.Count > 0)
        {
            int last = Nodes.Count - 1;
            var node = Nodes[last];
            RemoveAtCore(last);
            node.Parent = null;
        }

        var text = new AxtText(value);
        // Adding the text makes the element non-empty, so <a/> becomes <a>text</a>.
        Add(text);
        return text;
    }

    /// <summary>Resolves a namespace prefix against this element and its ancestors. The empty prefix is the default namespace.</summary>
    public string? LookupNamespace(string prefix)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        // The xml prefix is bound by definition and needs no declaration.
        if (prefix == "xml")
            return "http://www.w3.org/XML/1998/namespace";

        // The default namespace is declared by plain "xmlns".
        string name = prefix.Length == 0 ? "xmlns" : "xmlns:" + prefix;
        AxtNode? current = this;
        // The nearest declaration wins, so inner ones shadow outer ones. xmlns="" gives an empty
        // string and ends the search. The walk stops at the first parent that is not an element.
        while (current is AxtElement element)
        {
            var declared = element.Attribute(name);
            if (declared is not null)
                return declared.Value;
            current = current.Parent;
        }

        return null;
    }

    /// <summary>Parses markup that holds a single root element and returns that element detached.</summary>
    public static AxtElement Parse(string markup) => Parse(markup, null);

    /// <summary>Parses markup within the given limits.</summary>
    public static AxtElement Parse(string markup, TemplateLimits? limits)
    {
        ArgumentNullException.ThrowIfNull(markup);
        var root = AxtParser.Parse(markup, requireRoot: true, limits, fragment: true).Root;
        root.Remove(true);
        return root;
    }

    internal override void CheckInsert(int index, AxtNode node)
    {
        // These nodes are valid only at the top level of a document, never inside an element.
        if (node is AxtProcessingInstruction { IsXmlDeclaration: true } or AxtDocumentType)
            throw new InvalidOperationException("An XML declaration or document type can only be at the start of a document.");

        base.CheckInsert(index, node);
    }

    internal override void InsertCore(int index, AxtNode node)
    {
        CheckInsert(index, node);
        // The first child turns <a/> into <a>...</a>. Same-line whitespace before "/>" is dropped,
        // so <a /> becomes <a> rather than <a >. Whitespace holding a line break is kept as tag
        // layout.
        if (_isEmpty)
        {
            _isEmpty = false;
            if (AxtEscaping.IsWhitespace(_tagEnd) && !_tagEnd.AsSpan().ContainsAny('\n', '\r'))
                _tagEnd = string.Empty;
        }

        base.InsertCore(index, node);
    }

    /// <summary>
    /// Parser path: no checks and no change notification.
    /// </summary>
    internal void AddParsedAttribute(AxtAttribute attribute)
    {
        _attributes.Add(attribute);
        attribute.Parent = this;
    }

    internal void SetEndTag(string endTagEnd) => _endTagEnd = endTagEnd;

    internal override void WriteOpen(StringBuilder text)
    {
        // Offsets are positions in the output being built.
        SpanStart = text.Length;
        text.Append('<');
        NameStart = text.Length;
        text.Append(Name);
        foreach (var attribute in _attributes)
            attribute.Write(text);

        text.Append(_tagEnd);
        // For an empty element the start tag is the whole element, so all end offsets are the
        // same.
        if (_isEmpty)
        {
            text.Append("/>");
            StartTagEnd = text.Length;
            EndTagStart = text.Length;
            SpanEnd = text.Length;
        }
        else
        {
            text.Append('>');
            StartTagEnd = text.Length;
        }
    }

    internal override void WriteClose(StringBuilder text)
    {
        if (_isEmpty)
            return;

        EndTagStart = text.Length;
        text.Append("</").Append(Name).Append(_endTagEnd).Append('>');
        SpanEnd = text.Length;
    }

    private AxtDocument Layout()
    {
        var document = Document
            ?? throw new InvalidOperationException("The element is not in a document, so it has no span.");
        return document.Layout();
    }
}
