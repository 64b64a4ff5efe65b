/*
 * Reads AXT source into an AxtDocument tree in one forward pass, keeping the raw pieces (tag and
 * attribute whitespace, quote characters, unresolved references) so the tree can be written back
 * as it was read. Parse checks the size limit and runs a new parser once; Run then advances _i,
 * dispatching on what follows each '<' to one method per construct, and each method leaves _i just
 * past what it read. Every node goes through Add, which records its start offset and attaches it
 * to the container on top of _open. A start tag pushes its namespace scope onto _declared and,
 * unless empty, itself onto _open; the matching end tag pops both. Every error goes through Error,
 * which turns an offset into a line and column.
 */
namespace Garrarix.Pdf.Templates.Syntax;

using System.Buffers;

/// <summary>A reader for AXT: XML with the end tags, the brackets and the spaces of the start tags.</summary>
internal sealed class AxtParser {
	/// <summary>
	/// The namespace the XML standard fixes for the 'xml' prefix; Namespaces requires that prefix
	/// and this value to go together, and Lookup answers it for 'xml' without any declaration.
	/// </summary>
	private const string XmlNamespace = "http://www.w3.org/XML/1998/namespace";
	/// <summary>
	/// The namespace the XML standard fixes for 'xmlns'; Namespaces refuses any declaration that
	/// binds a prefix to it.
	/// </summary>
	private const string XmlnsNamespace = "http://www.w3.org/2000/xmlns/";
	// A start tag lists a few attributes — looking up a duplicate in the ones made so far is quicker than a
	// set, until a tag has that many.
	private const int ListedAttributes = 8;
	/// <summary>
	/// Declaration refuses a version or encoding value that contains any of these characters.
	/// </summary>
	private static readonly SearchValues<char> NotInDeclaration = SearchValues.Create("&<>'\"\t\r\n");

	/// <summary>
	/// The whole source; every offset in this class, _i included, is an index into it.
	/// </summary>
	private readonly string _s;
	/// <summary>
	/// The deepest nesting of elements allowed; int.MaxValue when no limits are given.
	/// </summary>
	private readonly int _maxDepth;
	/// <summary>
	/// In a fragment an undeclared prefix on an element or attribute is accepted instead of
	/// refused.
	/// </summary>
	private readonly bool _fragment;
	private int _i;
	/// <summary>
	/// The containers still open, the document at the bottom; the one on top receives each node
	/// that Add attaches.
	/// </summary>
	private readonly Stack<AxtContainer> _open = [];
	// The namespace of every prefix and their bindings, as the open elements declare them — a prefix is only
	// usable while the element declaring it is open.
	private readonly Dictionary<string, List<string>> _namespaces = new(StringComparer.Ordinal);
	/// <summary>
	/// One entry per start tag whose scope is open: the prefixes it declared, or null. EndScope
	/// pops an entry and drops the last binding of each of its prefixes, so the end of each list in
	/// _namespaces is the innermost binding.
	/// </summary>
	private readonly Stack<List<string>?> _declared = [];

	private AxtParser(string source, int maxDepth, bool fragment) {
		_s = source;
		_maxDepth = maxDepth;
		_fragment = fragment;
	}

	public static AxtDocument Parse(string source, bool requireRoot, TemplateLimits? limits, bool fragment = false) {
		if (limits is not null && source.Length > limits.MaxTemplateCharacters)
			throw new AxtSyntaxException(
				$"The template has {source.Length} characters, more than the limit of {limits.MaxTemplateCharacters} " +
				$"(TemplateLimits.MaxTemplateCharacters).", 0, 1, 1);
		var document = new AxtDocument();
		new AxtParser(source, limits?.MaxDepth ?? int.MaxValue, fragment).Run(document, requireRoot);
		return document;
	}

