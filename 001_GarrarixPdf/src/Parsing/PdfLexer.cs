using System.Buffers;
using System.Globalization;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Parsing;

/// <summary>
/// A lexical analyser for PDF content: produces one token at a time from a span of bytes.
/// </summary>
/// <remarks>
/// The lexer is a <c>ref struct</c>, so it cannot escape the scope that owns its bytes.
/// It is pull-driven: each call to <see cref="Next"/> reads one token.
/// </remarks>
public ref struct PdfLexer
{
    /// <summary>
    /// This set must stay the union of IsWhitespace and IsDelimiter. It decides where a name,
    /// number or keyword ends, so a byte missing here would be swallowed into the token.
    /// </summary>
    private static readonly SearchValues<byte> DelimiterOrWhitespace =
        SearchValues.Create("\0\t\n\f\r ()<>[]{}/%"u8);

    private static readonly SearchValues<byte> LiteralStringSpecial =
        SearchValues.Create("\\()"u8);

    private static readonly SearchValues<byte> EndOfLine = SearchValues.Create("\r\n"u8);

    private readonly ReadOnlySpan<byte> _data;
    private int _position;

    /// <summary>Initializes a new lexer over the supplied bytes.</summary>
    /// <param name="data">The bytes to tokenise.</param>
    /// <param name="position">The offset at which to start.</param>
    public PdfLexer(ReadOnlySpan<byte> data, int position = 0)
    {
        _data = data;
        // Out-of-range offsets are clamped rather than rejected. A negative start begins at 0, and
        // a start past the end yields EndOfInput on the first call.
        Position = Math.Clamp(position, 0, data.Length);
    }

    /// <summary>Gets the underlying bytes.</summary>
    public readonly ReadOnlySpan<byte> Data => _data;

    /// <summary>Gets or sets the offset of the next unread byte.</summary>
    public int Position
    {
        readonly get => _position;
        set => _position = Math.Clamp(value, 0, _data.Length);
    }

    /// <summary>Gets the kind of the most recently read token.</summary>
    public PdfTokenKind Kind { readonly get; private set; } = PdfTokenKind.EndOfInput;

    /// <summary>Gets the offset at which the current token begins.</summary>
    public int TokenStart { readonly get; private set; }

    /// <summary>Gets the length, in bytes, of the current token.</summary>
    public int TokenLength { readonly get; private set; }

    /// <summary>Gets the raw bytes of the current token.</summary>
    public readonly ReadOnlySpan<byte> TokenBytes => _data.Slice(TokenStart, TokenLength);

    /// <summary>Gets the value of the current <see cref="PdfTokenKind.Integer"/> token.</summary>
    public long IntegerValue { readonly get; private set; }

    /// <summary>Gets the value of the current number token.</summary>
    public double RealValue { readonly get; private set; }

    /// <summary>Gets a value indicating whether the current string was terminated.</summary>
    /// <remarks>False when a string runs to the end of the input without its closing delimiter, which is a repairable condition.</remarks>
    public bool IsTerminated { readonly get; private set; }

    /// <summary>Gets the current <see cref="PdfTokenKind.Name"/> token as a name, its <c>#xx</c> escapes expanded.</summary>
    public readonly PdfName NameValue
    {
        get
        {
            var raw = TokenBytes[1..];
            Span<byte> decoded = raw.Length <= 256 ? stackalloc byte[raw.Length] : new byte[raw.Length];
            return PdfName.Of(decoded[..DecodeName(raw, decoded)]);
        }
    }

    /// <summary>
    /// Gets a value indicating whether the current name token spells a name containing a <c>#00</c> escape.
    /// </summary>
    /// <remarks>
    /// The escaped <i>spelling</i>, not the decoded value, is what this flags.
    /// </remarks>
    public readonly bool NameHasNulEscape =>
        Kind is PdfTokenKind.Name && ContainsNulEscape(TokenBytes[1..]);

    private static bool ContainsNulEscape(ReadOnlySpan<byte> raw)
    {
        // Three bytes are needed from i, so a trailing "#0" is not flagged. This uses the same
        // bounds test as DecodeName, so both agree on what counts as a #00 escape.
        for (var i = 0; i + 2 < raw.Length; i++)
        {
            if (raw[i] == (byte)'#' && raw[i + 1] == (byte)'0' && raw[i + 2] == (byte)'0')
                return true;
        }

        return false;
    }

    /// <summary>
    /// Reads the next token, skipping whitespace and comments.
    /// </summary>
    /// <returns>The kind of the token that was read, also available as <see cref="Kind"/>.</returns>
    public PdfTokenKind Next()
    {
        SkipWhitespaceAndComments();
        // This is reset for every token, so a false left by an unterminated string does not carry
        // over to the next one.
        IsTerminated = true;
        TokenStart = Position;

        if (Position >= _data.Length)
        {
            TokenLength = 0;
            return Kind = PdfTokenKind.EndOfInput;
        }

        var first = _data[Position];
        switch (first)
        {
            case (byte)'/':
                return Finish(PdfTokenKind.Name, 1 + RegularRunLength(Position + 1));
            case (byte)'(':
                return Finish(PdfTokenKind.LiteralString, LiteralStringLength());
            // The two-byte form must be tested before the single '<' case below, or "<<" would be
            // scanned as a hex string.
            case (byte)'<' when Peek(1) == '<':
                return Finish(PdfTokenKind.DictionaryStart, 2);
            case (byte)'<':
            {
                // A hex string ends at the first '>' after it. Without one it runs to the end of
                // input and IsTerminated is cleared.
                var hexEnd = _data.Slice(Position).IndexOf((byte)'>');
                IsTerminated = hexEnd >= 0;
                return Finish(PdfTokenKind.HexString, hexEnd >= 0 ? hexEnd + 1 : _data.Length - Position);
            }
            case (byte)'>' when Peek(1) == '>':
                return Finish(PdfTokenKind.DictionaryEnd, 2);
            // A stray '>' or ')' is consumed as a one-byte Invalid token, so a caller that keeps
            // calling Next always advances.
            case (byte)'>':
                return Finish(PdfTokenKind.Invalid, 1);
            case (byte)'[':
                return Finish(PdfTokenKind.ArrayStart, 1);
            case (byte)']':
                return Finish(PdfTokenKind.ArrayEnd, 1);
            case (byte)'{':
                return Finish(PdfTokenKind.ProcedureStart, 1);
            case (byte)'}':
                return Finish(PdfTokenKind.ProcedureEnd, 1);
            case (byte)')':
                return Finish(PdfTokenKind.Invalid, 1);
            default:
            {
                // Whitespace was skipped and every delimiter has its own case, so this run is at
                // least one byte long, which ClassifyRegular relies on.
                var length = RegularRunLength(Position);
                var token = _data.Slice(Position, length);
                return Finish(ClassifyRegular(token), length);
            }
        }
    }

    /// <summary>Gets a value indicating whether the current token is a keyword equal to <paramref name="keyword"/>.</summary>
    /// <param name="keyword">The keyword's UTF-8 bytes.</param>
    public readonly bool IsKeyword(ReadOnlySpan<byte> keyword) =>
        Kind is PdfTokenKind.Keyword && TokenBytes.SequenceEqual(keyword);

    /// <summary>Decodes the current string token into its byte content, expanding escapes.</summary>
    /// <returns>The decoded string bytes.</returns>
    /// <exception cref="InvalidOperationException">The current token is not a string.</exception>
    public readonly byte[] DecodeString() => Kind switch
    {
        PdfTokenKind.LiteralString => DecodeLiteral(TokenBytes[1..(IsTerminated ? ^1 : ^0)]),
        PdfTokenKind.HexString => DecodeHex(TokenBytes[1..(IsTerminated ? ^1 : ^0)]),
        _ => throw new InvalidOperationException("The current token is not a string.")
    };

    /// <summary>
    /// Skips runs of whitespace and comments.
    /// </summary>
    public void SkipWhitespaceAndComments()
    {
        while (Position < _data.Length)
        {
            var b = _data[Position];
            if (IsWhitespace(b))
            {
                Position++;
                continue;
            }

            if (b != (byte)'%')
                return;

            // A comment runs to the end of the line; a line break is whitespace and resumes.
            var eol = _data.Slice(Position).IndexOfAny(EndOfLine);
            Position = eol < 0 ? _data.Length : Position + eol;
        }
    }

    /// <summary>Gets a value indicating whether a byte is PDF whitespace.</summary>
    /// <param name="b">The byte.</param>
    public static bool IsWhitespace(byte b) => b is 0x00 or 0x09 or 0x0A or 0x0C or 0x0D or 0x20;

    /// <summary>Gets a value indicating whether a byte is a PDF delimiter.</summary>
    /// <param name="b">The byte.</param>
    public static bool IsDelimiter(byte b) =>
        b is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']'
          or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';

    internal static int DecodeName(ReadOnlySpan<byte> raw, Span<byte> destination)
    {
        var written = 0;
        for (var i = 0; i < raw.Length; i++)
        {
            // A '#' not followed by two hex digits is copied unchanged; "#G1" stays three bytes.
            if (raw[i] == (byte)'#' && i + 2 < raw.Length
                && TryHex(raw[i + 1], out var hi) && TryHex(raw[i + 2], out var lo))
            {
                // A #00 escape is not decoded: the '#' is kept as it stands.
                if (hi == 0 && lo == 0)
                    destination[written++] = (byte)'#';
                else
                {
                    // "#20" becomes one 0x20 byte and both digits are skipped. Output never
                    // exceeds raw.Length, so a destination of that size is always enough.
                    destination[written++] = (byte)((hi << 4) | lo);
                    i += 2;
                }
            }
            else
                destination[written++] = raw[i];
        }

        return written;
    }

    internal static byte[] DecodeHex(ReadOnlySpan<byte> digits)
    {
        // This is an upper bound of one byte per two digits, rounded up for an odd count. Non-hex
        // bytes such as whitespace are skipped, so the result may be shorter and is trimmed at the
        // end.
        var output = new byte[(digits.Length + 1) / 2];
        var written = 0;
        var pending = -1;

        foreach (var c in digits)
        {
            if (!TryHex(c, out var nibble))
                continue;

            if (pending < 0)
                pending = nibble;
            else
            {
                output[written++] = (byte)((pending << 4) | nibble);
                pending = -1;
            }
        }

        // An odd final digit is padded with a zero nibble, so "ABC" decodes to 0xAB 0xC0.
        if (pending >= 0)
            output[written++] = (byte)(pending << 4);

        return written == output.Length ? output : output[..written];
    }

    internal static byte[] DecodeLiteral(ReadOnlySpan<byte> body)
    {
        // Most string literals contain no escapes at all, and the common case should not pay
        // for an output buffer it does not need.
        if (body.IndexOfAny((byte)'\\', (byte)'\r') < 0)
            return body.ToArray();

        // Escapes and CRLF pairs only shrink the text, so body.Length bytes always suffice.
        var output = new byte[body.Length];
        var written = 0;

        for (var i = 0; i < body.Length; i++)
        {
            var c = body[i];
            if (c == (byte)'\r')
            {
                // A bare CR is an end-of-line marker, which the spec says to read as LF.
                output[written++] = (byte)'\n';
                if (i + 1 < body.Length && body[i + 1] == (byte)'\n')
                    i++;
                continue;
            }

            if (c != (byte)'\\')
            {
                output[written++] = c;
                continue;
            }

            // A lone backslash at the very end produces no output.
            if (++i >= body.Length)
                break;

            switch (body[i])
            {
                case (byte)'n':
                    output[written++] = (byte)'\n';
                    break;
                case (byte)'r':
                    output[written++] = (byte)'\r';
                    break;
                case (byte)'t':
                    output[written++] = (byte)'\t';
                    break;
                case (byte)'b':
                    output[written++] = 8;
                    break;
                case (byte)'f':
                    output[written++] = 12;
                    break;
                case (byte)'\n':
                    break; // A backslash ahead of a line break is an elided line break.
                case (byte)'\r':
                    if (i + 1 < body.Length && body[i + 1] == (byte)'\n')
                        i++;
                    break;
                case >= (byte)'0' and <= (byte)'7':
                {
                    // An octal escape is up to three octal digits.
                    var code = body[i] - '0';
                    var digits = 1;
                    while (digits < 3 && i + 1 < body.Length && body[i + 1] is >= (byte)'0' and <= (byte)'7')
                    {
                        code = code * 8 + (body[++i] - '0');
                        digits++;
                    }

                    // Three octal digits can reach 511, and the cast keeps the low eight bits, so
                    // an escape of 777 yields 0xFF.
                    output[written++] = (byte)code;
                    break;
                }
                // Any other escaped byte stands for itself, which covers an escaped parenthesis or
                // backslash.
                default:
                    output[written++] = body[i];
                    break;
            }
        }

        return written == output.Length ? output : output[..written];
    }

    private static bool TryHex(byte b, out int value) => b switch
    {
        >= (byte)'0' and <= (byte)'9' => (value = b - '0') >= 0,
        >= (byte)'a' and <= (byte)'f' => (value = b - 'a' + 10) >= 0,
        >= (byte)'A' and <= (byte)'F' => (value = b - 'A' + 10) >= 0,
        _ => (value = -1) >= 0
    };

    private PdfTokenKind ClassifyRegular(ReadOnlySpan<byte> token)
    {
        var span = token;
        var negative = false;
        // Indexing is safe here because the regular run handed in is never empty.
        if (span[0] is (byte)'+' or (byte)'-')
        {
            negative = span[0] == (byte)'-';
            span = span[1..];

            // §7.3.3 permits one sign before a number, but a doubled minus such as "--5"
            // is accepted leniently as a single one.
            if (negative && !span.IsEmpty && span[0] == (byte)'-')
                span = span[1..];
        }

        var dotIndex = -1;
        var digits = 0;
        for (var i = 0; i < span.Length; i++)
        {
            var c = span[i];
            if (c is >= (byte)'0' and <= (byte)'9')
                digits++;
            else if (c == (byte)'.' && dotIndex < 0)
                dotIndex = i;
            else
                return PdfTokenKind.Keyword; // Letters or a second sign: a malformed number is a keyword.
        }

        // A bare sign, "--" or a lone '.' has no digits and stays a keyword.
        if (digits == 0)
            return PdfTokenKind.Keyword;


        if (dotIndex < 0)
        {
            // A pure integer is a digit string: parse it exactly and detect overflow by hand,
            // rather than round-tripping through double (which silently rounds). An integer
            // too large for a long falls through to the real-number path.
            long exact = 0;
            var overflow = false;
            foreach (var c in span)
            {
                var digit = c - '0';
                // This tests exact * 10 + digit <= long.MaxValue without overflowing. At exact =
                // 922337203685477580, digit 7 still fits but digit 8 does not.
                if (exact > (long.MaxValue - digit) / 10)
                {
                    overflow = true;
                    break;
                }

                exact = exact * 10 + digit;
            }

            if (!overflow)
            {
                IntegerValue = negative ? -exact : exact;
                RealValue = IntegerValue;
                return PdfTokenKind.Integer;
            }
        }

        // Only digits and at most one '.' remain, so AllowDecimalPoint with the invariant culture
        // is enough. The sign was stripped above and is applied afterwards.
        var real = double.Parse(span, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
        RealValue = negative ? -real : real;
        // IntegerValue is zeroed so it does not keep a value from an earlier token.
        IntegerValue = 0;
        return PdfTokenKind.Real;
    }

    private PdfTokenKind Finish(PdfTokenKind kind, int length)
    {
        TokenLength = length;
        Position += length;
        return Kind = kind;
    }

    /// <summary>
    /// This returns -1 past the end, so a '&lt;' or '&gt;' on the last byte is not taken for a
    /// doubled delimiter.
    /// </summary>
    private readonly int Peek(int offset) =>
        Position + offset < _data.Length ? _data[Position + offset] : -1;

    private readonly int RegularRunLength(int from)
    {
        var stop = _data.Slice(from).IndexOfAny(DelimiterOrWhitespace);
        return stop >= 0 ? stop : _data.Length - from;
    }

    /// <summary>
    /// Scans a literal string and returns its length, honouring escapes and balanced parentheses.
    /// </summary>
    /// <remarks>
    /// When the string has no closing parenthesis, it runs to the end of the input and
    /// <see cref="IsTerminated"/> is cleared.
    /// </remarks>
    private int LiteralStringLength()
    {
        // The opening parenthesis counts as depth 1, so balanced nested pairs need no escaping.
        var depth = 1;
        var pos = Position + 1;

        while (pos < _data.Length)
        {
            // Only a backslash or a parenthesis affects the scan, so everything between them is
            // skipped in one search.
            var stop = _data.Slice(pos).IndexOfAny(LiteralStringSpecial);
            if (stop < 0)
                break;

            pos += stop;
            switch (_data[pos])
            {
                case (byte)'\\':
                    // Both the backslash and the byte it escapes are skipped, so an escaped ')'
                    // does not close the string. The continue bypasses the increment below, and if
                    // this passes the end the loop exits as unterminated.
                    pos += 2;
                    continue;
                case (byte)'(':
                    depth++;
                    break;
                default:
                    if (--depth == 0)
                        return pos + 1 - Position;
                    break;
            }

            pos++;
        }

        IsTerminated = false;
        return _data.Length - Position;
    }
}
