using System.Xml;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// An element of a template, by local name and namespace.
/// </summary>
internal sealed class XElement : XNodeBase
{
	/// <summary>
	/// Collections start empty and are filled by XmlTree.Parse as the reader moves through the
	/// source.
	/// </summary>
	public XElement(string name, string ns, SourcePos pos) : base(pos)
	{
		Name = name;
		Namespace = ns;
		Attributes = new List<XAttr>();
		Children = new List<XNodeBase>();
	}

	public string Name { get; }

	public string Namespace { get; }

	public List<XAttr> Attributes { get; }

	public List<XNodeBase> Children { get; }

	/// <summary>
	/// The length of the element's prefix as written in the source, with its colon; 0 with no prefix.
	/// </summary>
	public int Prefix { get; init; }

	/// <summary>
	/// Where the end tag is, or null for an empty element.
	/// </summary>
	public SourcePos? EndPos { get; set; }

	/// <summary>
	/// The unprefixed attribute <paramref name="name"/>, or null.
	/// </summary>
	public XAttr Attribute(string name)
	{
		// Only attributes with no namespace match, so a prefixed attribute with the same local
		// name is never returned.
		foreach (XAttr attribute in Attributes)
			if (attribute.Namespace.Length == 0 && attribute.Name == name)
				return attribute;

		return null;
	}
}

/// <summary>
/// Builds an element tree from a template: the same namespace, line and column rules as reading one.
/// </summary>
internal static class XmlTree
{
	public const string TemplateNamespace = "urn:garrarix:pdf:template:1";

	public const string I18nNamespace = "urn:garrarix:pdf:i18n";

	private const string XmlnsNamespace = "http://www.w3.org/2000/xmlns/";

	internal static Action<string> SourceObserver { get; set; }

	/// <summary>
	/// Parses <paramref name="source"/>, or returns null and adds a diagnostic.
	/// </summary>
	public static XElement Parse(string source, string template, TemplateLimits limits, List<TemplateDiagnostic> diagnostics)
	{
		if (source.Length > limits.MaxTemplateCharacters)
		{
			diagnostics.Add(new TemplateDiagnostic(
				TemplateSeverity.Error,
				"AXT0002",
				$"The template has {source.Length} characters, more than the limit of {limits.MaxTemplateCharacters} (TemplateLimits.MaxTemplateCharacters).",
				0, 0, template));
			return null;
		}

		SourceObserver?.Invoke(source);

		// A DOCTYPE fails the read, nothing is resolved from outside the text, and no entity may
		// expand into characters.
		XmlReaderSettings settings = new XmlReaderSettings
		{
			DtdProcessing = DtdProcessing.Prohibit,
			XmlResolver = null,
			IgnoreComments = true,
			IgnoreProcessingInstructions = true,
			// Template text is content: its whitespace is part of what prints.
			IgnoreWhitespace = false,
			MaxCharactersFromEntities = 0,
			MaxCharactersInDocument = limits.MaxTemplateCharacters
		};

		try
		{
			using StringReader stringReader = new StringReader(source);
			using XmlReader reader = XmlReader.Create(stringReader, settings);
			IXmlLineInfo info = (IXmlLineInfo)reader;

			Stack<XElement> parents = new Stack<XElement>();
			SourceLines lines = new SourceLines(source);
			XElement root = null;

			while (reader.Read())
			{
				// For an element this is the position of its name, just after the '<'. It is taken
				// before the reader moves onto any attribute.
				SourcePos pos = new SourcePos(info.LineNumber, info.LinePosition, template);

				switch (reader.NodeType)
				{
					case XmlNodeType.Element:
						XElement element = new XElement(reader.LocalName, reader.NamespaceURI, pos)
						{
							Prefix = reader.Prefix.Length > 0 ? reader.Prefix.Length + 1 : 0
						};

						if (reader.MoveToFirstAttribute())
						{
							// In a do-while, continue jumps to the condition, so a skipped xmlns
							// attribute still advances to the next attribute.
							do
							{
								// xmlns declarations are not template content.
								if (reader.NamespaceURI == XmlnsNamespace)
									continue;

								int prefix = reader.Prefix.Length > 0 ? reader.Prefix.Length + 1 : 0;

								XAttr attribute = new XAttr(reader.LocalName, reader.NamespaceURI, reader.Value,
									new SourcePos(info.LineNumber, info.LinePosition, template))
								{
									Prefix = prefix
								};

								// Locate is given the qualified name's length, because the
								// attribute position points at its prefix. For "t:if" the length
								// is 4.
								element.Attributes.Add(lines.Locate(attribute, reader.Name.Length));
							} while (reader.MoveToNextAttribute());

							// Without moving back, IsEmptyElement below would be read on the last
							// attribute rather than on the element.
							reader.MoveToElement();
						}

						// parents.Count is the number of open ancestors, so with MaxDepth 3 the
						// fourth nested level is refused. The check happens before the element is
						// attached.
						if (parents.Count >= limits.MaxDepth)
						{
							diagnostics.Add(new TemplateDiagnostic(
								TemplateSeverity.Error,
								"AXT0003",
								$"Elements are nested more than {limits.MaxDepth} levels deep (TemplateLimits.MaxDepth).",
								pos.Line, pos.Column, template));
							return null;
						}

						if (parents.Count == 0)
							root = element;
						else
							parents.Peek().Children.Add(element);

						// An empty element gets no EndElement node, so it is never pushed and its
						// EndPos stays null.
						if (!reader.IsEmptyElement)
							parents.Push(element);
						break;

					case XmlNodeType.EndElement:
						// The reader rejects an unmatched end tag before this point, so there is
						// always an element to pop.
						parents.Pop().EndPos = pos;
						break;

					case XmlNodeType.Text:
					case XmlNodeType.CDATA:
					case XmlNodeType.Whitespace:
					case XmlNodeType.SignificantWhitespace:
						// Whitespace before or after the root element has no parent and is
						// dropped.
						if (parents.Count > 0)
							parents.Peek().Children.Add(new XText(reader.Value, pos));
						break;
				}
			}

			return root;
		}
		catch (Exception exception) when (MalformedXml.Is(exception))
		{
			diagnostics.Add(new TemplateDiagnostic(
				TemplateSeverity.Error,
				"AXT0001",
				"The template is not well-formed XML: " + exception.Message,
				exception is XmlException xml ? xml.LineNumber : 0,
				exception is XmlException xml2 ? xml2.LinePosition : 0,
				template));
			return null;
		}
	}
}