	private void Run(AxtDocument document, bool requireRoot) {
		// A forbidden character anywhere fails the parse before any node is made, reported at its
		// first index.
		int invalid = AxtEscaping.InvalidCharacter(_s.AsSpan());
		if (invalid >= 0) throw Error($"The character U+{(int)_s[invalid]:X4} is not allowed in XML.", invalid);
		_open.Push(document);
		while (_i < _s.Length) {
			// Text runs up to the next '<' or the end; after '<', anything not matched below is
			// read as a start tag, which reports its own error when no name follows.
			if (_s[_i] != '<') { Text(); continue; }
			if (At("<?")) ProcessingInstruction();
			else if (At("<!--")) Comment();
			else if (At("<![CDATA[")) CData();
			else if (At("<!DOCTYPE")) DocumentType();
			else if (At("</")) EndTag();
			else StartTag();
		}
		// At the end only the document may be on top; an element still there is the innermost
		// unclosed one, reported at its start tag.
		if (_open.Peek() is AxtElement left) throw Error($"The element <{left.Name}> is not closed; add </{left.Name}>.", left.SpanStart);
		if (requireRoot && document.Root is null) throw Error("The source has no root element.", _s.Length);
	}

	private bool At(string text) => string.CompareOrdinal(_s, _i, text, 0, text.Length) == 0;

	/// <summary>
	/// Returns the index where the closing text begins; an unclosed construct is reported at the
	/// current _i.
	/// </summary>
	private int Find(string text, int from, string what) {
		int i = _s.IndexOf(text, from, StringComparison.Ordinal);
		if (i < 0) throw Error($"The {what} is not closed with '{text}'.", _i);
		return i;
	}

	private void Text() {
		// The text is kept raw: references are only checked, not resolved.
		int start = _i, less = _s.IndexOf('<', _i);
		_i = less < 0 ? _s.Length : less;
		string raw = _s[start.._i];
		CheckReferences(raw, start);
		int cdataEnd = raw.IndexOf("]]>", StringComparison.Ordinal);
		if (cdataEnd >= 0) throw Error("']]>' is not allowed in text; write ']]&gt;'.", start + cdataEnd);
		// At document level only whitespace is allowed, such as the line breaks between the
		// declaration and the root, which become text nodes.
		if (_open.Peek() is AxtDocument && !AxtEscaping.IsWhitespace(raw))
			throw Error("Text is not allowed outside the root element.", start);
		Add(AxtText.Raw(raw), start);
	}

	private void ProcessingInstruction() {
		int start = _i;
		_i += 2;
		string target = Name("a processing instruction target");
		if (target.Contains(':', StringComparison.Ordinal)) throw Error($"The processing instruction target '{target}' cannot contain ':'.", start + 2);
		int end = Find("?>", _i, "processing instruction");
		string data = _s[_i..end];
		// The data begins right after the target; when there is any, it must open with whitespace,
		// so '<?pi?>' passes and '<?pi;x?>' fails.
		if (data.Length > 0 && !AxtEscaping.IsWhitespace(data[0])) throw Error("A space must follow the target of a processing instruction.", _i);
		// XML reserves the 'xml' target for the XML declaration, which may only be at the very start.
		if (target.Equals("xml", StringComparison.OrdinalIgnoreCase) && (start != 0 || target != "xml")) throw Error("The XML declaration must be the very first text of the source, as '<?xml …?>'.", start);
		// The XML declaration is checked: version, then the optional encoding and standalone.
		if (target == "xml") Declaration(data, _i);
		Add(new AxtProcessingInstruction(target, data, parsed: true), start);
		_i = end + 2;
	}

	private void Declaration(string data, int offset) {
		int at = 0;
		// The version must begin with "1.0"; errors are reported at the start of the data.
		string? version = Pseudo(data, ref at, "version", offset, required: true);
		if (version is null || !version.StartsWith("1.0", StringComparison.Ordinal) || version.AsSpan().IndexOfAny(NotInDeclaration) >= 0)
			throw Error("The XML declaration needs version=\"1.0\".", offset);
		string? encoding = Pseudo(data, ref at, "encoding", offset, required: false);
		if (encoding is not null && encoding.AsSpan().IndexOfAny(NotInDeclaration) >= 0) throw Error($"'{encoding}' is not an encoding name.", offset);
		string? standalone = Pseudo(data, ref at, "standalone", offset, required: false);
		if (standalone is not null && standalone is not ("yes" or "no")) throw Error("standalone in the XML declaration must be 'yes' or 'no'.", offset);
		while (at < data.Length && AxtEscaping.IsWhitespace(data[at])) at++;
		// Only whitespace may be left. With "version='1.0' standalone='no' encoding='x'", encoding
		// is not found after version and is skipped, standalone is read, and the trailing encoding
		// fails here.
		if (at < data.Length) throw Error("The XML declaration has only version, encoding and standalone, in this order.", offset + at);
	}

