#nullable enable


namespace Garrarix.Pdf.Templates;

/// <summary>A dotted, indexed reference into the data: <c>row.price</c>, <c>items[0]</c>, <c>receipt.Items[Index].Name</c>.</summary>
/// <remarks>
/// A name with no dot is its own path, so a path and a plain lookup are the same thing; there is no second kind of reference to handle.
/// </remarks>
internal sealed class PathExpr(SourcePos pos, string root, IReadOnlyList<PathSegment> segments) : Expr(pos)
{
    public string Root { get; } = root;

    public IReadOnlyList<PathSegment> Segments { get; } = segments;

    /// <summary>The path as it was written, for the error about a missing part.</summary>
    public string Text => Root + string.Concat(Segments.Select(s => s.Name == null ? "[…]" : "." + s.Name));

    private readonly MemberSite _root = new(root);

    /// <summary>
    /// The path up to, but not including, segment count. For row.a.b with count 1 this is "row.a".
    /// </summary>
    private string Prefix(int count) => Root + string.Concat(Segments.Take(count).Select(s => s.Name == null ? "[…]" : "." + s.Name));

    /// <summary>
    /// Member names never count as uses. Only the root name and names inside index expressions do.
    /// </summary>
    public override bool Uses(string root) => Root == root || Segments.Any(s => s.Index?.Uses(root) ?? false);

    public override object? Eval(Scope scope)
    {
        // In preview mode none of the strict or unreadable-object errors below apply: anything
        // that cannot be read becomes a placeholder instead.
        if (scope.State.Placeholders)
        {
            return PlaceholderEval(scope);
        }

        if (!scope.TryGet(Root, _root, out var value))
        {
            // There is no dynamic member access, so an object that is not a readable kind of data
            // cannot be read here - say so, rather than call it a missing member.
            if (!TemplateValues.IsReadable(scope.Root))
            {
                var type = scope.Root.GetType();
                var name = type.Name;
                // A generic type's name carries an arity suffix after a backtick. Trimming it
                // turns "List`1" into "List".
                var tick = name.IndexOf('`', StringComparison.Ordinal);
                if (tick > 0)
                {
                    name = name[..tick];
                }

                // An anonymous type's name contains "AnonymousType", which means nothing to a
                // template author.
                var what = name.Contains("AnonymousType", StringComparison.Ordinal) ? "an anonymous object" : "a " + name;
                throw Fail(Pos, "AXT0303",
                    $"The data is {what}, which templates cannot read members of, " +
                    $"so '{Root}' has no value. Pass JSON, dictionaries, lists or ITemplateModel, " +
                    $"or convert the object with TemplateData.From(value, jsonTypeInfo) or TemplateData.FromObject(value).");
            }

            if (scope.State.Options.StrictBindings)
            {
                throw Fail(Pos, "AXT0302", "The data has no member '" + Root + "'. Check the spelling, or pass it in the data.");
            }

            return null;
        }

        for (var i = 0; i < Segments.Count; i++)
        {
            // A null part ends the path with null even in strict mode. Later segments are not
            // checked for existence.
            if (value == null)
            {
                return null;
            }

            var segment = Segments[i];

            // An object that is neither JSON, a dictionary, a list nor a model cannot be read
            // here: say so, with the path that leads to it, instead of calling it a missing member.
            if (!TemplateValues.IsReadable(value))
            {
                throw Fail(segment.Pos, "AXT0303",
                    $"'{Prefix(i)}' is a {value.GetType().Name}, which templates cannot read members of. " +
                    $"Pass JSON, dictionaries, lists or ITemplateModel, " +
                    $"or convert the object with TemplateData.From(value, jsonTypeInfo).");
            }

            var site = segment.Site;
            if (site != null)
            {
                bool found;
                value = site.Read(value, out found);
                // Outside strict mode a missing member reads as null, and the next step returns
                // null.
                if (!found && scope.State.Options.StrictBindings)
                {
                    throw Fail(segment.Pos, "AXT0302", $"'{Prefix(i)}' has no member '{site.Name}'.");
                }
            }
            else
            {
                // The index expression is evaluated in the same scope as the path, so it may refer
                // to loop variables such as Index.
                value = TemplateValues.Index(value, segment.Index!.Eval(scope));
            }
        }

        return value;
    }

