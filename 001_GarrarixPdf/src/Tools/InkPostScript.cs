/*
 * Evaluates small PostScript calculator programs given as raw bytes. The bytes are decoded, split
 * into tokens and parsed into a tree of operations, and that tree is cached against the byte array
 * instance so later calls skip parsing. Run seeds a fixed stack with the inputs and walks the tree
 * through Execute, which hands each named operator to Operator, then returns the topmost values.
 * Bad syntax, stack underflow or overflow, an unknown operator or a non-finite result all make Run
 * return null instead of throwing. A per-thread counter adds up the operations visited.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// Bounded evaluator for the PDF PostScript Type 4 function subset.
/// Source syntax is parsed into immutable operations and cached per operator
/// array, so repeated rows and pixels do not retokenize the same operator.
/// </summary>
internal static class InkPostScript
{
    /// <summary>
    /// MaxStack caps the value stack, MaxTokens makes Tokenize give up, and MaxDepth bounds brace
    /// nesting: depths 0 through 32 are accepted.
    /// </summary>
    private const int MaxStack = 100, MaxTokens = 65536, MaxDepth = 32;
    /// <summary>
    /// Keyed by array reference, so two arrays with equal bytes are parsed separately, and an entry
    /// goes away once its array is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], Program> Programs = new();
    /// <summary>
    /// Only ever increased in this class, by the size of each block Execute enters.
    /// </summary>
    [field: ThreadStatic] public static long Operations { get; private set; }

    public static double[] Run(byte[] code, ReadOnlySpan<double> inputs, int outputs)
    {
        // A failed parse is cached too, as a Program whose Body is null, so a bad program is not
        // reparsed on every call.
        var program = Programs.GetValue(code, data => Parse(data));
        if (program.Body == null || outputs <= 0) return null;
        var stack = new Value[MaxStack];
        var count = 0;
        foreach (var value in inputs)
        {
            // More than MaxStack inputs fail before any code runs.
            if (count >= MaxStack) return null;
            stack[count++] = new(value, false);
        }
        // Values below the requested outputs are ignored; with a final count of 3 and outputs 2,
        // the result is stack[1], stack[2] in that order.
        if (!Execute(program.Body, stack, ref count) || count < outputs) return null;
        var result = new double[outputs];
        for (var i = 0; i < outputs; i++) result[i] = stack[count - outputs + i].Number;
        return result;
    }

    private static Program Parse(byte[] data)
    {
        // Latin-1 maps each byte to exactly one char, so no byte is rejected during decoding.
        var tokens = Tokenize(System.Text.Encoding.Latin1.GetString(data));
        // Tokens after the first block's closing brace are ignored, because ParseBlock returns as
        // soon as it meets it.
        if (tokens == null || tokens.Count == 0 || tokens[0] != "{") return new(null);
        var at = 1;
        // Starting at 1 skips the opening brace; a missing closing brace makes ParseBlock return
        // null.
        return new(ParseBlock(tokens, ref at, 0));
    }

    private static List<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        for (var i = 0; i < text.Length;)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c) || c == '\0') { i++; continue; }
            // A comment runs to the end of its line and produces no token.
            if (c == '%') { while (i < text.Length && text[i] is not '\n' and not '\r') i++; continue; }
            // Braces are always tokens of their own, so "{1 add}" yields "{", "1", "add", "}".
            if (c is '{' or '}') { tokens.Add(c.ToString()); i++; if (tokens.Count > MaxTokens) return null; continue; }
            // Other tokens run until whitespace, NUL, a percent sign or a brace.
            var start = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] is not ('\0' or '%' or '{' or '}')) i++;
            tokens.Add(text[start..i]);
            if (tokens.Count > MaxTokens) return null;
        }
        return tokens;
    }

    private static List<Op> ParseBlock(List<string> tokens, ref int at, int depth)
    {
        if (depth > MaxDepth) return null;
        var ops = new List<Op>();
        while (at < tokens.Count)
        {
            var token = tokens[at++];
            if (token == "}") return ops;
            // A nested block is accepted only as the operand of if, or as the first of two blocks
            // followed by ifelse; anything else after it fails the parse.
            if (token == "{")
            {
                var then = ParseBlock(tokens, ref at, depth + 1);
                if (then == null || at >= tokens.Count) return null;
                if (tokens[at] == "if")
                {
                    at++;
                    ops.Add(new(OpKind.If, 0, null, then, null));
                    continue;
                }
                if (tokens[at] != "{") return null;
                at++;
                var otherwise = ParseBlock(tokens, ref at, depth + 1);
                if (otherwise == null || at >= tokens.Count || tokens[at++] != "ifelse") return null;
                ops.Add(new(OpKind.IfElse, 0, null, then, otherwise));
                continue;
            }
            // Tokens that are neither numbers nor booleans are kept as operator names, so an
            // unknown name fails only when it is executed.
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) ops.Add(new(OpKind.Number, number, null, null, null));
            else if (token is "true" or "false") ops.Add(new(OpKind.Boolean, token == "true" ? 1 : 0, null, null, null));
            else ops.Add(new(OpKind.Operator, 0, token, null, null));
        }
        // Running out of tokens without a closing brace is a parse failure.
        return null;
    }

    private static bool Execute(List<Op> ops, Value[] stack, ref int count)
    {
        // The whole block is counted on entry, even if execution stops partway.
        Operations += ops.Count;
        foreach (var op in ops)
        {
            switch (op.Kind)
            {
                case OpKind.Number:
                case OpKind.Boolean:
                    if (count >= MaxStack) return false;
                    // The boolean flag travels with the value so not, and, or and xor can choose
                    // logical or bitwise behaviour.
                    stack[count++] = new(op.Number, op.Kind == OpKind.Boolean);
                    break;
                case OpKind.If:
                case OpKind.IfElse:
                    if (count < 1) return false;
                    // The condition is popped, and any non-zero value counts as true. For If, Else
                    // is null, so a false condition runs nothing.
                    var selected = stack[--count].Number != 0 ? op.Then : op.Else;
                    if (selected != null && !Execute(selected, stack, ref count)) return false;
                    break;
                default:
                    if (!Operator(op.Name, stack, ref count)) return false;
                    break;
            }
        }
        return true;
    }

    private static bool Operator(string name, Value[] stack, ref int count)
    {
        switch (name)
        {
            case "dup":
                if (count < 1 || count >= MaxStack) return false;
                stack[count] = stack[count - 1]; count++; return true;
            case "pop": if (count < 1) return false; count--; return true;
            case "exch":
                if (count < 2) return false;
                (stack[count - 1], stack[count - 2]) = (stack[count - 2], stack[count - 1]);
                return true;
            case "copy":
            {
                if (count < 1) return false;
                // The count operand is popped first; for a b c 2 copy the stack becomes a b c b c.
                var n = (int)stack[--count].Number;
                if (n < 0 || n > count || count + n > MaxStack) return false;
                Array.Copy(stack, count - n, stack, count, n);
                count += n;
                return true;
            }
            case "index":
            {
                if (count < 1) return false;
                // For a b c 1 index the stack becomes a b c b; 0 index behaves like dup.
                var n = (int)stack[--count].Number;
                if (n < 0 || n >= count) return false;
                stack[count] = stack[count - 1 - n]; count++;
                return true;
            }
            case "roll":
                return Roll(stack, ref count);
        }
        if (name is "abs" or "neg" or "sin" or "cos" or "sqrt" or "cvi" or "cvr" or
            "floor" or "ceiling" or "round" or "truncate" or "ln" or "log" or "not")
        {
            if (count < 1) return false;
            var value = stack[count - 1];
            // Unary results replace the top in place. sin and cos take degrees, round is floor(x +
            // 0.5) so -2.5 gives -2, and not on a number gives the complement of its truncated
            // long, so 5 gives -6.
            stack[count - 1] = name switch
            {
                "abs" => new(Math.Abs(value.Number), false),
                "neg" => new(-value.Number, false),
                "sin" => new(Math.Sin(value.Number * Math.PI / 180), false),
                "cos" => new(Math.Cos(value.Number * Math.PI / 180), false),
                "sqrt" => new(Math.Sqrt(value.Number), false),
                "cvi" => new(Math.Truncate(value.Number), false),
                "cvr" => new(value.Number, false),
                "floor" => new(Math.Floor(value.Number), false),
                "ceiling" => new(Math.Ceiling(value.Number), false),
                "round" => new(Math.Floor(value.Number + .5), false),
                "truncate" => new(Math.Truncate(value.Number), false),
                "ln" => new(Math.Log(value.Number), false),
                "log" => new(Math.Log10(value.Number), false),
                _ => value.IsBoolean ? new(value.Number == 0 ? 1d : 0d, true) : new(~(long)value.Number, false)
            };
            // sqrt of a negative or ln of zero yields a non-finite value, which fails the whole
            // run.
            return double.IsFinite(stack[count - 1].Number);
        }
        if (count < 2) return false;
        var a = stack[count - 2];
        var b = stack[count - 1];
        // a is the lower operand and b the top, so 10 4 sub gives 6. The logical or bitwise choice
        // rests on a's flag alone, and bitshift clamps its shift amount to 63.
        Value? result = name switch
        {
            "add" => new(a.Number + b.Number, false),
            "sub" => new(a.Number - b.Number, false),
            "mul" => new(a.Number * b.Number, false),
            "div" => b.Number != 0 ? new Value(a.Number / b.Number, false) : null,
            "idiv" => IntegerDivide(a.Number, b.Number, false),
            "mod" => IntegerDivide(a.Number, b.Number, true),
            "exp" => new(Math.Pow(a.Number, b.Number), false),
            "atan" => new(Atan(a.Number, b.Number), false),
            "bitshift" => new(b.Number >= 0
                ? (long)a.Number << (int)Math.Min(63, b.Number)
                : (long)a.Number >> (int)Math.Min(63, -b.Number), false),
            "eq" => new(a.Number == b.Number ? 1 : 0, true),
            "ne" => new(a.Number != b.Number ? 1 : 0, true),
            "gt" => new(a.Number > b.Number ? 1 : 0, true),
            "ge" => new(a.Number >= b.Number ? 1 : 0, true),
            "lt" => new(a.Number < b.Number ? 1 : 0, true),
            "le" => new(a.Number <= b.Number ? 1 : 0, true),
            "and" => a.IsBoolean ? new((a.Number != 0 && b.Number != 0) ? 1 : 0, true) : new((long)a.Number & (long)b.Number, false),
            "or" => a.IsBoolean ? new((a.Number != 0 || b.Number != 0) ? 1 : 0, true) : new((long)a.Number | (long)b.Number, false),
            "xor" => a.IsBoolean ? new(a.Number != 0 ^ b.Number != 0 ? 1 : 0, true) : new((long)a.Number ^ (long)b.Number, false),
            _ => null
        };
        // Null covers unknown names, division by zero and integer results IntegerDivide cannot
        // represent.
        if (result is not { } output || !double.IsFinite(output.Number)) return false;
        // Two operands are consumed and the single result takes the lower slot.
        count--;
        stack[count - 1] = output;
        return true;
    }

    private static Value? IntegerDivide(double x, double y, bool remainder)
    {
        // The negated comparison deliberately rejects NaN values.
        if (!(x >= long.MinValue && x < long.MaxValue && y >= long.MinValue && y < long.MaxValue))
            return null;
        var left = (long)x;
        var right = (long)y;
        // long.MinValue divided by -1 cannot be represented as a long, so it fails like a zero
        // divisor.
        if (right == 0 || (left == long.MinValue && right == -1)) return null;
        // The remainder takes the dividend's sign, so -7 3 mod gives -1.
        return new(remainder ? left % right : left / right, false);
    }

    private static double Atan(double num, double den)
    {
        var angle = Math.Atan2(num, den) * 180 / Math.PI;
        // Shifts the angle into 0 to 360; numerator -1 and denominator 0 give -90, reported as
        // 270.
        return angle < 0 ? angle + 360 : angle;
    }

    private static bool Roll(Value[] stack, ref int count)
    {
        if (count < 2) return false;
        // PostScript operands are pushed left to right. The roll distance is the
        // top operand, the element count is immediately below it, and the
        // selected data therefore ends immediately below those two operands.
        var distance = (int)stack[--count].Number;
        var n = (int)stack[--count].Number;
        if (n < 0 || n > count) return false;
        if (n == 0) return true;
        // Normalises any distance into 0..n-1; with n 3 and distance -1 this gives 2.
        distance = ((distance % n) + n) % n;
        var span = stack.AsSpan(count - n, n);
        // The copy is needed because writing the rotated order in place would overwrite elements
        // not yet moved; a b c 3 1 roll becomes c a b.
        var copy = span.ToArray();
        // ROLL moves the selected data upward by its distance, wrapping
        // elements that pass the top around to the bottom.
        for (var i = 0; i < n; i++) span[(i + distance) % n] = copy[i];
        return true;
    }

    private readonly record struct Value(double Number, bool IsBoolean);
    private enum OpKind { Number, Boolean, Operator, If, IfElse }

    /// <summary>
    /// Number holds the value for Number and Boolean ops, Name holds the operator for Operator ops,
    /// and Then and Else hold branches, with Else null for If.
    /// </summary>
    private sealed record Op(OpKind Kind, double Number, string Name, List<Op> Then, List<Op> Else);
    private sealed record Program(List<Op> Body);
}
