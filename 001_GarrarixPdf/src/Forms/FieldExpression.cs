using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.Forms;

/// <summary>
/// A calculation in simplified field notation: an arithmetic expression over field names, numbers,
/// <c>+ - * /</c> and parentheses, as a form editor writes it between <c>/** BVCALC</c> and
/// <c>EVCALC **/</c> at the head of a calculate script. A backslash takes the next character into a
/// field name as it is, so names with spaces, dots or operators can be written.
/// </summary>
internal sealed class FieldExpression
{
    private const string Begin = "BVCALC";
    private const string End = "EVCALC";

    /// <summary>The longest expression read, in characters.</summary>
    private const int MaxLength = 10000;

    /// <summary>The deepest nesting of parentheses and signs read.</summary>
    private const int MaxDepth = 64;

    private readonly Node _root;

    private FieldExpression(Node root, IReadOnlyList<string> fields)
    {
        _root = root;
        Fields = fields;
    }

    /// <summary>The field names the expression reads, each once, in the order they first appear.</summary>
    public IReadOnlyList<string> Fields { get; }

    /// <summary>Whether a script is in simplified field notation.</summary>
    public static bool IsNotation(string script) =>
        script.TrimStart().StartsWith("/**", StringComparison.Ordinal)
        && script.Contains(Begin, StringComparison.Ordinal)
        && script.Contains(End, StringComparison.Ordinal);

    /// <summary>Reads the expression of a script; null when it is not well-formed notation.</summary>
    public static FieldExpression? Parse(string script)
    {
        int begin = script.IndexOf(Begin, StringComparison.Ordinal);
        int end = begin < 0 ? -1 : script.IndexOf(End, begin + Begin.Length, StringComparison.Ordinal);
        if (begin < 0 || end < 0 || end - begin > MaxLength)
            return null;

        var reader = new Reader(script[(begin + Begin.Length)..end]);
        try
        {
            Node root = reader.Sum(0);
            return reader.AtEnd ? new FieldExpression(root, reader.Fields) : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>The value of the expression, with each field read through <paramref name="value"/>.</summary>
    /// <exception cref="DivideByZeroException">The expression divides by zero.</exception>
    /// <exception cref="OverflowException">The value is too large.</exception>
    public decimal Evaluate(Func<string, decimal> value) => _root.Evaluate(value);

    private abstract class Node
    {
        public abstract decimal Evaluate(Func<string, decimal> value);
    }

    private sealed class Number(decimal number) : Node
    {
        public override decimal Evaluate(Func<string, decimal> value) => number;
    }

    private sealed class Field(string name) : Node
    {
        public override decimal Evaluate(Func<string, decimal> value) => value(name);
    }

    private sealed class Negate(Node operand) : Node
    {
        public override decimal Evaluate(Func<string, decimal> value) => -operand.Evaluate(value);
    }

    private sealed class Binary(char op, Node left, Node right) : Node
    {
        public override decimal Evaluate(Func<string, decimal> value)
        {
            decimal a = left.Evaluate(value), b = right.Evaluate(value);
            return op switch { '+' => a + b, '-' => a - b, '*' => a * b, _ => a / b };
        }
    }

    /// <summary>A recursive descent over sums of products of signed factors.</summary>
    private sealed class Reader(string text)
    {
        private int _at;
        private readonly List<string> _fields = [];

        public IReadOnlyList<string> Fields => _fields;

        public bool AtEnd
        {
            get
            {
                SkipSpace();
                return _at >= text.Length;
            }
        }

        public Node Sum(int depth)
        {
            Node left = Product(depth);
            while (Peek() is '+' or '-')
                left = new Binary(text[_at++], left, Product(depth));
            return left;
        }

        private Node Product(int depth)
        {
            Node left = Factor(depth);
            while (Peek() is '*' or '/')
                left = new Binary(text[_at++], left, Factor(depth));
            return left;
        }

        private Node Factor(int depth)
        {
            if (depth > MaxDepth)
                throw new FormatException("The expression nests too deeply.");

            switch (Peek())
            {
                case '+':
                    _at++;
                    return Factor(depth + 1);
                case '-':
                    _at++;
                    return new Negate(Factor(depth + 1));
                case '(':
                    _at++;
                    Node inner = Sum(depth + 1);
                    if (Peek() != ')')
                        throw new FormatException("A parenthesis is not closed.");
                    _at++;
                    return inner;
                case >= '0' and <= '9' or '.':
                    int start = _at;
                    while (_at < text.Length && (char.IsAsciiDigit(text[_at]) || text[_at] == '.'))
                        _at++;
                    return decimal.TryParse(text.AsSpan(start, _at - start), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal number)
                        ? new Number(number)
                        : throw new FormatException("A number cannot be read.");
                case null:
                    throw new FormatException("The expression ends too early.");
                default:
                    return new Field(Name());
            }
        }

        private string Name()
        {
            var name = new StringBuilder();
            while (_at < text.Length)
            {
                char c = text[_at];
                if (c == '\\' && _at + 1 < text.Length)
                {
                    name.Append(text[_at + 1]);
                    _at += 2;
                }
                else if (char.IsWhiteSpace(c) || c is '+' or '-' or '*' or '/' or '(' or ')')
                {
                    break;
                }
                else
                {
                    name.Append(c);
                    _at++;
                }
            }

            if (name.Length == 0)
                throw new FormatException("A field name is empty.");
            string field = name.ToString();
            if (!_fields.Contains(field))
                _fields.Add(field);
            return field;
        }

        private char? Peek()
        {
            SkipSpace();
            return _at < text.Length ? text[_at] : null;
        }

        private void SkipSpace()
        {
            while (_at < text.Length && char.IsWhiteSpace(text[_at]))
                _at++;
        }
    }
}