    /// <summary>Reads each part of the path, showing an absent part as the text it was read from.</summary>
    private object? PlaceholderEval(Scope scope)
    {
        // An absent or null root, a root that is already a placeholder, or data the templates
        // cannot read all give one placeholder for the whole path as written, not for the part
        // that failed.
        if (!scope.TryGet(Root, _root, out var value) || value == null || value is TemplatePlaceholder
            || !TemplateValues.IsReadable(scope.Root))
        {
            return new TemplatePlaceholder(Text);
        }

        foreach (var segment in Segments)
        {
            if (value == null || value is TemplatePlaceholder || !TemplateValues.IsReadable(value))
            {
                return new TemplatePlaceholder(Text);
            }

            var site = segment.Site;
            if (site != null)
            {
                bool found;
                value = site.Read(value, out found);
            }
            else
            {
                var index = segment.Index!.Eval(scope);
                // A placeholder index cannot select an element. The step becomes null, so the path
                // ends as a placeholder of its full text.
                value = index is TemplatePlaceholder ? null : TemplateValues.Index(value, index);
            }
        }

        return value ?? new TemplatePlaceholder(Text);
    }
}

/// <summary>One step of a path: a member (<c>.Name</c>) or an index (<c>[expression]</c>).</summary>
internal sealed record PathSegment(string? Name, Expr? Index, SourcePos Pos)
{
    /// <summary>The member this step names, read without translating names - a member's name is not a JSON name.</summary>
    public MemberSite? Site { get; } = Name == null ? null : new MemberSite(Name);
}

/// <summary>
/// One member access written in a template, remembered against the shape of the object it read from last. Every check of a
/// repeated block, rebuilt for each row of a count, reads the same member off an object of the same shape; it remembers where
/// the member was, so the read is the remembered position, which costs nothing extra when the member is not there; only an
/// object of another shape is read through its name again, and strict mode is as ready to say so as it was by name. The member
/// helpers named explicitly - numbers.Member(...) and the rest - stay name based, for a name taken from the data.
/// </summary>
internal sealed class MemberSite(string name)
{
    public string Name { get; } = name;

    private Slot? _slot;

    public object? Read(object target, out bool found)
    {
        // An indexed model is read by position when it has one for this name; any other object
        // is read by the name, exactly as before.
        if (target is not IIndexedTemplateModel indexed)
        {
            return TemplateValues.Member(target, Name, out found);
        }

        var type = indexed.GetType();
        var slot = _slot;
        if (slot == null || slot.Type != type)
        {
            // The slot is rebuilt only when the object's type differs from the last one read. A
            // negative index is remembered too, so repeated reads of an absent member skip the
            // name lookup.
            _slot = slot = new Slot(type, indexed.MemberIndex(Name));
        }

        // A negative index means this model type has no member of that name.
        if (slot.Index < 0)
        {
            found = false;
            return null;
        }

        found = indexed.TryGetMember(slot.Index, out var result);
        // Normalized like a read by name, so both routes hand later steps the same kinds of value.
        return TemplateValues.Normalize(result);
    }

    private sealed class Slot(Type type, int index)
    {
        public Type Type { get; } = type;

        public int Index { get; } = index;
    }
}

/// <summary>A prefix operator: <c>-</c> or <c>!</c>.</summary>
internal sealed class UnaryExpr(SourcePos pos, string op, Expr operand) : Expr(pos)
{
    private readonly string _op = op;

    private readonly Expr _operand = operand;

    public override bool Uses(string root) => _operand.Uses(root);

