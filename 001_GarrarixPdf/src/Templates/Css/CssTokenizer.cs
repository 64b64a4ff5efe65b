/*
 * Turns style-sheet text into a flat list of CssToken values that ends in one EndOfInput token,
 * with each position mapped back into the enclosing template. Tokenize builds a tokenizer, whose
 * constructor normalises the text once, and then calls Next until the end. Next skips comments,
 * looks at the first character and hands off to the string, numeric, ident-like, url and escape
 * readers. These readers share the read offset and the line and column counters, and they must
 * advance only through Consume so that positions stay correct. Problems are added as warnings to
 * the optional diagnostics list, and tokenizing carries on.
 */
using System.Text;

namespace Garrarix.Pdf.Templates.Css;

/// <summary>
/// A CSS style-sheet tokenizer, following CSS Syntax Level 3.
/// </summary>
/// <remarks>
/// <para>
/// Comments are removed, escapes and numbers are resolved, and the input is
/// normalised (CR, CRLF and FF become LF; a NUL becomes U+FFFD).  Hard errors
/// (an unclosed string or comment, a bad URL) are reported to the
/// diagnostics list and produce the CSS recovery token rather than throwing.
/// </para>
/// <para>
/// Positions are computed relative to the start position, so that an
/// embedded style sheet (whose text may sit mid-line inside the template) is
/// reported at its right place in the template.
/// </para>
/// </remarks>
internal sealed class CssTokenizer
{
    /// <summary>
    /// The preprocessed text; every offset and position refers to this, not to the caller's string.
    /// </summary>
    private readonly string _text;
    private readonly SourcePos _start;
    /// <summary>
    /// Optional sink for warnings; when it is null, Report drops them.
    /// </summary>
    private readonly List<TemplateDiagnostic>? _diagnostics;

    /// <summary>
    /// Index of the next unread character, moved only by Consume.
    /// </summary>
    private int _offset;
    /// <summary>
    /// 1-based line and column within the style sheet itself; Position turns them into template
    /// coordinates.
    /// </summary>
    private int _line = 1;
    private int _column = 1;

    private CssTokenizer(string text, SourcePos start, List<TemplateDiagnostic>? diagnostics)
    {
        _text = Preprocess(text);
        _start = start;
        _diagnostics = diagnostics;
    }

    /// <summary>
    /// Tokenizes <paramref name="text"/>, which begins at template position
    /// <paramref name="start"/> (1-based; the end-of-input token is the last
    /// one in the returned list).
    /// </summary>
    public static List<CssToken> Tokenize(
        string text,
        SourcePos start,
        List<TemplateDiagnostic>? diagnostics)
    {
        var tokenizer = new CssTokenizer(text, start, diagnostics);
        var tokens = new List<CssToken>();
        CssToken token;
        // A do-while, so the EndOfInput token is added too; empty or comment-only input yields a
        // list holding just that token.
        do
        {
            token = tokenizer.Next();
            tokens.Add(token);
        }
        while (token.Kind != CssTokenKind.EndOfInput);

        return tokens;
    }

    /// <summary>
    /// Normalises CR, CRLF and FF to LF, and a NUL to U+FFFD.
    /// </summary>
    private static string Preprocess(string text)
    {
        // Input with nothing to normalise is returned as it is, without building new strings.
        if (text.AsSpan().IndexOfAny('\r', '\f', '\0') < 0)
        {
            return text;
        }

        // CRLF is replaced before a lone CR, so a Windows line break becomes one LF rather than
        // two.
        return text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Replace('\f', '\n')
            .Replace('\0', '\uFFFD');
    }

    private char Peek(int ahead = 0)
    {
        var index = _offset + ahead;
        // Past the end this returns NUL. Preprocess has turned every real NUL into U+FFFD, so NUL
        // here always means end of input, and IsValidEscape relies on that.
        return index < _text.Length ? _text[index] : '\0';
    }

    private bool AtEnd(int ahead = 0) => _offset + ahead >= _text.Length;

    private SourcePos Position() =>
        _line == 1
            ? _start with { Column = _start.Column + _column - 1 }
            : _start with { Line = _start.Line + _line - 1, Column = _column };

