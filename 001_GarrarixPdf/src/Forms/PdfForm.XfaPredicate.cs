/*
 * Parses and evaluates boolean predicates over an XFA data tree. Unary, Operand and Call form
 * recursive-descent steps over a token stream read through Peek and advanced with _at; they build
 * Expression records and return null on any malformed or over-deep input. Evaluate then walks the
 * tree against a context XfaDataNode. A null string means an absent value, and booleans are the
 * strings "1" and "0". A budget is passed by ref through every evaluation step, and each child
 * node visited spends one unit of it.
 */
using System.Globalization;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Security;

namespace Garrarix.Pdf.Forms;

public sealed partial class PdfForm
{
    /// <summary>
    /// XFA agent predicates: boolean algebra, identity tests, lexical and numeric string
    /// functions, substring predicates, branch aggregation, and repeated-group aggregates.
    /// </summary>
    private sealed partial class XfaPredicate
    {
        /// <summary>
        /// Counts leading "not" or "!" tokens, parses one operand, then wraps it in one "not" node
        /// per negation, so "! ! x" becomes not(not(name x)); more negations than MaxNesting, or a
        /// failed operand, yields null.
        /// </summary>
        private Expression? Unary(int nesting)
        {
            int negations = 0;
            while (Peek is "not" or "!")
            {
                _at++;
                if (++negations > MaxNesting) return null;
            }
            var expression = Operand(nesting);
            for (int i = 0; expression != null && i < negations; i++)
                expression = new Expression("not", expression);
            return expression;
        }
        /// <summary>
        /// Maps each comparison spelling to one canonical operator; null means the token is not a
        /// comparison, which Operand relies on to reject operators used as operands.
        /// </summary>
        private static string? Normalize(string op) => op switch
        {
            "==" or "eq" or "===" => "==",
            "<>" or "!=" or "ne" or "!==" => "!=",
            "lt" or "<" => "<",
            "<=" or "le" => "<=",
            "gt" or ">" => ">",
            "ge" or ">=" => ">=",
            _ => null
        };

