using System.Globalization;
using System.Text;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// A heading title, paragraph or list item as ordered runs of character formats: the designer's
/// editable, styled form of the simple foreground vocabulary — never a part of the document
/// model, which stays raw `&lt;strong&gt;&lt;em&gt;…` elements.
///
/// <para>
/// Parsing recognises the handful of elements this editor draws — attribute-free strong/em,
/// links with an href, spans with the editable attributes — and takes every other inline
/// element (if, slot, switch, field, image, include, …) whole as an opaque
/// <see cref="RichRun.IsPart"/> part: shown as its «name», carrying its raw markup. An element
/// that is neither returns <c>null</c> from <see cref="Parse(AxtElement)"/>.
/// </para>
/// </summary>
public sealed class RichText : IEquatable<RichText>
{
    /// <summary>The empty text — a foreground element's initial content.</summary>
    public static RichText Empty { get; } = new([]);

    private readonly RichRun[] runs;

    public RichText(IEnumerable<RichRun> runs)
    {
        ArgumentNullException.ThrowIfNull(runs, nameof(runs));
        var normalized = new List<RichRun>();
        foreach (var run in runs)
        {
            if (run.Text.Length == 0)   // empty runs carry no formatting
                continue;

            // Parts never fuse, with text or with each other, because each one re-emits its own
            // markup. Fusing only equal-format text keeps the run list minimal, so Equals can
            // compare runs one by one.
            if (normalized.Count > 0 && normalized[^1].Format == run.Format && !run.IsPart
                && !normalized[^1].IsPart)
            {
                normalized[^1] = normalized[^1] with { Text = normalized[^1].Text + run.Text };
            }
            else
            {
                normalized.Add(run);
            }
        }

        this.runs = [.. normalized];
        // Text includes each part's «label», so Length and every offset in this class count label
        // characters.
        Text = string.Concat(this.runs.Select(r => r.Text));
    }

    /// <summary>The runs, in order; never empty for a non-empty text.</summary>
    public IReadOnlyList<RichRun> Runs => runs;

    /// <summary>The text: parts contribute their display «name».</summary>
    public string Text { get; }

    /// <summary>The length in UTF-16 units — the editor's selection coordinates (TextDocument
    /// offsets count the same way; supplementary characters are two units).</summary>
    public int Length => Text.Length;

    /// <summary>True when there is no formatting, no part and no line wrap at all.</summary>
    public bool IsPlain => runs.All(r => r.Format.IsPlain && !r.IsPart) && !Text.Contains('\n', StringComparison.Ordinal);

    /// <summary>True when the text has opaque parts.</summary>
    public bool HasParts => runs.Any(r => r.IsPart);

    /// <summary>Plain text in the given format (default: unformatted).</summary>
    public static RichText Plain(string text, RunFormat? format = null)
    {
        ArgumentNullException.ThrowIfNull(text, nameof(text));
        // An empty string gives a text with no runs, equal to Empty.
        return new RichText([new RichRun(text, format ?? RunFormat.Plain)]);
    }

    /// <summary>
    /// The styled text of a heading/paragraph/item element, or <c>null</c> when its children use
    /// anything the editor would not round-trip (elements that are neither formatting nor inline
    /// parts).
    /// </summary>
    public static RichText? Parse(AxtElement element) => Parse(element, out _);

    /// <summary>
    /// As <see cref="Parse(AxtElement)"/>, and on success points at the node where an item's
    /// nested list begins (the list itself, or the line-break whitespace just before it);
    /// <c>null</c> when there is none or parsing fails.
    /// </summary>
    public static RichText? Parse(AxtElement element, out AxtNode? tail)
    {
        ArgumentNullException.ThrowIfNull(element, nameof(element));
        tail = null;
        var collected = new List<RichRun>();
        foreach (var node in element.Nodes)
        {
            // An item carrying a nested list: everything before it is the item's text, and the
            // tail begins at the list — or at the whitespace line break that separates it.
            if (element.LocalName == "item")
            {
                // The nested list is detected before Collect sees it, so an item's list never
                // becomes part of its text. This applies only to item elements; a list inside a
                // heading or paragraph goes to Collect like any other node.
                if (IsNestedList(node)
                    || (node is AxtText separator && IsLineBreak(separator.Value) && IsNestedList(node.NextSibling)))
                {
                    tail = node;
                    break;
                }
            }

            if (!Collect(node, RunFormat.Plain, collected))
            {
                tail = null;
                return null;
            }
        }

        // Collapse can leave empty runs and neighbours with equal formats; the constructor drops
        // the empty ones and fuses the rest.
        return new RichText(Collapse(collected));
    }

