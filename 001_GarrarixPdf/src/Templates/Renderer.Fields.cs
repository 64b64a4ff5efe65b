using System.Globalization;
using System.Text;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Templates;

internal sealed partial class Renderer
{
    private static TextSpan UnformattedField(Segment segment, Scope s, SourcePos pos)
    {
        // The fixed names return before segment.Expr is evaluated. Only the names below take an
        // argument, so only they evaluate it.
        switch (segment.Text)
        {
            case "page.number":
                return Rich.Page.Number;
            case "page.count":
                return Rich.Page.Count;
            case "page.label":
                return Field.PageLabel();
            case "page.section-number" or "section.page":
                return Field.SectionPageNumber();
            case "page.section-count" or "section.pages":
                return Field.SectionPageCount();
            case "section.first-page":
                return Field.SectionFirstPage();
            case "section.last-page":
                return Field.SectionLastPage();
            case "section.words":
                return Field.SectionWordCount();
            case "section.characters":
                return Field.SectionCharacterCount();
            case "section.reading-time":
                return Field.SectionReadingTime();
            case "doc.words":
                return Field.WordCount();
            case "doc.characters":
                return Field.CharacterCount();
            case "doc.reading-time":
                return Field.ReadingTime();
            case "doc.title":
                return Field.Title();
            case "doc.author":
                return Field.Author();
            case "doc.subject":
                return Field.Metadata("Subject");
            case "doc.keywords":
                return Field.Metadata("Keywords");
            case "doc.date":
                return Field.Date();
        }

        object value = segment.Expr.Eval(s);
        switch (segment.Text)
        {
            case "running.sum" or "running.count":
                // The name is trimmed before the lookup, so " total " and "total" name the same
                // running value. A blank name fails.
                string rName = TemplateValues.Text(value, CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(rName))
                {
                    throw Fail(pos, "AXT0313",
                        $"{{{segment.Text}(…)}} needs the name of a <running> value of the table, but the value is {UnaryExpr.Describe(value)}.");
                }
                string? rFormat = segment.Format is { } rF ? TemplateValues.Text(rF.Eval(s), CultureInfo.InvariantCulture) : null;
                TextSpan rField = segment.Text == "running.sum" ? Rich.Running.Sum(rName.Trim()) : Rich.Running.Count(rName.Trim());
                // An empty format becomes null, which leaves the running value in its default
                // format.
                return rField.Format(string.IsNullOrEmpty(rFormat) ? null : rFormat, s.State.Culture);

            case "running-heading":
                // The level must be a whole number from 1 to 6. For example, 2.5 and 7 fail. NaN
                // fails too, because NaN never equals Math.Floor(NaN).
                if (!TemplateValues.TryNumber(value, out double level) || level != Math.Floor(level)
                    || level is < 1 or > 6)
                {
                    throw Fail(pos, "AXT0313",
                        "{running-heading(…)} takes a heading level from 1 to 6, not " + UnaryExpr.Describe(value) + ".");
                }
                return Field.RunningHeading((int)level);

            case "page-sum" or "metadata" or "carried-sum" or "running-sum" or "sum" or "first-mark" or "last-mark" or "field":
                string name = TemplateValues.Text(value, CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(name))
                {
                    string what = segment.Text switch
                    {
                        "metadata" => "the name of a metadata entry",
                        "field" => "the name of a registered field",
                        _ => "a key",
                    };
                    throw Fail(pos, "AXT0313", $"{{{segment.Text}(…)}} needs {what}, but the value "
                        + $"is {UnaryExpr.Describe(value)}.");
                }
                // Trimmed so that "amount " and "amount" name the same tally or mark.
                name = name.Trim();
                return segment.Text switch
                {
                    "page-sum" => Field.PageSum(name),
                    "carried-sum" => Field.CarriedSum(name),
                    "running-sum" => Field.RunningSum(name),
                    "sum" => Field.Sum(name),
                    "first-mark" => Field.FirstMark(name),
                    "last-mark" => Field.LastMark(name),
                    "metadata" => Field.Metadata(name),
                    _ => Registered(name, s, pos) ??
                        throw Fail(pos, "AXT0313",
                            $"{{field('{name}')}}: no field of that name is registered in TemplateOptions.Fields."),
                };

            default:
                // All the others name another element: its caption, page number or page count.
                string id = TemplateValues.Text(value, CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(id))
                {
                    throw Fail(pos, "AXT0313", $"{{{segment.Text}(…)}} needs the id of an element, but the value is "
                        + $"{UnaryExpr.Describe(value)}.");
                }
                ElementRef target = ElementRef.Named(id.Trim());
                // Every remaining name reaches the last arm and gets the title of the target.
                return segment.Text switch
                {
                    "ref" => Field.Reference(target),
                    "page-of" => Field.PageOf(target),
                    "last-page-of" => Field.LastPageOf(target),
                    "number-of" => Field.NumberOf(target),
                    "words-of" => Field.WordCount(target),
                    _ => Field.TitleOf(target),
                };
        }
    }

