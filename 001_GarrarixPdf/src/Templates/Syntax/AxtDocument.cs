using System.Text;

namespace Garrarix.Pdf.Templates.Syntax;

/// <summary>
/// An AXT document: the root container of a syntax tree, which writes back the text it was read from unchanged.
/// </summary>
public sealed class AxtDocument : AxtContainer
{
	/// <summary>
	/// Null means the text is out of date and Layout must rebuild it before _text or _lineStarts
	/// are read.
	/// </summary>
	private string _text;

	private string _indentStep;

	private int[] _lineStarts = new int[1];

	internal AxtDocument()
	{
	}

	/// <summary>
	/// The document's root element, or <c>null</c>.
	/// </summary>
	public AxtElement Root
	{
		get
		{
			foreach (AxtNode node in Nodes)
			{
				if (node is AxtElement element)
					return element;
			}

			return null;
		}
	}

	/// <summary>
	/// Whether the file starts with a UTF-8 byte order mark.
	/// </summary>
	public bool HasByteOrderMark { get; set; }

	/// <summary>
	/// The number of lines in the text.
	/// </summary>
	public int LineCount => Layout()._lineStarts.Length;

	/// <summary>
	/// One level of indentation, as the document uses it.
	/// </summary>
	internal string IndentStep
	{
		get
		{
			AxtDocument document = Layout();
			return document._indentStep ??= FindIndentStep();
		}
	}

	/// <summary>
	/// Parses AXT text.
	/// </summary>
	/// <param name="text">The text to parse.</param>
	/// <returns>The document.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="text"/> is null.</exception>
	public static AxtDocument Parse(string text)
	{
		return Parse(text, null);
	}

	/// <summary>
	/// Parses AXT text under the given limits.
	/// </summary>
	/// <param name="text">The text to parse.</param>
	/// <param name="limits">The limits to read with; <c>null</c> selects the defaults.</param>
	/// <returns>The document.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="text"/> is null.</exception>
	public static AxtDocument Parse(string text, TemplateLimits limits)
	{
		ArgumentNullException.ThrowIfNull(text);

		AxtDocument document = AxtParser.Parse(text, true, limits, false);

		// The parse is refused unless writing the model back gives exactly the input text.
		if (!string.Equals(document.Layout()._text, text, StringComparison.Ordinal))
			throw new InvalidOperationException(
				"The syntax model did not keep the source unchanged.");

		return document;
	}

	/// <summary>
	/// Reads a document from UTF-8 bytes.
	/// </summary>
	/// <param name="utf8">The file's bytes, the byte order mark at the front of them if it has one.</param>
	/// <param name="limits">The limits to read with; <c>null</c> selects the defaults.</param>
	/// <exception cref="AxtSyntaxException">
	/// <para><paramref name="utf8"/>, without its byte order mark, has more bytes than
	/// <see cref="TemplateLimits.MaxTemplateCharacters"/> characters can take in UTF-8; the bytes
	/// are refused before they are read.</para>
	/// <para>-or-</para>
	/// <para>The file is not UTF-8.</para>
	/// </exception>
	public static AxtDocument Load(ReadOnlySpan<byte> utf8, TemplateLimits limits = null)
	{
		bool bom = utf8.StartsWith(Utf8Bom);
		// One UTF-16 character takes at most 3 UTF-8 bytes, so more than 3 × MaxTemplateCharacters
		// bytes cannot fit. A limit of 1000 allows 3000 bytes. The byte order mark is not counted.
		if (limits is not null && utf8.Length - (bom ? 3 : 0) > MaxBytes(limits))
			throw TooLong(limits);

		string text;
		try
		{
			// The strict decoder throws on invalid bytes instead of substituting U+FFFD, which
			// could not be written back unchanged.
			text = StrictUtf8.GetString(bom ? utf8[3..] : utf8);
		}
		catch (DecoderFallbackException exception)
		{
			throw new AxtSyntaxException("The file is not UTF-8.", exception);
		}

		AxtDocument document = Parse(text, limits);
		document.HasByteOrderMark = bom;
		return document;
	}