	// One of the XML declaration's own pseudo-attributes — a space, the name, '=' and a quoted value.
	private string? Pseudo(string data, ref int at, string name, int offset, bool required) {
		int i = at;
		while (i < data.Length && AxtEscaping.IsWhitespace(data[i])) i++;
		// Each pseudo-attribute needs at least one space before its name (i == at means none); an
		// optional one that is missing returns null without moving at, so the next name can be
		// tried at the same place.
		if (i == at || string.CompareOrdinal(data, i, name, 0, name.Length) != 0) {
			if (!required) return null;
			throw Error($"The XML declaration needs {name}=\"…\" after a space.", offset + i);
		}
		i += name.Length;
		while (i < data.Length && AxtEscaping.IsWhitespace(data[i])) i++;
		if (i >= data.Length || data[i] != '=') throw Error($"'{name}' in the XML declaration needs '=' and a quoted value.", offset + i);
		i++;
		while (i < data.Length && AxtEscaping.IsWhitespace(data[i])) i++;
		if (i >= data.Length || (data[i] is not ('"' or '\''))) throw Error($"The value of '{name}' in the XML declaration must be in quotes.", offset + i);
		// The value ends at the next quote of the same kind, so the other kind may appear inside.
		int quote = data.IndexOf(data[i], i + 1);
		if (quote < 0) throw Error($"The value of '{name}' in the XML declaration is not closed.", offset + i);
		at = quote + 1;
		return data[(i + 1)..quote];
	}

	private void Comment() {
		int start = _i, end = Find("-->", _i + 4, "comment");
		string text = _s[(start + 4)..end];
		int dashes = text.IndexOf("--", StringComparison.Ordinal);
		// A trailing '-' is reported at the start of the comment text: '<!--a--->' has text "a-"
		// and fails at start + 4.
		if (dashes >= 0 || text.EndsWith('-')) throw Error("A comment cannot contain '--' or end with '-'.", start + 4 + Math.Max(dashes, 0));
		Add(new AxtComment(text, parsed: true), start);
		_i = end + 3;
	}

	private void CData() {
		int start = _i;
		// CDATA is only allowed inside an element, never at document level.
		if (_open.Peek() is AxtDocument) throw Error("A CDATA section is not allowed outside the root element.", start);
		int end = Find("]]>", _i + 9, "CDATA section");
		Add(new AxtCData(_s[(start + 9)..end], parsed: true), start);
		_i = end + 3;
	}