    private static TextSpan? Registered(string name, Scope s, SourcePos pos)
    {
        // Null means the name is not registered, so FieldElement can fall back to the built-in
        // fields. A name registered without a function is an error instead.
        if (!s.State.Options.Fields.TryGetValue(name, out Func<FieldContext, string>? function))
        {
            return null;
        }
        return function is null
            ? throw Fail(pos, "AXT0313", $"The field '{name}' of TemplateOptions.Fields has no function.")
            : Field.Computed(name, function);
    }

    private TextSpan FieldElement(CElement e, Scope s)
    {
        string? name = Str(e, "name", s)?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            throw Fail(e.Pos, "AXT0313", "<field> needs a name: a field such as page.count or sum('amount'), "
                + "or one registered in TemplateOptions.Fields.");
        }

        // Registered fields are looked up first, so a registered name such as page.count overrides
        // the built-in field of that name.
        TextSpan? span = Registered(name, s, e.Pos);
        if (span is null)
        {
            TextTemplate field;
            try
            {
                // A pre-parsed e.Field is used when present. The name is parsed only when there is
                // none.
                field = e.Field ?? TextTemplate.Parse("{" + name + "}", e.Pos, Filters, _state.Options.Limits);
            }
            catch (TemplateException)
            {
                // A name that does not parse becomes an empty template. It then goes through the
                // single-segment check below instead of failing with the parse error.
                field = TextTemplate.Parse(string.Empty, e.Pos, Filters, _state.Options.Limits);
            }
            Segment segment;

            // Only a name that parses to exactly one segment can be a field. Anything else keeps
            // the default segment.
            if (field.Segments.Count != 1)
            {
                segment = default;
            }
            else
            {
                segment = field.Segments[0];
            }

            switch (segment.Kind)
            {
                case SegmentKind.PageNumber:
                    span = Rich.Page.Number;
                    break;
                case SegmentKind.PageCount:
                    span = Rich.Page.Count;
                    break;
                case SegmentKind.Field:
                    span = FieldSpan(segment, s, e.Pos);
                    break;
                default:
                    throw Fail(e.Pos, "AXT0313", $"<field name=\"{name}\"> is not a field: use one such as page.count, "
                        + "doc.words or sum('amount'), or register it in TemplateOptions.Fields.");
            }
        }

        string? format = Str(e, "format", s);
        // A blank format is ignored. The format that is applied is the trimmed one.
        if (format is { } f && f.Trim().Length > 0)
        {
            if (FormatLimits.Problem(f.AsSpan()) is { } problem)
            {
                throw Fail(e.Pos, "AXT0313", $"<field format=\"{f.Trim()}\"> is not allowed: {problem}");
            }
            span = span.Format(f.Trim(), _state.Culture);
        }

