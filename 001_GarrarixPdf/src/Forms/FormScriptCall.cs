/*
 * Recognizes a small JavaScript subset: optional `var name = literal;` declarations followed by
 * exactly one call `f(args);`, and returns the function name with its literal arguments, or null
 * for anything else. The Scanner walks the text with a single position and skips whitespace and
 * comments before each token. Argument values are doubles, booleans, strings, string arrays, or
 * the value of an earlier declared variable. Int, Text and Flag then read arguments by index and
 * fall back when the type or range does not match.
 */
using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.Forms;

/// <summary>A recognized statement from a JavaScript program. No value ever becomes a host command.</summary>
internal sealed record FormScriptCall(string Function, IReadOnlyList<object?> Arguments)
{
    /// <summary>
    /// Limit in UTF-16 units; longer scripts return null before any scanning.
    /// </summary>
    private const int MaxScriptLength = 262_144;

    /// <summary>Parses a bounded sequence of literal declarations followed by one exact call expression.</summary>
    public static FormScriptCall? Parse(string script)
    {
        if (script.Length > MaxScriptLength) return null;
        var variables = new Dictionary<string, object?>(StringComparer.Ordinal);
        var scanner = new Scanner(script.AsSpan(), variables);
        string? function;
        // The first identifier of each statement is either "var" or the function name; for `var a
        // = 1; f(a)` the loop stores a = 1, then reads "f" and exits.
        while ((function = scanner.Identifier()) == "var")
        {
            string? name = scanner.Identifier();
            // A keyword name or a value that is not a recognized literal rejects the whole script;
            // a repeated name overwrites the earlier value.
            if (name is null || IsKeyword(name) || !scanner.Accept('=') || scanner.Value() is not { } value) return null;
            variables[name] = value;
            // Semicolons are optional, so `var a=1 var b=2` is accepted.
            scanner.Accept(';');
        }
        // A dotted call such as `this.f()` fails here, because identifiers stop at '.' and '(' is
        // then not found.
        if (function is null || !scanner.Accept('(')) return null;
        var values = new List<object?>();
        if (!scanner.Accept(')'))
        {
            do
            {
                if (scanner.Value() is not { } value) return null;
                values.Add(value);
            } while (scanner.Accept(','));
            if (!scanner.Accept(')')) return null;
        }
        scanner.Accept(';');
        // Any leftover text other than whitespace or comments makes the result null, so only one
        // call statement is allowed.
        return scanner.AtEnd ? new FormScriptCall(function, values) : null;
    }

    /// <summary>Returns a literal number or fallback.</summary>
    public int Int(int index, int fallback,
        int minimum = int.MinValue, int maximum = int.MaxValue)
        => index < Arguments.Count && Arguments[index] is double number
            && number >= minimum && number <= maximum ? (int)number : fallback;

    /// <summary>Returns a literal string argument, or <see langword="null"/>.</summary>
    public string? Text(int index) => index < Arguments.Count ? Arguments[index] as string : null;

    /// <summary>Returns a literal boolean or numeric argument; only zero is false.</summary>
    public bool Flag(int index) => index < Arguments.Count && Arguments[index] switch
    {
        bool value => value,
        double value => value != 0,
        _ => false
    };

    private static bool IsKeyword(string name) =>
        name is "var" or "new" or "true" or "false";

    /// <summary>
    /// A ref struct so it can hold the span; every method advances the one shared _position.
    /// </summary>
    private ref struct Scanner(
        ReadOnlySpan<char> text,
        Dictionary<string, object?> variables)
    {
        private readonly ReadOnlySpan<char> _text = text;
        private readonly Dictionary<string, object?> _variables = variables;
        private int _position;

        public bool AtEnd { get { SkipSpace(); return _position >= _text.Length; } }

        public bool Accept(char c)
        {
            SkipSpace();
            if (_position >= _text.Length || _text[_position] != c) return false;
            _position++;
            return true;
        }

        /// <summary>
        /// Accepts ASCII letters, digits and underscores, so an identifier may begin with a digit;
        /// returns null without moving when none match.
        /// </summary>
        public string? Identifier()
        {
            SkipSpace();
            int start = _position;
            while (_position < _text.Length
                && (char.IsAsciiLetterOrDigit(_text[_position]) || _text[_position] == '_')) _position++;
            return _position > start ? _text[start.._position].ToString() : null;
        }

        public object? Value()
        {
            SkipSpace();
            if (_position >= _text.Length) return null;
            char c = _text[_position];
            if (c is '"' or '\'') return String();
            if (c == '[')
            {
                _position++;
                return List(']');
            }
            if (c is '+' or '-' or '.' || char.IsAsciiDigit(c)) return Number();
            // An unknown identifier returns null after its characters are consumed, which fails
            // the enclosing parse.
            switch (Identifier())
            {
                case "true": return true;
                case "false": return false;
                // `new Array("a", "b")` is read as a list closed by ')' rather than ']'.
                case "new" when Identifier() == "Array" && Accept('('): return List(')');
                case string name when _variables.TryGetValue(name, out object? value): return value;
                default: return null;
            }
        }

        /// <summary>
        /// Elements must be quoted strings; an empty list is allowed, but numbers or variables
        /// inside it return null.
        /// </summary>
        private string[]? List(char close)
        {
            var values = new List<string>();
            if (Accept(close)) return [.. values];
            do
            {
                SkipSpace();
                if (_position >= _text.Length || _text[_position] is not ('"' or '\'')
                    || String() is not { } value) return null;
                values.Add(value);
            } while (Accept(','));
            return Accept(close) ? [.. values] : null;
        }

        private double? Number()
        {
            int start = _position;
            // Greedy over digits, signs and dots, so "1-2" is consumed whole and fails to parse;
            // "1e5" stops at 'e', leaving "e5" for the caller to reject.
            while (_position < _text.Length
                && (char.IsAsciiDigit(_text[_position]) || _text[_position] is '+' or '-' or '.')) _position++;
            return double.TryParse(_text[start.._position], NumberStyles.Float, CultureInfo.InvariantCulture,
                out double value) && double.IsFinite(value) ? value : null;
        }

        private string? String()
        {
            // Only the same quote character closes the string, so the other quote kind is kept
            // literally.
            char quote = _text[_position++];
            var result = new StringBuilder();
            while (_position < _text.Length)
            {
                char c = _text[_position++];
                if (c == quote) return result.ToString();
                if (c != '\\') { result.Append(c); continue; }
                if (_position >= _text.Length) return null;
                char escape = _text[_position++];
                // Only n, r and t are translated; any other escaped character stands for itself,
                // so \" yields ". An unterminated string returns null.
                result.Append(escape switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => escape });
            }
            return null;
        }

        private void SkipSpace()
        {
            while (_position < _text.Length)
            {
                if (char.IsWhiteSpace(_text[_position])) { _position++; continue; }
                // Skips up to the line break but not over it; the whitespace branch consumes the
                // break on the next pass.
                if (_text[_position..].StartsWith("//"))
                {
                    _position += _text[_position..].IndexOfAny(['\r', '\n']) is >= 0 and var line
                        ? line : _text.Length - _position;
                }
                else if (_text[_position..].StartsWith("/*"))
                {
                    _position += _text[(_position + 2)..].IndexOf("*/") is >= 0 and var end
                        ? end + 4 : _text.Length - _position;
                }
                else return;
            }
        }
    }
}