    /// <summary>
    /// The format governing the character before <paramref name="index"/> (the first
    /// character's at the start). Indices at or past the text's end report the last character's.
    /// </summary>
    public RunFormat FormatAt(int index)
    {
        if (runs.Length == 0)
            return RunFormat.Plain;

        // The character before the boundary decides, so typing at the end of a bold word stays
        // bold. Example: "ab" bold and "cd" plain; FormatAt(2) looks at index 1 (bold), and
        // FormatAt(0) and FormatAt(9) clamp to the first and last characters.
        var at = Math.Clamp(index - 1, 0, Length - 1);   // the character below the boundary
        var start = 0;
        foreach (var run in runs)
        {
            if (at < start + run.Text.Length)
                return run.Format;
            start += run.Text.Length;
        }

        return runs[^1].Format;
    }

    /// <summary>True when every run in <c>[start, end)</c> (the same range in either
    /// order) passes <paramref name="test"/>; an empty range tests the format at its index.</summary>
    public bool All(int start, int end, Func<RunFormat, bool> test)
    {
        ArgumentNullException.ThrowIfNull(test, nameof(test));
        (start, end) = Order(start, end);
        // An empty range has no runs, so the format at its index stands in; otherwise a caret
        // would always pass or fail.
        if (start == end)
            return test(FormatAt(start));

        return Slice(start, end).runs.All(r => test(r.Format));
    }

    /// <summary>
    /// The runs of <c>[start, end)</c> (the same range in either order): run formats kept; a
    /// part starting inside the range rides along whole, a part starting before it is left out.
    /// </summary>
    public RichText Slice(int start, int end)
    {
        (start, end) = Order(start, end);
        var sliced = new List<RichRun>();
        var offset = 0;
        foreach (var run in runs)
        {
            var runEnd = offset + run.Text.Length;
            if (run.IsPart)
            {
                // The part is kept whole, so the slice can be longer than end - start. Example: in
                // "a«if»b", Slice(0, 3) is "a«if»", five characters.
                if (offset >= start && offset < end)
                    sliced.Add(run);
            }
            else
            {
                // Clamping to the run's own span makes start and end offsets past the text's end
                // harmless.
                var from = Math.Max(start, offset);
                var to = Math.Min(end, runEnd);
                if (from < to)
                    sliced.Add(run with { Text = run.Text[(from - offset)..(to - offset)] });
            }
            offset = runEnd;
        }

        return new RichText(sliced);
    }

    /// <summary>The concatenation of this text and <paramref name="other"/>.</summary>
    public RichText Concat(RichText other)
    {
        ArgumentNullException.ThrowIfNull(other, nameof(other));
        // Going through the constructor fuses equal-format text runs that meet at the seam.
        return new RichText([.. this.runs, .. other.runs]);
    }

    /// <summary>
    /// This text with <c>[start, end)</c> (either order) replaced by <paramref name="content"/>,
    /// formatted as given.
    /// </summary>
    public RichText Replace(int start, int end, RichText content)
    {
        ArgumentNullException.ThrowIfNull(content, nameof(content));
        (start, end) = Order(start, end);
        // A part straddling start rides along whole in the left slice, and one straddling end is
        // dropped from the right slice. WithText widens its range to part edges before calling
        // this.
        return Slice(0, start).Concat(content).Concat(Slice(end, Length));
    }

