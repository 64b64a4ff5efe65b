/*
 * Turns expression text into an Expr tree by recursive descent, one method per precedence level,
 * each calling the next tighter one. Parse checks the length, reads a whole pipe and rejects any
 * text left over. ParseEach reads the item name and the word in, then parses the rest with a fresh
 * parser positioned where that rest starts. All methods share one read position, _index, plus two
 * counters: _depth, raised by Nest around every nested construct, and _operators, raised for each
 * binary operator and conditional. Peek and Take skip whitespace first, so spaces between tokens
 * never matter.
 */
using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// The recursive-descent parser for <c>{...}</c> and <c>each="..."</c> expressions, with no <c>System.Linq.Expressions</c>:
/// it only reads data paths and applies filters, so a template can never reach executable code through a name.
/// </summary>
/// <remarks>
/// Precedence, from the loosest to the tightest:
/// <code>
/// pipe   a | f:x | g        filters apply left to right
/// or     || or
/// and    && and
/// not    ! or not
/// cmp    == != &lt; &gt; &lt;= &gt;=
/// sum    + -
/// mul    * / %
/// unary  -a
/// primary  literal | (expr) | name(.name | [expr])*
/// </code>
/// <para>
/// A conditional <c>test ? then : otherwise</c> binds looser than the operators but tighter than <c>|</c>, so
/// <c>a || b ? x : y</c> tests the disjunction and <c>a ? x : y | f</c> filters the whole conditional; parenthesise to
/// change that. A conditional nests to the right.
/// </para>
/// <para>
/// <c>|</c> binds looser than the operators on purpose, so <c>net + tax | number:'0.00'</c> filters the sum:
/// a filter belongs to a finished value, not to one of its parts.
/// </para>
/// </remarks>
internal sealed class ExprParser
{
    /// <summary>
    /// Bounds the recursion: every parenthesis, bracket key, conditional branch and each unary ! or
    /// - goes through Nest, so deeply nested input fails with a message before the call stack grows
    /// further.
    /// </summary>
    private const int MaxNesting = 32;

    /// <summary>
    /// How many arithmetic, comparison, boolean or conditional operators a single expression may string together.
    /// </summary>
    internal const int MaxOperators = 256;

    private readonly string _text;
    private readonly SourceCursor _cursor;
    private readonly IReadOnlyDictionary<string, TemplateFilter> _filters;
    /// <summary>
    /// The single read position every method advances; nothing ever moves it back.
    /// </summary>
    private int _index;
    private int _depth;
    /// <summary>
    /// Counts over the whole expression and is never decremented, so the limit applies to the
    /// total, not to one level.
    /// </summary>
    private int _operators;

    private ExprParser(string text, SourcePos start, IReadOnlyDictionary<string, TemplateFilter> filters)
    {
        _text = text;
        _cursor = new SourceCursor(start, text);
        _filters = filters;
    }

    /// <summary><paramref name="start"/> is the position of the first character of <paramref name="text"/> in the source.</summary>
    public static Expr Parse(string text, SourcePos start, IReadOnlyDictionary<string, TemplateFilter> filters, TemplateLimits limits)
    {
        // Checked before any scanning, so overlong text costs nothing to reject.
        if (text.Length > limits.MaxExpressionLength)
        {
            throw Expr.Fail(start, "AXT0204",
                $"The expression has {text.Length} characters, more than the limit of {limits.MaxExpressionLength} " +
                $"({nameof(TemplateLimits)}.{nameof(TemplateLimits.MaxExpressionLength)}).");
        }

        var parser = new ExprParser(text, start, filters);
        var expr = parser.ParsePipe();
        parser.SkipSpace();
        // Whatever ParsePipe could not use is an error; for "a b", the path a is returned with
        // _index at b, and this reports "Unexpected 'b'".
        if (parser._index < text.Length)
        {
            throw parser.Error($"Unexpected '{text[parser._index]}' in the expression '{text.Trim()}'.");
        }

        return expr;
    }