    /// <summary>
    /// Consumes one character, maintaining the position.
    /// </summary>
    private char Consume()
    {
        // After Preprocess the line feed is the only line break left, so it alone advances the
        // line.
        var c = _text[_offset++];
        if (c == '\n')
        {
            _line++;
            _column = 1;
        }
        else
        {
            _column++;
        }

        return c;
    }

    private void Report(SourcePos pos, string message)
    {
        // Every problem is a warning with the same code, so bad input never stops tokenizing.
        _diagnostics?.Add(new TemplateDiagnostic(
            TemplateSeverity.Warning,
            "AXT0240",
            message,
            pos.Line,
            pos.Column,
            pos.Template));
    }

    private CssToken Next()
    {
        // Comments are dropped before the position is taken, so each token is reported at its own
        // first character.
        SkipComments();
        var pos = Position();

        if (AtEnd())
        {
            return new CssToken(CssTokenKind.EndOfInput, string.Empty, pos);
        }

        var c = Peek();

        if (IsWhitespace(c))
        {
            // A run of tabs, line feeds and spaces, line breaks included, collapses to one
            // Whitespace token whose value is " ".
            while (!AtEnd() && IsWhitespace(Peek()))
            {
                Consume();
            }

            return new CssToken(CssTokenKind.Whitespace, " ", pos);
        }

        switch (c)
        {
            case '"' or '\'':
                Consume();
                return ConsumeString(c, pos);

            // A '#' that is not followed by a name character or an escape falls through and
            // becomes a Delim.
            case '#' when IsNameChar(Peek(1)) || IsValidEscape(Peek(1), Peek(2)):
            {
                Consume();
                // Checked on the characters after '#', before the name is read: "#fff" is an id
                // hash, but "#123abc" is not, because it starts with a digit.
                var isId = StartsIdentifier(Peek(), Peek(1), Peek(2));
                return new CssToken(CssTokenKind.Hash, ConsumeName(), pos) { IsIdHash = isId };
            }

            case '(':
                Consume();
                return new CssToken(CssTokenKind.LeftParen, "(", pos);
            case ')':
                Consume();
                return new CssToken(CssTokenKind.RightParen, ")", pos);
            case '[':
                Consume();
                return new CssToken(CssTokenKind.LeftBracket, "[", pos);
            case ']':
                Consume();
                return new CssToken(CssTokenKind.RightBracket, "]", pos);
            case '{':
                Consume();
                return new CssToken(CssTokenKind.LeftBrace, "{", pos);
            case '}':
                Consume();
                return new CssToken(CssTokenKind.RightBrace, "}", pos);
            case ',':
                Consume();
                return new CssToken(CssTokenKind.Comma, ",", pos);
            case ':':
                Consume();
                return new CssToken(CssTokenKind.Colon, ":", pos);
            case ';':
                Consume();
                return new CssToken(CssTokenKind.Semicolon, ";", pos);

            // A plus sign or a dot counts as a number only when a digit follows (or, after a plus
            // sign, a dot and a digit), so "+" alone and ".a" become Delim tokens.
            case '+' or '.' when StartsNumber(c, Peek(1), Peek(2)):
                return ConsumeNumeric(pos);

            // The order of the '-' cases matters. "-5" is a number, "-->" becomes a CDC before it
            // can be read as the identifier "--", and "-x" or "--x" is an identifier; anything
            // else falls through to Delim.
            case '-' when StartsNumber(c, Peek(1), Peek(2)):
                return ConsumeNumeric(pos);
            case '-' when Peek(1) == '-' && Peek(2) == '>':
                Consume();
                Consume();
                Consume();
                return new CssToken(CssTokenKind.Cdc, "-->", pos);
            case '-' when StartsIdentifier(c, Peek(1), Peek(2)):
                return ConsumeIdentLike(pos);

            case '<' when Peek(1) == '!' && Peek(2) == '-' && Peek(3) == '-':
                Consume();
                Consume();
                Consume();
                Consume();
                return new CssToken(CssTokenKind.Cdo, "<!--", pos);

            // An '@' that is not followed by an identifier start becomes a Delim.
            case '@' when StartsIdentifier(Peek(1), Peek(2), Peek(3)):
                Consume();
                return new CssToken(CssTokenKind.AtKeyword, ConsumeName(), pos);

            case '\\' when IsValidEscape(c, Peek(1)):
                return ConsumeIdentLike(pos);
            // A backslash before a line feed or at the end of input is reported. It then falls out
            // of the switch and, being neither a digit nor a name start, becomes a Delim.
            case '\\':
                Report(pos, "A backslash that does not start an escape is not valid CSS here.");
                break;
        }

        if (char.IsAsciiDigit(c))
        {
            return ConsumeNumeric(pos);
        }

        if (IsNameStart(c))
        {
            return ConsumeIdentLike(pos);
        }

        Consume();
        return new CssToken(CssTokenKind.Delim, c.ToString(), pos);
    }

