using System.Globalization;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Templates.Css;

/// <summary>
/// A template's numbering, declared in a stylesheet with <c>counter-increment</c> and with
/// <c>counter</c> in the <c>content</c> of the pseudo-elements.
/// </summary>
internal sealed class CssNumbering
{
    public SourcePos? Pos { get; private set; }

    /// <summary>
    /// The number code of each heading level, such as <c>{1}.{2}</c>.
    /// </summary>
    public SortedDictionary<int, string> Levels { get; } = [];

    /// <summary>
    /// The label, whether the level-1 number opens the number, and the separator of each kind
    /// of caption.
    /// </summary>
    public Dictionary<CaptionKind, (string Label, bool Level1, string Code)> Captions { get; } = [];

    private CssNumbering()
    {
    }

    /// <summary>
    /// The appendix's number code and the style of its level-1 counter.
    /// </summary>
    public (string Code, NumberStyle Style)? Appendix { get; private set; }

    /// <summary>
    /// The separator between a heading's number and its text.
    /// </summary>
    public string Separator { get; private set; } = " ";

    public void Apply(INumbering n)
    {
        // The separator is always passed. When no heading content supplied one, it is a single
        // space.
        n.Separator(Separator);
        foreach (var (level, code) in Levels)
        {
            // Every level is passed as Arabic; any other style is carried inside the code instead,
            // as ":i" and the like.
            n.Level(level, code, NumberStyle.Arabic);
        }

        if (Appendix is { } a)
        {
            n.Appendix(a.Code, a.Style);
        }

        foreach (var (kind, (label, level1, code)) in Captions)
        {
            n.Caption(kind, label, level1, code);
        }
    }

    /// <summary>
    /// Reads the counters, and the pseudo-element rules' content, that build a numbering; returns
    /// <see langword="null"/> when the stylesheet declares none, and reports through
    /// <paramref name="warn"/> every rule not applied.
    /// </summary>
    public static CssNumbering? Build(
        IReadOnlyList<CssStyleRule> rules,
        IReadOnlyList<CssStyleRule> pseudo,
        Action<SourcePos, string> warn)
    {
        // The counters are collected from the counter-increment of the heading and caption rules
        // before any content is read.
        var levels = new Dictionary<string, int>(StringComparer.Ordinal);
        var captions = new Dictionary<string, CaptionKind>(StringComparer.Ordinal);
        foreach (var rule in rules)
        {
            if (Subject(rule.Selector) is not var (level, caption))
            {
                continue;
            }

            // When a rule declares counter-increment more than once, the last declaration is the
            // one used.
            if (rule.Declarations.LastOrDefault(d => d.Key == "counter-increment")?.Value
                    is not IReadOnlyList<CssCounterChange> changes)
            {
                continue;
            }

            foreach (var name in changes.Select(c => c.Name))
            {
                if (level is { } index)
                {
                    // The first rule that increments a counter fixes its level. A later rule that
                    // increments the same counter does not move it.
                    levels.TryAdd(name, index);
                }
                else if (caption is { } kind)
                {
                    captions.TryAdd(name, kind);
                }
            }
        }

        // Without any heading or caption counter there is nothing to number, so the pseudo-element
        // rules are not read.
        if (levels.Count == 0 && captions.Count == 0)
        {
            return null;
        }

        var numbering = new CssNumbering();
        var separators = new List<(string Value, SourcePos Pos)>();
        var adopted = false;
        // Rules are read in source order, so the first heading to be adopted supplies both Pos and
        // the separator that wins.
        foreach (var rule in pseudo
                     .Where(r => r.Selector.PseudoElement == CssPseudoElement.Before)
                     .OrderBy(r => r.Order))
        {
            if (rule.Declarations.LastOrDefault(d => d.Key == "content")
                    is not { Value: CssContent { None: false } content } declaration)
            {
                continue;
            }

            // A sibling selector ('h1 + h1::before') numbers the appendix, at level 1.
            var selector = rule.Selector.Compounds[0].Combinator == CssCombinator.Sibling
                ? (1, default(CaptionKind?))
                : Subject(rule.Selector);
            // Content that references none of the collected counters is skipped without a warning.
            if (selector is not { } selected
                || !content.Items.OfType<CssContentCounter>()
                    .Any(c => levels.ContainsKey(c.Name) || captions.ContainsKey(c.Name)))
            {
                continue;
            }

            if (!adopted)
            {
                numbering.Pos = declaration.Pos;
            }

            // This is set even if Heading or CaptionOf then rejects the content. The check on the
            // final result still returns null when nothing was registered.
            adopted = true;
            string? skipped = selected.Level is { } level
                ? numbering.Heading(
                    level,
                    rule.Selector.Compounds[0].Combinator == CssCombinator.Sibling,
                    content,
                    levels,
                    separators,
                    declaration.Pos)
                : numbering.CaptionOf(selected.Kind!.Value, content, levels, captions);

            if (skipped is null)
            {
                content.Mapped = true;
                continue;
            }

            warn(declaration.Pos, $"The content of '{rule.Selector}' is not applied: {skipped}");
        }

        // The numbering has one separator between heading numbers and texts: the first heading's
        // end is used for every level.
        if (separators.Count > 0)
        {
            // The first recorded separator wins. This includes the appendix's separator. Later
            // separators that are equal to it pass silently, and only differing ones are warned
            // about.
            numbering.Separator = separators[0].Value;
            foreach (var (value, pos) in separators.Skip(1).Where(s => s.Value != separators[0].Value))
            {
                warn(pos,
                    "Heading numbers end with \"" + value + "\" here and with \"" + separators[0].Value +
                    "\" before: the numbering has one separator between number and text, so \"" +
                    separators[0].Value + "\" is used for every level.");
            }
        }

        return adopted && (numbering.Levels.Count > 0 || numbering.Captions.Count > 0 || numbering.Appendix is not null)
            ? numbering
            : null;
    }