/// <summary>
/// Finds where attributes are written in a template's source text, so a rewrite of one touches nothing that is there for someone reading or sorting the file.
/// </summary>
internal sealed class SourceLines
{
	private readonly string _source;

	private readonly List<int> _starts;

	/// <summary>
	/// A line starts after "\n", after "\r\n", or after a lone "\r", as the reader counts lines.
	/// For example, "a\r\nb" gives the starts {0, 3}.
	/// </summary>
	public SourceLines(string source)
	{
		_starts = new List<int> { 0 };
		_source = source;

		for (int i = 0; i < source.Length; i++)
			if (source[i] == '\n' || (source[i] == '\r' && (i + 1 == source.Length || source[i + 1] != '\n')))
				_starts.Add(i + 1);
	}

	/// <summary>
	/// Where the attribute's value is written, what to take out to remove the attribute, and whether the value is written exactly as reading it would say it is.
	/// </summary>
	public XAttr Locate(XAttr attribute, int nameLength)
	{
		int start = Offset(attribute.Pos.Line, attribute.Pos.Column);
		int end = start + nameLength;

		// If anything does not look as expected, the attribute is returned with no value or
		// removal location.
		if (start < 0 || end > _source.Length)
			return attribute;

		end = SkipSpace(end);
		if (end >= _source.Length || _source[end] != '=')
			return attribute;

		end = SkipSpace(end + 1);
		if (end >= _source.Length || (_source[end] != '"' && _source[end] != '\''))
			return attribute;

		char quote = _source[end];
		int open = end + 1;
		// A quoted value cannot contain its own quote character literally, so the first match
		// closes it.
		int close = _source.IndexOf(quote, open);
		if (close < 0)
			return attribute;

		ReadOnlySpan<char> written = _source.AsSpan(open, close - open);

		// A value written on one line replaces on that line alone; one written over lines is left where and how it is written.
		bool oneLine = _source.AsSpan(start, close + 1 - start).IndexOfAny('\n', '\r') < 0;

		// Removing an attribute takes the blanks before it, or, where it starts its line, keeps the indentation and takes the blanks after it.
		int from = start;
		while (from > 0 && (_source[from - 1] == '\t' || _source[from - 1] == ' '))
			from--;

		int to = close + 1;

		// For example, in `<a x="1" y="2">`, removing y takes ` y="2"`. When an attribute begins
		// its own line, the indentation stays and the blanks after it go.
		if (from == 0 || _source[from - 1] == '\n' || _source[from - 1] == '\r')
		{
			from = start;

			while (to < _source.Length && (_source[to] == '\t' || _source[to] == ' '))
				to++;
		}

		return attribute with
		{
			ValueStart = PosAt(open, attribute.Pos.Template),
			Verbatim = oneLine && written.SequenceEqual(attribute.Value),
			RemoveStart = oneLine ? PosAt(from, attribute.Pos.Template) : null,
			RemoveLength = oneLine ? to - from : -1
		};
	}

	private int SkipSpace(int i)
	{
		while (i < _source.Length && (_source[i] == ' ' || _source[i] == '\t' || _source[i] == '\r' || _source[i] == '\n'))
			i++;

		return i;
	}

	private int Offset(int line, int column)
	{
		if (line < 1 || line > _starts.Count || column < 1)
			return -1;

		return _starts[line - 1] + column - 1;
	}

	private SourcePos PosAt(int offset, string template)
	{
		int line = _starts.BinarySearch(offset);
		if (line < 0)
			line = ~line - 1;

		return new SourcePos(line + 1, offset - _starts[line] + 1, template);
	}
}
