/*
 * Turns parsed CSS values for content, string-set and the counter properties into typed items that
 * the numbering writes out. Whitespace components are dropped first, and comma-separated groups
 * are split apart. Each string, keyword or function then becomes a text, counter, attribute,
 * target, leader, running-string or element-text item. Forms that are not supported raise warning
 * AXT0244 through the map context and are skipped or replaced by the nearest supported form.
 * Counter lists and string-set lists with the wrong shape throw FormatException instead. Format
 * later renders a counter value in the style chosen here.
 */
namespace Garrarix.Pdf.Templates.Css;

using Garrarix.Pdf.Layout;

using System.Globalization;

/// <summary>Values the numbering writes out: the content, counter and string-set properties.</summary>
internal static class CssGeneratedContent
{
    /// <summary>
    /// The three counter property names, compared ordinally, so letter case must match exactly.
    /// </summary>
    public static readonly IReadOnlySet<string> CounterKeys =
        new HashSet<string>(["counter-reset", "counter-set", "counter-increment"], StringComparer.Ordinal);

    public static readonly IReadOnlySet<string> TextElements = new HashSet<string>(
        ["text", "heading", "h1", "h2", "h3", "h4", "h5", "h6", "caption", "item", "cell", "span", "strong", "em", "link"],
        StringComparer.Ordinal);

    public static readonly IReadOnlySet<string> LeaderElements = new HashSet<string>(
        ["toc", "list-of", "index"],
        StringComparer.Ordinal);

    /// <summary>
    /// A lone none or normal gives an empty item list with the flag set to true; any other value is
    /// parsed by Items with the flag false, so content: "Kapitel " counter(chapter) yields a text
    /// item followed by a counter item.
    /// </summary>
    public static CssContent Content(IReadOnlyList<CssComponent> value, CssMapContext context)
    {
        var parts = value.Where(c => !c.IsWhitespace).ToList();
        if (parts.Count == 1 && parts[0] is { } single && (single.IsIdent("none") || single.IsIdent("normal")))
        {
            return new CssContent([], true);
        }

        return new CssContent(Items(parts, context, "content"), false);
    }

    /// <summary>
    /// Each identifier starts one change, and a number right after it becomes its amount; otherwise
    /// the amount is 1 for counter-increment and 0 for counter-reset or counter-set. For example,
    /// "chapter 2 section" gives (chapter, 2), (section, 1) under counter-increment, and (chapter,
    /// 2), (section, 0) under counter-reset.
    /// </summary>
    public static IReadOnlyList<CssCounterChange> Counters(string property, IReadOnlyList<CssComponent> value)
    {
        var parts = value.Where(c => !c.IsWhitespace).ToList();
        if (parts.Count == 1 && parts[0].IsIdent("none"))
        {
            return [];
        }

        var defaultTo = property == "counter-increment" ? 1 : 0;
        var result = new List<CssCounterChange>();
        for (var i = 0; i < parts.Count; i++)
        {
            // A number with no name before it, such as "2 chapter", reaches this check as a
            // non-identifier and throws, as do the CSS-wide keywords used as names.
            if (!parts[i].Is(CssTokenKind.Ident) || parts[i].Token.Value.ToLowerInvariant() is "none" or "inherit" or "initial" or "unset")
            {
                throw new FormatException($"'{CssComponent.ToCss(value)}' is not a list of counter names, each with an optional whole number: {property}: chapter 1 section;");
            }

            var name = parts[i].Token.Value;
            var amount = defaultTo;
            if (i + 1 < parts.Count && parts[i + 1].Is(CssTokenKind.Number))
            {
                // The pre-increment consumes the number, so the loop does not read it again as a
                // name.
                var number = parts[++i].Token.Number;
                // Only whole numbers within plus or minus one million pass, which keeps the int
                // cast exact: 2.5 and 2000000 both throw.
                if (number != Math.Floor(number) || Math.Abs(number) > 1_000_000)
                {
                    throw new FormatException($"'{parts[i].Token.Value}' is not a whole number up to a million.");
                }

                amount = (int)number;
            }

            result.Add(new CssCounterChange(name, amount));
        }

        return result;
    }

    /// <summary>
    /// Each comma group must be a name followed by at least one content part. A lone name, or a
    /// trailing comma that leaves an empty last group, throws.
    /// </summary>
    public static IReadOnlyList<CssStringSet> StringSet(IReadOnlyList<CssComponent> value, CssMapContext context)
    {
        var parts = value.Where(c => !c.IsWhitespace).ToList();
        if (parts.Count == 1 && parts[0].IsIdent("none"))
        {
            return [];
        }

        var result = new List<CssStringSet>();
        foreach (var group in Split(parts))
        {
            if (group.Count < 2 || !group[0].Is(CssTokenKind.Ident))
            {
                throw new FormatException($"'{CssComponent.ToCss(value)}' is not a string-set list; write string-set: chapter content(); or string-set: chapter \"Anhang\";.");
            }

            // Passing "string-set" as the property is what enables the content() case in Items.
            result.Add(new CssStringSet(group[0].Token.Value, Items(group.Skip(1).ToList(), context, "string-set")));
        }

        return result;
    }