	/// <summary>
	/// Reads a document from a stream.
	/// </summary>
	/// <exception cref="AxtSyntaxException">
	/// <para><paramref name="stream"/> holds more bytes than <see cref="Load(ReadOnlySpan{byte},
	/// TemplateLimits)"/> accepts; reading stops there.</para>
	/// <para>-or-</para>
	/// <para>The same conditions as <see cref="Load(ReadOnlySpan{byte}, TemplateLimits)"/>.</para>
	/// </exception>
	/// <exception cref="IOException">An error occurred reading <paramref name="stream"/>.</exception>
	public static AxtDocument Load(Stream stream, TemplateLimits limits = null)
	{
		ArgumentNullException.ThrowIfNull(stream);

		using MemoryStream buffer = new MemoryStream();

		if (limits is null)
			stream.CopyTo(buffer);
		else
		{
			// The stream has not yet been checked for a byte order mark, so its 3 bytes are
			// allowed on top of the cap.
			long max = MaxBytes(limits) + Utf8Bom.Length;
			byte[] chunk = new byte[81920];
			int read;
			// At most one byte past max is ever requested, which is enough to prove the stream is
			// too long. With max 3003, a 3004th byte causes the throw. A stream of exactly 3003
			// bytes ends with a read of 0.
			while ((read = stream.Read(chunk, 0, (int)Math.Min(chunk.Length, max + 1 - buffer.Length))) > 0)
			{
				buffer.Write(chunk, 0, read);
				if (buffer.Length > max)
					throw TooLong(limits);
			}
		}

		// GetBuffer can be longer than what was written, so only Length bytes are passed on.
		return Load(buffer.GetBuffer().AsSpan(0, (int)buffer.Length), limits);
	}

	/// <summary>
	/// Returns the file's text.
	/// </summary>
	/// <returns>A value that is equal to the file's text.</returns>
	public override string ToString()
	{
		return Layout()._text;
	}

	internal string Text => _text;

	/// <summary>
	/// Returns the file as UTF-8 bytes, with its byte order mark at the front of them only if it has one.
	/// </summary>
	public byte[] ToUtf8Bytes()
	{
		string text = ToString();

		// The strict encoder throws if the text holds an unpaired surrogate.
		byte[] bytes = new byte[(HasByteOrderMark ? Utf8Bom.Length : 0) + StrictUtf8.GetByteCount(text)];

		if (HasByteOrderMark)
			Utf8Bom.CopyTo(bytes, 0);

		StrictUtf8.GetBytes(text.AsSpan(), bytes.AsSpan(HasByteOrderMark ? Utf8Bom.Length : 0));
		return bytes;
	}

	/// <summary>
	/// Writes the file.
	/// </summary>
	/// <param name="stream">The stream to write to.</param>
	/// <exception cref="ArgumentNullException"><paramref name="stream"/> is null.</exception>
	/// <exception cref="IOException">An error occurred writing to <paramref name="stream"/>.</exception>
	public void Save(Stream stream)
	{
		ArgumentNullException.ThrowIfNull(stream);
		stream.Write(ToUtf8Bytes());
	}

	/// <summary>
	/// Returns the offset of a line and column, capped at the end of that line's text.
	/// </summary>
	/// <param name="line">The line, from 1.</param>
	/// <param name="column">The column, from 1.</param>
	/// <returns>The offset of the character at that line and column.</returns>
	/// <exception cref="ArgumentOutOfRangeException"><paramref name="line"/> is less than 1 or greater than <see cref="LineCount"/>.</exception>
	/// <exception cref="ArgumentOutOfRangeException"><paramref name="column"/> is less than 1.</exception>
	public int GetOffset(int line, int column)
	{
		// Layout comes first because _lineStarts is out of date until the text is rebuilt.
		Layout();
		ArgumentOutOfRangeException.ThrowIfLessThan(line, 1);
		ArgumentOutOfRangeException.ThrowIfGreaterThan(line, _lineStarts.Length);
		ArgumentOutOfRangeException.ThrowIfLessThan(column, 1);

		string text = _text;
		int end = line < _lineStarts.Length ? _lineStarts[line] : text.Length;

		// The line break is stripped "\n" first, then "\r", so a column past the end stops before
		// the break. For line "ab\r\n" at offset 0, any column from 3 on gives 2.
		if (end > _lineStarts[line - 1] && text[end - 1] == '\n')
			end--;

		if (end > _lineStarts[line - 1] && text[end - 1] == '\r')
			end--;

		// The sum is done in long so a very large column cannot overflow before the cap applies.
		return (int)Math.Min((long)_lineStarts[line - 1] + column - 1, end);
	}

	/// <summary>
	/// Returns the innermost node that covers an offset.
	/// </summary>
	/// <param name="offset">An offset into the text.</param>
	/// <returns>The innermost node that covers <paramref name="offset"/>, or <c>null</c> if none of its root's nodes cover it.</returns>
	public AxtNode FindNode(int offset)
	{
		Layout();

		AxtNode found = null;
		AxtContainer container = this;

		while (true)
		{
			// The descent relies on each container's nodes being in text order, with half-open
			// spans that do not overlap.
			AxtNode child = Child(container, offset);
			if (child is null)
				return found;

			found = child;
			if (child is not AxtContainer nested)
				return found;

			container = nested;
		}
	}

