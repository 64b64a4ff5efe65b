/*
 * Splits a page description's bytes into operators and their operands for a caller that handles
 * one operator at a time. Each call to Next clears the caller's list, fills it with the operands
 * read before the next bare word, and returns that word, so the list must be used before the
 * following call. Numbers, names, strings, arrays and dictionaries become Operand values, and
 * malformed or unexpected bytes are passed over rather than thrown on. After Next returns the word
 * that opens inline image data, ReadInlineImageData reads the raw bytes from the same shared
 * position and moves it past the closing EI.
 */
using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.Designer.Rendering;

// One operand of a page description. A string keeps its decoded bytes and the font applies
// the encoding; a name keeps its text; arrays and dictionaries keep their items.
internal readonly struct Operand
{
    /// <summary>
    /// Number carries numeric and boolean values and Value carries the name, bytes, list or
    /// dictionary; the unused one is 0 or null.
    /// </summary>
    Operand(OperandKind kind, double number, object value)
    {
        Kind = kind;
        Number = number;
        Value = value;
    }

    public OperandKind Kind { get; }
    public double Number { get; }
    public object Value { get; }

    /// <summary>
    /// Each typed accessor returns null unless Kind matches, so a caller can test the result
    /// instead of checking Kind first.
    /// </summary>
    public string Name => Kind == OperandKind.Name ? (string)Value : null;
    public byte[] Bytes => Kind == OperandKind.String ? (byte[])Value : null;
    public List<Operand> Array => Kind == OperandKind.Array ? (List<Operand>)Value : null;
    public Dictionary<string, Operand> Dictionary => Kind == OperandKind.Dictionary
        ? (Dictionary<string, Operand>)Value
        : null;

    public static Operand FromNumber(double value) => new(OperandKind.Number, value, null);
    public static Operand FromName(string value) => new(OperandKind.Name, 0, value);
    public static Operand FromString(byte[] value) => new(OperandKind.String, 0, value);
    public static Operand FromArray(List<Operand> value) => new(OperandKind.Array, 0, value);

    public static Operand FromDictionary(Dictionary<string, Operand> value) =>
        new(OperandKind.Dictionary, 0, value);

    /// <summary>
    /// A boolean is stored as 1 or 0 in Number and has no accessor of its own.
    /// </summary>
    public static Operand FromBoolean(bool value) => new(OperandKind.Boolean, value ? 1 : 0, null);
    /// <summary>
    /// One shared instance serves the null keyword and also every unrecognized word inside an array
    /// or dictionary.
    /// </summary>
    public static Operand Null { get; } = new(OperandKind.Null, 0, null);
}

// Reads a page description: a postfix stream of operands and operators, in dictionaries,
// names, strings and inline images.
internal sealed class ContentLexer
{
    /// <summary>
    /// Next starts at depth 0 and each array or dictionary opening adds one, so 32 nested levels
    /// are read and a 33rd opening ends all further reading through Skip.
    /// </summary>
    const int MaxDepth = 32;

    readonly byte[] data;
    /// <summary>
    /// Read offset into data, shared by Next and ReadInlineImageData; every step in this class
    /// moves it forward or leaves it in place.
    /// </summary>
    int position;

    public ContentLexer(byte[] data)
    {
        this.data = data;
    }

    /// <summary>
    /// Returns the next operator word with its operands in the list, or null once data is
    /// exhausted; operands after the last operator stay in the list alongside the null result.
    /// </summary>
    public string Next(List<Operand> operands)
    {
        operands.Clear();
        while (true)
        {
            SkipWhitespace();
            if (position >= data.Length)
            {
                return null;
            }

            var value = data[position];
            // A bare word that starts with a byte unable to begin a number is either a keyword
            // operand or the operator that ends this call, so words such as T* or ' count as
            // operators.
            if (IsRegular(value) && !IsNumberStart(value))
            {
                var word = ReadWord();
                switch (word)
                {
                    case "true":
                        operands.Add(Operand.FromBoolean(true));
                        break;
                    case "false":
                        operands.Add(Operand.FromBoolean(false));
                        break;
                    case "null":
                        operands.Add(Operand.Null);
                        break;
                    default:
                        return word;
                }

                continue;
            }

            // Comments and stray bytes such as an unmatched ] or ) produce no operand and are
            // simply passed over.
            if (ReadOperand(0) is { } operand)
            {
                operands.Add(operand);
            }
        }
    }