	private void DocumentType() {
		int start = _i;
		// A document type is allowed once, before the root element. The references it declares are not
		// resolved: it is only skipped over, its quoted strings, comments and processing instructions included.
		if (_open.Peek() is not AxtDocument document || document.Root is not null || document.Nodes.Any(n => n is AxtDocumentType))
			throw Error("A document type is only allowed once, before the root element.", start);
		// start + 9 is the character right after '<!DOCTYPE'.
		if (start + 9 >= _s.Length || !AxtEscaping.IsWhitespace(_s[start + 9])) throw Error("A space must follow '<!DOCTYPE'.", start + 9);
		// Counts the open '[' of an internal subset. Quoted strings are skipped anywhere, comments
		// and processing instructions only inside the subset, and '>' closes only at depth 0: in
		// "<!DOCTYPE a [<!ENTITY b '>'>]>" the quoted '>' is skipped, the next one is inside the
		// subset, and the final one closes.
		int subset = 0;
		for (int i = start + 9; i < _s.Length; i++) {
			char ch = _s[i];
			if (subset > 0 && string.CompareOrdinal(_s, i, "<!--", 0, 4) == 0) {
				int end = _s.IndexOf("-->", i + 4, StringComparison.Ordinal);
				if (end < 0) throw Error("A comment in the document type is not closed with '-->'.", i);
				// The loop's i++ then lands just after the '-->'.
				i = end + 2;
				continue;
			}
			if (subset > 0 && string.CompareOrdinal(_s, i, "<?", 0, 2) == 0) {
				int end = _s.IndexOf("?>", i + 2, StringComparison.Ordinal);
				if (end < 0) throw Error("A processing instruction in the document type is not closed with '?>'.", i);
				i = end + 1;
				continue;
			}
			if (ch is '"' or '\'') {
				int end = _s.IndexOf(ch, i + 1);
				if (end < 0) throw Error("A quoted string in the document type is not closed.", i);
				i = end;
				continue;
			}
			if (ch == '[') subset++;
			else if (ch == ']') subset--;
			else if (ch == '>' && subset <= 0) {
				// The stored text is everything after '<!DOCTYPE' up to, not including, the
				// closing '>'.
				Add(new AxtDocumentType(_s[(start + 9)..i]), start);
				_i = i + 1;
				return;
			}
		}
		throw Error("The document type is not closed with '>'.", start);
	}

	private void EndTag() {
		int start = _i;
		_i += 2;
		string name = Name("an element name");
		string whitespace = Whitespace();
		if (_i >= _s.Length || _s[_i] != '>') throw Error($"The end tag </{name}> is not closed with '>'.", _i);
		// The document on top means no element is open.
		if (_open.Peek() is not AxtElement element) throw Error($"The end tag </{name}> has no start tag.", start);
		if (element.Name != name) throw Error($"The end tag </{name}> does not match the start tag <{element.Name}>.", start);
		_i++;
		element.SetEndTag(whitespace);
		// The element comes off _open and then its namespace scope, in the order StartTag pushed
		// them.
		_open.Pop();
		EndScope();
	}

	private void StartTag() {
		int start = _i;
		_i++;
		if (_i >= _s.Length || !AxtEscaping.IsNameStart(_s[_i])) throw Error("'<' must start a tag; write '&lt;' for a less-than sign.", start);
		string name = Name("an element name");
		var attributes = new List<AxtAttribute>();
		var starts = new List<int>();
		// Stays null until IsDuplicate switches from searching the list to a set.
		HashSet<string>? names = null;
		string startTagEnd;
		bool empty;
		while (true) {
			string whitespace = Whitespace();
			if (_i >= _s.Length) throw Error($"The start tag <{name}> is not closed with '>'.", start);
			// The whitespace before '>' or '/>' is kept on the element as startTagEnd.
			if (_s[_i] == '>') { startTagEnd = whitespace; empty = false; _i++; break; }
			if (At("/>")) { startTagEnd = whitespace; empty = true; _i += 2; break; }
			// Every attribute needs whitespace before it: '<a b="1"c="2">' fails at c.
			if (whitespace.Length == 0) throw Error($"Attributes of <{name}> must be separated by whitespace.", _i);
			int attributeStart = _i;
			string attributeName = Name("an attribute name");
			string before = Whitespace();
			if (_i >= _s.Length || _s[_i] != '=') throw Error($"The attribute '{attributeName}' needs '=' and a quoted value.", _i);
			_i++;
			string after = Whitespace();
			if (_i >= _s.Length || _s[_i] is not ('"' or '\'')) throw Error($"The value of the attribute '{attributeName}' must be in quotes.", _i);
			char quote = _s[_i];
			int closing = _s.IndexOf(quote, _i + 1);
			if (closing < 0) throw Error($"The value of the attribute '{attributeName}' is not closed.", _i);
			string value = _s[(_i + 1)..closing];
			int less = value.IndexOf('<');
			if (less >= 0) throw Error($"'<' is not allowed in the value of '{attributeName}'; write '&lt;'.", _i + 1 + less);
			CheckReferences(value, _i + 1);
			if (IsDuplicate(attributes, ref names, attributeName))
				throw Error($"The attribute '{attributeName}' is given twice on <{name}>.", attributeStart);
			// Each attribute keeps the whitespace before its name and around '=', its quote
			// character and its raw value, so it can be written back unchanged.
			attributes.Add(new AxtAttribute(whitespace, attributeName, before, after, quote, value));
			starts.Add(attributeStart);
			_i = closing + 1;
		}
		Namespaces(name, start, attributes, starts);
		if (_open.Peek() is AxtDocument document && document.Root is not null)
			throw Error($"A document has one root element; <{name}> comes after <{document.Root.Name}>.", start);
		// _open.Count includes the document: with a limit of 2, the root (count 1) and its child
		// (count 2) pass, and a grandchild (count 3) fails.
		if (_open.Count > _maxDepth) throw Error($"Elements are nested more than {_maxDepth} levels deep (TemplateLimits.MaxDepth).", start);
		var element = new AxtElement(name, startTagEnd, empty);
		foreach (var attribute in attributes) element.AddParsedAttribute(attribute);
		Add(element, start);
		// An empty-element tag has no end tag, so the scope Namespaces pushed is closed at once
		// and the element never goes on _open.
		if (empty) EndScope();
		else _open.Push(element);
	}

