namespace Garrarix.Pdf.Templates.Syntax;

/// <summary>
/// Raised when the text of a document is not well-formed AXT; carries the offset, line and column where reading
/// stopped.
/// </summary>
public sealed class AxtSyntaxException : FormatException
{
	/// <summary>Raised at a position of the text.</summary>
	public AxtSyntaxException(string message, int offset, int line, int column)
		: base(line > 0 ? $"({line},{column}): {message}" : message)
	{
		Offset = offset;
		Line = line;
		Column = column;
	}

	/// <summary>Raised before the text could be read, such as for bytes that are not UTF-8.</summary>
	public AxtSyntaxException(string message, Exception inner)
		: base(message, inner)
	{
	}

	/// <summary>The offset in characters where reading stopped.</summary>
	public int Offset { get; }

	/// <summary>The line, counted from one, where reading stopped; zero when no position is known.</summary>
	public int Line { get; }

	/// <summary>The column, counted from one, where reading stopped; zero when no position is known.</summary>
	public int Column { get; }

	/// <summary>
	/// True when the text is refused by this reader alone, while <see cref="System.Xml.XmlReader"/> would take it.
	/// </summary>
	public bool StricterThanXmlReader { get; init; }
}