    // Immediate data between ID and EI, measured so binary data cannot end the stream.
    public ReadOnlyMemory<byte> ReadInlineImageData(int? length = null)
    {
        // One whitespace byte after the ID word separates it from the data; any further whitespace
        // counts as data.
        if (position < data.Length && IsWhitespace(data[position]))
        {
            position++;
        }

        var start = position;
        // A declared length is used only when it fits in the remaining bytes and is followed,
        // after optional whitespace, by a standalone EI. With data \x01\x02 EI and length 2, end
        // lands on the space, moves on to E, and exactly two bytes are returned; otherwise the
        // scan below runs.
        if (length is { } measured && measured >= 0 && measured <= data.Length - start)
        {
            var end = start + measured;
            while (end < data.Length && IsWhitespace(data[end]))
            {
                end++;
            }

            if (end + 1 < data.Length && data[end] == 'E' && data[end + 1] == 'I'
                && (end + 2 >= data.Length || IsWhitespace(data[end + 2]) || IsDelimiter(data[end + 2])))
            {
                position = end + 2;
                return data.AsMemory(start, measured);
            }
        }

        for (var i = start; i + 1 < data.Length; i++)
        {
            if (data[i] == 'E' && data[i + 1] == 'I'
                && (i == start || IsWhitespace(data[i - 1]))
                && (i + 2 >= data.Length || IsWhitespace(data[i + 2]) || IsDelimiter(data[i + 2])))
            {
                // The whitespace before EI is not part of the data.
                var end = i > start && IsWhitespace(data[i - 1]) ? i - 1 : i;
                position = i + 2;
                return data.AsMemory(start, end - start);
            }
        }

        // With no closing EI, everything left is taken as image data and the lexer is exhausted,
        // so the next call to Next returns null.
        position = data.Length;
        return data.AsMemory(start);
    }

    /// <summary>
    /// Reads one operand at position, recursing through arrays and dictionaries; it returns null
    /// for comments, stray bytes and end of data, and the caller keeps looping.
    /// </summary>
    Operand? ReadOperand(int depth)
    {
        SkipWhitespace();
        if (position >= data.Length)
        {
            return null;
        }

        switch (data[position])
        {
            case (byte)'/':
                position++;
                return Operand.FromName(ReadName());
            case (byte)'(':
                position++;
                return Operand.FromString(ReadLiteralString());
            case (byte)'<':
                // A double << opens a dictionary and a single < opens a hex string.
                if (position + 1 < data.Length && data[position + 1] == '<')
                {
                    position += 2;
                    return depth < MaxDepth ? ReadDictionary(depth + 1) : Skip();
                }

                position++;
                return Operand.FromString(ReadHexString());
            case (byte)'[':
                position++;
                return depth < MaxDepth ? ReadArray(depth + 1) : Skip();
            case (byte)'%':
                SkipComment();
                return null;
            default:
                if (IsNumberStart(data[position]))
                {
                    return Operand.FromNumber(ReadNumber());
                }

                // Any other byte, such as ], ), { or }, is consumed so that the caller's loop
                // always advances.
                position++;
                return null;
        }
    }

    Operand? Skip()
    {
        // Too deeply nested to trust; the remainder cannot be interpreted anyway.
        position = data.Length;
        return null;
    }

    /// <summary>
    /// Reads items until ] or end of data, and an unterminated array keeps what was read. Bare
    /// words here are never operators: true and false become booleans, and any other word becomes
    /// Null.
    /// </summary>
    Operand ReadArray(int depth)
    {
        var items = new List<Operand>();
        while (true)
        {
            SkipWhitespace();
            if (position >= data.Length)
            {
                break;
            }

            if (data[position] == ']')
            {
                position++;
                break;
            }

            if (IsRegular(data[position]) && !IsNumberStart(data[position]))
            {
                var word = ReadWord();
                items.Add(word == "true" ? Operand.FromBoolean(true)
                    : word == "false" ? Operand.FromBoolean(false)
                    : Operand.Null);
            }
            else if (ReadOperand(depth) is { } operand)
            {
                items.Add(operand);
            }
        }

        return Operand.FromArray(items);
    }