	// Whether the attribute is already among the ones made so far of this tag — the list is searched until it
	// has ListedAttributes of them, then a set is used.
	private static bool IsDuplicate(List<AxtAttribute> attributes, ref HashSet<string>? names, string name) {
		// Once made, the set holds every name so far, so a failed Add means a duplicate.
		if (names is not null) return !names.Add(name);
		foreach (var made in attributes) if (made.Name == name) return true;
		// With 8 attributes made and no match, the ninth builds the set (with its own name); from
		// the tenth on only the set is checked.
		if (attributes.Count >= ListedAttributes) {
			names = new HashSet<string>(attributes.Count * 2, StringComparer.Ordinal);
			foreach (var made in attributes) names.Add(made.Name);
			names.Add(name);
		}
		return false;
	}

	// The names must be qualified names; the prefixes the tag declares are bound while the element is open,
	// reserved prefixes and namespaces are refused, used prefixes must be declared (except in a fragment), and
	// no two attributes may resolve to the same namespace and local name.
	private void Namespaces(string name, int start, List<AxtAttribute> attributes, List<int> starts) {
		if (!AxtEscaping.IsQualifiedName(name)) throw Error($"The name '{name}' can have one ':' only, between a prefix and a local name.", start + 1);
		List<string>? declared = null;
		for (int i = 0; i < attributes.Count; i++) {
			var attribute = attributes[i];
			if (!AxtEscaping.IsQualifiedName(attribute.Name)) throw Error($"The name '{attribute.Name}' can have one ':' only, between a prefix and a local name.", starts[i]);
			// "xmlns" declares the default namespace (empty prefix), "xmlns:p" declares p; every
			// other attribute gets null and is skipped here.
			string? prefix = attribute.Name == "xmlns" ? string.Empty : attribute.Prefix == "xmlns" ? attribute.LocalName : null;
			if (prefix is null) continue;
			string value = attribute.Value;
			// Refuses declaring 'xmlns', binding 'xml' to another namespace or another prefix to
			// xml's, and binding anything to the xmlns namespace; 'xmlns:xml' with xml's own
			// namespace passes.
			if (prefix == "xmlns" || ((prefix == "xml") != (value == XmlNamespace)) || value == XmlnsNamespace)
				throw Error($"The declaration '{attribute.Name}' binds a reserved prefix or namespace.", starts[i]);
			// An empty value is only allowed for the default namespace.
			if (prefix.Length > 0 && value.Length == 0) throw Error($"The prefix '{prefix}' cannot be declared with an empty namespace.", starts[i]);
			if (!_namespaces.TryGetValue(prefix, out var bindings)) _namespaces[prefix] = bindings = [];
			bindings.Add(value);
			(declared ??= []).Add(prefix);
		}
		// Pushed even when null, so each start tag leaves exactly one entry for EndScope to pop.
		_declared.Push(declared);
		int colon = name.IndexOf(':');
		string elementPrefix = colon > 0 ? name[..colon] : string.Empty;
		if (elementPrefix == "xmlns") throw Error("An element name cannot have the prefix 'xmlns'.", start + 1, stricterThanXmlReader: true);
		// The tag's own declarations were bound above, so a prefix declared on this element
		// already resolves here.
		if (elementPrefix.Length > 0 && Lookup(elementPrefix) is null && !_fragment) throw Error($"The prefix '{elementPrefix}' is not declared; add xmlns:{elementPrefix}=\"…\".", start + 1);
		// Two attributes of one tag must not resolve to the same namespace and local name under two different
		// prefixes.
		HashSet<(string Namespace, string Local)>? resolved = null;
		for (int i = 0; i < attributes.Count; i++) {
			string prefix = attributes[i].Prefix;
			// Unprefixed attributes and declarations are skipped; 'a:x' and 'b:x' fail when a and
			// b are bound to one namespace.
			if (prefix.Length == 0 || prefix == "xmlns") continue;
			string? uri = Lookup(prefix);
			if (uri is null) {
				if (!_fragment) throw Error($"The prefix '{prefix}' is not declared; add xmlns:{prefix}=\"…\".", starts[i]);
				continue;
			}
			if (!(resolved ??= []).Add((uri, attributes[i].LocalName)))
				throw Error($"The attribute '{attributes[i].Name}' is given twice on <{name}>, under another prefix of the same namespace.", starts[i]);
		}
	}