    /// <summary>
    /// Skips a comment.  An unclosed comment runs to the end of the input.
    /// A comment does not nest.
    /// </summary>
    private void SkipComments()
    {
        while (Peek() == '/' && Peek(1) == '*')
        {
            var pos = Position();
            Consume();
            Consume();

            while (true)
            {
                if (AtEnd())
                {
                    // The unclosed comment has consumed everything, so the next token will be
                    // EndOfInput; the report points at the comment's opening.
                    Report(pos, "A comment is not closed with */ before the end of the style sheet.");
                    return;
                }

                if (Peek() == '*' && Peek(1) == '/')
                {
                    Consume();
                    Consume();
                    break;
                }

                Consume();
            }
        }
    }

    private CssToken ConsumeString(char quote, SourcePos pos)
    {
        var builder = new StringBuilder();
        while (true)
        {
            if (AtEnd())
            {
                Report(pos, "A string is not closed before the end of the style sheet.");
                // A string left unclosed at the end of input still gives a normal String token
                // holding what was read.
                return new CssToken(CssTokenKind.String, builder.ToString(), pos);
            }

            var c = Peek();
            if (c == quote)
            {
                Consume();
                return new CssToken(CssTokenKind.String, builder.ToString(), pos);
            }

            // A line feed ends the string: an unterminated one recovers,
            // leaving the line feed for the next token.
            if (c == '\n')
            {
                Report(pos, "A string must not contain a line break; close it on the same line or escape the line break with a backslash.");
                return new CssToken(CssTokenKind.BadString, builder.ToString(), pos);
            }

            Consume();
            if (c == '\\')
            {
                // A backslash as the last character is dropped; the next pass through the loop
                // reports the unclosed string.
                if (AtEnd())
                {
                    continue;
                }

                if (Peek() == '\n')
                {
                    // an escaped line break is a line continuation
                    Consume();
                    continue;
                }

                AppendEscape(builder);
                continue;
            }

            builder.Append(c);
        }
    }

    private CssToken ConsumeNumeric(SourcePos pos)
    {
        // Value keeps the raw text of the number, sign and exponent included, for ToCss, while
        // Number holds the parsed double.
        var start = _offset;
        var number = ConsumeNumber();
        var value = _text[start.._offset];

        // A unit follows when an identifier starts right after the number, so "10px" gives a
        // Dimension with value "10" and unit "px". ConsumeNumber takes an exponent only when
        // digits follow it, so "1em" gives 1 with unit "em", while "1e3px" gives 1000 with unit
        // "px".
        if (StartsIdentifier(Peek(), Peek(1), Peek(2)))
        {
            var unit = ConsumeName();
            return new CssToken(CssTokenKind.Dimension, value, pos)
            {
                Number = number,
                Unit = unit,
            };
        }

        if (Peek() == '%')
        {
            Consume();
            return new CssToken(CssTokenKind.Percentage, value, pos) { Number = number };
        }

        return new CssToken(CssTokenKind.Number, value, pos) { Number = number };
    }