	/// <summary>
	/// Returns the innermost node that covers a position.
	/// </summary>
	/// <param name="line">The line, from 1.</param>
	/// <param name="column">The column, from 1.</param>
	/// <returns>The innermost node that covers the position, or <c>null</c> if none of its root's nodes cover it.</returns>
	public AxtNode FindNode(int line, int column)
	{
		// Out-of-range positions return null here rather than the exception GetOffset would throw.
		if (line < 1 || line > LineCount || column < 1)
			return null;

		return FindNode(GetOffset(line, column));
	}

	/// <summary>
	/// Returns the innermost element that covers a position.
	/// </summary>
	/// <param name="line">The line, from 1.</param>
	/// <param name="column">The column, from 1.</param>
	/// <returns>The innermost element that covers the position, or <c>null</c>.</returns>
	public AxtElement FindElement(int line, int column)
	{
		for (AxtNode node = FindNode(line, column); node is not null; node = node.Parent)
		{
			if (node is AxtElement element)
				return element;
		}

		return null;
	}

	/// <summary>
	/// Returns the attribute that covers a position.
	/// </summary>
	/// <param name="line">The line, from 1.</param>
	/// <param name="column">The column, from 1.</param>
	/// <returns>The attribute whose <c>[Start, End)</c> geometry covers the position, or <c>null</c>.</returns>
	public AxtAttribute FindAttribute(int line, int column)
	{
		AxtElement element = FindElement(line, column);
		if (element is null)
			return null;

		int offset = GetOffset(line, column);

		foreach (AxtAttribute attribute in element.Attributes)
		{
			if (offset >= attribute.Start && offset < attribute.End)
				return attribute;
		}

		return null;
	}

	/// <summary>
	/// Returns the element whose name or namespace prefix starts at a position.
	/// </summary>
	/// <param name="line">The line, from 1.</param>
	/// <param name="column">The column, from 1.</param>
	/// <returns>The element, or <c>null</c> if the position is not at the start of an element's name or namespace prefix.</returns>
	public AxtElement ElementAt(int line, int column)
	{
		AxtElement element = FindElement(line, column);
		if (element is null || element.NameSpan.StartLine != line || element.NameSpan.StartColumn != column)
			return null;

		return element;
	}

	private static readonly byte[] Utf8Bom = [0xEF, 0xBB, 0xBF];

	private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

	/// <summary>
	/// The indentation before an element, without line breaks: empty for a child of the document, null when none is known.
	/// </summary>
	internal static string IndentOf(AxtElement element) => element.Parent is AxtDocument
		? string.Empty
		: element.Parent.IndentBefore(element.Parent.IndexOf(element))?.TrimStart('\n', '\r');

	internal static (int Line, int Column) Position(string text, int offset)
	{
		int line = 1;
		int start = 0;

		for (int i = 0; i < offset && i < text.Length; i++)
		{
			if (text[i] == '\n' || (text[i] == '\r' && (i + 1 >= text.Length || text[i + 1] != '\n')))
			{
				line++;
				start = i + 1;
			}
		}

		return (line, offset - start + 1);
	}

	/// <summary>
	/// Forgets what the text is and what indents what, so that both are the gaps and indentation the nodes have now.
	/// </summary>
	internal void Invalidate()
	{
		// _lineStarts is left stale on purpose, because every reader calls Layout, which rebuilds
		// both together.
		_text = null;
		_indentStep = null;
	}

	/// <summary>
	/// The document, with its text rebuilt and positioned for the nodes as they are now when it was forgotten.
	/// </summary>
	internal AxtDocument Layout()
	{
		if (_text is null)
		{
			StringBuilder built = new StringBuilder();
			Write(built);
			_text = built.ToString();
			_lineStarts = LineStarts(_text);
		}

		return this;
	}

	/// <summary>
	/// This uses _lineStarts, so it is valid only after Layout.
	/// </summary>
	internal AxtSpan SpanOf(int start, int end)
	{
		(int startLine, int startColumn) = LineColumn(start);
		(int lastLine, int lastColumn) = LineColumn(end);
		return new AxtSpan(start, end - start, startLine, startColumn, lastLine, lastColumn);
	}

