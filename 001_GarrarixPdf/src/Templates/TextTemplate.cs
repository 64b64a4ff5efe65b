using System.Globalization;
using System.Text.RegularExpressions;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// A compiled <c>Template</c> attribute value: literal text interleaved with <c>{expression}</c> bindings.
/// A raw <c>{</c> is written <c>{{</c> and a raw <c>}</c> is written <c>}}</c>.
/// Parsed once when the tree is read; rendered against a <see cref="Scope"/> wherever the element ends up.
/// </summary>
internal sealed partial class TextTemplate
{
    /// <summary>The message raised when a layout field is rendered where only text can be written.</summary>
    public const string LayoutTokensInAttribute = "{page.number}, {page.count}, {page.label}, {ref(…)}, {page-of(…)} and the other layout fields can only be used in text content, not in attributes.";

    /// <summary>The template's segments, with adjacent literal text already joined.</summary>
    public IReadOnlyList<Segment> Segments { get; }

    private TextTemplate(IReadOnlyList<Segment> segments) => Segments = segments;

    /// <summary>Parses a template, raising at <paramref name="pos"/> for an unclosed or stray brace or a bad expression.</summary>
    public static TextTemplate Parse(string raw, SourcePos pos,
        IReadOnlyDictionary<string, TemplateFilter> filters, TemplateLimits limits)
    {
        // The common case - a plain attribute with no braces at all - is one literal segment, span-checked to the end.
        if (raw.AsSpan().IndexOfAny('{', '}') < 0)
            return new TextTemplate(raw.Length == 0 ? Array.Empty<Segment>() : [new Segment(SegmentKind.Literal, raw)]);

        var segments = new List<Segment>();
        // Literal characters, including those from doubled braces, collect here until a binding
        // starts, so neighbouring literal runs come out as one segment.
        var text = new System.Text.StringBuilder();
        var cursor = new SourceCursor(pos, raw);
        var i = 0;
        while (i < raw.Length)
        {
            var c = raw[i];
            // Doubled braces are tested before the single-brace checks below; otherwise the first
            // '}' of "}}" would be reported as stray.
            if (c == '{' && i + 1 < raw.Length && raw[i + 1] == '{') { text.Append('{'); i += 2; continue; }
            if (c == '}' && i + 1 < raw.Length && raw[i + 1] == '}') { text.Append('}'); i += 2; continue; }
            // A '}' reaching this point is not doubled and not inside a binding, since the loop
            // jumps past each binding's closing brace.
            if (c == '}')
                throw Expr.Fail(cursor.At(i), "AXT0201", "A '}' has no matching '{'. Write }} for a literal brace.");
            if (c != '{') { text.Append(c); i++; continue; }

            // Close gives -1 both for a missing '}' and for a second '{' before it, so "{a{b}" is
            // reported as unclosed at the first brace.
            var close = Close(raw, i + 1);
            if (close < 0)
                throw Expr.Fail(cursor.At(i), "AXT0201", "A '{' is not closed with '}'. Write {{ for a literal brace.");
            // Pending literal text is flushed first so that segments keep the order they were
            // written in.
            if (text.Length > 0) { segments.Add(new Segment(SegmentKind.Literal, text.ToString())); text.Clear(); }

            var source = raw[(i + 1)..close];
            // pos1 is the opening brace, which is where rendering errors point; pos2 is the first
            // character inside it, which is where parse errors point.
            var pos1 = cursor.At(i);
            var pos2 = cursor.At(i + 1);
            // The special form: a date field with a date format, {doc.date|date} or {doc.date|date:'MMMM d, yyyy'}.
            var dated = DateFilter(source);
            // DateFilter is tried first because Head would see "doc.date|date" as a head that is
            // not a field and leave the whole form to the expression parser.
            var (head, format, formatIndex) = dated ?? Head(source);
            // Aliases are matched on the raw head, so "document.title" selects the same case as
            // "doc.title". The raw head is still kept for Alias and Fallback.
            var name = FieldAliases.GetValueOrDefault(head, head);
            // A format that is present but blank is an error. This includes an empty quoted date
            // format such as {doc.date|date:''}.
            if (format != null && format.Trim().Length == 0)
                throw Expr.Fail(pos2, "AXT0208",
                    $"{{{name}:}} has a colon but no format after it; write a format such as {{{name}:N0}} or leave the colon out.");
            if (format != null)
                CheckFormat(name, format.Trim(), pos2);
            switch (name)
            {
                // These two cases must come before the next one: without a format they get their
                // own kinds, and with one they become formatted fields.
                case "page.number" when format == null:
                    segments.Add(new Segment(SegmentKind.PageNumber, source)); break;
                case "page.count" when format == null:
                    segments.Add(new Segment(SegmentKind.PageCount, source)); break;
                case "page.number" or "page.count":
                    // A format other than a plain number still fills in per page, so it is a field, not literal text.
                    segments.Add(new Segment(SegmentKind.Field, name, Suffix: format)); break;
                case var _ when name is "page.label" or "page.section-number" or "page.section-count"
                    or "section.page" or "section.pages" or "section.first-page" or "section.last-page"
                    or "section.words" or "section.characters" or "section.reading-time"
                    or "doc.words" or "doc.characters" or "doc.reading-time"
                    or "doc.title" or "doc.author" or "doc.subject" or "doc.keywords" or "doc.date":
                    // A field that comes from the document rather than from the data source.
                    var about = head.StartsWith("doc.", StringComparison.Ordinal)
                        || head.StartsWith("document.", StringComparison.Ordinal)
                        || head.StartsWith("section.", StringComparison.Ordinal);
                    // Only doc., document. and section. heads with no hyphen get a fallback parsed
                    // from the data. Any Field without a fallback counts as a layout token and
                    // cannot be rendered outside layout. A date-filter form parses its whole
                    // source, so the |date filter applies to the data value too.
                    segments.Add(new Segment(SegmentKind.Field, name, Suffix: format,
                        Fallback: about && !head.Contains('-', StringComparison.Ordinal) ? dated switch
                        {
                            null => ExprParser.Parse(head, cursor.At(i + 1 + formatIndex), filters, limits),
                            _ => ExprParser.Parse(source, pos2, filters, limits),
                        } : null,
                        Root: head == name ? null : head[..head.IndexOf('.', StringComparison.Ordinal)], Pos: pos1));
                    break;
                case var _ when FieldCall(name) is { } call:
                {
                    // A field that takes a value. {ref(id)} and its relatives take the id of an element; the others take
                    // the key or name they are named by. The argument itself is an expression, evaluated
                    // against the data.
                    var open = formatIndex + name.IndexOf('(');
                    // The indices are offsets into source, because formatIndex is where the head
                    // starts. For "{ref('a')}", open is 3 and arguments is "'a'".
                    var arguments = source[(open + 1)..(formatIndex + name.LastIndexOf(')'))];
                    if (arguments.Trim().Length == 0)
                        throw Expr.Fail(pos2, "AXT0208", $"{{{call}(…)}} needs an argument: {ArgumentHint(call)}.");
                    // This is the raw offset of the first argument character: brace index, plus
                    // one to enter the braces, plus open, plus one past '('. For "{ref('a')}" at 0
                    // this gives 5, the quote.
                    var argumentsAt = i + 2 + open;
                    // A running.sum or running.count takes a second argument for how to format its number.
                    if (FormattedFields.Contains(call) && SplitAt(arguments) is { } comma and >= 0)
                    {
                        var shownFormat = arguments[(comma + 1)..];
                        if (shownFormat.Trim().Length == 0)
                            throw Expr.Fail(cursor.At(argumentsAt + comma + 1), "AXT0208",
                                $"{{{call}(…)}} has a comma but no format string after it; write {{{call}('hours', '0.00')}} or leave the comma out.");
                        // The format argument is parsed as an expression, so it is written as a
                        // quoted string such as '0.00'.
                        segments.Add(new Segment(SegmentKind.Field, call,
                            ExprParser.Parse(arguments[..comma], cursor.At(argumentsAt), filters, limits),
                            ExprParser.Parse(shownFormat, cursor.At(argumentsAt + comma + 1), filters, limits),
                            Suffix: format));
                        break;
                    }
                    segments.Add(new Segment(SegmentKind.Field, call, ExprParser.Parse(arguments, cursor.At(argumentsAt), filters, limits), Suffix: format));
                    break;
                }
                default:
                {
                    // Anything that is not a recognised field lands here, including {page.number +
                    // 1}, which is then rejected for using page.
                    var expression = ExprParser.Parse(source, pos2, filters, limits);
                    if (expression.Uses("page"))
                        throw Expr.Fail(pos2, "AXT0207",
                            "Use {page.number}, {page.count} and {page.label} on their own: layout fills them in per page, so they cannot be filtered or computed with.");
                    segments.Add(new Segment(SegmentKind.Binding, source, expression, Pos: pos1));
                    break;
                }
            }
            // Resume after the closing brace. Characters inside the braces never reach the literal
            // checks above.
            i = close + 1;
        }
        if (text.Length > 0) segments.Add(new Segment(SegmentKind.Literal, text.ToString()));
        return new TextTemplate(segments);
    }