	private string? Lookup(string prefix) {
		if (prefix == "xml") return XmlNamespace;
		// An empty list means every element that bound the prefix has closed.
		return _namespaces.TryGetValue(prefix, out var bindings) && bindings.Count > 0 ? bindings[^1] : null;
	}

	private void EndScope() {
		var declared = _declared.Pop();
		if (declared is null) return;
		foreach (string prefix in declared) {
			var bindings = _namespaces[prefix];
			// The last binding is the one this element added, since every inner element's bindings
			// were removed when it closed.
			bindings.RemoveAt(bindings.Count - 1);
		}
	}

	private void Add(AxtNode node, int start) {
		// Only the start offset is set here.
		node.SpanStart = start;
		// AddParsed attaches without the insert checks and without marking the document changed.
		_open.Peek().AddParsed(node);
	}

	// A name of an element, an attribute or a processing instruction.
	private string Name(string what) {
		int start = _i;
		if (_i >= _s.Length || !AxtEscaping.IsNameStart(_s[_i])) throw Error($"Expected {what}.", _i);
		_i++;
		while (_i < _s.Length && AxtEscaping.IsNameChar(_s[_i])) _i++;
		return _s[start.._i];
	}

	private string Whitespace() {
		int start = _i;
		while (_i < _s.Length && AxtEscaping.IsWhitespace(_s[_i])) _i++;
		// Returns the shared empty string when there is no whitespace.
		return start == _i ? string.Empty : _s[start.._i];
	}

	// Every '&' of a piece of text must start a reference — the first one that does not is reported.
	private void CheckReferences(string raw, int offset) {
		// Each '&' in turn must begin a reference that TryReference accepts: "a & b" fails at the
		// '&'.
		for (int i = raw.IndexOf('&'); i >= 0; i = raw.IndexOf('&', i + 1)) {
			if (!AxtEscaping.TryReference(raw, i, out _, out _))
				throw Error("'&' must start an entity reference such as '&amp;', '&lt;' or '&#x20AC;'; write '&amp;' for an ampersand.", offset + i);
		}
	}

	private AxtSyntaxException Error(string message, int offset, bool stricterThanXmlReader = false) {
		// The offset is clamped into the source, so a position such as _s.Length for a missing
		// root still maps to a line and column.
		offset = Math.Clamp(offset, 0, _s.Length);
		var (line, column) = AxtDocument.Position(_s, offset);
		return new AxtSyntaxException(message, offset, line, column) { StricterThanXmlReader = stricterThanXmlReader };
	}
}