    public override object? Eval(Scope scope)
    {
        var value = _operand.Eval(scope);
        if (value is TemplatePlaceholder)
        {
            return value;
        }

        if (_op == "!")
        {
            return !TemplateValues.Truthy(value);
        }

        // Decimal is tried first so that an exact value stays exact when negated. Double is the
        // fallback.
        if (TemplateValues.TryDecimal(value, out var d))
        {
            return -d;
        }

        if (TemplateValues.TryNumber(value, out var n))
        {
            return -n;
        }

        throw Fail(Pos, "AXT0304", "'-' needs a number, but the value is " + Describe(value) + ".");
    }

    /// <summary>How a value is named in a sentence: a string in quotes, anything else by its type.</summary>
    internal static string Describe(object? value) => value switch
    {
        null => "empty (null)",
        string text => "the text '" + text + "'",
        _ => "a " + value.GetType().Name,
    };
}

/// <summary>An infix operator. <c>&amp;&amp;</c> and <c>||</c> stop as soon as they have their answer.</summary>
internal sealed class BinaryExpr(SourcePos pos, string op, Expr left, Expr right) : Expr(pos)
{
    private readonly string _op = op;

    private readonly Expr _left = left;

    private readonly Expr _right = right;

    public override bool Uses(string root) => _left.Uses(root) || _right.Uses(root);

    public override object? Eval(Scope scope)
    {
        // Evaluated short for the same reason as the conditional on the value it decides on: a
        // guard must not read - and can then not render - a path its own answer proves pointless.
        switch (_op)
        {
            case "&&":
                // C# && and || skip the right side once the left decides, which is the
                // short-circuit the comment above relies on.
                return TemplateValues.Truthy(_left.Eval(scope)) && TemplateValues.Truthy(_right.Eval(scope));
            case "||":
                return TemplateValues.Truthy(_left.Eval(scope)) || TemplateValues.Truthy(_right.Eval(scope));
        }

        var a = _left.Eval(scope);
        var b = _right.Eval(scope);

        // A value the data could not supply stays a placeholder through any other operator:
        // an arithmetic, a comparison or an equality on it is as unknown as its operand.
        if (a is TemplatePlaceholder || b is TemplatePlaceholder)
        {
            // When both sides are placeholders, the left one is returned.
            return a as TemplatePlaceholder ?? b;
        }

        switch (_op)
        {
            case "==":
                return TemplateValues.Same(a, b);
            case "!=":
                return !TemplateValues.Same(a, b);

            case "<":
            case "<=":
            case ">":
            case ">=":
                // Nothing holds of an absent value: '<' is false and '>' is false for it. Asking
                // the ordering to compare it is what used to read a missing value as 'null'.
                if (a == null || b == null)
                {
                    return false;
                }

                var order = TemplateValues.Compare(a, b);
                // A null order means the two values have no common ordering, such as text against
                // a number.
                if (order == null)
                {
                    throw Fail(Pos, "AXT0304",
                        $"'{_op}' cannot compare {UnaryExpr.Describe(a)} with {UnaryExpr.Describe(b)}.");
                }

                return _op switch
                {
                    "<" => order < 0,
                    "<=" => order <= 0,
                    ">" => order > 0,
                    _ => order >= 0,
                };
        }

        // '+' joins anything that includes text; it only adds numbers.
        if (_op == "+" && (a is string || b is string))
        {
            return TemplateValues.Text(a, scope.State.Culture) + TemplateValues.Text(b, scope.State.Culture);
        }

        // Money and quantities arrive from a JSON number: the decimal reader keeps the digits,
        // so a line total is exactly what twelve pence times three is - which a shortest-round-trip
        // double is not, and a charge that cannot be set twice stops reconciling with the receipt.
        // The measurements the renderer works in are doubles, and stay so when either side is one.
        if (TemplateValues.TryDecimal(a, out var x) && TemplateValues.TryDecimal(b, out var y))
        {
            // Checked before the arithmetic because decimal division by zero throws
            // DivideByZeroException, which the OverflowException handler below would not turn into
            // a diagnostic.
            if ((_op == "/" || _op == "%") && y == decimal.Zero)
            {
                throw Fail(Pos, "AXT0305", "Division by zero.");
            }

            try
            {
                return _op switch
                {
                    "+" => x + y,
                    "-" => x - y,
                    "*" => x * y,
                    "/" => x / y,
                    _ => x % y,
                };
            }

            // Outside the range of decimal the result cannot be represented: report it as a
            // template diagnostic at the operator's position rather than a runtime error.
            catch (OverflowException)
            {
                throw Fail(Pos, "AXT0305", $"'{_op}' overflows: the result is outside the range of decimal numbers ({x} {_op} {y}).");
            }
        }

        if (TemplateValues.TryNumber(a, out var p) && TemplateValues.TryNumber(b, out var q))
        {
            return _op switch
            {
                "+" => p + q,
                "-" => p - q,
                "*" => p * q,
                "/" => p / q,
                _ => p % q,
            };
        }

        throw Fail(Pos, "AXT0304", $"'{_op}' needs numbers, but the values are {UnaryExpr.Describe(a)} and {UnaryExpr.Describe(b)}.");
    }
}