    /// <summary>Whether the template is plain text - no bindings.</summary>
    public bool IsLiteral => Segments.Count == 0 || (Segments.Count == 1 && Segments[0].Kind == SegmentKind.Literal);

    /// <summary>The plain text of a literal template; empty when the template has bindings.</summary>
    public string Literal => Segments.Count == 0 ? "" : Segments[0].Text;

    /// <summary>The single binding when the template is exactly one <c>{expression}</c>, for driving a setter that
    /// takes a JSON value rather than text; null when it also holds literal text.</summary>
    public Expr? Single => Segments.Count == 1 && Segments[0].Kind == SegmentKind.Binding ? Segments[0].Expr : null;

    /// <summary>
    /// Whether the template holds a field that layout fills in per page: <c>{page.number}</c>, <c>{page.count}</c>,
    /// or any other field with no fallback from the data.
    /// </summary>
    public bool HasLayoutTokens =>
        Segments.Any(s => s.Kind is SegmentKind.PageNumber or SegmentKind.PageCount
            || (s.Kind == SegmentKind.Field && s.Fallback == null));

    /// <summary>Renders the template as text, raising at <paramref name="pos"/> for a field that only layout can fill in.</summary>
    public string Render(Scope scope, SourcePos pos)
    {
        if (IsLiteral) return Literal;
        var text = new System.Text.StringBuilder();
        foreach (var segment in Segments)
        {
            switch (segment.Kind)
            {
                case SegmentKind.Literal:
                    text.Append(segment.Text);
                    continue;
                case SegmentKind.Binding:
                    text.Append(TemplateValues.Text(segment.Expr!.Eval(scope), scope.State.Culture));
                    continue;
                // A field is written only when it can be bound in this scope. Otherwise it falls
                // through, together with PageNumber and PageCount, to the throw below.
                case SegmentKind.Field when segment.IsBindingIn(scope):
                    text.Append(segment.BindingText(scope));
                    continue;
            }
            throw Expr.Fail(pos, "AXT0207", LayoutTokensInAttribute);
        }
        return text.ToString();
    }

