/*
 * Turns a tree of PdfObject values into PDF syntax bytes on an IBufferWriter. Write and ToBytes
 * enter WriteValue at depth 0, which picks a writer by runtime type and recurses through arrays
 * and dictionaries with depth plus one. Streams go through WriteStream, which writes the
 * dictionary with its /Length forced to the data's length and then the raw bytes. Each leaf writer
 * asks GetSpan for a worst-case span, fills part of it, then calls Advance once with the count
 * used, so every GetSpan is paired with one Advance.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Globalization;
using System.Text;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Writing;

/// <summary>
/// Writes PDF objects in the syntax that ISO 32000-1 defines.
/// </summary>
/// <remarks>
/// <para>
/// Reals use the <c>R</c> round-trip formatter. PDF has no E notation, so values that format
/// with an exponent are written out in full. Name bytes outside the regular set are escaped as
/// <c>#xx</c>. Strings are written in the form they were parsed from, hexadecimal or literal.
/// </para>
/// </remarks>
public static class PdfObjectWriter
{
    /// <summary>
    /// The deepest that arrays and dictionaries may nest; beyond it a document is taken to be
    /// too deep or to contain itself.
    /// </summary>
    private const int MaxDepth = 256;

    public static void Write(IBufferWriter<byte> writer, PdfObject value)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(value);
        // Depth starts at 0, so the top-level object and up to 256 nested container levels are
        // accepted.
        WriteValue(writer, value, 0);
    }

    public static byte[] ToBytes(PdfObject value)
    {
        var buffer = new ArrayBufferWriter<byte>();
        Write(buffer, value);
        // The ArrayBufferWriter is local, so the returned array belongs only to the caller.
        return buffer.WrittenSpan.ToArray();
    }

    internal static void WriteValue(IBufferWriter<byte> writer, PdfObject value, int depth)
    {
        // The check runs before the type switch, so even a leaf at depth 257 throws; a
        // self-containing array fails here instead of recursing forever.
        if (depth > MaxDepth)
        {
            throw new InvalidOperationException("Arrays and dictionaries nest deeper than " + MaxDepth + " levels, or contain themselves.");
        }

        switch (value)
        {
            case PdfNull:
                writer.Write("null"u8);
                break;
            case PdfBoolean boolean:
                writer.Write(boolean.Value ? "true"u8 : "false"u8);
                break;
            case PdfInteger integer:
                WriteInteger(writer, integer.Value);
                break;
            case PdfReal real:
                WriteReal(writer, real.Value);
                break;
            case PdfName name:
                WriteName(writer, name.Bytes);
                break;
            case PdfString text:
                if (text.IsHex)
                {
                    WriteHexString(writer, text.Bytes);
                }
                else
                {
                    WriteLiteralString(writer, text.Bytes);
                }

                break;
            case PdfReference reference:
                WriteReference(writer, reference.Id);
                break;
            case PdfArray array:
                writer.Write("["u8);
                for (var i = 0; i < array.Count; i++)
                {
                    // A space is written only between elements, so an empty array comes out as
                    // "[]".
                    if (i > 0)
                    {
                        writer.Write(" "u8);
                    }

                    WriteValue(writer, array[i], depth + 1);
                }

                writer.Write("]"u8);
                break;
            case PdfDictionary dictionary:
                // The dictionary is written at the same depth; WriteDictionary adds one for its
                // entries.
                WriteDictionary(writer, dictionary, depth, null);
                break;
            case PdfStream stream:
                // RawData is written byte for byte, without encoding or filtering.
                WriteStream(writer, stream.Dictionary, stream.RawData.Span, depth);
                break;
            default:
                throw new ArgumentException("Unknown object type " + value.GetType().Name + ".", nameof(value));
        }
    }

    /// <summary>
    /// Writes a stream object. Its <c>/Length</c> is always the length of the data actually
    /// written, whatever the dictionary says.
    /// </summary>
    internal static void WriteStream(
        IBufferWriter<byte> writer, PdfDictionary dictionary, ReadOnlySpan<byte> data, int depth = 0)
    {
        // The override comes from the span, so 5 bytes of data always yield /Length 5, whatever
        // the dictionary holds.
        WriteDictionary(writer, dictionary, depth, data.Length);
        // The line ends around the data are outside the counted /Length.
        writer.Write("\nstream\n"u8);
        writer.Write(data);
        writer.Write("\nendstream"u8);
    }

    /// <summary>
    /// Writes a dictionary. With <paramref name="lengthOverride"/>, its <c>/Length</c> entry is
    /// replaced by that value, or added when the dictionary has none.
    /// </summary>
    internal static void WriteDictionary(IBufferWriter<byte> writer, PdfDictionary dictionary, int depth, long? lengthOverride)
    {
        writer.Write("<<"u8);
        var first = true;
        var lengthWritten = false;
        foreach ((PdfName key, PdfObject entry) in dictionary)
        {
            if (!first)
            {
                writer.Write(" "u8);
            }

            first = false;
            WriteName(writer, key.Bytes);
            writer.Write(" "u8);

            // An existing /Length keeps its position among the keys, but its stored value is never
            // written.
            if (lengthOverride is { } length && key.Equals(PdfName.Length))
            {
                WriteInteger(writer, length);
                lengthWritten = true;
            }
            else
            {
                WriteValue(writer, entry, depth + 1);
            }
        }

        // With no /Length key, the entry is appended last; an empty dictionary with an override of
        // 5 gives "<</Length 5>>", and no space is written because nothing came before it.
        if (lengthOverride is { } wanted && !lengthWritten)
        {
            if (!first)
            {
                writer.Write(" "u8);
            }

            writer.Write("/Length "u8);
            WriteInteger(writer, wanted);
        }

        writer.Write(">>"u8);
    }

    internal static void WriteReference(IBufferWriter<byte> writer, PdfObjectId id)
    {
        // Object 12, generation 0 is written as "12 0 R".
        WriteInteger(writer, id.Number);
        writer.Write(" "u8);
        WriteInteger(writer, id.Generation);
        writer.Write(" R"u8);
    }

    internal static void WriteInteger(IBufferWriter<byte> writer, long value)
    {
        // long.MinValue needs 20 characters, so the TryFormat result is never false and is not
        // checked.
        var span = writer.GetSpan(20);
        Utf8Formatter.TryFormat(value, span, out var written); // 20 bytes holds any 64-bit integer
        writer.Advance(written);
    }

    internal static void WriteReal(IBufferWriter<byte> writer, double value)
    {
        // NaN and both infinities throw before anything is reserved or advanced.
        if (!double.IsFinite(value))
        {
            throw new ArgumentException("PDF has no syntax for the real number " + value + ".", nameof(value));
        }

        var span = writer.GetSpan(64);
        value.TryFormat(span, out var written, "R", CultureInfo.InvariantCulture);

        // PDF has no exponent in a real.
        if (span[..written].IndexOfAny((byte)'E', (byte)'e') >= 0)
        {
            // R uses an exponent only for very large or very small magnitudes, e.g. 1E+20 becomes
            // "100000000000000000000.0", and 1E-05 becomes "0.00001". Digits beyond the tenth
            // decimal place are lost, so 1E-12 comes out as zero.
            var plain = Math.Abs(value) >= 1
                ? value.ToString("F1", CultureInfo.InvariantCulture)
                : value.ToString("0.0#########", CultureInfo.InvariantCulture);

            if (plain.Length > span.Length)
            {
                // Nothing has been advanced yet, so replacing the span just discards the exponent
                // form.
                span = writer.GetSpan(plain.Length);
            }

            // Invariant-culture digits, signs and points are all ASCII, one byte per char.
            written = Encoding.ASCII.GetBytes(plain, span);
        }
        else if (span[..written].IndexOf((byte)'.') < 0)
        {
            // A real whose round trip needs no fraction would parse back as an integer.
            span[written++] = (byte)'.';
            // 3.0 formats as "3" under R and is written "3.0"; the 64-byte span leaves room for
            // the two extra bytes.
            span[written++] = (byte)'0';
        }

        writer.Advance(written);
    }

    internal static void WriteName(IBufferWriter<byte> writer, ReadOnlySpan<byte> bytes)
    {
        // The worst case is every byte escaped as three bytes, plus the leading slash.
        var span = writer.GetSpan(1 + bytes.Length * 3);
        span[0] = (byte)'/';
        var written = 1;

        foreach (var b in bytes)
        {
            // A space (0x20) becomes "#20", and '#' itself becomes "#23", so a reader can decode
            // the name back to the same bytes.
            if (IsRegularNameByte(b))
            {
                span[written++] = b;
            }
            else
            {
                span[written++] = (byte)'#';
                span[written++] = HexDigit(b >> 4);
                span[written++] = HexDigit(b & 0xF);
            }
        }

        writer.Advance(written);
    }

    internal static void WriteLiteralString(IBufferWriter<byte> writer, ReadOnlySpan<byte> bytes)
    {
        // The worst case is every byte escaped to two bytes, plus both parentheses.
        var span = writer.GetSpan(2 + bytes.Length * 2);
        span[0] = (byte)'(';
        var written = 1;

        foreach (var b in bytes)
        {
            switch (b)
            {
                // Escaping parentheses keeps unbalanced ones from ending the string early.
                case (byte)'(' or (byte)')' or (byte)'\\':
                    span[written++] = (byte)'\\';
                    span[written++] = b;
                    break;
                // A bare carriage return would be read back as a line feed, so it is escaped; line
                // feeds and non-ASCII bytes pass through unchanged.
                case (byte)'\r':
                    span[written++] = (byte)'\\';
                    span[written++] = (byte)'r';
                    break;
                default:
                    span[written++] = b;
                    break;
            }
        }

        span[written++] = (byte)')';
        writer.Advance(written);
    }

    internal static void WriteHexString(IBufferWriter<byte> writer, ReadOnlySpan<byte> bytes)
    {
        var span = writer.GetSpan(2 + bytes.Length * 2);
        span[0] = (byte)'<';
        var written = 1;

        foreach (var b in bytes)
        {
            // Two uppercase digits per byte, high nibble first: 0xAB is written "AB".
            span[written++] = HexDigit(b >> 4);
            span[written++] = HexDigit(b & 0xF);
        }

        span[written++] = (byte)'>';
        writer.Advance(written);
    }

    /// <summary>
    /// Regular bytes are printable ASCII from 0x21 to 0x7E, minus '#' and the PDF delimiters.
    /// </summary>
    private static bool IsRegularNameByte(byte b) =>
        b is > 0x20 and < 0x7F && b != (byte)'#'
        && b != (byte)'/' && b != (byte)'%' && b != (byte)'('
        && b != (byte)')' && b != (byte)'<' && b != (byte)'>'
        && b != (byte)'[' && b != (byte)']' && b != (byte)'{' && b != '}';

    /// <summary>
    /// Maps 0 to 15 onto '0' to '9' and 'A' to 'F'.
    /// </summary>
    private static byte HexDigit(int value) => (byte)(value < 10 ? '0' + value : 'A' + value - 10);
}