    /// <summary>The span of the part that <paramref name="index"/> lies strictly inside, else
    /// <c>null</c>; a part's own edges stay <c>null</c>.</summary>
    public (int Start, int End)? PartAround(int index)
    {
        var start = 0;
        foreach (var run in runs)
        {
            var end = start + run.Text.Length;
            // The comparison is strict, so the edges around a part are valid caret positions
            // outside it.
            if (run.IsPart && index > start && index < end)
                return (start, end);
            start = end;
        }

        return null;
    }

    /// <summary>True when the character at <paramref name="index"/> belongs to a part.</summary>
    public bool IsPartAt(int index)
    {
        var start = 0;
        foreach (var run in runs)
        {
            var end = start + run.Text.Length;
            if (index >= start && index < end)
                return run.IsPart;
            start = end;
        }

        return false;
    }

    /// <summary>
    /// This text with the whole visible text replaced by the control's text, formatted by the
    /// diff (common prefix and suffix): only the changed middle is rewritten, in
    /// <paramref name="typing"/> or else the format before it. A change reaching into a part
    /// widens to the part's whole span, and an insertion inside a part lands after it.
    /// </summary>
    public RichText WithText(string text, RunFormat? typing = null) => WithText(text, typing, out _);

    /// <summary>
    /// As <see cref="WithText(string, RunFormat)"/>, and reports the caret: at the end of the
    /// inserted text (<c>-1</c> when nothing changed).
    /// </summary>
    public RichText WithText(string text, RunFormat? typing, out int caret)
    {
        ArgumentNullException.ThrowIfNull(text, nameof(text));
        caret = -1;
        // An unchanged text returns this same instance and leaves the caret at -1.
        if (text == Text)
            return this;

        var prefix = 0;
        var bound = Math.Min(text.Length, Length);
        // bound keeps both indices inside the shorter of the two strings.
        while (prefix < bound && text[prefix] == Text[prefix])
            prefix++;
        var suffix = 0;
        // The suffix is capped at bound - prefix so prefix and suffix never overlap. Example: old
        // "aa", new "aaa" gives prefix 2, suffix 0, and "a" inserted at 2; without the cap the
        // same 'a' would count on both sides and the range would invert.
        while (suffix < bound - prefix && text[^(suffix + 1)] == Text[^(suffix + 1)])
            suffix++;

        var inserted = text[prefix..^suffix];
        var start = prefix;
        var end = Length - suffix;
        // Example: in "a«if»b", typing at 2 (inside «if») inserts at 5, just after the part. The
        // caret then reports 5 plus the inserted length.
        if (start == end && PartAround(start) is { End: var caretEnd })
            start = end = caretEnd;                           // inserting inside a part: after it
        else
        {
            // A deletion or replacement that reaches into a part takes the whole part. A start
            // inside a part moves to its start, and an end inside one moves to its end.
            if (PartAround(start) is { Start: var engulfed })
                start = engulfed;
            if (PartAround(end) is { End: var grazed })
                end = grazed;
        }

        var format = typing ?? FormatAt(start);
        caret = start + inserted.Length;
        return Replace(start, end, Plain(inserted, format));
    }

    /// <summary>
    /// This text with <c>[start, end)</c> (either order) re-formatted by
    /// <paramref name="change"/>, and touching neighbours with equal format fused.
    /// </summary>
    public RichText Format(int start, int end, Func<RunFormat, RunFormat> change)
    {
        ArgumentNullException.ThrowIfNull(change, nameof(change));
        (start, end) = Order(start, end);
        // A part straddling start begins before the range, so it stays in the left slice
        // unformatted. A part straddling end begins inside it, so it is re-formatted with the
        // middle and left out of the right slice. Either way each part appears exactly once.
        var changed = Slice(start, end).runs.Select(r => r with { Format = change(r.Format) });
        var runs = new List<RichRun>();
        // Same slices the formatted middle came from, so no part is re-cut.
        runs.AddRange(Slice(0, start).runs);
        runs.AddRange(changed);
        runs.AddRange(Slice(end, Length).runs);
        return new RichText(runs);
    }