    /// <summary>The value of a single binding as it is, or otherwise the rendered text.</summary>
    public object? Value(Scope scope, SourcePos pos)
    {
        var single = Single;
        // A lone binding returns the evaluated value itself rather than text, so a setter can
        // receive a number, boolean or null unchanged.
        return single == null ? Render(scope, pos) : single.Eval(scope);
    }

    /// <summary>The value, rendered in the invariant culture when <paramref name="invariant"/> is set.</summary>
    public object? Value(Scope scope, SourcePos pos, bool invariant)
    {
        var state = scope.State;
        // The culture is only swapped when invariant output is asked for and the current culture
        // is not already the invariant one.
        if (!invariant || ReferenceEquals(state.Culture, CultureInfo.InvariantCulture))
            return Value(scope, pos);
        var culture = state.Culture;
        // This mutates shared state, so every evaluation inside the call sees the invariant
        // culture. The finally block restores the culture even when evaluation throws.
        state.Culture = CultureInfo.InvariantCulture;
        try
        {
            return Value(scope, pos);
        }
        finally
        {
            state.Culture = culture;
        }
    }

    /// <summary>The fields written with an argument.</summary>
    public static IReadOnlyList<string> FieldFunctions { get; } =
        ["ref", "page-of", "last-page-of", "number-of", "title-of", "running-heading",
            "running.sum", "running.count", "page-sum", "carried-sum", "running-sum", "sum", "first-mark", "last-mark",
            "metadata", "words-of", "field"];

    /// <summary>The per-page and document fields written with no argument.</summary>
    public static IReadOnlyList<string> PlainFields { get; } =
    [
        "page.label", "page.section-number", "page.section-count",
        "section.page", "section.pages", "section.first-page", "section.last-page",
        "section.words", "section.characters", "section.reading-time",
        "doc.words", "doc.characters", "doc.reading-time",
        "doc.title", "doc.author", "doc.subject", "doc.keywords", "doc.date",
    ];