    /// <summary>Splits the value of an <c>each</c> attribute into the item name and the expression for the collection.</summary>
    public static (string Item, Expr Collection) ParseEach(string text, SourcePos start, IReadOnlyDictionary<string, TemplateFilter> filters, TemplateLimits limits)
    {
        var parser = new ExprParser(text, start, filters);
        parser.SkipSpace();
        var item = parser.Identifier();
        if (item is null)
        {
            throw parser.Error("<for each> reads 'item in list', for example each=\"line in invoice.lines\"; " +
                               $"'{text}' does not start with a name.");
        }

        parser.SkipSpace();
        // The word must be exactly in as a whole identifier, so "line inside list" fails here
        // because Identifier reads inside.
        if (parser.Identifier() != "in")
        {
            throw parser.Error($"<for each> reads 'item in list', for example each=\"line in invoice.lines\"; 'in' is missing in '{text}'.");
        }

        // The collection is parsed with its own parser and limits, and parser.Here keeps error
        // positions pointing into the original attribute.
        var collection = text[parser._index..];
        return (item, Parse(collection, parser.Here, filters, limits));
    }

    private TemplateException Error(string message) => Expr.Fail(Here, "AXT0203", message);

    private SourcePos Here => _cursor.At(_index);

    private Expr ParsePipe()
    {
        var pos = Here;
        var value = ParseConditional();
        List<FilterCall>? filters = null;
        // Excludes || so that a double bar is never read as a filter bar followed by a filter
        // name.
        while (Peek("|") && !Peek("||"))
        {
            _index++;
            SkipSpace();
            var namePos = Here;
            var name = Identifier() ?? throw Error("A filter name must follow '|', for example | number:'0.00'.");
            if (!_filters.TryGetValue(name, out var filter))
            {
                // The known names are sorted ordinally so the message is the same whatever the
                // dictionary order.
                var known = string.Join(", ", _filters.Keys.Order(StringComparer.Ordinal));
                throw Expr.Fail(namePos, "AXT0205", $"There is no filter named '{name}'. Known filters: {known}. Register custom filters in {nameof(TemplateOptions)}.{nameof(TemplateOptions.Filters)}.");
            }

            var arguments = new List<Expr>();
            // The first argument needs ':' and later ones take ':' or ','; number:'0.00',2 yields
            // two arguments. Arguments are single unary operands, so f:a+b takes only a and the +
            // is left over for Parse to reject; write f:(a+b) instead.
            while (Peek(":") || (arguments.Count > 0 && Peek(",")))
            {
                _index++;
                arguments.Add(ParseUnary());
            }

            (filters ??= []).Add(new FilterCall(name, filter, arguments, namePos));
        }

        // Without filters the value is returned as it is, with no PipeExpr around it.
        return filters is null ? value : new PipeExpr(pos, value, filters);
    }

    private Expr ParseConditional()
    {
        var test = ParseOr();
        var at = Here;
        if (!Take("?"))
        {
            return test;
        }

        // A conditional counts against the same operator limit as a binary operator.
        if (++_operators > MaxOperators)
        {
            throw Expr.Fail(at, "AXT0203",
                $"The expression has more than {MaxOperators} operators; compute the value in the data instead.");
        }

        // Both branches recurse into ParseConditional, so a ? x : b ? y : z reads as a ? x : (b ?
        // y : z), and a '|' inside a branch needs parentheses.
        var whenTrue = Nest(ParseConditional);
        if (!Take(":"))
        {
            throw Error("A ':' is missing: a conditional reads 'test ? then : otherwise'.");
        }

        var whenFalse = Nest(ParseConditional);
        return new ConditionalExpr(at, test, whenTrue, whenFalse);
    }

    private Expr ParseOr()
    {
        var left = ParseAnd();
        while (true)
        {
            var pos = Here;
            // The word or builds the same "||" node as the symbol, so evaluation only ever sees
            // one spelling.
            if (!Take("||") && !TakeWord("or"))
            {
                return left;
            }

            left = Binary(pos, "||", left, ParseAnd());
        }
    }

    private Expr ParseAnd()
    {
        var left = ParseNot();
        while (true)
        {
            var pos = Here;
            if (!Take("&&") && !TakeWord("and"))
            {
                return left;
            }

            left = Binary(pos, "&&", left, ParseNot());
        }
    }

    private Expr ParseNot()
    {
        var pos = Here;
        // The != check leaves a stray != to ParsePrimary to report. PeekWord matches only a whole
        // word, so a path such as notes is not read as not followed by es.
        if ((Peek("!") && !Peek("!=")) || PeekWord("not"))
        {
            if (!Take("!"))
            {
                TakeWord("not");
            }

            // Each repeated ! or not recurses through Nest, so !!a spends two nesting levels.
            return Nest(() => new UnaryExpr(pos, "!", ParseNot()));
        }

        return ParseComparison();
    }