        // Any reserve that is set is applied, after the format.
        if (Str(e, "reserve", s) is { } reserve)
        {
            return span.WithReserve(reserve);
        }
        return span;
    }

    /// <summary>The modifiers of this run: the built-ins with TemplateOptions.Filters over them.</summary>
    private Dictionary<string, TemplateFilter> Filters => _filters ??= BuildFilters(_state.Options);

    private static Dictionary<string, TemplateFilter> BuildFilters(TemplateOptions options)
    {
        // The built-ins are copied, so BuiltInFilters.All is never changed. Names compare
        // ordinally, so they are case-sensitive. A filter in TemplateOptions.Filters replaces a
        // built-in of the same name.
        Dictionary<string, TemplateFilter> filters = new(BuiltInFilters.All, StringComparer.Ordinal);
        foreach (var (name, function) in options.Filters)
        {
            filters[name] = function;
        }
        return filters;
    }

    private void InlineMark(List<Piece> pieces, CElement e, Scope s)
    {
        string? id = Str(e, "id", s);
        // This tests only whether the key attribute is present. Key() then rejects a blank key.
        bool keyed = e["key"] is not null;
        if (string.IsNullOrWhiteSpace(id) && !keyed)
        {
            throw Fail(e.Pos, "AXT0313", "<mark> needs an id (the name that <place relative-to> and <connect> refer to), "
                + "or a key and a value to record for {first-mark('key')} and {last-mark('key')}.");
        }
        // A mark may carry both a key and an id. The keyed record is added first, then the id
        // mark.
        if (keyed)
        {
            string value = Str(e, "value", s) ?? throw Fail(e.Pos, "AXT0313", "<mark key> needs a value: the text recorded "
                + "under the key, such as a dictionary headword.");
            // The keyed record is hidden, so Normalize does not count it as visible text. Spaces
            // after it at the start of the text are still trimmed.
            pieces.Add(new Piece(string.Empty, Kind: SegmentKind.Field)
            {
                Span = Field.Mark(Key(e, s), value),
                Hidden = true,
            });
        }
        if (!string.IsNullOrWhiteSpace(id))
        {
            // The id mark is visible to Normalize, so the whitespace after it is kept.
            pieces.Add(new Piece(string.Empty, Kind: SegmentKind.Field) { Span = Rich.Mark(id) });
        }
    }
    /// <summary>
    /// The key of a tally or a mark: required.
    /// </summary>

    private string Key(CElement e, Scope s)
    {
        string? key = Str(e, "key", s);
        return string.IsNullOrWhiteSpace(key) ? throw Fail(e.Pos, "AXT0313",
            $"<{e.Definition.Name}> needs a key, such as key=\"amount\".") : key.Trim();
    }
    /// <summary>
    /// The amount of a tally, checked against the 1e24 ceiling so that the totals stay in range.
    /// </summary>

    private decimal TallyAmount(CElement e, Scope s)
    {
        decimal amount = RawAmount(e, s);
        // decimal.MaxValue is about 7.9228e28, so at least 79,228 amounts at the ceiling can be
        // added up without overflow.
        return Math.Abs(amount) > 1e24m
            ? throw Fail(e.Pos, "AXT0313",
            $"<tally value> takes amounts up to 1e24, so that the totals stay in range, but the value is {amount.ToString(CultureInfo.InvariantCulture)}.")
            : amount;
    }
    /// <summary>
    /// An amount exactly: a number, or a text holding one.
    /// </summary>

    private decimal RawAmount(CElement e, Scope s)
    {
        object value = Value(e, "value", s);
        // Text is parsed with the invariant culture and NumberStyles.Number. For example,
        // "1,234.50" and "-12" pass, while "1e5" and "$3" do not. A text that fails here always
        // ends at the error below.
        if (value is string text && decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal typed))
        {
            return typed;
        }
        // Strings are excluded, so a text that failed to parse is not tried again.
        if (value is not string && TemplateValues.TryDecimal(value, out decimal exact))
        {
            return exact;
        }
        // Only a double or a float is converted through double. NaN, the infinities and magnitudes
        // of 7.9e28 or more fail here, because Convert.ToDecimal would throw OverflowException for
        // values outside the decimal range.
        return value is not (double or float)
            || !TemplateValues.TryNumber(value, out double number)
            || !double.IsFinite(number)
            || Math.Abs(number) >= 7.9E+28
            ? throw Fail(e.Pos, "AXT0313", "<tally value> needs a number, but the value is " + UnaryExpr.Describe(value) + ".")
            : Convert.ToDecimal(number, CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// The style of an inline marker: the properties it sets. Null when the marker does
    /// not change anything.
    /// </summary>

    private SpanStyle? Style(CElement e, Scope s)
    {
        PdfColor? color = Color(e, "color", s);
        double? size = Length(e, "size", s);
        // An explicit bold wins. A weight that evaluates to a bool stands in for it, and any other
        // weight leaves bold unset.
        bool? bold = Bool(e, "bold", s) ??
            (Value(e, "weight", s) is bool weightBold ? weightBold : (bool?)null);
        bool? italic = Bool(e, "italic", s);
        bool? underline = Bool(e, "underline", s);
        bool? strikethrough = Bool(e, "strike", s);
        string? font = Str(e, "font", s);
        string? language = Lang(e, s);
        PdfColor? highlight = Color(e, "highlight", s);
        // The result is null only when all nine properties are unset. Highlight is set in the
        // initializer because the constructor takes no highlight.
        return color is null && size is null && bold is null
            && italic is null && underline is null && strikethrough is null
            && font is null && language is null && highlight is null
            ? null
            : new SpanStyle(color, size, bold, italic, underline, strikethrough, font, language)
            {
                Highlight = highlight,
            };
    }
    /// <summary>
    /// One attribute as rich text: a literal with the expressions inside it, the fields
    /// among them as field fragments. Null when the attribute carries no fields, in which
    /// case the plain text is used.
    /// </summary>

    private RichText? RichAttribute(CElement e, string name, Scope s)
    {
        if (e[name] is not { } attribute)
        {
            return null;
        }
        // An attribute that may not hold fields, is unbound, or has no field segment returns null
        // and goes the plain-text route.
        if (attribute.Definition is not { Fields: true } || attribute.Bound is not { } text ||
            !text.Segments.Any(static segment => segment.Kind is SegmentKind.PageNumber or SegmentKind.PageCount
                or SegmentKind.Field))
        {
            return null;
        }

        List<Piece> pieces = [];
        for (int index = 0; index < text.Segments.Count; index++)
        {
            Segment segment = text.Segments[index];
            switch (segment.Kind)
            {
                case SegmentKind.Literal:
                    // Literal text is flagged so that Normalize collapses its whitespace. Bound
                    // values below are not flagged and keep theirs.
                    pieces.Add(new Piece(segment.Text, Literal: true));
                    break;
                case SegmentKind.Binding:
                    pieces.Add(new Piece(TemplateValues.Text(segment.Expr.Eval(s), _state.Culture)));
                    break;

                // A field name that is bound in the scope renders as the bound value, not as a
                // field.
                case SegmentKind.Field when segment.IsBindingIn(s):
                    pieces.Add(new Piece(segment.BindingText(s)));
                    break;

                case SegmentKind.Field:
                    pieces.Add(new Piece(string.Empty, Kind: SegmentKind.Field) { Span = FieldSpan(segment, s, attribute.Pos) });
                    break;
                default:
                    pieces.Add(new Piece(string.Empty, Kind: segment.Kind));
                    break;
            }
        }

        return Build(pieces);
    }
    /// <summary>
    /// The attachment link of <c>&lt;attachment-link name="…" description="…"&gt;</c>: a link to a
    /// file placed with <c>&lt;attach&gt;</c>, by its name.
    /// </summary>

    private LinkSpec AttachmentLink(CElement e, Scope s)
    {
        string? name = Str(e, "name", s)?.Trim();
        return name is null || name.Length <= 0
            ? throw Fail(e.Pos, "AXT0313", "<attachment-link> needs the name of an attached file, such as name=\"audit.csv\".")
            : LinkSpec.ToAttachment(name, Str(e, "description", s));
    }
    /// <summary>
    /// The link of an <c>&lt;a&gt;</c> marker: a web address (href), or else the id of an
    /// element of the document (to), with its description as rich or plain text.
    /// </summary>

    private LinkSpec InlineLink(CElement e, Scope s)
    {
        RichText? description = RichAttribute(e, "description", s);
        string? descriptionText = description is null ? Str(e, "description", s) : null;
        // href takes precedence over to. A blank href falls through to to.
        if (Str(e, "href", s) is { } href && !string.IsNullOrWhiteSpace(href))
        {
            return !IsAllowedHref(href.Trim())
                ? throw Fail(e.Pos, "AXT0315", $"<link href=\"{href}\"> uses a scheme a template may not link to. "
            + "Use an http, https, mailto or tel address, or a relative one.")
                : description is not null
                ? LinkSpec.ToUri(href, description.Value)
                : LinkSpec.ToUri(href, descriptionText);
        }

        return Str(e, "to", s) is { } target && !string.IsNullOrWhiteSpace(target)
            ? description is not null
                ? LinkSpec.ToElement(ElementRef.Named(target.Trim()), description.Value)
                : LinkSpec.ToElement(ElementRef.Named(target.Trim()), descriptionText)
            : throw Fail(e.Pos, "AXT0313", "<link> inside text needs an href (a web address) or a to (the id of an element of the document).");
    }
    /// <summary>
    /// Whether a link target may go into the document: http and https, mail and phone
    /// calls, and a relative address - one without a colon, or with a slash, question mark
    /// or hash before the first colon.
    /// </summary>
    internal static bool IsAllowedHref(string href)
    {
        int colon = href.IndexOf(':', StringComparison.Ordinal);
        int slash = href.IndexOfAny(['/', '?', '#']);
        if (colon < 0 || slash >= 0 && slash < colon)
        {
            return true;
        }
        ReadOnlySpan<char> scheme = href.AsSpan(0, colon);
        return scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
            || scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
            || scheme.Equals("mailto", StringComparison.OrdinalIgnoreCase)
            || scheme.Equals("tel", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// The language tag of the element: <c>&lt;p lang="en-US"&gt;</c> marks the paragraph for the
    /// speech of an accessibility tool and for the search index. The tag is validated like
    /// everything else of the template - <c>en-US</c> and <c>de-CH-1996</c> pass, <c>This</c> does not.
    /// </summary>

    private string? Lang(CElement e, Scope s)
    {
        string? value = Str(e, "lang", s);
        if (value is null || string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        string normalized = value.Trim();
        // Underscores become hyphens for the check only, so "en_GB" passes.
        return !LanguageTag.IsValid(normalized.Replace('_', '-'))
            ? throw Fail(e.Pos, "AXT0316", $"lang=\"{value}\" is not a language identifier (BCP 47), such as en or en-GB.")
            : normalized;
    }
    /// <summary>
    /// The block options of a template element: the language, when the text inside it is
    /// not in the language of the document, the highlight, and the keep-with-next page tie
    /// of the whole element.
    /// </summary>

    private void BlockLang(IContent c, CElement e, Scope s)
    {
        string? language = Lang(e, s);
        // Only a ContentBuilder takes the language and the highlight. Any other IContent gets
        // keep-with-next only.
        if (language is not null && c is ContentBuilder langBuilder)
        {
            langBuilder.LangOfLast(language);
        }
        if (Color(e, "highlight", s) is { } block && c is ContentBuilder highlighter)
        {
            highlighter.HighlightOfLast(block);
        }
        if (Bool(e, "keep-with-next", s) is { } keep)
        {
            c.KeepWithNext(keep);
        }
    }
    /// <summary>
    /// Joins the pieces the way HTML joins running text: the whitespace of the text between
    /// the markers is collapsed to single spaces (CSS 2.1 16.6), nothing gets a space added
    /// of its own, and the blanks at the end of the text are dropped. A text that ends up
    /// empty is dropped entirely.
    /// </summary>
    /// <remarks>
    /// Runs before <see cref="ApplyTextCss"/>: only the literal pieces with the default
    /// <c>white-space</c> or "nowrap" collapse, "pre-line" keeps its line breaks and "pre"
    /// and "pre-wrap" keep everything - and only then does the text-transform property
    /// rewrite the final text.
    /// </remarks>
    private static bool Normalize(List<Piece> pieces)
    {
        // atStart means nothing visible stands before this point on the line, so leading spaces
        // are dropped. written turns true once anything visible has been output. Example: "  Hello
        // \n  world  " becomes "Hello world".
        bool atStart = true;
        bool written = false;
        bool hasCase = false;
        for (int index = 0; index < pieces.Count; index++)
        {
            Piece piece = pieces[index];
            if (piece.Kind == SegmentKind.Literal)
            {
                // Any Case or Space on a literal piece sets hasCase. Text without them skips
                // ApplyTextCss.
                hasCase |= piece.Case is not null || piece.Space is not null;
            }
            switch (piece)
            {
                case { Kind: not SegmentKind.Literal }:
                    // A hidden marker leaves both flags as they were. A visible one ends the line
                    // start and counts as written.
                    atStart &= piece.Hidden;
                    written |= !piece.Hidden;
                    break;
                case { Kind: SegmentKind.Literal } when piece.Literal && piece.Space is "pre" or "pre-wrap":
                    // A leading newline is dropped only when nothing has been written yet, as HTML
                    // does for pre. Clearing Literal makes TrimTrailing stop at this text and keep
                    // its trailing blanks.
                    string verbatim = written || !piece.Text.StartsWith('\n') ? piece.Text : piece.Text[1..];
                    pieces[index] = piece with { Text = verbatim, Literal = false };
                    if (verbatim.Length > 0)
                    {
                        // Text ending in a newline starts a new line, so the next collapsed text
                        // loses its leading spaces.
                        atStart = verbatim[^1] == '\n';
                        written = true;
                    }
                    break;
                case { Kind: SegmentKind.Literal } when piece.Literal && piece.Space == "pre-line":
                    string lines = CollapseKeepingBreaks(piece.Text);
                    if (atStart || EndsWithSpace(pieces, index))
                    {
                        lines = lines.TrimStart(' ');
                    }
                    // Before anything is written, leading line breaks are dropped as well as
                    // spaces.
                    if (!written)
                    {
                        lines = lines.TrimStart(' ', '\n');
                    }
                    pieces[index] = piece with { Text = lines };
                    if (lines.Length > 0)
                    {
                        atStart = lines[^1] == '\n';
                        written = true;
                    }
                    break;
                case { Kind: SegmentKind.Literal } when !piece.Literal:
                    // A bound piece of exactly "\n" ends a line: the spaces before it are trimmed
                    // and the text after it starts fresh. Other bound text keeps its whitespace as
                    // it is.
                    if (piece.Text == "\n")
                    {
                        TrimTrailing(pieces, index);
                        atStart = true;
                    }
                    else if (piece.Text.Length > 0)
                    {
                        atStart = false;
                    }
                    written |= piece.Text.Length > 0;
                    break;
                case { Kind: SegmentKind.Literal, Literal: var literal }:
                    string text = literal ? Collapse(piece.Text) : piece.Text;
                    // Dropping the leading space at a line start or after a space makes "a "
                    // followed by " b" join as "a b".
                    if (literal && (atStart || EndsWithSpace(pieces, index)))
                    {
                        text = text.TrimStart(' ');
                    }
                    pieces[index] = piece with { Text = text };
                    if (text.Length > 0)
                    {
                        atStart = false;
                        written = true;
                    }
                    break;
                default:
                    break;
            }
        }
        // The trailing spaces of the whole text are dropped before ApplyTextCss, which works on
        // the final last piece.
        TrimTrailing(pieces, pieces.Count);
        if (hasCase)
        {
            ApplyTextCss(pieces);
        }
        pieces.RemoveAll(static p => p.Kind == SegmentKind.Literal && p.Text.Length == 0);
        // When every remaining piece has Area set, nothing is kept. An empty list also passes
        // TrueForAll and returns false.
        if (pieces.TrueForAll(static p => p.Area))
        {
            pieces.Clear();
        }
        return pieces.Count > 0;
    }
    /// <summary>
    /// Applies <c>white-space</c> and <c>text-transform</c> to the literal pieces: the last line
    /// break of preformatted text is dropped, tabs are expanded, spaces become non-breaking
    /// where lines may not wrap, and the letter case is changed.
    /// </summary>
    private static void ApplyTextCss(List<Piece> pieces)
    {
        // Only the last non-empty literal piece loses its final break. For pre, "a\n  " becomes
        // "a", dropping the newline and the blanks after it. For pre-line, trailing spaces and
        // breaks go. This runs before tab expansion, so trailing tabs are still tabs here.
        for (int index = pieces.Count - 1; index >= 0; index--)
        {
            Piece piece = pieces[index];
            if (piece.Kind == SegmentKind.Literal && piece.Text.Length != 0)
            {
                if (piece.Space is "pre" or "pre-wrap")
                {
                    ReadOnlySpan<char> kept = piece.Text.AsSpan().TrimEnd(" \t");
                    if (kept.Length > 0 && kept[^1] == '\n')
                    {
                        pieces[index] = piece with { Text = piece.Text[..(kept.Length - 1)] };
                    }
                }
                else if (piece.Space == "pre-line")
                {
                    pieces[index] = piece with { Text = piece.Text.TrimEnd(' ', '\n') };
                }
                break;
            }
        }
        char previous = ' ';
        for (int index = 0; index < pieces.Count; index++)
        {
            Piece piece = pieces[index];
            if (piece.Kind == SegmentKind.Literal && piece.Text.Length > 0)
            {
                string value = piece.Text;
                if (piece.Space is "pre" or "pre-wrap")
                {
                    // A tab becomes eight spaces whatever its column: "ab\tc" becomes "ab", eight
                    // spaces, then "c".
                    value = value.Replace("\t", "        ", StringComparison.Ordinal);
                }
                if (piece.Space is "pre" or "nowrap")
                {
                    // This runs after tab expansion, so expanded tabs do not wrap either. pre-wrap
                    // keeps ordinary spaces so its lines can wrap.
                    value = value.Replace(' ', '\u00A0');
                }
                // ToUpperInvariant leaves ß as it is, so it is replaced by SS. "straße" becomes
                // "STRASSE", and the text grows.
                value = piece.Case switch
                {
                    "uppercase" => value.ToUpperInvariant().Replace("ß", "SS", StringComparison.Ordinal),
                    "lowercase" => value.ToLowerInvariant(),
                    "capitalize" => Capitalize(value, previous),
                    _ => value,
                };
                // The last character carries into the next piece, so a word split across pieces is
                // capitalized once: "foo" then "bar" gives "Foobar". previous starts as a space,
                // so the first letter is capitalized. Non-literal pieces do not change it.
                previous = value[^1];
                pieces[index] = piece with { Text = value };
            }
        }
    }
    /// <summary>
    /// Upper-cases the first letter of every word; a letter after an apostrophe does not
    /// start a word.
    /// </summary>

    private static string Capitalize(string text, char previous)
    {
        char[] characters = text.ToCharArray();
        for (int i = 0; i < characters.Length; i++)
        {
            char before = i == 0 ? previous : characters[i - 1];
            // A letter after a digit does not start a word, so "3rd" stays as it is. After an
            // apostrophe, "don't" becomes "Don't".
            bool wordStart = char.IsLetter(characters[i]) && !char.IsLetterOrDigit(before)
                && before != '\'' && before != '’' && !char.IsHighSurrogate(before);
            if (wordStart)
            {
                characters[i] = char.ToUpperInvariant(characters[i]);
            }
        }
        return new string(characters);
    }
    /// <summary>
    /// <c>white-space: pre-line</c>: a run of blanks that holds line breaks becomes those
    /// line breaks, with the blanks around them dropped; any other run collapses to one space.
    /// </summary>

    private static string CollapseKeepingBreaks(string text)
    {
        StringBuilder sb = new(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c is ' ' or '\t' or '\n' or '\r')
            {
                int breaks = 0;
                // A carriage return counts as a blank, not a break, so "\r\n" gives one break. For
                // example, "a \n\n  b" becomes "a\n\nb", and "a \t b" becomes "a b".
                while (i < text.Length && text[i] is ' ' or '\t' or '\n' or '\r')
                {
                    breaks += text[i] == '\n' ? 1 : 0;
                    i++;
                }
                sb.Append(breaks == 0 ? " " : new string('\n', breaks));
            }
            else
            {
                sb.Append(c);
                i++;
            }
        }
        return sb.ToString();
    }
    /// <summary>
    /// Whether the visible text before the piece ends in a space; hidden markers are
    /// passed over.
    /// </summary>

    private static bool EndsWithSpace(List<Piece> pieces, int index)
    {
        for (int j = index - 1; j >= 0; j--)
        {
            // A visible marker returns false, so a space after a field is kept. Empty literals are
            // skipped, and the start of the list also returns false.
            if (pieces[j].Kind != SegmentKind.Literal)
            {
                if (!pieces[j].Hidden)
                {
                    return false;
                }
            }
            else if (pieces[j].Text.Length > 0)
            {
                return pieces[j].Text[^1] == ' ';
            }
        }
        return false;
    }
    /// <summary>
    /// Drops the spaces at the end of the literal text before the given piece, passing over
    /// hidden markers and pieces that are empty.
    /// </summary>

    private static void TrimTrailing(List<Piece> pieces, int end)
    {
        for (int index = end - 1; index >= 0; index--)
        {
            Piece piece = pieces[index];
            // Only collapsed literal text is trimmed. Preformatted or bound text with content
            // stops the walk, and so does a visible marker. A piece trimmed to empty stays in the
            // list until Normalize removes it.
            if (piece.Kind == SegmentKind.Literal && piece.Literal)
            {
                string trimmed = piece.Text.TrimEnd(' ');
                pieces[index] = piece with { Text = trimmed };
                if (trimmed.Length > 0)
                {
                    return;
                }
            }
            else if (piece.Kind != SegmentKind.Literal && !piece.Hidden || piece.Kind == SegmentKind.Literal && piece.Text.Length > 0)
            {
                return;
            }
        }
    }
    /// <summary>
    /// The whitespace of the template between the markers, collapsed to single spaces:
    /// every run of spaces, tabs and line breaks becomes one space (CSS 2.1 16.6).
    /// </summary>
    private static string Collapse(string text)
    {
        // The fast path returns the same string when there is nothing to collapse. For example, "a
        // \t\n b" becomes "a b". A leading or trailing run stays as one space for the callers to
        // trim.
        if (text.AsSpan().IndexOfAny("\t\r\n  ") < 0)
        {
            return text;
        }
        StringBuilder sb = new(text.Length);
        bool blank = false;
        foreach (char c in text)
        {
            if (c is ' ' or '\t' or '\n' or '\r')
            {
                if (!blank)
                {
                    sb.Append(' ');
                    blank = true;
                }
            }
            else
            {
                sb.Append(c);
                blank = false;
            }
        }
        return sb.ToString();
    }
}
