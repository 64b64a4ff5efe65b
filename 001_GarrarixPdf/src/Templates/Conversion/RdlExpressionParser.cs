/*
 * Recursive-descent parser that turns RDL expression text into an RdlExpr tree, with one method
 * per precedence level from Or down to primaries. Parse returns null instead of throwing: every
 * failure, including the depth and node limits and bad number text, surfaces as a FormatException
 * and is caught there. One instance carries the cursor _pos and the _depth and _nodes counters
 * through every method, so each call to Parse creates a fresh parser.
 */
namespace Garrarix.Pdf.Templates.Conversion;

internal sealed class RdlExpressionParser
{
    private const int MaxDepth = 64;
    private const int MaxNodes = 512;
    private readonly string _text;
    private int _pos;
    private int _depth;
    private int _nodes;

    private RdlExpressionParser(string text) => _text = text;

    public static RdlExpr? Parse(string text)
    {
        var p = new RdlExpressionParser(text);
        try
        {
            var expression = p.ParseOr();
            p.SkipSpace();
            // Leftover text makes the whole result null, so "1 2" fails instead of yielding 1.
            return p._pos == text.Length ? expression : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    // A boundary on size and depth: report layouts carry RDL expressions.
    private void Enter()
    {
        // Depth grows only in ParsePrimary and in the prefix Not and minus, so nested parentheses
        // and repeated prefixes reach the limit of 64. Long operator chains run in loops and are
        // bounded by MaxNodes instead.
        if (++_depth > MaxDepth) throw new FormatException("too deep");
    }

    private void Count()
    {
        if (++_nodes > MaxNodes) throw new FormatException("too large");
    }

    /// <summary>
    /// Counts each operator node; ParsePrimary counts its own result, so "a + b" costs three nodes.
    /// </summary>
    private RdlExpr Grow(RdlExpr node)
    {
        Count();
        return node;
    }

    private RdlExpr ParseOr()
    {
        var left = ParseAnd();
        // OrElse is tried before Or and both fold into the same "Or" node; TakeWord's boundary
        // check keeps a name like Order from matching Or.
        while (TakeWord("OrElse") || TakeWord("Or"))
            left = Grow(new RdlExpr.Binary("Or", left, ParseAnd()));
        return left;
    }

    private RdlExpr ParseAnd()
    {
        var left = ParseNot();
        while (TakeWord("AndAlso") || TakeWord("And"))
            left = Grow(new RdlExpr.Binary("And", left, ParseNot()));
        return left;
    }

    private RdlExpr ParseNot()
    {
        if (!TakeWord("Not")) return ParseComparison();
        Enter();
        try { return Grow(new RdlExpr.Unary("Not", ParseNot())); }
        finally { _depth--; }
    }

    private RdlExpr ParseComparison()
    {
        var left = ParseConcat();
        // Two-character operators come first, so "<=" is not read as "<". Only one comparison is
        // taken, so "a = b = c" leaves text unconsumed and Parse returns null.
        foreach (var op in new[] { "<>", "<=", ">=", "=", "<", ">" })
            if (Take(op)) return Grow(new RdlExpr.Binary(op, left, ParseConcat()));
        return left;
    }

    private RdlExpr ParseConcat()
    {
        var left = ParseAdditive();
        while (Take("&")) left = Grow(new RdlExpr.Binary("&", left, ParseAdditive()));
        return left;
    }

    private RdlExpr ParseAdditive()
    {
        var left = ParseModulo();
        while (true)
        {
            if (Take("+")) left = Grow(new RdlExpr.Binary("+", left, ParseModulo()));
            else if (Take("-")) left = Grow(new RdlExpr.Binary("-", left, ParseModulo()));
            else return left;
        }
    }

    /// <summary>
    /// Mod sits between the additive and multiplicative levels, so "a * b Mod c" groups as (a * b)
    /// Mod c.
    /// </summary>
    private RdlExpr ParseModulo()
    {
        var left = ParseMultiplicative();
        while (TakeWord("Mod")) left = Grow(new RdlExpr.Binary("Mod", left, ParseMultiplicative()));
        return left;
    }

    private RdlExpr ParseMultiplicative()
    {
        var left = ParseUnary();
        while (true)
        {
            if (Take("*")) left = Grow(new RdlExpr.Binary("*", left, ParseUnary()));
            else if (Take("/")) left = Grow(new RdlExpr.Binary("/", left, ParseUnary()));
            else return left;
        }
    }

    private RdlExpr ParseUnary()
    {
        if (!Take("-")) return ParsePrimary();
        Enter();
        try { return Grow(new RdlExpr.Unary("-", ParseUnary())); }
        finally { _depth--; }
    }

    private RdlExpr ParsePrimary()
    {
        Enter();
        Count();
        try
        {
            SkipSpace();
            // Running out of text where an operand is due, as in "1 +", fails here.
            if (_pos >= _text.Length) throw new FormatException("end");
            var c = _text[_pos];
            if (c == '(')
            {
                _pos++;
                var e = ParseOr();
                Expect(")");
                return e;
            }

            if (c == '"') return new RdlExpr.Literal(ReadString());
            // A leading dot counts as a number only when a digit follows, so ".5" parses as 0.5.
            if (char.IsAsciiDigit(c) || (c == '.' && _pos + 1 < _text.Length && char.IsAsciiDigit(_text[_pos + 1])))
                return new RdlExpr.Literal(ReadNumber());
            if (!IsNameStart(c)) throw new FormatException("unexpected");

            var name = ReadName();
            // These keywords match in any case and are checked before any '!' or call syntax.
            if (string.Equals(name, "True", StringComparison.OrdinalIgnoreCase)) return new RdlExpr.Literal(true);
            if (string.Equals(name, "False", StringComparison.OrdinalIgnoreCase)) return new RdlExpr.Literal(false);
            if (string.Equals(name, "Nothing", StringComparison.OrdinalIgnoreCase)) return new RdlExpr.Literal(null);

            if (Peek('!'))
            {
                _pos++;
                var item = ReadName();
                var rest = new List<string>();
                while (Peek('.')) { _pos++; rest.Add(ReadName()); }
                // Collection names match in any case but the suffix must match exactly:
                // Fields!Amount.Value becomes Field("Amount"), a .Value or .Label suffix on
                // Parameters gives the same Parameter node, and any other shape, such as
                // Fields!Amount.Total, stays an Ident holding the full text.
                return (name.ToUpperInvariant(), rest) switch
                {
                    ("FIELDS", [] or ["Value"]) => new RdlExpr.Field(item),
                    ("PARAMETERS", [] or ["Value"] or ["Label"]) => new RdlExpr.Parameter(item),
                    ("GLOBALS", []) => new RdlExpr.Global(item),
                    _ => new RdlExpr.Ident(name + "!" + item + string.Concat(rest.Select(p => "." + p))),
                };
            }

            var sb = new System.Text.StringBuilder(name);
            while (Peek('.')) { _pos++; sb.Append('.').Append(ReadName()); }

            SkipSpace();
            if (Peek('('))
            {
                _pos++;
                var args = new List<RdlExpr>();
                SkipSpace();
                // An empty list is accepted; otherwise arguments are full expressions separated by
                // commas, as in Format(x, "N2").
                if (!Peek(')')) do { args.Add(ParseOr()); } while (Take(","));
                Expect(")");
                return new RdlExpr.Call(sb.ToString(), args);
            }

            return new RdlExpr.Ident(sb.ToString());
        }
        finally { _depth--; }
    }

    private string ReadString()
    {
        var sb = new System.Text.StringBuilder();
        _pos++;
        while (true)
        {
            if (_pos >= _text.Length) throw new FormatException("open string");
            var c = _text[_pos++];
            if (c == '"')
            {
                // A doubled quote inside a string stands for one quote: "a""b" reads as a"b.
                if (_pos < _text.Length && _text[_pos] == '"') { sb.Append('"'); _pos++; continue; }
                return sb.ToString();
            }
            sb.Append(c);
        }
    }

    private double ReadNumber()
    {
        var start = _pos;
        while (_pos < _text.Length && (char.IsAsciiDigit(_text[_pos]) || _text[_pos] == '.')) _pos++;
        return double.Parse(_text.AsSpan(start, _pos - start), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture);
    }

    private string ReadName()
    {
        SkipSpace();
        // A bracketed name holds any text up to the first ']', such as [Order Date]; when its
        // contents are wrapped in single quotes, those are stripped and doubled single quotes
        // collapse to one.
        if (_pos < _text.Length && _text[_pos] == '[')
        {
            var close = _text.IndexOf(']', _pos);
            if (close < 0) throw new FormatException("open bracket");
            var inner = _text[(_pos + 1)..close];
            _pos = close + 1;
            return inner.Length >= 2 && inner[0] == '\'' && inner[^1] == '\''
                ? inner[1..^1].Replace("''", "'", StringComparison.Ordinal)
                : inner;
        }
        var begin = _pos;
        while (_pos < _text.Length && (IsNameStart(_text[_pos]) || char.IsAsciiDigit(_text[_pos]))) _pos++;
        // This loop accepts a leading digit, so a part after '!' or '.' may start with one;
        // ParsePrimary checks IsNameStart only for the first name.
        return _pos != begin ? _text[begin.._pos] : throw new FormatException("name");
    }

    private static bool IsNameStart(char c) => char.IsLetter(c) || c == '_';

    private bool Peek(char c) => _pos < _text.Length && _text[_pos] == c;

    private void SkipSpace()
    {
        while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos])) _pos++;
    }

    private bool Take(string op)
    {
        SkipSpace();
        if (string.CompareOrdinal(_text, _pos, op, 0, op.Length) != 0) return false;
        // Keeps "<" or ">" from taking the first character of "<=", ">=" or "<>", and also of a
        // ">" followed by '>'.
        if ((op is "<" or ">") && _pos + 1 < _text.Length && _text[_pos + 1] is '=' or '>') return false;
        _pos += op.Length;
        return true;
    }

    private bool TakeWord(string word)
    {
        SkipSpace();
        if (_pos + word.Length > _text.Length ||
            string.Compare(_text, _pos, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;
        var next = _pos + word.Length;
        // A letter, digit or underscore right after the word marks a longer name, so Not does not
        // match Nothing.
        if (next < _text.Length && (char.IsLetterOrDigit(_text[next]) || _text[next] == '_')) return false;
        _pos = next;
        return true;
    }

    private void Expect(string text)
    {
        if (!Take(text)) throw new FormatException("expected " + text);
    }
}