	internal override void CheckInsert(int index, AxtNode node)
	{
		switch (node)
		{
			case AxtElement:
				if (Root is not null)
					throw new InvalidOperationException("A document has one root element.");

				// If the document type sits at or after the insertion point, the root would come
				// before it. With no document type this is -1 and passes.
				if (IndexOfFirst<AxtDocumentType>() >= index)
					throw new InvalidOperationException("The root element must come after the document type.");

				break;
			case AxtText text when !text.IsWhitespace:
				throw new InvalidOperationException("Text is not allowed outside the root element.");
			case AxtText:
				break;
			case AxtCData:
				throw new InvalidOperationException("A CDATA section is not allowed outside the root element.");
			case AxtProcessingInstruction { IsXmlDeclaration: true }:
				if (index != 0 || IndexOfDeclaration() >= 0)
					throw new InvalidOperationException(
						"The XML declaration can only be the very first node of a document, and only once.");

				break;
			case AxtProcessingInstruction:
				break;
			case AxtDocumentType:
				// && binds tighter than ||: the insert is refused if a document type already
				// exists, or if the root lies before the index.
				if (IndexOfFirst<AxtDocumentType>() >= 0 || Root is not null && IndexOf(Root) < index)
					throw new InvalidOperationException("A document type is only allowed once, before the root element.");

				break;
		}

		// This applies to every kind of node. A declaration passes only when none exists, so this
		// never rejects the declaration itself.
		if (index == 0 && IndexOfDeclaration() == 0)
			throw new InvalidOperationException("Nothing can come before the XML declaration.");

		base.CheckInsert(index, node);
	}

	internal override void WriteOpen(StringBuilder text)
	{
		SpanStart = text.Length;
	}

	internal override void WriteClose(StringBuilder text)
	{
		SpanEnd = text.Length;
	}

	private static long MaxBytes(TemplateLimits limits) => 3L * limits.MaxTemplateCharacters;

	private static AxtSyntaxException TooLong(TemplateLimits limits) => new AxtSyntaxException(
		$"The template is longer than the limit of {limits.MaxTemplateCharacters} characters (TemplateLimits.MaxTemplateCharacters).",
		0, 1, 1);

	private int IndexOfDeclaration()
	{
		for (int i = 0; i < Nodes.Count; i++)
		{
			if (Nodes[i] is AxtProcessingInstruction { IsXmlDeclaration: true })
				return i;
		}

		return -1;
	}

	private int IndexOfFirst<T>() where T : AxtNode
	{
		for (int i = 0; i < Nodes.Count; i++)
		{
			if (Nodes[i] is T)
				return i;
		}

		return -1;
	}

	private static int[] LineStarts(string text)
	{
		List<int> starts = new List<int> { 0 };

		for (int i = 0; i < text.Length; i++)
		{
			if (text[i] == '\n' || (text[i] == '\r' && (i + 1 >= text.Length || text[i + 1] != '\n')))
				starts.Add(i + 1);
		}

		return starts.ToArray();
	}

	private static AxtNode Child(AxtContainer container, int offset)
	{
		IReadOnlyList<AxtNode> nodes = container.Nodes;
		int low = 0;
		int high = nodes.Count - 1;

		while (low <= high)
		{
			// The unsigned shift keeps the midpoint correct even if low + high overflows.
			int middle = (low + high) >>> 1;
			AxtNode node = nodes[middle];

			// SpanEnd is exclusive, so an offset on a boundary belongs to the following node.
			if (offset < node.SpanStart)
				high = middle - 1;
			else if (offset >= node.SpanEnd)
				low = middle + 1;
			else
				return node;
		}

		return null;
	}

	private (int Line, int Column) LineColumn(int offset)
	{
		int line = Array.BinarySearch(_lineStarts, offset);
		if (line < 0)
			line = ~line - 1;

		return (line + 1, offset - _lineStarts[line] + 1);
	}

	private string FindIndentStep()
	{
		foreach (AxtElement element in Descendants())
		{
			if (element.Parent is not AxtElement parent)
				continue;

			string outer = IndentOf(parent);
			if (outer is null)
				continue;

			string inner = parent.IndentBefore(parent.IndexOf(element));
			if (inner is null)
				continue;

			string line = AxtText.LastLine(inner).TrimStart('\r', '\n');
			// The step is what the child's indentation adds to its parent's. For example, an outer
			// "  " and a line of "    " give "  ".
			if (line.Length > outer.Length && line.StartsWith(outer, StringComparison.Ordinal))
				return line.Substring(outer.Length);
		}

		// Two spaces is used when no nested element shows a step.
		return "  ";
	}
}