/// <summary><c>condition ? then : otherwise</c> - only the branch that is taken is evaluated.</summary>
internal sealed class ConditionalExpr(SourcePos pos, Expr test, Expr then, Expr otherwise) : Expr(pos)
{
    private readonly Expr _test = test;

    private readonly Expr _then = then;

    private readonly Expr _otherwise = otherwise;

    public override bool Uses(string root) => _test.Uses(root) || _then.Uses(root) || _otherwise.Uses(root);

    /// <summary>
    /// Only the chosen branch runs, so a missing path in the other branch never raises a
    /// strict-mode error.
    /// </summary>
    public override object? Eval(Scope scope) =>
        TemplateValues.Truthy(_test.Eval(scope)) ? _then.Eval(scope) : _otherwise.Eval(scope);
}

/// <summary>One filter in a pipe: its name, the filter itself - resolved when the template was compiled - and its arguments.</summary>
internal sealed record FilterCall(string Name, TemplateFilter Filter, IReadOnlyList<Expr> Arguments, SourcePos Pos);

/// <summary><c>value | filter: arg, arg | filter: arg</c> - each filter is applied to the result of the one before it.</summary>
internal sealed class PipeExpr(SourcePos pos, Expr value, IReadOnlyList<FilterCall> filters) : Expr(pos)
{
    private readonly IReadOnlyList<FilterCall> _filters = filters;

    public Expr Value { get; } = value;

    public override bool Uses(string root) => Value.Uses(root) || _filters.Any(f => f.Arguments.Any(a => a.Uses(root)));

    public override object? Eval(Scope scope)
    {
        var value = Value.Eval(scope);

        // A value the data could not supply passes through a filter untouched,
        // as an empty value passes through one.
        if (value is TemplatePlaceholder)
        {
            // The filters' arguments are not evaluated either, so they cannot fail on a
            // placeholder.
            return value;
        }

        foreach (var call in _filters)
        {
            // Arguments are evaluated again for each filter, in order, just before it runs. An
            // argument that throws stops the pipe before the filter is called.
            var arguments = new object?[call.Arguments.Count];
            for (var i = 0; i < arguments.Length; i++)
            {
                arguments[i] = call.Arguments[i].Eval(scope);
            }

            // A filter is given the data and decides what it is worth; a value it cannot
            // handle is the author's to see, with the template that wrote it. A format string
            // .NET will not read reports a FormatException, a wrong argument an
            // ArgumentException, a value too large an OverflowException: each is turned into
            // a diagnostic at the filter's position.
            try
            {
                // Normalized so the next filter, or the caller, sees the same value forms a path
                // read produces.
                value = TemplateValues.Normalize(call.Filter(value, arguments, scope.State.Culture));
            }
            catch (Exception error) when (error is FormatException or ArgumentException or InvalidCastException or OverflowException)
            {
                throw new TemplateException(
                    [new TemplateDiagnostic(TemplateSeverity.Error, "AXT0306",
                        "The filter '" + call.Name + "' failed: " + error.Message, call.Pos.Line, call.Pos.Column, call.Pos.Template)],
                    error);
            }
        }

        return value;
    }
}