        /// <summary>
        /// Consumes one token and builds a leaf or group: a parenthesised Or at nesting + 1 that
        /// must close with ")", a quoted or numeric literal, a call when "(" follows a name, or a
        /// dotted name.
        /// </summary>
        private Expression? Operand(int nesting)
        {
            string? token = Peek;
            if (token == null) return null;
            _at++;
            if (token == "(")
            {
                if (nesting >= MaxNesting) return null;
                var nested = Or(nesting + 1);
                if (nested != null && Peek == ")")
                {
                    _at++;
                    return nested;
                }
                return null;
            }
            // Drops the first and last character, so the token "'abc'" becomes the literal abc.
            if (token[0] is '"' or '\'')
                return new Expression("literal", Text: token[1..^1]);
            // The number is parsed only to reject forms such as "1.2.3"; the literal keeps its
            // original text and is compared later through Compare.
            if (char.IsAsciiDigit(token[0]) || token[0] == '.')
            {
                if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture,
                        out _))
                    return null;
                return new Expression("literal", Text: token);
            }
            // Operators, keywords and separators can never stand as operands, so input such as "a
            // and and b" fails here.
            if (Normalize(token) != null || token is "and" or "or" or "not" or "," or ")"
                || token == "!")
                return null;
            if (Peek == "(") return Call(token, nesting);
            // A "[*]" path is accepted only directly as an aggregate argument inside Call, never
            // as a plain operand.
            if (token.EndsWith("[*]", StringComparison.Ordinal)) return null;
            return new Expression("name", Text: token);
        }

        /// <summary>
        /// Entered with the name already consumed and "(" as the current token; upper-casing makes
        /// function names case-insensitive, and an unknown name has no Arity, so parsing fails.
        /// </summary>
        private Expression? Call(string name, int nesting)
        {
            string function = name.ToUpperInvariant();
            if (Arity(function) is not (int min, int max) || nesting >= MaxNesting)
                return null;
            _at++;
            var arguments = new List<Expression>();
            if (Peek != ")")
            {
                while (true)
                {
                    Expression? argument;
                    string? token = Peek;
                    // A bare "path[*]" argument to SUM, COUNT, AVG, MAX or MIN becomes an "all"
                    // node with the suffix removed, later expanded to every matching occurrence;
                    // any other argument is a full Or expression.
                    if (token != null && token.EndsWith("[*]", StringComparison.Ordinal)
                                      && IsAggregate(function))
                    {
                        _at++;
                        argument = new Expression("all", Text: token[..^3]);
                    }
                    else argument = Or(nesting + 1);
                    if (argument == null || arguments.Count >= MaxTokens) return null;
                    arguments.Add(argument);
                    if (Peek != ",") break;
                    _at++;
                }
            }
            // Argument counts are checked only after the closing parenthesis, so LEFT(a) fails
            // because 1 is below its minimum of 2.
            if (Peek != ")" || arguments.Count < min || arguments.Count > max) return null;
            _at++;
            return new Expression("call", Text: function, Items: arguments);
        }

        private static bool IsAggregate(string function) =>
            function is "SUM" or "COUNT" or "AVG" or "MAX" or "MIN";

        /// <summary>
        /// Minimum and maximum argument counts per function; ONEOF needs the tested value plus at
        /// least one candidate.
        /// </summary>
        private static (int Minimum, int Maximum)? Arity(string function) => function switch
        {
            "EXISTS" or "HASVALUE" or "LEN" or "ABS" or "UPPER" or "LOWER" or "LTRIM"
                or "RTRIM" => (1, 1),
            "RIGHT" or "LEFT" or "AT" => (2, 2),
            "ROUND" => (1, 2),
            "SUBSTR" or "WITHIN" => (3, 3),
            "ONEOF" => (2, MaxTokens),
            "SUM" or "AVG" or "MAX" or "MIN" or "COUNT" => (1, MaxTokens),
            _ => null
        };

        /// <summary>
        /// "and" and "or" stop at the first deciding item, so later items are neither evaluated nor
        /// charged to the budget.
        /// </summary>
        private static string? Evaluate(Expression expression, XfaDataNode node,
            ref int budget)
        {
            switch (expression.Kind)
            {
                case "literal":
                    return expression.Text;
                case "name":
                    return Value(node, expression.Text!, ref budget);
                case "and":
                    foreach (var item in expression.Items!)
                        if (!Truthy(Evaluate(item, node, ref budget))) return Bool(false);
                    return Bool(true);
                case "or":
                    foreach (var item in expression.Items!)
                        if (Truthy(Evaluate(item, node, ref budget))) return Bool(true);
                    return Bool(false);
                case "not":
                    return Bool(!Truthy(Evaluate(expression.Left!, node, ref budget)));
                case "call": return Call(expression, node, ref budget);
            }
            // Every kind not handled above is a canonical comparison operator; both sides are
            // always evaluated before comparing.
            string? left = Evaluate(expression.Left!, node, ref budget);
            string? right = Evaluate(expression.Right!, node, ref budget);
            return Bool(Compare(expression.Kind, left, right));
        }
        /// <summary>
        /// Encodes results as "1" or "0" so Truthy and numeric comparison read them back
        /// consistently.
        /// </summary>
        private static string Bool(bool value) => value ? "1" : "0";
        /// <summary>
        /// Formats with "R" and the invariant culture so AsNumber can parse the result again
        /// without loss.
        /// </summary>
        private static string Number(double value) =>
            value.ToString("R", CultureInfo.InvariantCulture);

        private static double? AsNumber(string? value) =>
            double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture,
                out double number)
                ? number : null;

        private static string? Call(Expression call, XfaDataNode node, ref int budget)
        {
            var arguments = call.Items!;
            switch (call.Text)
            {
                // For a bare name EXISTS tests whether the node is found, even with an empty
                // value; for any other argument it tests for a non-null result.
                case "EXISTS":
                    return Bool(arguments[0] is { Kind: "name" } path
                        ? Find(node, path.Text!, ref budget) != null
                        : Evaluate(arguments[0], node, ref budget) != null);
                case "HASVALUE":
                    return Bool(!string.IsNullOrWhiteSpace(
                        Evaluate(arguments[0], node, ref budget)));
                case "LEN":
                    // An absent value has length 0 rather than null.
                    return Number(Evaluate(arguments[0], node, ref budget)?.Length ?? 0);
                case "UPPER":
                    return Evaluate(arguments[0], node, ref budget)?.ToUpperInvariant();
                case "LOWER":
                    return Evaluate(arguments[0], node, ref budget)?.ToLowerInvariant();
                case "LTRIM":
                    return Evaluate(arguments[0], node, ref budget)?.TrimStart();
                case "RTRIM":
                    return Evaluate(arguments[0], node, ref budget)?.TrimEnd();
                case "ABS":
                    return AsNumber(Evaluate(arguments[0], node, ref budget)) is { } absolute
                        ? Number(Math.Abs(absolute)) : null;
                // Places default to 0, are clamped to 0..12 and truncated by the cast; midpoints
                // round away from zero, so "2.5" gives "3" and "-2.5" gives "-3".
                case "ROUND":
                    double? rounded = AsNumber(Evaluate(arguments[0], node, ref budget));
                    double? places = arguments.Count > 1
                        ? AsNumber(Evaluate(arguments[1], node, ref budget))
                        : 0;
                    if (rounded is not { } number || places is not { } digits)
                        return null;
                    return Number(Math.Round(number,
                        (int)Math.Clamp(digits, 0, 12),
                        MidpointRounding.AwayFromZero));
                case "RIGHT" or "LEFT":
                    string? text = Evaluate(arguments[0], node, ref budget);
                    if (text == null || AsNumber(Evaluate(arguments[1], node, ref budget))
                        is not { } requestedLength)
                        return null;
                    // Clamping keeps the slice inside the text: LEFT("abc", 5) gives "abc" and
                    // RIGHT("abc", -1) gives "".
                    int count = (int)Math.Clamp(requestedLength, 0, text.Length);
                    return call.Text == "LEFT"
                        ? text[..count] : text[^count..];
                case "SUBSTR":
                    string? source = Evaluate(arguments[0], node, ref budget);
                    if (source == null
                        || AsNumber(Evaluate(arguments[1], node, ref budget)) is not
                        { } start
                        || AsNumber(Evaluate(arguments[2], node, ref budget)) is not
                        { } requested)
                        return null;
                    // The start is 1-based and both values are clamped, so SUBSTR("hello", 2, 3)
                    // gives first 1 and length 3, "ell"; a start past the end gives "".
                    int first = (int)Math.Clamp(start - 1, 0, source.Length);
                    return source.Substring(first,
                        (int)Math.Clamp(requested, 0, source.Length - first));
                case "AT":
                    string? searched = Evaluate(arguments[0], node, ref budget);
                    string? target = Evaluate(arguments[1], node, ref budget);
                    // Returns a 1-based position, with 0 when not found because IndexOf's -1 plus
                    // 1 is 0; AT("abc", "c") gives "3".
                    return searched != null && target != null
                        ? Number(searched.IndexOf(target, StringComparison.Ordinal) + 1)
                        : null;
                case "WITHIN":
                    string? value = Evaluate(arguments[0], node, ref budget);
                    string? lower = Evaluate(arguments[1], node, ref budget);
                    string? upper = Evaluate(arguments[2], node, ref budget);
                    // Both bounds are inclusive; a null bound makes its Compare false, so the
                    // result is "0" rather than null.
                    return value != null
                        ? Bool(Compare(">=", value, lower) && Compare("<=", value, upper))
                        : null;
                // Candidates are evaluated in order, and evaluation stops at the first match.
                case "ONEOF":
                    string? choice = Evaluate(arguments[0], node, ref budget);
                    if (choice == null) return null;
                    for (int i = 1; i < arguments.Count; i++)
                        if (Compare("==", choice, Evaluate(arguments[i], node, ref budget)))
                            return Bool(true);
                    return Bool(false);
                default:
                    return Aggregate(call.Text!, arguments, node, ref budget);
            }
        }

        /// <summary>
        /// Collects "all" occurrences and every non-null argument value; COUNT counts them all,
        /// while the other aggregates skip values that do not parse as numbers, so AVG over "2",
        /// "x" and "4" gives 6 / 2 = "3".
        /// </summary>
        private static string? Aggregate(string function, List<Expression> arguments,
            XfaDataNode node, ref int budget)
        {
            var values = new List<string>();
            foreach (var argument in arguments)
            {
                if (argument.Kind == "all")
                    values.AddRange(All(node, argument.Text!, ref budget));
                else if (Evaluate(argument, node, ref budget) is { } value)
                    values.Add(value);
            }
            if (function == "COUNT") return Number(values.Count);
            double? total = null;
            int count = 0;
            foreach (var value in values)
            {
                if (AsNumber(value) is not double item) continue;
                count++;
                // The first numeric value seeds the total; each later value is combined by max,
                // min or addition, with addition used for SUM and AVG.
                total = total is not { } current ? item
                    : function switch
                    {
                        "MAX" => Math.Max(current, item),
                        "MIN" => Math.Min(current, item),
                        _ => current + item
                    };
            }
            // With no numeric value at all, the result is null rather than zero.
            return total is { } result
                ? Number(function == "AVG" ? result / count : result)
                : null;
        }

        /// <summary>
        /// Null and empty strings are false, numeric strings are false only when they equal zero
        /// ("0", "0.0", "-0"), and any other text, such as "no", is true.
        /// </summary>
        private static bool Truthy(string? value) => value is { Length: > 0 } text &&
                                                     (!double.TryParse(text,
                                                          NumberStyles.Float,
                                                          CultureInfo.InvariantCulture,
                                                          out double number)
                                                      || number != 0);

        /// <summary>
        /// Null equals only null, and any ordering comparison involving null is false.
        /// </summary>
        private static bool Compare(string op, string? left, string? right)
        {
            if (left == null || right == null) return op switch
            {
                "==" => left == null && right == null,
                "!=" => left != null || right != null,
                _ => false
            };
            // Compares as numbers when both sides parse, so "10" > "9"; otherwise it compares
            // ordinally, so "a10" < "a9".
            int comparison = double.TryParse(left, NumberStyles.Float,
                                 CultureInfo.InvariantCulture, out double l)
                             && double.TryParse(right, NumberStyles.Float,
                                 CultureInfo.InvariantCulture, out double r)
                ? l.CompareTo(r)
                : string.CompareOrdinal(left, right);
            // The final arm handles ">=".
            return op switch
            {
                "==" => comparison == 0,
                "!=" => comparison != 0,
                "<" => comparison < 0,
                "<=" => comparison <= 0,
                ">" => comparison > 0,
                _ => comparison >= 0
            };
        }

        private static string? Value(XfaDataNode node, string path, ref int budget) =>
            Find(node, path, ref budget)?.Value;

        /// <summary>
        /// Resolves a dotted path one segment at a time through Child from the context node.
        /// </summary>
        private static XfaDataNode? Find(XfaDataNode node, string path, ref int budget)
        {
            var current = node;
            var parts = path.Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                if (Child(current, parts[i], ref budget) is { } child) current = child;
                else if (i > 0 && i == parts.Length - 1 && parts[i] == "value" && budget > 0)
                    return current;
                else return null;
            }
            return current;
        }

        /// <summary>
        /// Finds the parent of the last segment, or uses the context node when there is no dot, and
        /// returns the values of all its non-attribute children with that last name, skipping null
        /// values.
        /// </summary>
        private static List<string> All(XfaDataNode node, string path, ref int budget)
        {
            var values = new List<string>();
            int last = path.LastIndexOf('.');
            var parent = last < 0 ? node : Find(node, path[..last], ref budget);
            if (parent == null) return values;
            string child = path[(last + 1)..];
            foreach (XfaDataNode occurrence in parent.Children)
            {
                // The budget is shared by ref across the whole evaluation; once it runs out, the
                // list collected so far is returned.
                if (--budget <= 0) break;
                if (occurrence.Name == child && !occurrence.IsAttribute
                                             && occurrence.Value is { } value)
                    values.Add(value);
            }
            return values;
        }

        /// <summary>
        /// Prefers an element over an attribute of the same name: the first matching element is
        /// returned immediately, otherwise the first matching attribute.
        /// </summary>
        private static XfaDataNode? Child(XfaDataNode node, string name, ref int budget)
        {
            XfaDataNode? namedAttribute = null;
            foreach (var child in node.Children)
            {
                // Every child examined spends one budget unit; reaching zero returns null even if
                // a match comes later.
                if (--budget <= 0) return null;
                if (child.Name == name)
                {
                    if (!child.IsAttribute) return child;
                    namedAttribute ??= child;
                }
            }
            return namedAttribute;
        }

        /// <summary>
        /// Evaluate reads Text for "literal", "name" and "call", Left for "not", Left and Right for
        /// comparisons, and Items for "and", "or" and call arguments; "all" nodes are read only by
        /// Aggregate.
        /// </summary>
        private sealed record Expression(string Kind, Expression? Left = null,
            Expression? Right = null, string? Text = null,
            List<Expression>? Items = null);
    }

}