    /// <summary>The markup form: <c>&lt;em&gt;&lt;strong&gt;…&lt;/strong&gt;&lt;/em&gt;</c>, with
    /// newlines as <c>&lt;br/&gt;</c> and parts as their own markup.</summary>
    public string ToMarkup()
    {
        var text = new StringBuilder();
        WriteLinks(text, runs);
        return text.ToString();
    }

    public bool Equals(RichText? other) => other is not null && runs.AsSpan().SequenceEqual(other.runs);

    public override bool Equals(object? obj) => Equals(obj as RichText);

    /// <summary>
    /// Equal run sequences always have equal Text, so hashing Text agrees with Equals; texts
    /// differing only in formatting share a hash.
    /// </summary>
    public override int GetHashCode() => Text.GetHashCode(StringComparison.Ordinal);

    public override string ToString() => ToMarkup();

    /// <summary>XML-escapes text content.</summary>
    internal static string EscapeText(string text) =>
        text.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal);

    /// <summary>
    /// Attributes are written in double quotes, so a quote in the value must be escaped as well.
    /// </summary>
    internal static string EscapeAttribute(string text) => EscapeText(text).Replace("\"", "&quot;", StringComparison.Ordinal);

    /// <summary><paramref name="start"/>/<paramref name="end"/> ordered and clamped at 0 (the
    /// ends themselves stay: past-the-end offsets belong to the caller's document, and
    /// <see cref="Slice"/> clamps to its own).</summary>
    private static (int Start, int End) Order(int start, int end) =>
        start <= end ? (Math.Max(0, start), end) : (Math.Max(0, end), start);

    /// <summary>Whitespace-only text holding a line break.</summary>
    private static bool IsLineBreak(string text) => text.Contains('\n', StringComparison.Ordinal) && string.IsNullOrWhiteSpace(text);

    /// <summary>A bare, unprefixed <c>&lt;list&gt;</c> nested inside an item.</summary>
    private static bool IsNestedList(AxtNode? node) => node is AxtElement { LocalName: "list" } list && string.IsNullOrEmpty(list.Prefix);

    /// <summary><c>false</c> when the subtree uses anything the editor does not round-trip
    /// (unknown or prefixed elements) — parsing fails as a whole.</summary>
    private static bool Collect(AxtNode node, RunFormat format, List<RichRun> collected)
    {
        switch (node)
        {
            case AxtText text:
                collected.Add(new RichRun(text.Value.Replace('\n', ' '), format));
                return true;

            case AxtComment comment:
                // A comment reads as one opaque part; its raw markup is kept so the part
                // re-emits the comment verbatim.
                collected.Add(new RichRun("«!--»", format) { Markup = node.ToString() });
                return true;

            // Only an attribute-free, empty, unprefixed br is a line wrap. Any other br is neither
            // formatting nor a wrap and falls through to the part check below.
            case AxtElement { LocalName: "br", Attributes: [], Nodes: [] } lineBreak when string.IsNullOrEmpty(lineBreak.Prefix):
                collected.Add(new RichRun("\n", format));   // the block-form line wrap
                return true;
        }

        if (node is AxtElement element && string.IsNullOrEmpty(element.Prefix))
        {
            // Known inline formatting, recursively (`<strong><em>x</em></strong>` is x in both).
            var inner = InnerFormat(element, format);
            if (inner is not null)
                return element.Nodes.All(child => Collect(child, inner, collected));
        }

        // Any other inline element (if, slot, switch, field, image, include, …): one part,
        // keeping the surrounding formatting, carrying its raw markup so the part re-emits
        // verbatim.
        if (node is AxtElement part && IsInlinePart(part))
        {
            // The part keeps the enclosing formatting for grouping on output. Its own markup is
            // written verbatim inside whatever strong, em, span or link wraps it.
            collected.Add(new RichRun(Label(part), format) { Markup = node.ToString() });
            return true;
        }

        return false;
    }

    /// <summary>The format of a known foreground element, or <c>null</c>.</summary>
    private static RunFormat? InnerFormat(AxtElement element, RunFormat format) => element.LocalName switch
    {
        "strong" when element.Attributes.Count == 0 => format with { Bold = true },
        "em" when element.Attributes.Count == 0 => format with { Italic = true },
        "span" => SpanFormat(element, format),
        "link" when element.Attributes.Count == 1 && element.GetAttribute("href") is { Length: > 0 } href
                => format with { Link = href },
        _ => null,
    };

    /// <summary>An unprefixed element the catalog accepts inline whose children are themselves
    /// text, comments or such elements.</summary>
    private static bool IsInlinePart(AxtElement element) =>
        string.IsNullOrEmpty(element.Prefix) && ElementCatalog.IsInline(element.LocalName)
        && element.Nodes.All(n => n is AxtText or AxtComment || (n is AxtElement e && IsInlinePart(e)));

    /// <summary>The part's face: «text» (field: its name when empty; else the element's name).</summary>
    private static string Label(AxtElement element)
    {
        var name = element.LocalName;
        // Conditionals and picture parts carry no face text: their name says what they are.
        var text = name is "if" or "else" or "slot" or "else-if" or "include" or "endnote" or "for" or "svg" or "switch"
            or "gender-switch" or "footnote" or "side-note" or "index-term" or "tally" or "image"
                ? string.Empty
                : string.Join(' ', element.InnerText.Split([' ', '\t', '\r', '\n'],
                    StringSplitOptions.RemoveEmptyEntries));
        // An empty field shows its name attribute. If that is missing too, it falls back to the
        // element name below.
        if (text.Length == 0 && name == "field")
            text = element.GetAttribute("name") ?? string.Empty;
        // Guillemets are removed from the face so the only ones in Text are the part's own
        // brackets.
        text = text.Replace("«", string.Empty, StringComparison.Ordinal)
                   .Replace("»", string.Empty, StringComparison.Ordinal)
                   .Trim();
        if (text.Length == 0)
            text = name;
        else if (text.Length > 24)   // long faces are shortened
            text = text[..23].TrimEnd() + "…";
        return "«" + text + "»";
    }

    /// <summary><paramref name="format"/> with a span's attributes applied, or <c>null</c> when
    /// the span uses anything outside the editable set (named attributes plus a
    /// <c>style</c> of the supported CSS properties).</summary>
    private static RunFormat? SpanFormat(AxtElement span, RunFormat format)
    {
        // One attribute outside the editable set rejects the whole span as formatting.
        if (span.Attributes.Any(a => !SpanAttributes.Contains(a.Name)))
            return null;

        var updated = format;
        foreach (var attribute in span.Attributes)
        {
            var value = span.GetAttribute(attribute.Name) ?? string.Empty;
            // Any value other than "true" (case-insensitive), including a missing one, turns the
            // flag off rather than leaving it as inherited.
            var on = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
            switch (attribute.Name)
            {
                case "bold":
                    updated = updated with { Bold = on };
                    break;
                case "italic":
                    updated = updated with { Italic = on };
                    break;
                case "underline":
                    updated = updated with { Underline = on };
                    break;
                case "strike":
                    updated = updated with { Strike = on };
                    break;
                case "color":
                    // A blank colour or font clears the inherited value instead of keeping it.
                    updated = updated with { Color = NonEmpty(value) };
                    break;
                case "size":
                    updated = updated with { Size = Points(value) };
                    break;
                case "font":
                    updated = updated with { Font = NonEmpty(value) };
                    break;
                case "weight":
                    updated = updated with { Bold = IsBoldWeight(value) };
                    break;
                // Only style can reach here, because the check above rejects every name outside
                // SpanAttributes. Attributes apply in order, so a later one overrides an earlier
                // one.
                default:
                    if (CssFormat(value, updated) is not { } withCss)
                        return null;
                    updated = withCss;
                    break;
            }
        }

        return updated;
    }

    /// <summary>The CSS properties this editor keeps: weight, style, decoration, color, family and
    /// size; any other property gives <c>null</c>.</summary>
    private static RunFormat? CssFormat(string style, RunFormat format)
    {
        foreach (var (property, value) in TextFormat.ParseCss(style))
        {
            switch (property)
            {
                case "font-weight":
                    format = format with { Bold = IsBoldWeight(value) };
                    break;
                case "font-style":
                    // Any other value, such as "normal", turns italic off.
                    format = format with { Italic = value is "italic" or "oblique" };
                    break;
                case "text-decoration":
                    var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);   // any order
                    // Both flags are set from the one value, so "none", or any value without these
                    // words, clears both underline and strike.
                    format = format with { Underline = words.Contains("underline"), Strike = words.Contains("line-through") };
                    break;
                case "color":
                    format = format with { Color = value };
                    break;
                case "font-family":
                    format = format with { Font = value.Trim('\'', '"') };   // names may be quoted
                    break;
                case "font-size":
                    format = format with { Size = Points(value) };
                    break;
                default:
                    return null;   // every other CSS property makes the span a whole part
            }
        }

        return format;
    }

    /// <summary>Whitespace in text runs collapsed: one space between words, none at the start
    /// of the text or of a line, and trailing spaces trimmed before a line wrap and at the end.
    /// Parts and line wraps are kept whole.</summary>
    private static List<RichRun> Collapse(List<RichRun> collected)
    {
        var result = new List<RichRun>();
        var atStart = true;   // at the element's text start, or just past a line wrap
        foreach (var chunk in collected)
        {
            // A part is one unit: kept whole, and not a boundary (spaces around it survive).
            if (chunk.IsPart)
            {
                result.Add(chunk);
                atStart = false;
                continue;
            }

            // A line wrap is kept whole and starts a new line: spaces before it are trimmed,
            // and the next line's leading spaces go too.
            if (chunk.Text == "\n")
            {
                TrimEnd(result);
                result.Add(chunk);
                atStart = true;
                continue;
            }

            var normalized = new StringBuilder();
            foreach (var character in chunk.Text)
            {
                // Within a text run, tabs, CR and LF read as spaces like any other source
                // whitespace. Leading whitespace is dropped entirely while atStart holds.
                if (character is not (' ' or '\n' or '\t' or '\r'))
                {
                    normalized.Append(character);
                    atStart = false;
                    continue;
                }

                // The character before the space: this run's tail so far, else the last kept
                // run's (a part reads as a word; nothing yet, or an empty run, as a line start).
                var neighbor = normalized.Length > 0
                    ? normalized[^1]
                    : result.Count == 0
                        ? '\n'
                        : result[^1].IsPart
                            ? 'x'
                            : result[^1].Text.Length > 0 ? result[^1].Text[^1] : '\n';
                // One space between words only.
                if (!atStart && neighbor != ' ' && neighbor != '\n')
                    normalized.Append(' ');
            }

            // This may leave an empty run when the chunk was all whitespace; the constructor drops
            // it.
            result.Add(chunk with { Text = normalized.ToString() });
        }

        TrimEnd(result);   // no trailing whitespace
        return result;
    }

    /// <summary>Strips trailing spaces from the last runs, going back over runs that become
    /// empty until text or a part remains.</summary>
    private static void TrimEnd(List<RichRun> result)
    {
        for (var i = result.Count - 1; i >= 0; i--)
        {
            // Spaces before a part are kept; trimming stops at the part.
            if (result[i].IsPart) return;

            var trimmed = result[i].Text.TrimEnd(' ');
            result[i] = result[i] with { Text = trimmed };
            if (trimmed.Length > 0) return;
        }
    }

    /// <summary>Link groups wrap outermost; text outside links is formatted only.</summary>
    private static void WriteLinks(StringBuilder text, IReadOnlyList<RichRun> runs)
    {
        // Nesting order on output is link, then span, then strong, then em, each grouping
        // consecutive runs by its own key. Example: bold "a" then bold-italic "b" writes
        // <strong>a<em>b</em></strong>.
        foreach (var (link, group) in Groups(runs, r => r.Format.Link))
        {
            if (link is not null)
            {
                text.Append("<link href=\"").Append(EscapeAttribute(link)).Append("\">");
                WriteSpans(text, group);
                text.Append("</link>");
            }
            else
            {
                WriteSpans(text, group);
            }
        }
    }

    /// <summary>Runs needing a span (underline, strike, color, font, size) are grouped into
    /// spans, which wrap the bold and italic runs.</summary>
    private static void WriteSpans(StringBuilder text, IReadOnlyList<RichRun> runs)
    {
        // The span key drops bold, italic and link, so neighbouring runs that differ only in those
        // share one span. Runs without span-only formatting get a null key.
        foreach (var (span, group) in Groups(runs, r => r.Format.NeedsSpan ? r.Format with { Bold = false, Italic = false, Link = null } : null))
        {
            if (span is not null)
            {
                text.Append("<span");
                if (span.Underline) text.Append(" underline=\"true\"");
                if (span.Strike) text.Append(" strike=\"true\"");
                if (span.Color is { } color) text.Append(" color=\"").Append(EscapeAttribute(color)).Append('"');
                if (span.Font is { } font) text.Append(" font=\"").Append(EscapeAttribute(font)).Append('"');
                if (span.Size is { } size) text.Append(" size=\"").Append(EscapeAttribute(size)).Append('"');
                text.Append('>');
                WriteStrong(text, group);
                text.Append("</span>");
            }
            else
            {
                WriteStrong(text, group);
            }
        }
    }

    /// <summary>Bold runs wrap italic runs, which wrap parts and text.</summary>
    private static void WriteStrong(StringBuilder text, IReadOnlyList<RichRun> runs)
    {
        foreach (var (bold, group) in Groups(runs, r => r.Format.Bold))
        {
            if (bold) text.Append("<strong>");
            WriteEm(text, group);
            if (bold) text.Append("</strong>");
        }
    }

    private static void WriteEm(StringBuilder text, IReadOnlyList<RichRun> runs)
    {
        foreach (var (italic, group) in Groups(runs, r => r.Format.Italic))
        {
            if (italic) text.Append("<em>");
            foreach (var run in group)
            {
                // Parts re-emit their own markup; a line wrap is written as the empty br element.
                text.Append(run.Markup
                    ?? EscapeText(run.Text).Replace("\n", "<br/>", StringComparison.Ordinal));
            }

            if (italic) text.Append("</em>");
        }
    }

    /// <summary>Consecutive equal-keyed runs.</summary>
    private static List<(TKey Key, List<RichRun> Runs)> Groups<TKey>(IReadOnlyList<RichRun> runs, Func<RichRun, TKey> key)
    {
        var groups = new List<(TKey, List<RichRun>)>();
        foreach (var run in runs)
        {
            var k = key(run);
            if (groups.Count > 0 && EqualityComparer<TKey>.Default.Equals(groups[^1].Item1, k))
                groups[^1].Item2.Add(run);
            else
                groups.Add((k, [run]));
        }

        return groups;
    }

    /// <summary>A span's editable attributes.</summary>
    private static readonly HashSet<string> SpanAttributes = new(StringComparer.Ordinal)
    {
        "bold", "italic", "underline", "strike", "color", "size", "font", "weight", "style",
    };

    /// <summary>The trimmed value, or null when it is blank.</summary>
    private static string? NonEmpty(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary><c>bold</c>/<c>bolder</c>, or a numeric weight of 600 or more.</summary>
    private static bool IsBoldWeight(string value) =>
        value.Trim() is "bold" or "bolder" || (int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var weight) && weight >= 600);

    /// <summary><paramref name="size"/> as a bare number of points: a number, optionally with a
    /// <c>pt</c> suffix, is written without it; blank is no size; anything else passes through.</summary>
    private static string? Points(string size)
    {
        var value = size.Trim();
        if (value.Length == 0)
            return null;

        // Examples: "12pt" gives "12", "10.50 pt" gives "10.5", and "1e1" gives "10". "1.5em" does
        // not parse and passes through unchanged.
        var number = value.EndsWith("pt", StringComparison.OrdinalIgnoreCase) ? value[..^2].Trim() : value;
        return double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var points)
            ? points.ToString("0.##", CultureInfo.InvariantCulture)
            : value;
    }
}
