using System.Text;

namespace Garrarix.Pdf.EInvoice;

/// <summary>A text composed by successive appendings that still remembers how long its last part is.</summary>
internal sealed class TextParts
{
    private readonly StringBuilder _text;

    public TextParts(string first)
    {
        _text = new StringBuilder(first);
        // LastLength starts at the constructor's part, so it is meaningful before any Append.
        // Appending "" sets it to 0.
        LastLength = first.Length;
    }

    /// <summary>The length, in characters, of the last part appended — not of the whole text.</summary>
    public int LastLength { get; private set; }

    /// <summary>Adds a part at the end.</summary>
    public void Append(string part)
    {
        _text.Append(part);
        LastLength = part.Length;
    }

    public override string ToString() => _text.ToString();
}