    /// <summary>
    /// Reads name keys, each followed by one value, until &gt;; anything that is not a name key is
    /// read and discarded. A repeated key keeps its last value, and a key whose value is missing or
    /// unreadable is left out.
    /// </summary>
    Operand ReadDictionary(int depth)
    {
        var items = new Dictionary<string, Operand>(StringComparer.Ordinal);
        while (true)
        {
            SkipWhitespace();
            if (position >= data.Length)
            {
                break;
            }

            var value = data[position];
            if (value == '>')
            {
                // Consumes the closing pair, clamped so position never passes the end of data.
                position = Math.Min(data.Length, position + 2);
                break;
            }

            if (value != '/')
            {
                if (IsRegular(value) && !IsNumberStart(value))
                {
                    ReadWord();
                }
                else
                {
                    ReadOperand(depth);
                }

                continue;
            }

            position++;
            var key = ReadName();
            SkipWhitespace();
            if (position < data.Length && IsRegular(data[position]) && !IsNumberStart(data[position]))
            {
                var word = ReadWord();
                items[key] = word == "true" ? Operand.FromBoolean(true)
                    : word == "false" ? Operand.FromBoolean(false)
                    : Operand.Null;
            }
            else if (ReadOperand(depth) is { } operand)
            {
                items[key] = operand;
            }
        }

        return Operand.FromDictionary(items);
    }

    /// <summary>
    /// Decodes a #xx escape into one character and maps every other byte straight to the char of
    /// the same value. For example, /A#20B gives A B, and a # not followed by two hex digits stays
    /// literal. Reading stops at whitespace or a delimiter, so / alone gives an empty name.
    /// </summary>
    string ReadName()
    {
        var builder = new StringBuilder();
        while (position < data.Length && IsRegular(data[position]))
        {
            var value = data[position++];
            if (value == '#' && position + 1 < data.Length)
            {
                var high = HexValue(data[position]);
                var low = HexValue(data[position + 1]);
                if (high >= 0 && low >= 0)
                {
                    builder.Append((char)((high << 4) | low));
                    position += 2;
                    continue;
                }
            }

            builder.Append((char)value);
        }

        return builder.ToString();
    }

    string ReadWord()
    {
        var start = position;
        while (position < data.Length && IsRegular(data[position]))
        {
            position++;
        }

        return Encoding.Latin1.GetString(data, start, position - start);
    }

