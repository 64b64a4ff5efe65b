using System.Buffers;
using System.Globalization;

namespace Garrarix.Pdf.Forms;

/// <summary>
/// Streaming PDF content-stream writer. Callers emit operators positionally
/// (<c>w.Op("q")</c>, <c>w.String(...)</c>, <c>w.Op("rg", r, g, b)</c>) instead
/// of hand-placing <c>"(" + … + ")"</c> at every call site.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="String"/> and <see cref="Hex"/> take the font's glyph-CODE bytes,
/// never code points.
/// </para>
/// <para>
/// PDF-string escaping: <c>()</c>, <c>\</c>, CR, LF each get an escape — see the
/// <see cref="String"/> comment. All other bytes are passed through verbatim.
/// </para>
/// </remarks>
internal sealed class ContentWriter
{
    /// <summary>
    /// Written is a view over this buffer. A later write may grow and move the storage, so read it
    /// only once writing is finished.
    /// </summary>
    private readonly ArrayBufferWriter<byte> _buffer = new(256);

    /// <summary>The bytes written so far (a live view into the internal buffer).</summary>
    public ReadOnlySpan<byte> Written => _buffer.WrittenSpan;

    /// <summary>
    /// Appends <paramref name="text"/> byte-for-byte (each UTF-16 char cast to a
    /// byte — PDF syntax is ASCII) with no operator framing — raw content bytes.
    /// </summary>
    public ContentWriter Raw(string text)
    {
        // Each char is cast to a byte, so only its low 8 bits are written. GetSpan may return more
        // room than asked; Advance commits exactly text.Length bytes.
        var span = _buffer.GetSpan(text.Length);
        for (int i = 0; i < text.Length; i++)
            span[i] = (byte)text[i];
        _buffer.Advance(text.Length);
        return this;
    }

    /// <summary>Appends raw bytes verbatim (no encoding, no framing).</summary>
    public ContentWriter Raw(ReadOnlySpan<byte> bytes)
    {
        _buffer.Write(bytes);
        return this;
    }

    /// <summary>
    /// Emits <paramref name="operands"/> as number tokens, each followed by a
    /// single space, then the operator keyword and a trailing newline. Does NOT
    /// append a space after the operator.
    /// </summary>
    public ContentWriter Op(string op, params ReadOnlySpan<double> operands)
    {
        foreach (var v in operands)
            Raw(FormCos.Format(v)).Raw(" ");
        return Raw(op).Raw("\n");
    }

    /// <summary>
    /// Writes a PDF name object: <c>/</c> + UTF-8 body with every byte outside
    /// the regular-characters set emitted <c>#XX</c> UPPERCASE, then a TRAILING
    /// space. The regular set: <c>!</c>–<c>~</c> excluding the delimiters
    /// <c># % ( ) / &lt; &gt; [ ] { }</c>. Used for resource/state/XObject/
    /// appearance state names.
    /// </summary>
    public ContentWriter Name(string name)
    {
        Raw("/");
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name))
        {
            // 35, 37, 40, 41, 47, 60, 62, 91, 93, 123 and 125 are the ASCII codes of # % ( ) / < >
            // [ ] { }. Bytes 0–32 and 127–255 are also escaped, so "A B" becomes /A#20B.
            bool regular = b is > 32 and < 127
                && b is not (35 or 37 or 40 or 41 or 47 or 60 or 62 or 91 or 93 or 123 or 125);
            if (!regular)
                Raw("#").Raw(b.ToString("X2", CultureInfo.InvariantCulture));
            else
                Raw([b]);
        }
        // The trailing space keeps the next token from running into the name.
        return Raw(" ");
    }

    /// <summary>
    /// A PDF literal string: escapes <c>(</c> <c>)</c> <c>\</c> by prefixing a
    /// backslash, writes CR as the two characters <c>\r</c> and LF as the two
    /// characters <c>\n</c>, passes every other byte through unchanged, then
    /// wraps the result in parens.
    /// </summary>
    public ContentWriter String(ReadOnlySpan<byte> codes)
    {
        Raw("(");
        foreach (byte c in codes)
        {
            switch (c)
            {
                // An unescaped paren would unbalance the string and could end it early, and a bare
                // backslash would start an escape sequence.
                case (byte)'(' or (byte)')' or (byte)'\\':
                    Span<byte> e = [(byte)'\\', c];
                    Raw(e);
                    break;
                // A raw end-of-line inside a literal string is read back as a single LF, so CR and
                // LF are escaped to survive unchanged.
                case (byte)'\r':
                    Raw("\\r");
                    break;
                case (byte)'\n':
                    Raw("\\n");
                    break;
                default:
                    Span<byte> raw = [c];
                    Raw(raw);
                    break;
            }
        }
        return Raw(")");
    }

    /// <summary>
    /// An uppercase hexstring of glyph codes, two hex digits per byte, wrapped
    /// in angle brackets.
    /// </summary>
    public ContentWriter Hex(ReadOnlySpan<byte> codes)
    {
        Raw("<");
        foreach (byte c in codes) Raw(c.ToString("X2", CultureInfo.InvariantCulture));
        return Raw(">");
    }

    /// <summary>
    /// <c>g</c>/<c>rg</c>/<c>k</c> (fill) or <c>G</c>/<c>RG</c>/<c>K</c> (stroke)
    /// by component count: one component (DeviceGray), three (DeviceRGB), four
    /// (DeviceCMYK). A null array or any other component count emits nothing.
    /// </summary>
    public ContentWriter FillColor(double[] components) =>
        Color(components, gray: "g", rgb: "rg", cmyk: "k");

    public ContentWriter StrokeColor(double[] components) =>
        Color(components, gray: "G", rgb: "RG", cmyk: "K");

    /// <summary>
    /// A null array makes the switch value null, and it hits the default arm. Two components, or
    /// five or more, also emit nothing.
    /// </summary>
    private ContentWriter Color(double[] components, string gray, string rgb, string cmyk) =>
        components?.Length switch
        {
            1 => Op(gray, components[0]),
            3 => Op(rgb, components[0], components[1], components[2]),
            4 => Op(cmyk, components[0], components[1], components[2], components[3]),
            _ => this,
        };
}