    /// <summary>
    /// Consumes the body of a number (CSS Syntax 3 ‘consume a number’),
    /// assuming that one does start here.
    /// </summary>
    private double ConsumeNumber()
    {
        var start = _offset;

        if (Peek() is '+' or '-')
        {
            Consume();
        }

        while (char.IsAsciiDigit(Peek()))
        {
            Consume();
        }

        // A dot joins the number only when a digit follows it, so in "5." the dot is left for the
        // next token.
        if (Peek() == '.' && char.IsAsciiDigit(Peek(1)))
        {
            Consume();
            while (char.IsAsciiDigit(Peek()))
            {
                Consume();
            }
        }

        if (Peek() is 'E' or 'e' &&
            (char.IsAsciiDigit(Peek(1)) || (Peek(1) is '+' or '-' && char.IsAsciiDigit(Peek(2)))))
        {
            Consume();
            if (Peek() is '+' or '-')
            {
                Consume();
            }

            while (char.IsAsciiDigit(Peek()))
            {
                Consume();
            }
        }

        // The consumed span holds only a sign, digits, a dot and an exponent, which the
        // invariant-culture parse reads as written. An exponent too large for a double parses to
        // infinity, which is turned into 0.
        var number = double.Parse(
            _text.AsSpan(start, _offset - start),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture);

        return double.IsFinite(number) ? number : 0;
    }

    private CssToken ConsumeIdentLike(SourcePos pos)
    {
        var name = ConsumeName();

        if (Peek() != '(')
        {
            return new CssToken(CssTokenKind.Ident, name, pos);
        }

        Consume();

        // The url check ignores case, but the token keeps the name as it was written.
        if (!name.Equals("url", StringComparison.OrdinalIgnoreCase))
        {
            return new CssToken(CssTokenKind.Function, name, pos);
        }

        // url( – an unquoted url, unless a string follows the leading space.
        var offset = 0;
        // Looks ahead past the white space, without consuming it, to find the first non-space
        // character after "url(". For url(  "a.png") that character is a quote, so a Function
        // token is returned and the space and the string follow as their own tokens; for url(
        // a.png ) ConsumeUrl reads an unquoted url.
        while (IsWhitespace(Peek(offset)) && IsWhitespace(Peek(offset + 1)))
        {
            offset++;
        }

        var next = IsWhitespace(Peek(offset)) ? Peek(offset + 1) : Peek(offset);
        if (next is '"' or '\'')
        {
            return new CssToken(CssTokenKind.Function, name, pos);
        }

        return ConsumeUrl(pos);
    }

    private CssToken ConsumeUrl(SourcePos pos)
    {
        var builder = new StringBuilder();
        while (!AtEnd() && IsWhitespace(Peek()))
        {
            Consume();
        }

        while (true)
        {
            if (AtEnd())
            {
                // Reaching the end of input still gives a Url token holding what was read.
                Report(pos, "url( is not closed before the end of the style sheet.");
                return new CssToken(CssTokenKind.Url, builder.ToString(), pos);
            }

            var c = Consume();

            if (c == ')')
            {
                return new CssToken(CssTokenKind.Url, builder.ToString(), pos);
            }

            // White space is allowed only before the closing parenthesis or the end of input;
            // inside the value, as in "url(a b)", it makes the url bad.
            if (IsWhitespace(c))
            {
                while (!AtEnd() && IsWhitespace(Peek()))
                {
                    Consume();
                }

                if (AtEnd() || Peek() == ')')
                {
                    if (!AtEnd())
                    {
                        Consume();
                    }

                    return new CssToken(CssTokenKind.Url, builder.ToString(), pos);
                }

                return BadUrl(pos);
            }

            if (c == '"' || c == '\'' || c == '(' || IsNonPrintable(c))
            {
                return BadUrl(pos);
            }

            if (c == '\\')
            {
                // A backslash before a line feed or the end of input cannot start an escape, so
                // the url is bad.
                if (IsValidEscape(c, Peek()))
                {
                    AppendEscape(builder);
                    continue;
                }

                return BadUrl(pos);
            }

            builder.Append(c);
        }
    }

    /// <summary>
    /// Consumes the rest of a bad url( and reports it.
    /// </summary>
    private CssToken BadUrl(SourcePos pos)
    {
        Report(pos, "A url( has quotes, brackets or spaces inside; quote it as url(\"…\").");

        // Skips ahead to the closing parenthesis. A backslash swallows the next character, so "\)"
        // does not end the bad url.
        while (!AtEnd())
        {
            var c = Consume();
            if (c == ')')
            {
                break;
            }

            if (c == '\\' && !AtEnd())
            {
                Consume();
            }
        }

        return new CssToken(CssTokenKind.BadUrl, string.Empty, pos);
    }