    /// <summary>
    /// Consumes the start byte and then any run of digits, dots and signs, so text such as 1.2.3 or
    /// 5-3 is taken whole, fails the parse below, and gives 0.
    /// </summary>
    double ReadNumber()
    {
        var start = position;
        position++;
        while (position < data.Length
               && (IsDigit(data[position]) || data[position] == '.' || data[position] is (byte)'-' or (byte)'+'))
        {
            position++;
        }

        var text = data.AsSpan(start, position - start);
        // Repeated leading signs collapse to the last one: --5 becomes -5 and +-3 becomes -3.
        while (text.Length > 1 && text[0] is (byte)'-' or (byte)'+' && text[1] is (byte)'-' or (byte)'+')
        {
            text = text[1..];
        }

        // Only the first 64 bytes are parsed, each widened to a char for the invariant-culture
        // parser.
        Span<char> chars = stackalloc char[Math.Min(text.Length, 64)];
        for (var i = 0; i < chars.Length; i++)
        {
            chars[i] = (char)text[i];
        }

        // An unparsable, infinite or NaN result becomes 0 instead of failing.
        return double.TryParse(chars, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && double.IsFinite(value)
                ? value
                : 0;
    }

    /// <summary>
    /// Called after the opening (; depth counts unescaped parentheses so balanced pairs stay in the
    /// string, for example (a(b)c) yields a(b)c. An unterminated string returns what was read.
    /// </summary>
    byte[] ReadLiteralString()
    {
        var bytes = new List<byte>();
        var depth = 1;
        while (position < data.Length)
        {
            var value = data[position++];
            switch (value)
            {
                case (byte)'(':
                    depth++;
                    bytes.Add(value);
                    break;
                case (byte)')':
                    if (--depth == 0)
                    {
                        return bytes.ToArray();
                    }

                    bytes.Add(value);
                    break;
                case (byte)'\\':
                    ReadEscape(bytes);
                    break;
                default:
                    bytes.Add(value);
                    break;
            }
        }

        return bytes.ToArray();
    }

    /// <summary>
    /// Handles the byte after a backslash. Named escapes map to control bytes, and up to three
    /// octal digits form one byte (\101 gives 65). A backslash before a line end joins the lines
    /// and adds nothing, and any other byte is kept without its backslash.
    /// </summary>
    void ReadEscape(List<byte> bytes)
    {
        if (position >= data.Length)
        {
            return;
        }

        var value = data[position++];
        switch (value)
        {
            case (byte)'n':
                bytes.Add(0x0A);
                break;
            case (byte)'r':
                bytes.Add(0x0D);
                break;
            case (byte)'t':
                bytes.Add(0x09);
                break;
            case (byte)'b':
                bytes.Add(0x08);
                break;
            case (byte)'f':
                bytes.Add(0x0C);
                break;
            case (byte)'(' or (byte)')' or (byte)'\\':
                bytes.Add(value);
                break;
            case >= (byte)'0' and <= (byte)'7':
                var octal = value - '0';
                for (var digits = 0; digits < 2 && position < data.Length
                                                && data[position] is >= (byte)'0' and <= (byte)'7'; digits++)
                {
                    octal = (octal * 8) + (data[position++] - '0');
                }

                bytes.Add((byte)octal);
                break;
            case (byte)'\r':
                if (position < data.Length && data[position] == (byte)'\n')
                {
                    position++;
                }

                break;
            case (byte)'\n':
                break;
            default:
                bytes.Add(value);
                break;
        }
    }

    /// <summary>
    /// Called after the opening &lt;; non-hex bytes such as whitespace are ignored and the
    /// remaining digits pair up into bytes. An odd final digit is padded with 0, so &lt;A1B&gt;
    /// yields 0xA1 0xB0.
    /// </summary>
    byte[] ReadHexString()
    {
        var bytes = new List<byte>();
        var high = -1;
        while (position < data.Length)
        {
            var value = data[position++];
            if (value == '>')
            {
                break;
            }

            var digit = HexValue(value);
            if (digit < 0)
            {
                continue;
            }

            if (high < 0)
            {
                high = digit;
            }
            else
            {
                bytes.Add((byte)((high << 4) | digit));
                high = -1;
            }
        }

        if (high >= 0)
        {
            bytes.Add((byte)(high << 4));
        }

        return bytes.ToArray();
    }

    /// <summary>
    /// Comments count as whitespace here, so every reader that skips whitespace also skips %
    /// comments.
    /// </summary>
    void SkipWhitespace()
    {
        while (position < data.Length)
        {
            var value = data[position];
            if (IsWhitespace(value))
            {
                position++;
            }
            else if (value == '%')
            {
                SkipComment();
            }
            else
            {
                return;
            }
        }
    }

    void SkipComment()
    {
        // Stops before the line end, which the next SkipWhitespace then consumes as whitespace.
        while (position < data.Length && data[position] is not ((byte)'\r' or (byte)'\n'))
        {
            position++;
        }
    }

    static int HexValue(byte value) => value switch
    {
        >= (byte)'0' and <= (byte)'9' => value - '0',
        >= (byte)'A' and <= (byte)'F' => value - 'A' + 10,
        >= (byte)'a' and <= (byte)'f' => value - 'a' + 10,
        _ => -1,
    };

    static bool IsDigit(byte value) => value is >= (byte)'0' and <= (byte)'9';

    /// <summary>
    /// A sign or dot also starts a number, so a word can never begin with one.
    /// </summary>
    static bool IsNumberStart(byte value) =>
        IsDigit(value) || value is (byte)'.' or (byte)'-' or (byte)'+';

    /// <summary>
    /// Matches NUL, tab, line feed, form feed, carriage return and space.
    /// </summary>
    static bool IsWhitespace(byte value) => value is 0 or 9 or 10 or 12 or 13 or 32;

    static bool IsDelimiter(byte value) => value is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>'
        or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';

    /// <summary>
    /// Any byte that is neither whitespace nor a delimiter belongs to a word, name or number.
    /// </summary>
    static bool IsRegular(byte value) => !IsWhitespace(value) && !IsDelimiter(value);
}