    /// <summary>A field another name reads as: it means the same thing and is normalised to that name at parse time.</summary>
    public static IReadOnlyDictionary<string, string> FieldAliases { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["document.created"] = "doc.date",
        ["document.title"] = "doc.title",
    };

    /// <summary>The running tallies formatted according to their own argument rather than by the field's format.</summary>
    private static readonly string[] FormattedFields = ["running.sum", "running.count"];

    /// <summary>The fields whose format is checked as a number format.</summary>
    private static readonly string[] NumberFields =
    [
        "page.number", "page.count", "page.section-number", "page.section-count",
        "section.page", "section.pages", "section.first-page", "section.last-page",
        "section.words", "section.characters", "section.reading-time",
        "doc.words", "doc.characters", "doc.reading-time",
        "page-sum", "carried-sum", "running-sum", "sum",
    ];

    /// <summary>The what-it-takes part of each argument named in an <c>AXT0208</c> diagnostic.</summary>
    private static string ArgumentHint(string name) => name switch
    {
        "running-heading" => "the heading level, such as {running-heading(1)}",
        "running.sum" or "running.count" => $"the name of a <running> value of the table, such as {{{name}('hours')}}",
        "running-sum" or "carried-sum" or "page-sum" or "sum" => $"the key the amounts are tallied under, such as {{{name}('amount')}}",
        "first-mark" or "last-mark" => $"the key of the marks, such as {{{name}('entry')}}",
        "metadata" => "the name of a metadata entry, such as {metadata('Version')}",
        "field" => "the name of a field registered in TemplateOptions.Fields, such as {field('signers')}",
        _ => $"the id of an element, such as {{{name}('fig-1')}}", // ref, page-of, last-page-of, number-of, title-of
    };

    /// <summary>The field an expression names - its head if it is one of the fields - and any format after the colon.</summary>
    private static (string Head, string? Format, int FormatIndex) Head(string source)
    {
        var trimmed = source.Trim();
        // This is the count of leading whitespace, which maps offsets in the trimmed text back
        // into source. For " page.number:N0" it is 1.
        var index = source.Length - source.TrimStart().Length;
        // A colon inside quotes or brackets is skipped, so "{x ? 'a:b' : c}" only tests the
        // ternary colon.
        var colon = TopLevel(trimmed, ':');
        if (colon < 0) return (trimmed, null, index);
        var head = trimmed[..colon].TrimEnd();
        // A colon after a head that is not a field belongs to the expression, so the whole text is
        // returned with no format.
        return IsField(head)
            ? (head, trimmed[(colon + 1)..], index)
            : (trimmed, null, index);
    }

    /// <summary>Whether a head names one of the template's fields, so that a colon after it starts a format.</summary>
    private static bool IsField(string head) => head is "page.number" or "page.count"
        || PlainFields.Contains(head)
        || FieldAliases.ContainsKey(head)
        || FieldCall(head) != null;