    /// <summary>
    /// Every recognised part ends with continue, so only parts that no branch accepts fall through
    /// to the general warning at the end. A function with the wrong number or shape of arguments
    /// fails its when guard and lands there too.
    /// </summary>
    private static List<CssContentItem> Items(List<CssComponent> parts, CssMapContext context, string property)
    {
        var items = new List<CssContentItem>();
        foreach (var part in parts)
        {
            if (part.Is(CssTokenKind.String))
            {
                items.Add(new CssContentText(part.Token.Value));
                continue;
            }

            if (part.Is(CssTokenKind.Ident)
                && part.Token.Value.ToLowerInvariant() is "open-quote" or "close-quote" or "no-open-quote" or "no-close-quote")
            {
                context.Warn("AXT0244", $"{property}: {part.Token.Value} is not applied: quotation marks are not generated. Write the mark as a string, such as \"„\".");
                continue;
            }

            if (part.Is(CssTokenKind.Url) || part.FunctionName is "url" or "image" or "linear-gradient")
            {
                context.Warn("AXT0244", $"{property}: '{part}' is not applied: generated content takes text, counters and fields, not pictures. Use an <inline> element.");
                continue;
            }

            var arguments = Split(part.Children.Where(c => !c.IsWhitespace).ToList());
            switch (part.FunctionName)
            {
                // counter(name) uses decimal, while counter(name, style) passes the second group
                // as the style.
                case "counter" when arguments.Count is 1 or 2 && Name(arguments[0]) is { } counter:
                    items.Add(CounterItem(counter, arguments.Count == 2 ? arguments[1] : null, null, context));
                    continue;
                // The separator must be a single string token, as in counters(item, ".",
                // lower-roman).
                case "counters" when arguments.Count is 2 or 3
                        && Name(arguments[0]) is { } countered
                        && arguments[1] is [{ Token.Kind: CssTokenKind.String } separator]:
                    items.Add(CounterItem(countered, arguments.Count == 3 ? arguments[2] : null, separator.Token.Value, context));
                    continue;
                // Only the attribute name is kept; a type or fallback after it triggers the
                // warning and is dropped.
                case "attr" when arguments.Count >= 1 && Name(arguments[0]) is { } attribute:
                    if (arguments.Count > 1)
                    {
                        context.Warn("AXT0244", $"{property}: the type and fallback of '{part}' are not applied; the attribute is written as text.");
                    }

                    items.Add(new CssContentAttribute(attribute));
                    continue;
                // Target reads the attribute name out of attr(href), and the second argument names
                // the counter to fetch, such as page.
                case "target-counter" when arguments.Count is 2 or 3
                        && Target(arguments[0]) is { } counterTarget
                        && Name(arguments[1]) is { } field:
                    if (arguments.Count == 3)
                    {
                        context.Warn("AXT0244", $"{property}: the style of '{part}' is not applied: the target is written as the numbering writes it.");
                    }

                    items.Add(new CssContentTarget(counterTarget, field));
                    continue;
                // A null field asks for the target's text rather than a counter; content as the
                // second argument is accepted silently.
                case "target-text" when arguments.Count is 1 or 2
                        && Target(arguments[0]) is { } textTarget:
                    if (arguments.Count == 2 && Name(arguments[1])?.Equals("content", StringComparison.OrdinalIgnoreCase) != true)
                    {
                        context.Warn("AXT0244", $"{property}: '{part}' writes the title of the target; before, after and first-letter are not applied.");
                    }

                    items.Add(new CssContentTarget(textTarget, null));
                    continue;
                // The pattern requires exactly one argument group holding exactly one component.
                case "leader" when arguments is [[{ } kind]]:
                    items.Add(LeaderItem(kind, part, context));
                    continue;
                case "string" when arguments.Count is 1 or 2 && Name(arguments[0]) is { } name:
                    // If the second argument is missing it defaults to first. A non-identifier
                    // gives null, which warns and is read as first, because only "last" sets the
                    // flag.
                    var use = arguments.Count == 2 ? Name(arguments[1])?.ToLowerInvariant() : "first";
                    if (use is not ("first" or "last"))
                    {
                        context.Warn("AXT0244", $"{property}: '{part}' is read as string({name}, first): the first value recorded on the page; start and first-except are not applied.");
                    }

                    items.Add(new CssContentString(name, use == "last"));
                    continue;
                // content() is accepted only inside string-set; under content it falls through to
                // the general warning.
                case "content" when property == "string-set":
                    if (arguments.Count > 0 && Name(arguments[0])?.Equals("text", StringComparison.OrdinalIgnoreCase) != true)
                    {
                        context.Warn("AXT0244", $"string-set: '{part}' records the text of the element; before, after and first-letter are not applied.");
                    }

                    items.Add(new CssContentElementText());
                    continue;
            }

            context.Warn("AXT0244", $"'{part}' in {property} is not applied; it is left out. Supported: strings, counter(), counters(), attr(), target-counter(attr(href), page), target-text(attr(href)), leader(dotted), string(name){(property == "string-set" ? " and content()" : string.Empty)}.");
        }

        return items;
    }