    private string ConsumeName()
    {
        var builder = new StringBuilder();
        // Reads name characters and escapes until anything else appears. The result can be empty,
        // so callers first check StartsIdentifier or a name character.
        while (!AtEnd())
        {
            var c = Peek();
            if (IsNameChar(c))
            {
                builder.Append(Consume());
                continue;
            }

            if (IsValidEscape(c, Peek(1)))
            {
                Consume();
                AppendEscape(builder);
                continue;
            }

            break;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Consumes an escape (the backslash has already been consumed) and
    /// appends what it stands for.
    /// </summary>
    private void AppendEscape(StringBuilder builder)
    {
        // A backslash at the very end of input stands for U+FFFD.
        if (AtEnd())
        {
            builder.Append('\uFFFD');
            return;
        }

        // A non-hex character escapes itself, so "\." gives "."; a surrogate pair is kept together
        // so that an escaped astral character stays whole.
        if (!char.IsAsciiHexDigit(Peek()))
        {
            var c = Consume();
            if (char.IsHighSurrogate(c) && !AtEnd() && char.IsLowSurrogate(Peek()))
            {
                builder.Append(c).Append(Consume());
                return;
            }

            builder.Append(c);
            return;
        }

        // Up to six hex digits and an optional following white space.
        var value = 0;
        // Six hex digits at most reach 0xFFFFFF, so the int cannot overflow.
        for (var i = 0; i < 6 && char.IsAsciiHexDigit(Peek()); i++)
        {
            value = (value * 16) + HexValue(Consume());
        }

        // One white-space character after the digits ends the escape and is eaten: "\26 B" gives
        // "&B", not "& B".
        if (IsWhitespace(Peek()))
        {
            Consume();
        }

        // Zero, values beyond U+10FFFF and surrogate code points have no character of their own,
        // so each becomes U+FFFD.
        if (value == 0 || value > 0x10FFFF || (value is >= 0xD800 and <= 0xDFFF))
        {
            builder.Append('\uFFFD');
            return;
        }

        builder.Append(char.ConvertFromUtf32(value));
    }

    /// <summary>
    /// OR-ing with 0x20 lowercases an ASCII letter, so 'F' and 'f' both give 15.
    /// </summary>
    private static int HexValue(char c) => c <= '9' ? c - '0' : ((c | 0x20) - 'a') + 10;

    /// <summary>
    /// Only these three count, because Preprocess has already turned CR and FF into LF.
    /// </summary>
    private static bool IsWhitespace(char c) => c is '\t' or '\n' or ' ';

    /// <summary>
    /// Any non-ASCII character starts a name, including the U+FFFD that replaces a NUL.
    /// </summary>
    private static bool IsNameStart(char c) => char.IsAsciiLetter(c) || c == '_' || c >= 0x80;

    private static bool IsNameChar(char c) => IsNameStart(c) || char.IsAsciiDigit(c) || c == '-';

    /// <summary>
    /// Matches U+0000–U+0008, U+000B, U+000E–U+001F and U+007F; any of these makes an unquoted url
    /// bad.
    /// </summary>
    private static bool IsNonPrintable(char c) => c is <= '\x8' or '\xb' or >= '\xe' and <= '\x1f' or '\x7f';

    /// <summary>
    /// The second character may not be a line feed, or a NUL, which here means the end of input.
    /// </summary>
    private static bool IsValidEscape(char first, char second) => first == '\\' && second != '\n' && second != '\0';

    /// <summary>
    /// Looks at up to three characters without consuming them. A hyphen starts an identifier when
    /// it is followed by a name start, a second hyphen (as in "--x") or an escape.
    /// </summary>
    private static bool StartsIdentifier(char first, char second, char third) => first switch
    {
        '-' => IsNameStart(second) || second == '-' || IsValidEscape(second, third),
        '\\' => IsValidEscape(first, second),
        _ => IsNameStart(first),
    };

    /// <summary>
    /// Called with a sign or a dot as the first character: "+.5", "-3" and ".5" start numbers,
    /// while "+a" and "-.a" do not.
    /// </summary>
    private static bool StartsNumber(char first, char second, char third) => first == '.'
        ? char.IsAsciiDigit(second)
        : char.IsAsciiDigit(second) || (second == '.' && char.IsAsciiDigit(third));
}
