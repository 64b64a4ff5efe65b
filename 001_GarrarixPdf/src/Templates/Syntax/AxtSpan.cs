namespace Garrarix.Pdf.Templates.Syntax;

/// <summary>
/// Where a piece of a document stands in its text: the offset and length in characters, and the line and column,
/// both counted from one, of its first character and of the character just after it.
/// </summary>
/// <param name="Start">The offset of the first character.</param>
/// <param name="Length">The number of characters.</param>
/// <param name="StartLine">The line of the first character.</param>
/// <param name="StartColumn">The column of the first character.</param>
/// <param name="EndLine">The line of the character just after the piece.</param>
/// <param name="EndColumn">The column of the character just after the piece.</param>
public readonly record struct AxtSpan(int Start, int Length, int StartLine, int StartColumn, int EndLine, int EndColumn)
{
	/// <summary>The offset of the character just after the piece.</summary>
	public int End => Start + Length;

	/// <summary>Whether the character at <paramref name="line"/> and <paramref name="column"/>, both counted from one, lies in the piece.</summary>
	public bool Contains(int line, int column) =>
		(line > StartLine || line == StartLine && column >= StartColumn)
		&& (line < EndLine || line == EndLine && column < EndColumn);
}