    /// <summary>Matches the special form <c>{doc.date|date}</c>: the document's date with a date format.</summary>
    /// <remarks>Anchored to the whole source, so an expression that merely ends in <c>|date</c> - like
    /// <c>count(rows)|date</c> - is left alone and still parsed as an ordinary expression.</remarks>
    [GeneratedRegex(@"^\s*(?<head>doc\.date|document\.created)\s*\|\s*date\s*(?::\s*(?:'(?<single>(?:[^']|'')*)'|""(?<double>(?:[^""]|"""")*)""))?\s*$",
        RegexOptions.CultureInvariant)]
    private static partial Regex DateFilterPattern();

    /// <summary>Matches the special form <c>{doc.date|date:'FORMAT'}</c>: head plus its quoted .NET format string.</summary>
    private static (string Head, string Format, int Index)? DateFilter(string source)
    {
        var match = DateFilterPattern().Match(source);
        if (!match.Success) return null;
        // Unlike Head's general colon format, a date's format is a quoted .NET format string -
        // {doc.date|date:'MMMM d, yyyy'} or with double quotes {doc.date|date:"MMMM d, yyyy"} - with a doubled
        // quote standing for a literal one. When neither is given, the short date pattern "d" is used.
        var format = match.Groups["single"].Success
            ? match.Groups["single"].Value.Replace("''", "'", StringComparison.Ordinal)
            : match.Groups["double"].Success
                ? match.Groups["double"].Value.Replace("\"\"", "\"", StringComparison.Ordinal)
                : "d";
        // The head group's index is where the head sits within source, which is used to place the
        // fallback expression's errors.
        return (match.Groups["head"].Value, format, match.Groups["head"].Index);
    }

    /// <summary>
    /// Checks a field's format up front, where the parse error is reported - rather than having it surface
    /// only when rendering later, which would throw a raw <em>FormatException</em> with no parse context.
    /// </summary>
    private static void CheckFormat(string head, string format, SourcePos pos)
    {
        // A date field's format is tried on a date, a sum's on a decimal and another number field's on an integer;
        // any other field's format is left alone.
        var field = FieldCall(head) ?? head;
        // Before it is handed to .NET, which would otherwise reserve anything it is asked for.
        if (FormatLimits.Problem(format.AsSpan()) is { } unsafeFormat)
            throw Expr.Fail(pos, "AXT0208", $"{{{head}:{format}}} has a format that is not allowed: {unsafeFormat}");
        try
        {
            // These are sample values: the Unix epoch, the decimal 12345.678 (12345678 with scale
            // 3) and the integer 12345. Fields outside these groups, such as ref or doc.title,
            // pass only the FormatLimits check.
            if (field == "doc.date")
                DateTime.UnixEpoch.ToString(format, CultureInfo.InvariantCulture);
            else if (field is "page-sum" or "carried-sum" or "running-sum" or "sum")
                new decimal(12345678, 0, 0, false, 3).ToString(format, CultureInfo.InvariantCulture);
            else if (NumberFields.Contains(field))
                12345.ToString(format, CultureInfo.InvariantCulture);
        }
        catch (FormatException e)
        {
            // Only FormatException is turned into a diagnostic; other exceptions propagate as they
            // are.
            throw Expr.Fail(pos, "AXT0208", $"{{{head}:{format}}} has a format that is not valid: {e.Message}");
        }
    }

    /// <summary>The function behind a call written with an argument, such as <c>ref</c> in <c>{ref('a')}</c>;
    /// null when the source is not a call of any field that takes one.</summary>
    private static string? FieldCall(string source)
    {
        // If there is no '(' or the source starts with one, there is no name before it and so no
        // call.
        var open = source.IndexOf('(');
        // The call spans the whole field: `(' after the name and `)' at the end, so `{ref}' or `{ref(x) + 1}' is
        // not a call.
        if (open <= 0 || !source.EndsWith(')')) return null;
        // Trimming allows a space between the name and '(', as in "ref ('a')".
        var head = source[..open].Trim();
        return FieldFunctions.Contains(head) ? head : null;
    }

    /// <summary>Where the second argument of <c>running.sum</c> or <c>running.count</c> begins, past any string in the
    /// first; negative when there is none.</summary>
    private static int SplitAt(string arguments) => TopLevel(arguments, ',');

    /// <summary>The first occurrence of <paramref name="separator"/> at the top level of the argument list, outside
    /// the strings and the brackets inside it; negative when there is none.</summary>
    private static int TopLevel(string arguments, char separator)
    {
        char? quote = null;
        var depth = 0;
        for (var i = 0; i < arguments.Length; i++)
        {
            var c = arguments[i];
            // A string is closed only by its own kind of quote, so "it's" does not end at the
            // apostrophe.
            if (quote != null) { if (c == quote) quote = null; continue; }
            if (c is '"' or '\'') { quote = c; continue; }
            if (c is '(' or '[') { depth++; continue; }
            if (c is ')' or ']') { depth--; continue; }
            // Only the first separator outside strings and brackets counts.
            if (c == separator && depth == 0) return i;
        }
        return -1;
    }

    /// <summary>The index of the <c>}</c> that closes the expression starting at <paramref name="start"/>, ignoring
    /// braces inside string literals (e.g. <c>"{"</c>); negative when unclosed or when another <c>{</c> comes
    /// first.</summary>
    private static int Close(string raw, int start)
    {
        char? quote = null;
        for (var i = start; i < raw.Length; i++)
        {
            var c = raw[i];
            // A quote that is never closed runs to the end, so the binding is reported as
            // unclosed.
            if (quote != null) { if (c == quote) quote = null; continue; }
            if (c is '"' or '\'') { quote = c; continue; }
            // A '}' inside a string does not close the binding; {x == "}"} closes at the last
            // brace.
            if (c == '}') return i;
            // Bindings cannot nest, so a bare '{' ends the search.
            if (c == '{') return -1;
        }
        return -1;
    }
}