    /// <summary>
    /// The level a selector numbers, or the kind of caption it numbers — a heading's
    /// <c>h1</c>–<c>h6</c>, or <c>caption[kind="..."]</c> with a value that names a caption
    /// kind (or null when the selector names neither).
    /// </summary>
    private static (int? Level, CaptionKind? Kind)? Subject(CssSelector selector)
    {
        // Only a single compound is accepted, so descendant and child selectors never name a
        // subject.
        if (selector.Compounds is not [{ } compound])
        {
            return null;
        }

        if (compound.Parts is [CssTypeSelector { Name: ['h', >= '1' and <= '6'] name }])
        {
            // This maps 'h3' to level 3.
            return (name[1] - '0', null);
        }

        if (compound.Parts is not [CssTypeSelector { Name: "caption" },
            CssAttributeSelector { Name: "kind", Match: CssAttributeMatch.Equals } attribute])
        {
            return null;
        }

        // A kind value that AxtValues.CaptionKind rejects with a FormatException makes the
        // selector name no caption.
        try
        {
            return (null, AxtValues.CaptionKind(attribute.Value));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Adds a heading level's content: <c>{n}</c> per level counter (<c>:i</c> and similar when it
    /// has its own style), or <c>{1}</c> under an appendix; returns a description of what is not
    /// applied (or <see langword="null"/> when applied).
    /// </summary>
    private string? Heading(
        int level,
        bool appendix,
        CssContent content,
        Dictionary<string, int> levels,
        List<(string, SourcePos)> separators,
        SourcePos pos)
    {
        var items = content.Items.ToList();
        // The final string is the gap between number and text; the strings before it are part of
        // the number.
        var separator = string.Empty;
        // Only a trailing string counts as the separator. If the content ends with a counter, the
        // separator is empty, and that empty separator is still recorded and can become the one
        // used.
        if (items.Count > 0 && items[^1] is CssContentText { } tail)
        {
            separator = tail.Text;
            items.RemoveAt(items.Count - 1);
        }

        var code = new System.Text.StringBuilder();
        NumberStyle? appendixStyle = null;
        foreach (var item in items)
        {
            if (item is CssContentText text)
            {
                // Braces in literal text are doubled so they are not read as placeholders in the
                // number code. For example, the text "{A}" becomes "{{A}}".
                code.Append(text.Text.Replace("{", "{{", StringComparison.Ordinal).Replace("}", "}}", StringComparison.Ordinal));
                continue;
            }

            if (item is not CssContentCounter { Separator: null, Hidden: false } counter
                || !levels.TryGetValue(counter.Name, out var referenced))
            {
                return "a heading number takes strings and counter() of the heading counters only, such as counter(h1) \".\" counter(h2) \" \".";
            }
            // A heading may not show the counter of a deeper level. For example, counter(h3)
            // inside the content of h2 is rejected.
            if (referenced > level)
            {
                return $"counter({counter.Name}) counts level-{referenced} headings, below level {level}.";
            }

            // Under an appendix, every counter is written as "{1}", whichever counter it is. The
            // style comes from the last counter, and a counter without a style gives the enum's
            // default value.
            if (appendix)
            {
                appendixStyle = counter.Style.GetValueOrDefault();
                code.Append("{1}");
                continue;
            }

            code.Append('{').Append(referenced.ToString(CultureInfo.InvariantCulture));
            // This maps counter(h1) "." counter(h2, lower-roman) to the code "{1}.{2:i}". A
            // counter without a style adds no suffix, and any style not listed here becomes ":A".
            code.Append(counter.Style switch
            {
                NumberStyle.LowerRoman => ":i",
                NumberStyle.UpperRoman => ":I",
                NumberStyle.LowerLetter => ":a",
                null => string.Empty,
                _ => ":A",
            }).Append('}');
        }

        if (appendix)
        {
            if (appendixStyle is null)
            {
                return "the appendix number needs counter() of the level-1 heading counter.";
            }

            Appendix = (code.ToString(), appendixStyle.Value);
        }
        else
        {
            // A later rule for the same level replaces the earlier code.
            Levels[level] = code.ToString();
        }

        separators.Add((separator, pos));
        return null;
    }

    /// <summary>
    /// Adds a caption's number, by a label, its own counter and a separator;
    /// returns a description of what is not applied (or <see langword="null"/> when applied).
    /// </summary>
    private string? CaptionOf(
        CaptionKind kind,
        CssContent content,
        Dictionary<string, int> levels,
        Dictionary<string, CaptionKind> captions)
    {
        var items = content.Items.ToList();
        string? label = null;
        if (items.Count > 0 && items[0] is CssContentText opening)
        {
            // An empty label is allowed. A non-empty label loses its final space, so "Figure "
            // becomes "Figure".
            if (opening.Text.Length > 0 && !opening.Text.EndsWith(' '))
            {
                return "the label \"" + opening.Text + "\" must end with a space, which stands between label and number.";
            }

            label = opening.Text.Length == 0 ? string.Empty : opening.Text[..^1];
            items.RemoveAt(0);
        }

        // The final string behind the number is the gap between number and text.
        var separator = string.Empty;
        if (items.Count > 0 && items[^1] is CssContentText closing)
        {
            separator = closing.Text;
            items.RemoveAt(items.Count - 1);
        }

        // A level-1 counter opens the number — with '.' behind it, its separator.
        var level1 = false;
        // GetValueOrDefault returns 0 for a name that is not a heading counter, so only a level-1
        // heading counter can open the number.
        if (items is [CssContentCounter { Separator: null, Style: null, Hidden: false } first, CssContentText { Text: "." },
            ..] && levels.GetValueOrDefault(first.Name) == 1)
        {
            level1 = true;
            items.RemoveRange(0, 2);
        }

        // After the label, prefix and separator are removed, exactly one plain counter of this
        // caption's own kind must remain. For example, "Abbildung " counter(h1) "."
        // counter(figure) ": " gives the label "Abbildung", level1 true and the separator ": ".
        if (items is not [CssContentCounter { Separator: null, Style: null, Hidden: false } count] || !captions.TryGetValue(count.Name, out var counted) || counted != kind)
        {
            return "a caption number takes a label, optionally the level-1 heading counter and \".\", the counter of its kind in decimal, and a separator: \"Abbildung \" counter(h1) \".\" counter(figure) \": \".";
        }

        // A later rule for the same kind replaces an earlier one. A missing opening string gives
        // an empty label.
        Captions[kind] = (label ?? string.Empty, level1, separator);
        return null;
    }
}