    private Expr ParseComparison()
    {
        var left = ParseAdditive();
        var pos = Here;
        // Two-character operators are tried first so that <= is not taken as < followed by =.
        // There is no loop, so a < b < c parses a < b and leaves "< c" for Parse to reject.
        foreach (var op in new[] { "==", "!=", "<=", ">=", "<", ">" })
        {
            if (Take(op))
            {
                return Binary(pos, op, left, ParseAdditive());
            }
        }

        return left;
    }

    private Expr ParseAdditive()
    {
        var left = ParseMultiplicative();
        while (true)
        {
            var pos = Here;
            // The loop makes the operators left-associative: a - b - c is (a - b) - c.
            if (Take("+"))
            {
                left = Binary(pos, "+", left, ParseMultiplicative());
            }
            else if (Take("-"))
            {
                left = Binary(pos, "-", left, ParseMultiplicative());
            }
            else
            {
                return left;
            }
        }
    }

    private Expr ParseMultiplicative()
    {
        var left = ParseUnary();
        while (true)
        {
            var pos = Here;
            if (Take("*"))
            {
                left = Binary(pos, "*", left, ParseUnary());
            }
            else if (Take("/"))
            {
                left = Binary(pos, "/", left, ParseUnary());
            }
            else if (Take("%"))
            {
                left = Binary(pos, "%", left, ParseUnary());
            }
            else
            {
                return left;
            }
        }
    }

    private Expr ParseUnary()
    {
        var pos = Here;
        // Numbers carry no sign of their own; -5 is a unary minus on 5, and a - -b reaches here
        // for the second minus.
        if (Take("-"))
        {
            return Nest(() => new UnaryExpr(pos, "-", ParseUnary()));
        }

        return ParsePrimary();
    }

    private Expr ParsePrimary()
    {
        SkipSpace();
        var pos = Here;
        // An operand was expected but the text ran out; the message tells an empty or blank
        // expression apart from one cut short, such as "a +".
        if (_index >= _text.Length)
        {
            throw Error(_text.Trim().Length == 0 ? "The expression is empty." : $"The expression '{_text.Trim()}' ends too early.");
        }

        var c = _text[_index];
        if (c == '(')
        {
            _index++;
            // Parentheses reopen the full grammar, filters included, so (a | f) + 1 is allowed.
            var inner = Nest(ParsePipe);
            if (!Take(")"))
            {
                throw Error("A ')' is missing.");
            }

            return inner;
        }

        if (c is '"' or '\'')
        {
            return new LiteralExpr(pos, StringLiteral(c));
        }

        // A number starts with a digit or with a dot followed by a digit, as in .5. The scan
        // swallows every digit and dot, so 1.2.3 is collected whole and then fails TryParse below.
        if (char.IsAsciiDigit(c) || (c == '.' && _index + 1 < _text.Length && char.IsAsciiDigit(_text[_index + 1])))
        {
            var start = _index;
            while (_index < _text.Length && (char.IsAsciiDigit(_text[_index]) || _text[_index] == '.'))
            {
                _index++;
            }

            var text = _text[start.._index];
            if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number))
            {
                throw Expr.Fail(pos, "AXT0203", $"'{text}' is not a number.");
            }