    /// <summary>
    /// A missing style means decimal, and none builds the counter with its third argument true. An
    /// unknown style, or one that is not a single identifier, warns and falls back to decimal.
    /// </summary>
    private static CssContentCounter CounterItem(string name, List<CssComponent>? style, string? separator, CssMapContext context)
    {
        var word = style is null ? "decimal" : Name(style)?.ToLowerInvariant();
        switch (word)
        {
            case "decimal":
                return new CssContentCounter(name, null, false, separator);
            case "none":
                return new CssContentCounter(name, null, true, separator);
            case "lower-roman":
                return new CssContentCounter(name, NumberStyle.LowerRoman, false, separator);
            case "upper-roman":
                return new CssContentCounter(name, NumberStyle.UpperRoman, false, separator);
            case "lower-alpha" or "lower-latin":
                return new CssContentCounter(name, NumberStyle.LowerLetter, false, separator);
            case "upper-alpha" or "upper-latin":
                return new CssContentCounter(name, NumberStyle.UpperLetter, false, separator);
        }

        context.Warn("AXT0244", $"The list style '{CssComponent.ToCss(style ?? [])}' of the counter {name} is not applied; it is written in decimal. Supported: decimal, lower-roman, upper-roman, lower-alpha, upper-alpha (and -latin) and none.");
        return new CssContentCounter(name, null, false, separator);
    }

    /// <summary>
    /// Strings are matched case-sensitively and identifiers in lower case, so "." or dotted gives
    /// dots and space or " " gives no dots. Solid and any other string or identifier warn and use
    /// dots. A component that is neither a string nor an identifier, such as a number, throws.
    /// </summary>
    private static CssContentLeader LeaderItem(CssComponent kind, CssComponent part, CssMapContext context)
    {
        var word = kind.Is(CssTokenKind.String) ? kind.Token.Value : kind.Is(CssTokenKind.Ident) ? kind.Token.Value.ToLowerInvariant() : null;
        switch (word)
        {
            case "dotted" or ".":
                return new CssContentLeader(true);
            case "space" or " ":
                return new CssContentLeader(false);
            case "solid":
                context.Warn("AXT0244", $"'{part}' is drawn as dots: the entries of tables of contents have dot leaders or none.");
                return new CssContentLeader(true);
            case null:
                throw new FormatException($"'{part}' needs dotted, solid, space or a string.");
            default:
                context.Warn("AXT0244", $"'{part}' is drawn as dots: the entries of tables of contents have dot leaders or none.");
                return new CssContentLeader(true);
        }
    }

    /// <summary>
    /// Returns the identifier only when the group holds exactly one identifier; a null group, an
    /// empty group or a longer group gives null.
    /// </summary>
    private static string? Name(List<CssComponent>? argument) => argument is [{ } part] && part.Is(CssTokenKind.Ident) ? part.Token.Value : null;

    /// <summary>
    /// Accepts only a group that is exactly attr(...) with one identifier inside, returning that
    /// identifier, for example href from attr(href).
    /// </summary>
    private static string? Target(List<CssComponent>? argument) =>
        argument is [{ FunctionName: "attr" } getter]
        && getter.Children.Where(c => !c.IsWhitespace).ToList() is [{ } link]
        && link.Is(CssTokenKind.Ident)
            ? link.Token.Value
            : null;

    /// <summary>
    /// Empty groups are kept, so "a," gives [[a], []] and "," gives [[], []], which lets callers
    /// reject stray commas.
    /// </summary>
    private static List<List<CssComponent>> Split(List<CssComponent> parts)
    {
        var result = new List<List<CssComponent>>();
        var current = new List<CssComponent>();
        foreach (var part in parts)
        {
            if (part.Is(CssTokenKind.Comma))
            {
                result.Add(current);
                current = [];
            }
            else
            {
                current.Add(part);
            }
        }

        // Empty input yields no groups at all, while input ending in a comma still gets its empty
        // final group.
        if (current.Count > 0 || result.Count > 0)
        {
            result.Add(current);
        }

        return result;
    }

    /// <summary>
    /// With no style the value is written as invariant-culture decimal, so 12 becomes "12";
    /// otherwise the style's own Format renders it.
    /// </summary>
    public static string Format(int value, NumberStyle? style)
        => style is { } named
            ? named.Format(value)
            : value.ToString(CultureInfo.InvariantCulture);
}