            return new LiteralExpr(pos, number);
        }

        var name = Identifier() ?? throw Error($"Unexpected '{c}' in the expression '{_text.Trim()}'.");
        switch (name)
        {
            case "true": return new LiteralExpr(pos, true);
            case "false": return new LiteralExpr(pos, false);
            case "null": return new LiteralExpr(pos, null);
        }

        var path = new List<PathSegment>();
        // Path segments must follow with no space before them, so "a .b" ends the path at a; after
        // a dot, Identifier still skips spaces, so "a. b" reads as a.b.
        while (_index < _text.Length)
        {
            var at = Here;
            if (_text[_index] == '.')
            {
                _index++;
                var member = Identifier() ?? throw Error($"A member name must follow '.' in '{_text.Trim()}'.");
                path.Add(new PathSegment(member, null, at));
            }
            else if (_text[_index] == '[')
            {
                _index++;
                // The key inside [...] is a full pipe expression, so filters can be used inside
                // the brackets.
                var key = Nest(ParsePipe);
                if (!Take("]"))
                {
                    throw Error("A ']' is missing.");
                }

                path.Add(new PathSegment(null, key, at));
            }
            else
            {
                break;
            }
        }

        // Peek skips spaces, so both "f(x)" and "f (x)" are rejected with this message rather than
        // a generic one.
        if (Peek("("))
        {
            throw Error($"Templates cannot call methods; '{name}(' is not allowed. Use a filter instead: " + "{value | filter}.");
        }

        return new PathExpr(pos, name, path);
    }

    /// <summary>Builds a binary expression, metering the operators a single expression may string together (see <see cref="MaxOperators"/>).</summary>
    private BinaryExpr Binary(SourcePos pos, string op, Expr left, Expr right)
    {
        if (++_operators > MaxOperators)
        {
            throw Expr.Fail(pos, "AXT0203",
                $"The expression has more than {MaxOperators} operators; compute the value in the data instead.");
        }

        return new BinaryExpr(pos, op, left, right);
    }

    /// <summary>
    /// The counter is restored only when parsing returns normally; on an exception the whole parser
    /// is abandoned, so no restore is needed.
    /// </summary>
    private T Nest<T>(Func<T> parse)
    {
        if (++_depth > MaxNesting)
        {
            throw Error($"The expression is nested more than {MaxNesting} levels deep.");
        }

        var result = parse();
        _depth--;
        return result;
    }

    /// <summary>
    /// Either quote character may open a string and the other is an ordinary character inside it. A
    /// doubled quote stands for itself, so 'it''s' yields it's, and there are no backslash escapes.
    /// </summary>
    private string StringLiteral(char quote)
    {
        _index++; // the opening quote
        var text = new StringBuilder();
        while (_index < _text.Length)
        {
            var c = _text[_index++];
            if (c == quote)
            {
                if (_index < _text.Length && _text[_index] == quote)
                {
                    text.Append(quote); // '' is a quote inside the string
                    _index++;
                    continue;
                }

                return text.ToString();
            }

            text.Append(c);
        }

        throw Error($"A string started with {quote} is not closed.");
    }

    private string? Identifier()
    {
        SkipSpace();
        var start = _index;
        // char.IsLetter accepts any Unicode letter, so names need not be ASCII; '_' and '$' may
        // appear anywhere in a name, including at its start.
        if (_index < _text.Length && (char.IsLetter(_text[_index]) || _text[_index] == '_' || _text[_index] == '$'))
        {
            _index++;
            while (_index < _text.Length && (char.IsLetterOrDigit(_text[_index]) || _text[_index] == '_' || _text[_index] == '$'))
            {
                _index++;
            }
        }

        return _index > start ? _text[start.._index] : null;
    }

    private void SkipSpace()
    {
        while (_index < _text.Length && char.IsWhiteSpace(_text[_index]))
        {
            _index++;
        }
    }

    /// <summary>Is <paramref name="token"/> next, after spaces? Does not take it.</summary>
    private bool Peek(string token)
    {
        SkipSpace();
        // Compares at most token.Length characters; when fewer remain, including at the very end
        // of the text, the result is non-zero and Peek reports false.
        return string.CompareOrdinal(_text, _index, token, 0, token.Length) == 0;
    }

    private bool Take(string token)
    {
        if (!Peek(token))
        {
            return false;
        }

        _index += token.Length;
        return true;
    }

    /// <summary>Are the keyword words (<c>and</c>, <c>or</c>, <c>not</c>) next as a whole word? Does not take them.</summary>
    private bool PeekWord(string word)
    {
        SkipSpace();
        var end = _index + word.Length;
        // A keyword counts only when it is not followed by a letter, a digit, '.' or '_', so
        // order, android and and_total stay names, and or.x is not read as the keyword or.
        return string.CompareOrdinal(_text, _index, word, 0, word.Length) == 0
               && (end >= _text.Length || (!char.IsLetterOrDigit(_text[end]) && _text[end] is not ('.' or '_')));
    }

    private bool TakeWord(string word)
    {
        if (!PeekWord(word))
        {
            return false;
        }

        _index += word.Length;
        return true;
    }
}
